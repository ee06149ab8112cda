/*
 * Runs a child process that connects to an OCS or Lync server through the UCMA collaboration
 * platform and works with a parent process through named pipes and standard output. Main loops in
 * passes. Each pass builds the UcmaProxy singleton, which opens the config and event pipes and
 * prints a bare initialization marker. Main then blocks on a static event until a connectivity
 * attempt ends, either by failure in initializeOcsConnectivity or in PlatformStartupCompleted.
 * After that it waits for a command from the console or the parent and runs shutdown, which flows
 * through cleanupDone into EndPlatformShutdown before Main may return or restart. Logger writes
 * level-prefixed lines to standard output, and InitializationLog appends to a small support file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.IO;

using Microsoft.Rtc;
using Microsoft.Rtc.Signaling;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;

namespace OCSConnector
{
    /// <summary>
    /// Static helpers that filter messages by level and write them to standard output, either
    /// timestamped (standalone) or prefixed by the bare level number (launched by the parent).
    /// </summary>
    internal class Logger
    {
        // Logging Levels.
        public const Int32 WARNING_LEVEL = 2;
        public const Int32 INFO_LEVEL = 3;
        public const Int32 DEBUG_LEVEL = 4;
        public const Int32 DETAIL_LEVEL = 5;
        public const Int32 DEVELOPER_DEBUG_LEVEL = 6;

        // Verbose Levels.
        public const Int32 VERBOSE_NONE = 0;
        public const Int32 VERBOSE_LOW = 1;
        public const Int32 VERBOSE_MEDIUM = 2;
        public const Int32 VERBOSE_HIGH = 3;
        public const Int32 VERBOSE_ULTRA = 4;

        /// <summary>
        /// Characters that are not date or time specifiers are copied literally by
        /// DateTime.ToString, so each standalone line starts with a bracketed timestamp followed by
        /// a fixed tag.
        /// </summary>
        private const string DATE_FORMAT = "<yyyy-MM-dd HH:mm:ss.fff EDT> [OCSC] ";
        private const string METHOD_NAME_FORMAT = "{0}.{1}(): ";

        /// <summary>
        /// A static field rather than a const. At 1, it is the smallest level, so an error passes
        /// any threshold of 1 or more.
        /// </summary>
        public static Int32 ERROR_LEVEL = 1;
        /// <summary>
        /// Read by isLogEnabled and by callers that guard their own log calls. logMsg filters on
        /// UcmaProxy.property_logLevel instead, so this value does not decide what logMsg prints.
        /// </summary>
        internal static Int32 logLevel = Logger.DEVELOPER_DEBUG_LEVEL;
        internal static Int32 verboseLevel = Logger.VERBOSE_NONE;

        /// <summary>
        /// A "\r\n" pair splits into two separators with an empty entry between them, and
        /// StringSplitOptions.RemoveEmptyEntries drops that entry, so no blank lines are printed.
        /// </summary>
        private static char[] NEWLINE_CHARS =
        {
            '\n',
            '\r'
        };

        #region Logger Methods

        /// <summary>
        /// The MethodBase overloads pass the method through, but logMsg builds its prefix from an
        /// empty string, so the output matches the overloads without it.
        /// </summary>
        internal static void logError(MethodBase mb, String formatMsg, params Object[] args)
        {
            Logger.logMsg(Logger.ERROR_LEVEL, mb, formatMsg, args);
        }

        internal static void logWarning(MethodBase mb, String formatMsg, params Object[] args)
        {
            Logger.logMsg(Logger.WARNING_LEVEL, mb, formatMsg, args);
        }

        internal static void logInfo(MethodBase mb, String formatMsg, params Object[] args)
        {
            Logger.logMsg(Logger.INFO_LEVEL, mb, formatMsg, args);
        }

        internal static void logDebug(MethodBase mb, String formatMsg, params Object[] args)
        {
            Logger.logMsg(Logger.DEBUG_LEVEL, mb, formatMsg, args);
        }

        internal static void logDev(MethodBase mb, String formatMsg, params Object[] args)
        {
            Logger.logMsg(Logger.DEVELOPER_DEBUG_LEVEL, mb, formatMsg, args);
        }

        /// <summary>
        /// These overloads pass null for the method and otherwise behave the same as the MethodBase
        /// ones.
        /// </summary>
        internal static void logError(String formatMsg, params Object[] args)
        {
            Logger.logMsg(Logger.ERROR_LEVEL, null, formatMsg, args);
        }

        internal static void logWarning(String formatMsg, params Object[] args)
        {
            Logger.logMsg(Logger.WARNING_LEVEL, null, formatMsg, args);
        }

        internal static void logInfo(String formatMsg, params Object[] args)
        {
            Logger.logMsg(Logger.INFO_LEVEL, null, formatMsg, args);
        }

        internal static void logDebug(String formatMsg, params Object[] args)
        {
            Logger.logMsg(Logger.DEBUG_LEVEL, null, formatMsg, args);
        }

        internal static void logDev(String formatMsg, params Object[] args)
        {
            Logger.logMsg(Logger.DEVELOPER_DEBUG_LEVEL, null, formatMsg, args);
        }


        #endregion

        #region Private Methods

        /// <summary>
        /// All message are logged here so that the message is picked up by the parent process.
        /// Do NOT replace the calls here with a call to a logging component without some testing with the parent process looking for the msg format, for example, the leading level digit.
        /// </summary>
        private static void logMsg(Int32 logLevel, MethodBase mb, String msg, params Object[] args)
        {
            // Lower numbers are more severe, and a message is printed only when its level is at
            // most the configured threshold. With a threshold of 3, error (1), warning (2) and
            // info (3) print and debug (4) is dropped. With the default of 9, every defined level
            // prints.
            if (logLevel <= UcmaProxy.property_logLevel)
            {
                String methodName = "";

                try {
                    if (UcmaProxy.standaloneLaunch) {
                        String sMsg = DateTime.Now.ToString(DATE_FORMAT) + methodName + msg;
                        // With no args the text is written verbatim, so braces in the message are
                        // not parsed as format items.
                        if (args ==  null || args.Length == 0) {
                            Console.WriteLine(sMsg);
                        }
                        else {
                            Console.WriteLine(sMsg, args);
                        }
                    } else if (msg.IndexOfAny(NEWLINE_CHARS) == -1) {
                        // The level number is glued straight onto the text, so a level-2
                        // "Transport to OCS is TCP" becomes "2Transport to OCS is TCP". The
                        // leading digit is what the parent process reads.
                        String sMsg = logLevel + methodName + msg;
                        if (args == null || args.Length == 0)
                        {
                            Console.WriteLine(sMsg);
                        }
                        else
                        {
                            Console.WriteLine(sMsg, args);
                        }
                    } else {
                        // A multi-line message is formatted first and then split, so each output
                        // line gets its own level prefix. For example, level 1 with "a\nb" prints
                        // "1a" and then "1b".
                        String sMsg = methodName + msg;
                        if (args != null && args.Length > 0) {
                            sMsg = String.Format(sMsg, args);
                        }
                        String[] lines = sMsg.Split(NEWLINE_CHARS, StringSplitOptions.RemoveEmptyEntries);
                        foreach (String line in lines) {
                            Console.WriteLine(logLevel + line);
                        }
                    }

                    // Flushing after every message means each line reaches the reader of standard
                    // output without waiting for the buffer to fill.
                    Console.Out.Flush();
                } catch (Exception ex) {
                    // This catches failures such as a FormatException when the args do not match
                    // the placeholders. The failure text and a stack trace are written in the same
                    // format as normal lines, so in parent mode every line still starts with the
                    // level digit.
                    StackTrace st = new StackTrace(true);
                    String failureMsg = "MESSAGE LOGGING FAILED: " + ex.Message + "\n" + st;
                    if (UcmaProxy.standaloneLaunch) {
                        Console.WriteLine(DateTime.Now.ToString(DATE_FORMAT) + failureMsg);
                    } else {
                        String[] lines = failureMsg.Split(NEWLINE_CHARS, StringSplitOptions.RemoveEmptyEntries);
                        foreach (String line in lines) {
                            Console.WriteLine(logLevel + line);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Check whether a logging level will result in logging for a specifc logging level, PLEASE GIVE THE RIGHT LEVEL - errors can then propgate too!
        /// </summary>
        internal static bool isLogEnabled(Int32 level)
        {
            // Returns true when level <= logLevel. With the default of DEVELOPER_DEBUG_LEVEL (6),
            // every defined level is enabled, and only a level of 7 or more returns false.
            if (logLevel < level)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Check whether a verbose level will result in logging, PLEASE GIVE THE RIGHT LEVEL OR SOME WRONG BEHAVIOR OR PROBLEMS (such as some verbose level not logging or all of them logging)
        /// </summary>
        internal static bool isVerboseEnabled(Int32 level)
        {
            // With the default of VERBOSE_NONE (0), only a request for level 0 returns true.
            // VERBOSE_LOW and every higher level return false until verboseLevel is raised.
            if (verboseLevel < level)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// ID for logging if too big
        /// </summary>
        internal static string scrubID(String convId)
        {
            // Null and strings of five characters or fewer come back unchanged. Longer IDs keep
            // their first and last five characters: "abcdefghijkl" becomes "abcde...hijkl". At
            // length 6, "abcdef" becomes "abcde...bcdef", because the two ends overlap.
            String sbID = convId;
            if (convId != null && convId.Length > 5) {
                sbID = convId.Substring(0, 5) + "..." + convId.Substring(convId.Length - 5, 5);
            }

            return sbID;
        }

        /// <summary>
        /// Hides the content of IM messages for logging.
        /// </summary>
        internal static string scrubMsg(String msg)
        {
            // Any non-null message, including the empty string, becomes "...". Null stays null.
            string scrubbedMsg = msg;
            if (msg != null) {
                scrubbedMsg = "...";
            }

            return scrubbedMsg;
        }

        /// <summary>
        ///       for password and conversationId, use [\"...\"] to match the special character (in string literal, we need two backslash)
        /// </summary>
        internal static string scrubRequest(String msg)
        {
            // Each C# literal here is the text userPassword\":\" (or message\":\" and
            // conversationId\":\"), which is how the field appears inside JSON that has been
            // escaped once more. The value starts right after the pattern.
            const string userPassWord = "userPassword\\\":\\\"";    // Pattern to replace = "userPassword":"...", (\" is to match '"', final \" is in there for "...,", so exclude it just a bit more complicated in implementaiton
            const string message = "message\\\":\\\"";              // "message":"...",
            const string conversationId = "conversationId\\\":\\\"";// "conversationId":"...",

            // The patterns run in order, and each one works on the output of the previous. IndexOf
            // finds only the first occurrence, so just one value per field name is hidden. msg
            // must not be null, since IndexOf on null throws.
            String[] keepFieldPatterns = { userPassWord, message, conversationId};
            StringBuilder scrub = new StringBuilder();
            String endQuote = "\\\"";

            foreach (String fieldKeepPattern in keepFieldPatterns)
            {
                int fieldKeepIndex = msg.IndexOf(fieldKeepPattern, StringComparison.OrdinalIgnoreCase);
                if (fieldKeepIndex != -1) {
                    // 1.  Keep scrub field content
                    int valueStartIndex = fieldKeepIndex + fieldKeepPattern.Length;
                    if (fieldKeepPattern.Equals(conversationId))
                    {
                        // The first five characters of a conversation ID are kept, matching how
                        // scrubID shortens IDs.
                        valueStartIndex = valueStartIndex + 5; //conversation id is longer
                    }
                    // Copies everything up to the start of the value, then puts "..." where the
                    // value begins.
                    scrub.Append(msg, 0, valueStartIndex);
                    scrub.Append("...");
                    // 2. Keep the rest
                    int valueEndIndex = msg.IndexOf(endQuote, valueStartIndex, StringComparison.OrdinalIgnoreCase);
                    // If no closing escaped quote follows, nothing after the value start is
                    // copied, so the output ends at "...".
                    if (valueEndIndex != -1) {
                        if (fieldKeepPattern.Equals(conversationId))
                        {
                            // Stepping back five characters keeps the tail of the ID, so the value
                            // ABCDEFGHIJKL becomes ABCDE...HIJKL.
                            valueEndIndex = valueEndIndex - 5;
                        }
                        scrub.Append(msg, valueEndIndex, msg.Length - valueEndIndex);
                    }

                    // The scrubbed text becomes the input for the next pattern, and the builder is
                    // emptied so the next pattern starts fresh.
                    msg = scrub.ToString();
                    scrub.Remove(0, scrub.Length);
                }
            }
            return msg;
        }

        #endregion
    }

    /// <summary>
    /// A process-wide singleton that holds the configuration as static fields, owns the pipes and
    /// the platform, and sequences startup, command handling and shutdown.
    /// </summary>
    internal class UcmaProxy
    {
        #region StartupConfigStatus

        /// <summary>
        /// These status codes are sent as the errorCode of the configComplete event. OK (0) means
        /// success.
        /// </summary>
        public const Int32 OK = 0;
        public const Int32 ERROR_INVALID_VERSION = 1;
        public const Int32 ERROR_TCP_NOT_SUPPORTED = 2;
        public const Int32 ERROR_TLS = 3;
        public const Int32 ERROR_OCS_SERVER_CONNECTIVITY = 4;

        /// <summary>
        /// The JSON event that reports the result of a connectivity attempt. It is serialized by
        /// JsonUtil and written to the event pipe by sendConfigCompleteEvent.
        /// </summary>
        [DataContract]
        internal class JsonEvent_configComplete : JsonEventCallback_Base
        {
            [DataMember]
            public Int32 errorCode { get; set; }
            [DataMember]
            public String description { get; set; }

            public JsonEvent_configComplete(Int32 errorCode, String description)
            {
                eventName = "configComplete";
                // The event name is reused as the SIP URI because this event belongs to no user.
                sipUri = "configComplete";  // no SIP user for this event
                this.errorCode = errorCode;
                this.description = description;
            }
        }

        /// <summary>
        /// Carries the platform and the exit flag through BeginShutdown's state object so that
        /// EndPlatformShutdown can recover both.
        /// </summary>
        private class ShutdownState
        {
            public CollaborationPlatform collabPlatform { get; set; }
            public Boolean exitRequired { get; set; }

            public ShutdownState(CollaborationPlatform collabPlatform, Boolean exitRequired)
            {
                this.collabPlatform = collabPlatform;
                this.exitRequired = exitRequired;
            }
        }

        #endregion

        internal const Boolean LOGGING_TRACE_METHOD_NAME = false;
        internal const Boolean LOGGING_TRACE_PIPE_MESSAGES = false;

        // By default, set SUPPRESS_SENSITIVE_INFO to true for production (security).
        internal const Boolean SUPPRESS_SENSITIVE_INFO = true;

        private const string DATE_FORMAT = "<yyyy-MM-dd HH:mm:ss.fff EDT> [OCSC] ";

        /// <summary>
        /// Set by Main from its first argument. It selects console or parent output formats in
        /// Logger and logMsgLocally, the console or the parent as the command source, and whether
        /// parent monitoring starts.
        /// </summary>
        internal static Boolean standaloneLaunch = false;
        
        /// <summary>
        /// Written to standard output as a bare number. INITIALIZATION_COMPLETE is written once the
        /// pipes are set up, and SHUTDOWN_COMPLETE after a platform shutdown while the parent is
        /// alive.
        /// </summary>
        internal const Int32 INITIALIZATION_COMPLETE = 8;
        internal const Int32 SHUTDOWN_COMPLETE = 9;

        internal const String REQUEST_CHANNEL_PIPENAME = "OCSConnectorRtcRequestPipe";
        internal const String CONFIG_CHANNEL_PIPENAME = "OCSConnectorConfigPipe";
        internal const String EVENT_CHANNEL_PIPENAME = "OCSConnectorEventPipe";
        
        /// <summary>
        /// 1024 * 512 = 524288 bytes.
        /// </summary>
        internal const Int32 MAX_PIPE_DATA_SIZE = 1024 * 512; // Uniform for all pipes.

        /// <summary>
        /// Cleared by Main at the start of each pass, so a restart builds new events and pipes.
        /// </summary>
        private static UcmaProxy ucmaProxyInstance = null;

        /// <summary>
        /// Set to true only in PlatformStartupCompleted, and read by Main after the attempt event
        /// fires.
        /// </summary>
        internal static Boolean ocsConnectivitySuccessfullyInitialized = false;
        internal static DuplexPipeManager rtcPipeManager = null;
        internal static DuplexPipeManager configPipeManager = null;
        internal static WriteOnlyPipeManager eventChannel = null;

        internal static readonly List<String> SUPPORTED_VERSIONS = new List<String> { "3.5", "4.0" };

        internal static CollaborationPlatform _collabPlatform;
        internal static String _applicationName = "CaldeTo";
        internal static String property_ocsHost;
        internal static subType property_imsubtype;
        internal static Int32 property_ocsPort = 5061;
        /// <summary>
        /// setTransport maps "tls" (any case) to SipTransportType.Tls and any other value to Tcp.
        /// </summary>
        internal static String property_ocsTransport = "tls";
        internal static SipTransportType _transportType;
        /// <summary>
        /// Applied to the TLS or TCP connection manager as
        /// DefaultMaximumNumberOfConnectionsPerPool.
        /// </summary>
        internal static Int32 property_ocsConnectionPoolSize = 5;

        /// <summary>
        /// The default of 9 is above every defined log level, so every message prints until
        /// configuration lowers it.
        /// </summary>
        internal static Int32 property_logLevel = 9;
        internal static Int32 property_verboseLevel = 9;
        /// <summary>
        /// The listening port, host and load-balancer settings are passed to
        /// getOrCreateTrustedService when the TLS trusted service is looked up or created.
        /// </summary>
        internal static Int32 property_ocsListeningPort = 65061;
        internal static Boolean property_loadBalanced = false;
        internal static String property_loadBalancerFQDN = null;

        internal static Boolean property_autoProvision = true;
        internal static Int32 property_requestPipePoolSize = 4;
        /// <summary>
        /// This is looked up at each use, so on a machine that is not joined to a domain only the
        /// directory lookups that need it fail, not the whole type.
        /// </summary>
        internal static Domain domain { get { return Domain.GetComputerDomain(); } }
        internal static String property_ocsHostDomain = null;

        /// <summary>
        /// Null or "3.5" allows TCP. Any other version, such as "4.0", makes a TCP attempt fail
        /// with ERROR_TCP_NOT_SUPPORTED.
        /// </summary>
        internal static String property_version = null;

        internal static Boolean isDebug = false;
        /// <summary>
        /// Passed to MasterSlaveHandler.monitorParentProcess after a successful startup, and only
        /// when not standalone.
        /// </summary>
        internal static Int32 property_ocsParentMonitorInterval = 15000;

        internal static Boolean property_terminateConversationsOnShutdown = false;
        internal static Boolean property_terminateConversationsOnLogout = false;
        internal static Boolean property_terminateSubscriptionsOnLogout = false;

        /// <summary>
        /// Passed to StatisticReporter.start after a successful startup.
        /// </summary>
        internal static Int32 property_ocsStatisticsInterval = 600000;

        // Nothing sets these; the configuration request has no keys for them.
        internal static String property_imdisplayname = null;
        internal static Boolean property_resourceForestEnabled = false;
        internal static String[] property_userForestDomainsList = null;
        internal static String[] property_userForestUserList = null;
        internal static String[] property_userForestPasswordList = null;

        /// <summary>
        /// This field is static because Main waits on it. Either failure path in
        /// initializeOcsConnectivity, or PlatformStartupCompleted, sets it. As an AutoResetEvent,
        /// one Set releases one wait.
        /// </summary>
        static AutoResetEvent initializeOcsConnectivityAttemptCompletedEvent;
        /// <summary>
        /// Set only by EndPlatformShutdown while the parent is alive. executeProcessCommand waits
        /// on it before returning.
        /// </summary>
        AutoResetEvent shutdownEvent;
        AutoResetEvent processCommandEvent;
        /// <summary>
        /// Written by setCommandFromBBCS before it sets processCommandEvent, so getBBCSCommand
        /// reads the new value after its wait ends.
        /// </summary>
        Command processCommandFromBBCS;

        static void Main(string[] args)
        {
            // The comparison ignores case, so "Standalone" also selects console mode.
            if (args.Length > 0 && args[0].ToLower().Equals("standalone")) {
                standaloneLaunch = true;
            }

            InitializationLog.Instance.write("started " + String.Format("{0:d/M/yyyy HH:mm:ss:fff}", DateTime.Now));

            // Both handlers are registered before anything runs on UCMA or other threads, so early
            // failures are logged rather than lost.
            UnhandledExceptionManager.VerifyAndIgnoreUnhandledThreadPoolException =
                handleUnhandledThreadPoolException;
            AppDomain.CurrentDomain.UnhandledException +=
                new UnhandledExceptionEventHandler(handleUnhandledAppException);

            Boolean doRestart = true;
            while (doRestart) {
                Logger.logInfo(MethodBase.GetCurrentMethod(), "Northwind OCSConnector starting...");

                // Dropping the old instance makes getInstance run the constructor again, which
                // creates fresh events and pipe managers for this pass.
                ucmaProxyInstance = null;
                // A restart must not inherit the previous pass's success.
                ocsConnectivitySuccessfullyInitialized = false;
                UcmaProxy.getInstance();

                // This blocks until initializeOcsConnectivity reports a failure or
                // PlatformStartupCompleted runs. Both paths set the flag, if at all, before they
                // set this event.
                initializeOcsConnectivityAttemptCompletedEvent.WaitOne();
                // A failed attempt ends the process and does not restart it. Only an explicit
                // RESTART command loops.
                if (!UcmaProxy.ocsConnectivitySuccessfullyInitialized) {
                    Logger.logError(MethodBase.GetCurrentMethod(), "Northwind OCSConnector will terminate...");
                    return;
                }
                
                Command cmd;
                if (UcmaProxy.standaloneLaunch) {
                    cmd = getInstance().getConsoleCommand();
                } else {
                    cmd = getInstance().getBBCSCommand();
                }

                // executeProcessCommand returns true only for Command.RESTART. Every other command
                // ends the loop and Main.
                doRestart = getInstance().executeProcessCommand(cmd);
            }
        }

        #region UCMA proxy

        /// <summary>
        /// Invoked when any pool thread encounters unhandled exception.
        /// </summary>
        /// <param name="ex">Exception thrown from code running on pool thread</param>
        /// <param name="method">Method delegate</param>
        /// <param name="state">Method delegate's input parameter</param>
        /// <returns>'true' if handled, 'false' otherwise</returns>
        public static Boolean handleUnhandledThreadPoolException(
                Exception ex,
                WaitCallback method,
                Object state)
        {
            Logger.logError(MethodBase.GetCurrentMethod(),
                "UNHANDLED UCMA THREADPOOL EXCEPTION = " + ex +
                ", CALLED METHOD = " + method +
                ", STATE OBJECT = " + state);
            // Returning true reports the exception as handled, so the thread-pool exception only
            // produces a log line.
            return true;
        }

        /// <summary>
        /// Invoked when unhandled exception occurs in UCMA app.
        /// </summary>
        public static void handleUnhandledAppException(object sender, UnhandledExceptionEventArgs e)
        {
            // This handler only logs. AppDomain.UnhandledException cannot prevent the runtime from
            // terminating the process.
            Exception ex = (Exception)e.ExceptionObject;
            Logger.logError(MethodBase.GetCurrentMethod(),
                "UNHANDLED APP EXCEPTION in " + sender +
                "Exception text: " + ex.Message + "\n" +
                ex.StackTrace);
        }

        /// <summary>
        /// setTransport runs first so the transport matches the current setting. The attempt event
        /// is replaced here each pass with a fresh, unsignaled event, so a Set from an earlier pass
        /// cannot release Main early. The initialization marker is printed only after both pipes
        /// are initialized.
        /// </summary>
        private UcmaProxy()
        {
            setTransport();

            processCommandEvent = new AutoResetEvent(false);
            shutdownEvent = new AutoResetEvent(false);
            initializeOcsConnectivityAttemptCompletedEvent = new AutoResetEvent(false);

            // Now finish initializing pipe managers.
            initializePipeManagers();
            // Now let the parent process know that the initialization process has been completed.
            Console.WriteLine(UcmaProxy.INITIALIZATION_COMPLETE);
        }

        public static UcmaProxy getInstance()
        {
            if (ucmaProxyInstance == null)
            {
                ucmaProxyInstance = new UcmaProxy();
            }
            return ucmaProxyInstance;
        }

        /// <summary>
        /// Only the config and event pipes are created here. rtcPipeManager is not assigned in this
        /// method.
        /// </summary>
        private void initializePipeManagers()
        {
            configPipeManager = new ConfigPipeManager();
            configPipeManager.Initialize();

            eventChannel = new EventPipeManager();
            eventChannel.Initialize();

            Logger.logInfo(MethodBase.GetCurrentMethod(), "Named Pipe Managers (event and config pipes) initialized");
        }

        /// <summary>
        /// Initialize OCS connection. 
        /// 
        /// 1. For TLS, get or create (when automatically provisioned) the trusted service and create the platform with a matching local certificate.
        /// 2. For TCP, create the platform on the local host (only for version 3.5).
        /// 3. Start the platform; if anything failed, notify the parent process.
        /// </summary>
        internal void initializeOcsConnectivity()
        {
            // property_ocsTransport is static and may have changed since the constructor ran, so
            // the transport type is worked out again.
            setTransport();
            String statusDescription = null;
            // status stays OK unless a branch sets an error code. The catch replaces it only while
            // it is still OK, so a specific code set before a throw is what gets reported.
            int status = OK;

            try {
                if (_transportType == SipTransportType.Tls) {
                    UcmaProvisioningFactory.initialize();

                    // The local host's DNS name is sent as the machine that hosts the trusted
                    // service.
                    IProvisioning provisioning = UcmaProvisioningFactory.getProvisioningObject();
                    TrustedService provisionedService =
                        provisioning.getOrCreateTrustedService(
                                _applicationName,
                                property_ocsListeningPort,
                                property_ocsHost,
                                Dns.GetHostEntry("localhost").HostName,
                                property_loadBalanced,
                                property_loadBalancerFQDN,
                                property_autoProvision);

                    if (provisionedService != null) {
                        // Certificates are tried in collection order, and the first one that
                        // builds the platform without a TlsFailureException is used.
                        X509Certificate2Collection certificateCandidates = getLocalCertificateCandidates(property_imsubtype);
                        Boolean certificateTried = false;
                        foreach (X509Certificate2 certificate in certificateCandidates) {
                            try {
                                ServerPlatformSettings collabPlatformSettings =
                                    new ServerPlatformSettings(_applicationName,
                                                               provisionedService.Fqdn,
                                                               provisionedService.Port,
                                                               provisionedService.Gruu,
                                                               certificate);

                                collabPlatformSettings.DefaultAudioVideoProviderEnabled = false;

                                _collabPlatform = new CollaborationPlatform(collabPlatformSettings);

                                Logger.logInfo(MethodBase.GetCurrentMethod(), "Transport to OCS is TLS");

                                RealTimeServerTlsConnectionManager connectionManager = _collabPlatform.ConnectionManager as RealTimeServerTlsConnectionManager;
                                // The pool size applies only when the connection manager is a
                                // RealTimeServerTlsConnectionManager. With the as-cast, any other
                                // manager type gives null here.
                                connectionManager.DefaultMaximumNumberOfConnectionsPerPool = property_ocsConnectionPoolSize;

                                Logger.logInfo(MethodBase.GetCurrentMethod(), "Set RealTimeServerTlsConnectionManager DefaultMaximumNumberOfConnectionsPerPool=" + property_ocsConnectionPoolSize);

                                status = OK;
                                certificateTried = true;
                                break;
                            }
                            catch (TlsFailureException tfe) {
                                certificateTried = true;   // causes TLS failure status to be returned rather than "no certificates found..."
                                status = ERROR_TLS;
                                statusDescription = "TlsFailureException: " + tfe.Message + ", ErrorCode=" + tfe.ErrorCode + ", FailureReason = " + tfe.FailureReason +
                                    (tfe.InnerException == null ? "" : ", InnerException" + tfe.InnerException.Message);
                            }
                        }
                        // Every candidate failed with a TLS error. The throw keeps ERROR_TLS,
                        // because the catch only overwrites an OK status.
                        if (status == ERROR_TLS) {
                            InitializationLog.Instance.write("Problem with TLS Connection possibly due to bad certificate");
                            Logger.logError(MethodBase.GetCurrentMethod(), statusDescription);
                            throw new Exception(statusDescription);
                        }
                        // An empty candidate list leaves status OK. The catch therefore reports
                        // ERROR_OCS_SERVER_CONNECTIVITY with the description "Error: No
                        // certificates were found matching the required criteria".
                        if (!certificateTried) {
                            statusDescription = "No certificates were found matching the required criteria";
                            InitializationLog.Instance.write("No certificates were found matching the required criteria");
                            Logger.logError(MethodBase.GetCurrentMethod(), statusDescription);
                            throw new Exception(statusDescription);
                        }
                    }
                    else {
                        // A null trusted service is reported as a TLS error.
                        status = ERROR_TLS;
                        statusDescription = "There was an issue getting the trusted Service";
                        InitializationLog.Instance.write(statusDescription);
                        Logger.logError(MethodBase.GetCurrentMethod(), statusDescription);
                        throw new Exception(statusDescription);
                    }
                }
                else if (property_version == null || property_version.Equals("3.5")) {
                    // For TCP the platform runs on the local host with port 0 and no GRUU.
                    ServerPlatformSettings collabPlatformSettings =
                        new ServerPlatformSettings(_applicationName, "localhost", 0, null);
                    // The pool size is applied to the TCP manager the same way as to the TLS one.
                    _collabPlatform = new CollaborationPlatform(collabPlatformSettings);
                    if (Logger.logLevel >= Logger.WARNING_LEVEL)
                    {
                        Logger.logWarning(MethodBase.GetCurrentMethod(), "Transport to OCS is TCP");
                    }

                    RealTimeServerTcpConnectionManager connectionManager = _collabPlatform.ConnectionManager as RealTimeServerTcpConnectionManager;
                    connectionManager.DefaultMaximumNumberOfConnectionsPerPool = property_ocsConnectionPoolSize;

                    if (Logger.logLevel >= Logger.INFO_LEVEL)
                    {
                        Logger.logInfo(MethodBase.GetCurrentMethod(), "Set RealTimeServerTcpConnectionManager DefaultMaximumNumberOfConnectionsPerPool=" + property_ocsConnectionPoolSize);
                    }
                }
                else {
                    // Reached for TCP with any version other than null or "3.5".
                    status = ERROR_TCP_NOT_SUPPORTED;
                    statusDescription = "TCP not supported with this version of Communications Server";
                    throw new Exception(statusDescription);
                }

                // Only logs each pool's maximum connection count at developer level and changes
                // nothing.
                ReadOnlyCollection<ConnectionPool> connectionPools = _collabPlatform.ConnectionManager.GetConnectionPools();
                foreach (ConnectionPool connPool in connectionPools) {
                    if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL) {
                        Logger.logDev(MethodBase.GetCurrentMethod(), "Maximum number of connections={0}", connPool.MaximumNumberOfConnections);
                    }
                }

                // On this path status stays OK, so the finally block neither sends an event nor
                // releases Main. PlatformStartupCompleted does both when startup finishes.
                _collabPlatform.BeginStartup(new AsyncCallback(PlatformStartupCompleted), _collabPlatform);
            }
            catch (Exception e) {
                // Unexpected exceptions, such as DNS or provisioning errors, become
                // ERROR_OCS_SERVER_CONNECTIVITY.
                if (status == OK) {
                    status = ERROR_OCS_SERVER_CONNECTIVITY;
                    statusDescription = "Error: " + e.Message +
                        (e.InnerException == null ? "" : "InnerException" + e.InnerException.Message);
                }
                Logger.logError(MethodBase.GetCurrentMethod(), statusDescription);
            }
            finally {
                // The failure event goes to the parent before Main is released. Main then sees the
                // flag still false and terminates.
                if (status != OK) {
                    // Something went wrong, we need to tell the parent process the connectivity attempt failed, 
                    // and then let it decide whether to retry or not.
                    sendConfigCompleteEvent(status, statusDescription);
                    initializeOcsConnectivityAttemptCompletedEvent.Set();
                }
            }
        }

        /// <summary>
        /// Called during the initialize attempt to find the local machine certificates suitable for connecting to OCS over TLS.
        /// 
        ///       a. OCS 2007 R2: cert's subject name is the local host name, and cert's enhanced key usage has server authentication.
        ///       b. Lync 2010: 
        ///          1. cert's subject name is the OCS host,
        ///          2. cert's enhanced key usage has server authentication,
        ///          3. cert's subject alternative name holds both the OCS host and the local host name.
        /// </summary>
        /// <param name="imSubType"> which version of the IM enterprise software OCS is running</param>
        /// <returns>this collection(which might be empty)</returns>
        private X509Certificate2Collection getLocalCertificateCandidates(subType imSubType)
        {
            // Reads the local machine's personal store read-only. Find is called with validOnly
            // true, so only certificates that pass validation are returned. Any subType other than
            // the two shown yields an empty collection. If an exception occurs, it is logged and
            // whatever matched so far is returned.
            X509Store store = null;
            X509Certificate2Collection foundCerts = new X509Certificate2Collection();
            X509Certificate2Collection matchedCerts = new X509Certificate2Collection();
            X509Extension ekuExtension = null;
            X509Extension sanExtension = null;

            try {
                store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                if (imSubType == subType.OCS_2007_R2) {
                    foundCerts = store.Certificates.Find(X509FindType.FindBySubjectName,
                        Dns.GetHostEntry("localhost").HostName, true);
                    foreach (X509Certificate2 x509 in foundCerts) {
                        // Extensions are looked up by friendly name. Format(false) gives a
                        // single-line text whose lowercased form must contain "server
                        // authentication".
                        ekuExtension = x509.Extensions["Enhanced Key Usage"];
                        if (ekuExtension != null && ekuExtension.Format(false).ToLower().Contains("server authentication")) {
                            matchedCerts.Add(x509);
                        }
                    }
                }
                if (imSubType == subType.MS_LYNC_2010) {
                    foundCerts = store.Certificates.Find(X509FindType.FindBySubjectName,
                        property_ocsHost, true);
                    foreach (X509Certificate2 x509 in foundCerts) {
                        ekuExtension = x509.Extensions["Enhanced Key Usage"];
                        if (ekuExtension != null && ekuExtension.Format(false).ToLower().Contains("server authentication")) {
                            sanExtension = x509.Extensions["Subject Alternative Name"];
                            // The Subject Alternative Name text must contain both the OCS host and
                            // the local host name as case-insensitive substrings.
                            if (sanExtension != null
                                    && sanExtension.Format(false).ToLower().Contains(property_ocsHost.ToLower())
                                    && sanExtension.Format(false).ToLower().Contains(Dns.GetHostEntry("localhost").HostName.ToLower())) {
                                matchedCerts.Add(x509);
                            }
                        }
                    }
                }
            }
            catch (Exception e) {
                String msg = "Error: " + e.Message +
                        (e.InnerException == null ? "" : "InnerException" + e.InnerException.Message);
                InitializationLog.Instance.write("Problem with TLS Connection possibly due to bad or missing certificate");
                Logger.logError(MethodBase.GetCurrentMethod(), msg);
            }
            finally {
                // The store is closed whether or not the search threw.
                if (store != null) {
                    store.Close();
                }
            }
            return matchedCerts;
        }

        #endregion

        #region Process Commands
        /// <summary>
        /// Reads lines until one is "stop" or "restart", ignoring case. Standard input ending
        /// counts as "stop".
        /// </summary>
        private Command getConsoleCommand()
        {
            Command cmd;
            String cmdStr;
            // Other input is ignored. The end of input (null from ReadLine) stops the service.
            while (true) {
                cmdStr = System.Console.ReadLine();
                if (cmdStr == null || cmdStr.ToLower().Equals("stop")) {
                    cmd = Command.SERVICE_SHUTDOWN;
                    break;
                }
                else if (cmdStr.ToLower().Equals("restart")) {
                    cmd = Command.RESTART;
                    break;
                }
            }
            return cmd;
        }

        private Command getBBCSCommand()
        {
            // The event is new on each pass, so a command set before this wait still releases it.
            processCommandEvent.WaitOne();
            return processCommandFromBBCS;
        }

        /// <summary>
        /// Stores the command before signaling, so the thread waiting in getBBCSCommand reads this
        /// value.
        /// </summary>
        public void setCommandFromBBCS(Command cmd)
        {
            processCommandFromBBCS = cmd;
            processCommandEvent.Set();
        }

        private bool executeProcessCommand(Command cmd)
        {
            Boolean restart = false;
            // A restart runs the normal service shutdown and then tells Main to loop.
            if (cmd == Command.RESTART) {
                Logger.logInfo(MethodBase.GetCurrentMethod(), "Restarting...");
                restart = true;
                cmd = Command.SERVICE_SHUTDOWN;
            }

            // The config pipe is stopped only inside this check, so it stays up when
            // rtcPipeManager is null.
            if (rtcPipeManager != null) {
                // Close the pipe syncronously to make sure no command from the parent process will wake up from WaitOne after the logout is done.
                rtcPipeManager.Stop();
                configPipeManager.Stop();
                Logger.logInfo(MethodBase.GetCurrentMethod(), "Named pipe servers stopped");
            }

            // Each shutdown command passes its own status to cleanup. A command not listed here
            // skips cleanup.
            switch (cmd) {
                case Command.SERVICE_SHUTDOWN:
                    RtcShutdownHandler.Instance.cleanup(RtcShutdownHandler.STATUS_SERVICE_SHUTDOWN);
                    break;
                case Command.HA_SHUTDOWN:
                    RtcShutdownHandler.Instance.cleanup(RtcShutdownHandler.STATUS_HA_SHUTDOWN);
                    break;
                case Command.BCS_SHUTDOWN_HOOK:
                    RtcShutdownHandler.Instance.cleanup(RtcShutdownHandler.STATUS_BCS_SHUTDOWN_HOOK);
                    break;
                case Command.HEARTBEAT_RELATED_SHUTDOWN:
                    RtcShutdownHandler.Instance.cleanup(RtcShutdownHandler.STATUS_HEARTBEAT_RELATED_SHUTDOWN);
                    break;
            }
            // This returns only after EndPlatformShutdown sets shutdownEvent, which happens
            // through cleanupDone when the parent is still alive.
            shutdownEvent.WaitOne();
            Logger.logInfo("Northwind OCSConnector terminated");

            // close the error log files
            InitializationLog.Instance.write("shutdown complete " + String.Format("{0:d/M/yyyy HH:mm:ss:fff}", DateTime.Now));
            // The support log is closed on every pass, including restarts; a restart opens it again.
            InitializationLog.Instance.close();
            // True only when the command was RESTART.
            return restart;
        }
        #endregion

        #region platformMethods

        /// <summary>
        /// async callback invoked when the collaboration platform startup completes
        /// </summary>
        internal void PlatformStartupCompleted(IAsyncResult result)
        {
            // The state object is the platform that was passed to BeginStartup in
            // initializeOcsConnectivity.
            CollaborationPlatform collabPlatform = result.AsyncState as CollaborationPlatform;
            // EndStartup rethrows any startup failure here on a UCMA thread. That is reported like
            // a failed attempt in initializeOcsConnectivity: the parent is told, then Main is
            // released with the success flag false.
            try {
                collabPlatform.EndStartup(result);
            }
            catch (Exception e) {
                String statusDescription = "Error: " + e.Message +
                        (e.InnerException == null ? "" : "InnerException" + e.InnerException.Message);
                Logger.logError(MethodBase.GetCurrentMethod(), statusDescription);
                sendConfigCompleteEvent(ERROR_OCS_SERVER_CONNECTIVITY, statusDescription);
                initializeOcsConnectivityAttemptCompletedEvent.Set();
                return;
            }
            Logger.logInfo(MethodBase.GetCurrentMethod(), "UCMA collaboration platform started");

            // The flag is set before the event at the end is signaled, so Main reads true when it
            // wakes.
            UcmaProxy.ocsConnectivitySuccessfullyInitialized = true;

            // Parent monitoring starts only when a parent launched the process.
            if (!standaloneLaunch) {
                MasterSlaveHandler.Instance.monitorParentProcess(UcmaProxy.property_ocsParentMonitorInterval);
            }

            StatisticReporter.Instance.start(UcmaProxy.property_ocsStatisticsInterval);

            // Main is released before the success event is written to the event pipe.
            initializeOcsConnectivityAttemptCompletedEvent.Set();

            sendConfigCompleteEvent(OK, null);
            Logger.logInfo(MethodBase.GetCurrentMethod(), "Northwind OCSConnector start up is complete");
            InitializationLog.Instance.write("initialize complete " + String.Format("{0:d/M/yyyy HH:mm:ss:fff}", DateTime.Now));
        }

        /// <summary>
        /// Called when cleanup has finished. It starts the asynchronous platform shutdown, and its
        /// exit flag decides whether the process exits afterward.
        /// </summary>
        public void cleanupDone(bool exitRequired)
        {
            shutdownPlatform(exitRequired);
        }

        private void shutdownPlatform(bool exitRequired)
        {
            // Shutdown OCS handling
            _collabPlatform.BeginShutdown(new AsyncCallback(EndPlatformShutdown),
                new ShutdownState(_collabPlatform, exitRequired));
        }

        private void EndPlatformShutdown(IAsyncResult result)
        {
            // If exitRequired, the process exits with code 1. Otherwise a live parent gets the
            // SHUTDOWN_COMPLETE marker and Main is released, while a dead parent makes the process
            // exit with code 0.
            ShutdownState state = result.AsyncState as ShutdownState;
            state.collabPlatform.EndShutdown(result);
            if (state.exitRequired) {
                InitializationLog.Instance.close();
                Environment.Exit(1);
            } else {
                if (MasterSlaveHandler.Instance.isParentProcessAlive()) {
                    Logger.logInfo(MethodBase.GetCurrentMethod(), "The UCMA collaboration platform is now shutdown.");
                    // Resetting the handler lets a later pass shut down again after a restart.
                    RtcShutdownHandler.Instance.resetStatus();
                    Console.WriteLine(UcmaProxy.SHUTDOWN_COMPLETE);
                    shutdownEvent.Set();
                }
                else {
                    InitializationLog.Instance.close();
                    Environment.Exit(0);
                }
            }
        }
        #endregion

        internal static void setTransport()
        {
            // Called by the constructor and again at the start of each connectivity attempt.
            _transportType = (property_ocsTransport.ToLower().Equals("tls")) ? SipTransportType.Tls : SipTransportType.Tcp;
        }

        /// <summary>
        /// Unlike Logger, these lines carry no level digit and pass no level filter. In parent mode
        /// the tag comes first and the timestamp last.
        /// </summary>
        internal static void logMsgLocally(string msg)
        {
            if (standaloneLaunch) {
                Console.WriteLine(DateTime.Now.ToString(DATE_FORMAT) + msg);
            } else {
                Console.WriteLine("[OCSC] " + msg + " - " + DateTime.Now.ToString(DATE_FORMAT));
            }
        }

        /// <summary>
        /// Sends the configuration complete event over the event pipe.
        /// </summary>
        /// <param name="errorCode"> 0 is success, non zero error.  When error, the message will be in description field</param>
        /// <param name="description">the error message if any.</param>
        public void sendConfigCompleteEvent(int errorCode, String description)
        {
            // Failures are also recorded in the support log. eventChannel is created by the
            // constructor, so this requires getInstance to have run.
            if (errorCode != OK) {
                InitializationLog.Instance.write("configuration problem: errorCode=" + errorCode + " desc=" + description);
            }

            String ocsEvent = JsonUtil.serializeToJsonString(new JsonEvent_configComplete(errorCode, description));

            eventChannel.Write(ocsEvent);
        }
    }

    /// <summary>
    /// The fields shared by every JSON event: the event name and the SIP URI it concerns.
    /// </summary>
    [DataContract]
    internal class JsonEventCallback_Base
    {
        [DataMember]
        public String eventName { get; set; }
        [DataMember]
        public String sipUri { get; set; }
    }

    /// <summary>
    /// A support log file in the current directory, created lazily by a double-checked-locking
    /// singleton. close resets the singleton, so the next Instance opens the file again.
    /// </summary>
    internal class InitializationLog
    {
        private static String FILE_NAME = "SupportLog.txt";
        /// <summary>
        /// 20 * 1024 = 20480 bytes. The size is checked only when the file is opened, so the file
        /// can grow past this limit during a run.
        /// </summary>
        private static Int32 MAX_SIZE = 20 * 1024;   // maximum log file size
        /// <summary>
        /// volatile so that the unlocked first null check in Instance sees a fully published
        /// instance.
        /// </summary>
        private static volatile InitializationLog instance;
        private static object syncInstance = new Object();
        private System.IO.StreamWriter writer;
        /// <summary>
        /// After init this becomes "pid=" plus the process ID and a space, and write puts it in
        /// front of every line.
        /// </summary>
        private string pID = "pid=";

        private InitializationLog()
        {
            init();
        }

        private void init()
        {
            String logFile = "";
            try {
                String currentPath = System.Environment.CurrentDirectory;
                logFile = currentPath + "\\" + FILE_NAME;
                if (System.IO.File.Exists(logFile)) {
                    // if exceeded maximum file size, create new file
                    System.IO.FileInfo fi = new System.IO.FileInfo(logFile);
                    // An existing file of at least 20480 bytes is replaced by an empty one. A
                    // smaller file is appended to.
                    if (fi.Length >= MAX_SIZE) {
                        System.IO.File.Delete(FILE_NAME);
                        System.IO.FileStream createFile = System.IO.File.Create(logFile);
                        createFile.Close();
                    }
                }
                else {
                    System.IO.FileStream createFile = System.IO.File.Create(logFile);
                    createFile.Close();
                }
                // Kept open until close. Every write flushes, so lines reach the file immediately.
                writer = System.IO.File.AppendText(logFile);
                Process p = Process.GetCurrentProcess();
                pID += p.Id;
                pID += " ";
                p.Close();
            }
            catch (Exception e) {
                // If opening fails, writer stays null and every write is a no-op.
                Logger.logDebug(MethodBase.GetCurrentMethod(), "Cannot create/open " + logFile + ". " + e.Message);
            }
        }

        public static InitializationLog Instance
        {
            get
            {
                // The second check inside the lock stops two threads that both saw null from
                // creating two instances.
                if (instance == null) {
                    lock (syncInstance) {
                        if (instance == null) {
                            instance = new InitializationLog();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Write and I/O errors are swallowed, so logging to this file never breaks the caller.
        /// </summary>
        public void write(string msg)
        {
            try {
                if (writer != null) {
                    writer.Write(pID);
                    writer.WriteLine(msg);
                    writer.Flush();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Closes the writer and clears the singleton, so the next Instance after a restart builds
        /// a new writer and reapplies the size check.
        /// </summary>
        public void close()
        {
            try {
                if (writer != null) {
                    writer.Close();
                }
            }
            catch (Exception) { }
            // The next use, after a restart, opens the file again.
            instance = null;
        }
    }
}
