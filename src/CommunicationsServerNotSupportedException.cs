using System;

namespace OCSConnector
{
    /// <summary>
    /// Thrown when the server an endpoint registered with is not a supported Communications Server
    /// version; its message reaches the client as the errorText of endpointFailed.
    /// </summary>
    internal class CommunicationsServerNotSupportedException : Exception
    {
        public CommunicationsServerNotSupportedException()
            : base("The Communications Server version is not supported")
        {
        }
    }
}
