using System;
using System.Linq;

namespace OCSConnector
{
    /**
     * Singleton handling the state of termination of the application
     */
    class RtcShutdownHandler
    {
        // possible status types, we follow the is/else structure: we won't skip cleanup states
        public const int STATUS_IDLE = 0;
        /// <summary>
        /// Values 1 to 5 equal the reason codes passed to cleanup, which reasonToStatus keeps
        /// unchanged.
        /// </summary>
        public const int STATUS_SERVICE_SHUTDOWN = 1;
        public const int STATUS_HA_SHUTDOWN = 2;
        public const int STATUS_BCS_SHUTDOWN_HOOK = 3;
        public const int STATUS_HEARTBEAT_RELATED_SHUTDOWN = 4;
        public const int STATUS_SELF_KILLED = 5;

        private DateTime startOfShutdown;

        // published status for other methods to read, should never be 0 after a shutdown signal is initiated
        private int status;

        /**
         * Singleton object
         */
        private static volatile RtcShutdownHandler instance;
        private static object syncInstance = new Object();

        private RtcShutdownHandler()
        {

        }

        /**
         * Singleton accessor
         */
        public static RtcShutdownHandler Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncInstance)
                    {
                        if (instance == null)
                        {
                            instance = new RtcShutdownHandler();
                        }
                    }
                }

                return instance;
            }
        }

        /**
         * Accessor method returning true if we currently are in the process of shutdown
         */
        public Boolean isShuttingDown()
        {
            // Any non-idle status counts as shutting down until resetStatus runs.
            return status > STATUS_IDLE;
        }

        public void resetStatus()
        {
            lock (this)
            {
                status = STATUS_IDLE;
            }
        }

        /**
         * Initiate the process of shutting down RTC functionality, which means tearing down all the conversations/endpoints
         */
        public void cleanup(int reason)
        {
            String message;

            // The lock together with the idle check makes cleanup run only once; later calls do
            // nothing until resetStatus.
            lock (this)
            {
                if (status == STATUS_IDLE)
                {
                    startOfShutdown = DateTime.Now;
                    // An unknown reason still moves the status out of idle, as SERVICE_SHUTDOWN,
                    // so finalizeCleanup signals completion.
                    status = reasonToStatus(reason);

                    message = "Resource cleanup initiated " + System.String.Format("{0:HH:mm:ss:fff}", startOfShutdown);
                    Logger.logInfo(message);

                    InitializationLog.Instance.write(message);

                    // One path terminates conversations first and reaches the endpoints through
                    // releaseAllOcscConversationsDone; the other releases the endpoints directly.
                    if (UcmaProxy.property_terminateConversationsOnShutdown)
                    {
                        // start the process of bottom-up rtc unloading: conversations terminated (ruThere at bes or OCSClient crash will clear thread state)
                        RtcRequestHandler.Instance.releaseAllOcscConversations();
                    }
                    else
                    {
                        RtcRequestHandler.Instance.releaseAllUserEndpoints();
                    }
                }
            }
        }

        /**
         * This method is called async from RtcRequestHandler.releaseAllOcscConversations as soon all conversations terminated completing
         */
        public void releaseAllOcscConversationsDone()
        {
            String message = "Conversations terminated " + System.String.Format("{0:HH:mm:ss:fff}", DateTime.Now);
            Logger.logInfo(message);
            InitializationLog.Instance.write(message);

            // migrate the user endpoints
            RtcRequestHandler.Instance.releaseAllUserEndpoints();
        }

        /**
        * This method is called async from RtcRequestHandler.releaseAllUserEndpoints as soon all user endpoints terminated completing
        */
        public void releaseAllUserEndpointsDone()
        {
            String message = "User endpoints terminated " + System.String.Format("{0:HH:mm:ss:fff}", DateTime.Now);
            Logger.logInfo(message);
            InitializationLog.Instance.write(message);

            // Measured from the first cleanup call, for example 12:00:00.000 to 12:00:01.250 gives
            // 1250 ms.
            TimeSpan ts = DateTime.Now - startOfShutdown;
            message = "Resource cleanup took " + ts.TotalMilliseconds + " ms";
            Logger.logInfo(message);
            InitializationLog.Instance.write(message);

            finalizeCleanup();
        }

        /**
         * Send the callbacks needed for Process.Exit() handling
         */
        public void finalizeCleanup()
        {
            // Only SELF_KILLED passes true; an idle status sends no callback at all.
            switch (status)
            {

                case STATUS_SERVICE_SHUTDOWN:
                case STATUS_HA_SHUTDOWN:
                case STATUS_BCS_SHUTDOWN_HOOK:
                case STATUS_HEARTBEAT_RELATED_SHUTDOWN:
                    UcmaProxy.getInstance().cleanupDone(false);
                    break;
                case STATUS_SELF_KILLED:
                    UcmaProxy.getInstance().cleanupDone(true);
                    break;
                default:
                    return;
            }
        }

        /**
         * Translate the shutdown code published from C-CTRL to a internal status (for future reference)
         */
        private int reasonToStatus(int reason)
        {

            int reasonStatus;
            String reasonText;
            switch (reason)
            {
                case STATUS_SERVICE_SHUTDOWN:
                    reasonText = "due to BCS service stop ";
                    reasonStatus = reason;
                    break;
                case STATUS_HA_SHUTDOWN:
                    reasonText = "due to BCS service HA event ";
                    reasonStatus = reason;
                    break;
                case STATUS_BCS_SHUTDOWN_HOOK:
                    reasonText = "due to BCS process Ctrl-C event ";
                    reasonStatus = reason;
                    break;
                case STATUS_HEARTBEAT_RELATED_SHUTDOWN:
                    reasonText = "due to heartbeat problem ";
                    reasonStatus = reason;
                    break;
                case STATUS_SELF_KILLED:
                    reasonText = "due to parent process termination ";
                    reasonStatus = reason;
                    break;
                default:
                    reasonText = "due to unknown reason ";
                    // Unrecognised codes are mapped to a valid non-idle status instead of being
                    // stored as given.
                    reasonStatus = STATUS_SERVICE_SHUTDOWN;
                    break;
            }

            Logger.logInfo("GallaVia OCSConnector shutdown requested - " + reasonText);
            InitializationLog.Instance.write("shutdown " + reasonText + System.String.Format("{0:d/M/yyyy HH:mm:ss:fff}", DateTime.Now));

            return reasonStatus;
        }



    }
}
