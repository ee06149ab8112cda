using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.Timers;
using System.ServiceModel;

namespace OCSConnector
{
    /// <summary>
    /// Named pipe manager that dispatches requests to the RTC request handler.
    /// </summary>
    class RtcRequestPipeManager : DuplexPipeManager
    {
        /// <summary>
        /// The pipe name must match the name the client connects to; requests on this pipe go to
        /// RtcRequestHandler.Instance.
        /// </summary>
        public RtcRequestPipeManager() : base("OCSConnectorRtcRequestPipe", RtcRequestHandler.Instance) { }
    }
}
