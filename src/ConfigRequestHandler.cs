using System;
using System.Threading;
using System.Runtime.Serialization;
using System.Reflection;
using System.DirectoryServices;
using Microsoft.Win32;

namespace OCSConnector
    {
    /// <summary>
    /// This is the handler class for config pipe requests. These are the requests used to configure and control the lifecycle
    /// of the Connector.
    /// </summary>
    internal sealed class ConfigRequestHandler : ServerPipeRequestHandler
        {
        private static readonly ConfigRequestHandler configRequestHandler = new ConfigRequestHandler();

        public ConfigRequestHandler()
            { }

        public static ConfigRequestHandler getInstance()
            {
            return configRequestHandler;
            }

        /// <summary>
        /// Handles the configureConnectorProperties callback. This callback allows the backend to configure the Connector to connect to
        /// the configured Communications Server, and to configure RTC parameters such as rtcPipePoolSize.
        /// </summary>
        /// <param name="jsonParams">The object containing the method parameters serialized in JSON</param>
        /// <returns>The object containing the method return value serialized in JSON</returns>
        public string configureConnectorProperties(string jsonParams)
            {
            JsonMethodParams_configureConnectorProperties methodParams = (JsonMethodParams_configureConnectorProperties) JsonUtil.deserializeFromJsonString(jsonParams, typeof(JsonMethodParams_configureConnectorProperties));

            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                {
                MethodBase me = MethodBase.GetCurrentMethod();
                Logger.logDev(me, "Received request to configure connector with properties ocsHost={0}, ocsPort={1}, ocsTransport={2}, ocsListeningPort={3}, ocsConnectionPoolSize={4}, logLevel={5}, verboseLevel={6}, loadbalanced={7}, autoProvison={8}, parentMonitorInterval={9}, rtcPipePoolSize={10}, terminateConversationsOnShutdown={11}, terminateConversationsOnLogout={12}, terminateSubscriptionsOnLogout={13}, statisticsInterval={14}", 
                        methodParams.ocsHost, methodParams.ocsPort, methodParams.ocsTransport, methodParams.ocsListeningPort, methodParams.ocsConnectionPoolSize, methodParams.logLevel, methodParams.verboseLevel,
                        methodParams.loadBalanced, methodParams.autoProvision,methodParams.ocsParentMonitorInterval, methodParams.rtcPipePoolSize,methodParams.ocsTerminateConversationsOnShutdown, methodParams.ocsTerminateConversationsOnLogout,
                        methodParams.ocsTerminateSubscriptionsOnLogout,methodParams.ocsStatisticsInterval);
                }

			JsonMethodReturnValue_configureConnectorProperties methodReturnValue = new JsonMethodReturnValue_configureConnectorProperties();

			// A requested level of 100 is mapped to Logger.DEVELOPER_DEBUG_LEVEL; any other value is stored as
			// given with no range check.
			UcmaProxy.property_logLevel = (methodParams.logLevel == 100) ? Logger.DEVELOPER_DEBUG_LEVEL : methodParams.logLevel;
			Logger.logLevel = UcmaProxy.property_logLevel;

			UcmaProxy.property_verboseLevel = methodParams.verboseLevel;
			Logger.verboseLevel = UcmaProxy.property_verboseLevel;
			
			UcmaProxy.property_ocsHost = methodParams.ocsHost;
			UcmaProxy.property_ocsPort = methodParams.ocsPort;
			UcmaProxy.property_ocsTransport = methodParams.ocsTransport;
			UcmaProxy.property_ocsListeningPort = methodParams.ocsListeningPort;
			UcmaProxy.property_ocsConnectionPoolSize = methodParams.ocsConnectionPoolSize;
			UcmaProxy.property_loadBalanced = methodParams.loadBalanced;
			UcmaProxy.property_loadBalancerFQDN = methodParams.ocsHost;
			// Must run after ocsHost is known; a null ocsHost makes getDomain throw here, before
			// the pipe manager is created or the thread is started.
			UcmaProxy.property_ocsHostDomain = getDomain(methodParams.ocsHost); 
			UcmaProxy.property_imsubtype= (subType) methodParams.imsubtype;
			UcmaProxy.property_autoProvision = methodParams.autoProvision;
			UcmaProxy.property_ocsParentMonitorInterval = methodParams.ocsParentMonitorInterval;
			UcmaProxy.property_requestPipePoolSize = methodParams.rtcPipePoolSize;
			UcmaProxy.property_terminateConversationsOnShutdown = methodParams.ocsTerminateConversationsOnShutdown;
			UcmaProxy.property_terminateConversationsOnLogout = methodParams.ocsTerminateConversationsOnLogout;
			UcmaProxy.property_terminateSubscriptionsOnLogout = methodParams.ocsTerminateSubscriptionsOnLogout;
			UcmaProxy.property_ocsStatisticsInterval = methodParams.ocsStatisticsInterval;

			// Each call builds a new RtcRequestPipeManager and replaces the previous reference,
			// with the pool size applied before Initialize.
			UcmaProxy.rtcPipeManager = new RtcRequestPipeManager();
			UcmaProxy.rtcPipeManager.setNumberOfPipes(methodParams.rtcPipePoolSize);
            UcmaProxy.rtcPipeManager.Initialize();

            // The reply is returned before version detection and connectivity finish; completion
            // or failure is reported later through the config-complete event.
            Thread continueConfigurationThread=new Thread(this.continueConfiguration);
            continueConfigurationThread.IsBackground=true;
            continueConfigurationThread.Start();

            return JsonUtil.serializeToJsonString(methodReturnValue);
            }
        /// <summary>
        /// Runs on a background thread so the configure request can return at once while version
        /// detection, which may involve LDAP and remote registry calls, and connection setup
        /// continue.
        /// </summary>
        private void continueConfiguration(){
            // using ocsHost, determine sip pool version: 3.5 = OCS 2007 R2, 4.0 = Lync 2010/2013	
            try
                {
                setVersion(UcmaProxy.property_ocsHost); 
                }
            catch (Exception)
                { // intentional to ignore
                }
                    
            // A null version counts as acceptable and lets connectivity start, because detection
            // may fail for lack of privileges; only a detected version outside SUPPORTED_VERSIONS
            // stops configuration.
            if (UcmaProxy.property_version == null || UcmaProxy.SUPPORTED_VERSIONS.Contains(UcmaProxy.property_version))
                {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                    Logger.logDebug(MethodBase.GetCurrentMethod(), "The version of Communications Server detected during startup is: " + ((UcmaProxy.property_version==null)? "unknown": UcmaProxy.property_version));

                // checking to make sure the detected version matches what was installed
                if (UcmaProxy.property_version != null)
                    {
                    // A mismatch only logs a warning; connectivity still starts with the installed
                    // subtype.
                    if (("3.5".Equals(UcmaProxy.property_version) && UcmaProxy.property_imsubtype != subType.OCS_2007_R2)    // Checks to see if OCS 2007 R2 was detected it is not installed
                        || ("4.0".Equals(UcmaProxy.property_version) && UcmaProxy.property_imsubtype != subType.MS_LYNC_2010))    // Checks to see if Lync 2010/2013 was detected it is not installed
                        {
                        Logger.logWarning(MethodBase.GetCurrentMethod(), "Contoso OCSConnector is connected to a different backend server version than what was specified during installation");
                        }
                    } // If property_version==null then getting this version check caught an exception, but that may be because the Connector runs in probe mode which does not have administrator privileges
	            UcmaProxy.getInstance().initializeOcsConnectivity();
                }
            else
                {
                string unsupportedVersionMessage="The version of Communications Server detected is invalid. Version: " + UcmaProxy.property_version;
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                    Logger.logDebug(MethodBase.GetCurrentMethod(), unsupportedVersionMessage);

                // Reports a failed configuration with code 1 instead of connecting, so the backend
                // learns the result asynchronously rather than from the
                // configureConnectorProperties reply.
                UcmaProxy.getInstance().sendConfigCompleteEvent(UcmaProxy.ERROR_INVALID_VERSION, unsupportedVersionMessage);
                }
            }

        /// <summary>
        /// Handles the configureEventChannelClose callback. This callback requests that the event channel be closed, but
        /// only after a minimum delay time.
        /// </summary>
        /// <param name="jsonParams">The object containing the method parameters serialized in JSON</param>
        /// <returns>The object containing the method return value serialized in JSON</returns>
        public string configureEventChannelClose(string jsonParams)
            {
            JsonMethodParams_configureEventChannelClose methodParams = (JsonMethodParams_configureEventChannelClose) JsonUtil.deserializeFromJsonString(jsonParams, typeof(JsonMethodParams_configureEventChannelClose));
            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                {
                MethodBase me = MethodBase.GetCurrentMethod();
                Logger.logDev(me, "Received request to close event channel with minDelaySeconds={0}", methodParams.minDelaySeconds);
                }

            // Return value
            JsonMethodReturnValue_configureEventChannelClose methodReturnValue = new JsonMethodReturnValue_configureEventChannelClose();
            string jsonReturnValue = JsonUtil.serializeToJsonString(methodReturnValue);

            // Blocks the calling request thread for the requested delay before closing; zero
            // closes at once and a negative value makes Thread.Sleep throw. The reply is
            // serialized beforehand but only returned after the pipes are closed.
            Thread.Sleep(1000 * methodParams.minDelaySeconds);
            UcmaProxy.eventChannel.closePipes();

            return jsonReturnValue;
            }

        /// <summary>
        /// Handles the configureConnectorStop callback. This callback is intended to stop the Connector gracefully, performing an orderly shutdown
        /// of all services before exit.
        /// </summary>
        /// <param name="jsonParams">The object containing the method parameters serialized in JSON</param>
        /// <returns>The object containing the method return value serialized in JSON</returns>
        public string configureConnectorStop(string jsonParams)
            {
            JsonMethodParams_configureConnectorStop methodParams = (JsonMethodParams_configureConnectorStop)JsonUtil.deserializeFromJsonString(jsonParams,typeof(JsonMethodParams_configureConnectorStop));
            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
            	{
			    MethodBase me = MethodBase.GetCurrentMethod();
			    Logger.logDev(me, "Received request to stop Connector reason=" + methodParams.reason);
				}

            // Return value
            JsonMethodReturnValue_configureConnectorStop methodReturnValue = new JsonMethodReturnValue_configureConnectorStop();
            string jsonReturnValue = JsonUtil.serializeToJsonString(methodReturnValue);

			// A reason code that is not a defined Command value falls back to SERVICE_SHUTDOWN, so
			// every stop request results in some command.
			if(Enum.IsDefined(typeof(Command), methodParams.reason))
                {
                UcmaProxy.getInstance().setCommandFromBBCS((Command)methodParams.reason);
                }
            else
                {
                UcmaProxy.getInstance().setCommandFromBBCS(Command.SERVICE_SHUTDOWN);
                }

            return jsonReturnValue;
            }
        
         /// <summary>
		/// This method attempts to connect to the OCS LDAP and query for the version of the OCS sip pool used by the Connector.
		/// If an error is occured, an exception will be thrown and will be handled in the ConfigRequestHandler.continueConfiguration() method.
		/// </summary>
        private void setVersion(String host) 
            { 
                
            // Searches the directory of UcmaProxy.domain for the msRTCSIP-Pool object whose
            // dNSHostName equals the configured host.
            String ldapPath = "LDAP://" + UcmaProxy.domain.Name;
            String poolDomain=null; //The pool domain/poolFQDN
            SearchResult results;
            // Both are disposed once the search is done, also when FindOne throws.
            using (DirectoryEntry ldapConnection = new DirectoryEntry(ldapPath))
            using (DirectorySearcher searcher = new DirectorySearcher(ldapConnection))
                {
                // The host is escaped so that characters such as * or ( in it are matched literally
                // instead of changing the filter.
                searcher.Filter = "(&(dNSHostName="+escapeLdapFilterValue(host)+")(objectClass=msRTCSIP-Pool))";
                results = searcher.FindOne();
                }
                
            // Get the pool domain for the server we are using
            if(results!=null)
                {
                if(results.Properties.Contains("msRTCSIP-PoolDomainFQDN"))
                    {
                    // When both attributes exist the pool FQDN is DisplayName + "." + DomainFQDN,
                    // e.g. "pool01" and "example.com" give "pool01.example.com"; this indexer
                    // throws if DisplayName is absent, and continueConfiguration swallows that.
                    poolDomain=results.Properties["msRTCSIP-PoolDisplayName"][0].ToString() + "." + results.Properties["msRTCSIP-PoolDomainFQDN"][0].ToString();
                    }
                else if (results.Properties.Contains("msRTCSIP-PoolDisplayName"))
                    {
                    poolDomain=results.Properties["msRTCSIP-PoolDisplayName"][0].ToString();
                    }
                }
            // If the pool domain could not be found, the version is not determined
            if(poolDomain != null)
                {
                // The version is read from the pool FQDN's remote HKLM, which needs remote
                // registry access; any failure leaves property_version null.
                RegistryKey key=null;
                RegistryKey baseKey=null;
                try
                    {
                    baseKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, poolDomain);
                    // OpenSubKey returns null when the key is absent, so GetValue then throws and
                    // the catch resets the version to null; both keys are closed in finally.
                    key = baseKey.OpenSubKey(@"Software\Microsoft\Real-Time Communications", false);	//get version from OCS registry	
                    UcmaProxy.property_version=(string)key.GetValue("ProductVersion");
                    // ProductVersion is cut to its first three characters so it can be compared
                    // with entries such as "3.5" or "4.0"; for example "4.0.7577.0" becomes "4.0".
                    // A missing value makes the cast yield null and Length throw, which the catch
                    // turns into a null version.
                    if(UcmaProxy.property_version.Length>3)
                        {
	                    UcmaProxy.property_version = UcmaProxy.property_version.Substring(0, 3);
	                    }
                    }	
                catch (Exception e) 
                    {
                    if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                        {
                        Logger.logDebug(MethodBase.GetCurrentMethod(), "There was a problem trying to determine the version of Communications Server during startup: " + e.Message);                
                        }
                    UcmaProxy.property_version = null;
                    } 
                finally
                    {
                    if (key!=null)
                        {
                        key.Close();
                        }
                    if (baseKey!=null)
                        {
                        baseKey.Close();
                        }
                    }
		        }
            }

        private static string escapeLdapFilterValue(string value)
            {
            if (value == null)
                return value;
            // Backslash is escaped first so that the backslashes added for the other characters
            // are not escaped again; for example "a*b" becomes "a\2ab".
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
            }
        
        /*
		 * Gets the domain of the OCS front end from its host name
		 */
        private string getDomain(String ocsHost) 
            {
            // Everything after the first dot is the domain, e.g. "fe1.example.com" gives
            // "example.com". With no dot IndexOf returns -1, so the whole host name is returned.
            int dotIndex = ocsHost.IndexOf(".");
            return ocsHost.Substring(dotIndex+1);   //domain of OCS-FE
            }

        /// <summary>
        /// Handles the configureLog callback. This callback is used to update the log levels at any runtime.
        /// </summary>
        /// <param name="jsonParams">The object containing the method parameters serialized in JSON</param>
        /// <returns>The object containing the method return value serialized in JSON</returns>
        public string configureLog(string jsonParams)
            {
            JsonMethodParams_configureLog methodParams = (JsonMethodParams_configureLog) JsonUtil.deserializeFromJsonString(jsonParams, typeof(JsonMethodParams_configureLog));

			// Logged at the current level before it changes, so whether this line appears depends
			// on the old level.
			if (Logger.logLevel >= Logger.INFO_LEVEL)
                {
                MethodBase me = MethodBase.GetCurrentMethod();
                Logger.logInfo(me, "Received request to configure Log: level={0}, verboseLevel={1}", methodParams.logLevel, methodParams.verboseLevel);
                }

            // Same 100-to-DEVELOPER_DEBUG_LEVEL mapping as in configureConnectorProperties; the two must stay in
            // step.
            UcmaProxy.property_logLevel = (methodParams.logLevel == 100) ? Logger.DEVELOPER_DEBUG_LEVEL : methodParams.logLevel;
            Logger.logLevel = UcmaProxy.property_logLevel;

            UcmaProxy.property_verboseLevel = methodParams.verboseLevel;
            Logger.verboseLevel = UcmaProxy.property_verboseLevel; 

            // Return value
            JsonMethodReturnValue_configureLog methodReturnValue = new JsonMethodReturnValue_configureLog();
            return JsonUtil.serializeToJsonString(methodReturnValue);
            }
             
        /// <summary>
        /// Data contract for configureConnectorProperties; member names must match the JSON keys
        /// the backend sends, and absent keys take their defaults (null, 0 or false).
        /// </summary>
        [DataContractAttribute]
        private class JsonMethodParams_configureConnectorProperties {
            [DataMember] public string  ocsHost { get; set; }
            [DataMember] public int     ocsPort { get; set; }
            /// <summary>
            /// Cast directly to subType without checking that the value is defined.
            /// </summary>
            [DataMember] public int     imsubtype { get; set; }
            [DataMember] public bool    autoProvision { get; set; }
            [DataMember] public string  ocsTransport { get; set; }
            [DataMember] public int     ocsListeningPort { get; set; }
            [DataMember] public int     ocsConnectionPoolSize { get; set; }
            [DataMember] public int     logLevel { get; set; }
            [DataMember] public int     verboseLevel { get; set; }
            [DataMember] public int     rtcPipePoolSize { get; set; }
            [DataMember] public bool    loadBalanced { get; set; }
            [DataMember] public int     ocsParentMonitorInterval { get; set; }
            [DataMember] public bool    ocsTerminateConversationsOnShutdown { get; set; }
            [DataMember] public bool    ocsTerminateConversationsOnLogout { get; set; }
            [DataMember] public bool    ocsTerminateSubscriptionsOnLogout { get; set; }
            [DataMember] public int     ocsStatisticsInterval { get; set; }
            }
        [DataContractAttribute]
        private class JsonMethodReturnValue_configureConnectorProperties {}

        [DataContractAttribute]
        private class JsonMethodParams_configureEventChannelClose {
            [DataMember] public int minDelaySeconds { get; set; }
            }
        [DataContractAttribute]
        private class JsonMethodReturnValue_configureEventChannelClose {}

        [DataContractAttribute]
        private class JsonMethodParams_configureConnectorStop {
            [DataMember]
            public int reason { get; set; }
            }
        [DataContractAttribute]
        private class JsonMethodReturnValue_configureConnectorStop {}

        [DataContractAttribute]
        private class JsonMethodParams_configureLog {
            [DataMember] public int     logLevel { get; set; }
            [DataMember] public int     verboseLevel { get; set; }
            }
        [DataContractAttribute]
        private class JsonMethodReturnValue_configureLog {}
        }
    }
