/*
 * Holds one instance of this ServerPipeRequestHandler subclass, created by the static readonly
 * field when the class is first used and returned by getInstance; the private constructor blocks
 * other instances.
 */
using System.IO.Pipes;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;

namespace OCSConnector
{
    /**
     * Singleton event handler
     */
    sealed class EventRequestHandler : ServerPipeRequestHandler
    {
        // constructor for singleton
        private EventRequestHandler() : base() { }

        public static EventRequestHandler getInstance()
        {
            return eventRequestHandler;
        }

        private static readonly EventRequestHandler eventRequestHandler = new EventRequestHandler();



    }
}
