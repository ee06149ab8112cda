using Microsoft.Rtc.Collaboration;

namespace OCSConnector
{
    /// <summary>
    /// A UserEndpoint that knows whether it is being logged out through this program, so that
    /// the state handlers can stay silent for a logout that already removed it from the cache.
    /// </summary>
    internal class ExtUserEndpoint : UserEndpoint
    {
        // Read from UCMA callback threads, set by the logout request thread.
        private volatile bool loggingOut = false;

        public ExtUserEndpoint(CollaborationPlatform platform, UserEndpointSettings settings)
            : base(platform, settings)
        {
        }

        public bool isLoggingOut()
        {
            return loggingOut;
        }

        public void setLoggingOut()
        {
            loggingOut = true;
        }
    }
}
