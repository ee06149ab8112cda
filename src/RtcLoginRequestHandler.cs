/*
 * Logs a user into the communications server and relays that user's presence, containers, watchers
 * and contact groups as JSON events. login parses a JSON request and checks the password with
 * LogonUser. It then finds the account in Active Directory: the current domain, then the global
 * catalog, then, if enabled, user forests matched by SID in the resource forest. Only then does it
 * start asynchronous endpoint establishment, and it returns a JSON reply at once.
 * EndpointEstablishCompleted caches the endpoint, wires the notification handlers and reports
 * endpointEstablished or endpointFailed with the request's reqId. Each handler turns UCMA data
 * into JSON written to UcmaProxy.eventChannel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;
using Microsoft.Rtc.Collaboration.Presence;

using System.IO;
using Microsoft.Rtc.Collaboration.ContactsGroups;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;


namespace OCSConnector
{
    /// <summary>
    /// Process-wide singleton reached through Instance. It keeps no per-user state of its own:
    /// established endpoints live in RtcRequestHandler's cache, and each callback finds its user
    /// through the sender, the async state or a PresenceNotificationReceivedHandler.
    /// </summary>
    class RtcLoginRequestHandler
    {
        /// <summary>
        /// Lock object used only by Instance, for the guarded second null check during first
        /// creation.
        /// </summary>
        private static Object syncRoot = new Object();
        /// <summary>
        /// volatile so that a thread taking the unlocked path in Instance reads the reference
        /// written under the lock rather than a stale null.
        /// </summary>
        private static volatile RtcLoginRequestHandler instance;

        

        /// <summary>
        /// Win32 LogonUserW import; SetLastError makes the failure code available through
        /// Marshal.GetLastWin32Error. Authenticate is the caller in this class, and it uses only
        /// the boolean result and closes the token it gets back.
        /// </summary>
        [DllImport("ADVAPI32.dll", EntryPoint = "LogonUserW", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        /// <summary>
        /// Private, so the only instance is the one built by Instance.
        /// </summary>
        private RtcLoginRequestHandler()
        {
        }

        /// <summary>
        /// Double-checked lazy creation. The unlocked null test keeps later calls lock-free. The
        /// test is repeated inside the lock because two threads can both see null before either
        /// takes it; without the second test each would build its own handler.
        /// </summary>
        public static RtcLoginRequestHandler Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new RtcLoginRequestHandler();
                    }
                }
                return instance;
            }
        }

        #region login and helper classes

        /// <summary>
        /// Error codes placed in JsonMethodException_Base replies and endpointFailed events. 10-16
        /// are authentication failures (mapped from AuthenticationFailureReason in
        /// EndpointEstablishCompleted), 20 is a timeout, 21 a duplicate login, 30 a generic
        /// RealTimeException, 40 an InvalidOperationException, 60 an OperationFailureException,
        /// 70-71 registration failures, and 80 a server that
        /// UcmaUtil.isCommunicationsServerSupported rejects.
        /// </summary>
        private const int ENDPOINT_ERROR_AUTHENTICATION_NONE = 10;
        private const int ENDPOINT_ERROR_AUTHENTICATION_NO_AUTHORITY = 11;
        private const int ENDPOINT_ERROR_AUTHENTICATION_INVALID_CREDS = 12;
        private const int ENDPOINT_ERROR_AUTHENTICATION_MISSING_CREDS = 13;
        private const int ENDPOINT_ERROR_AUTHENTICATION_NO_COMMON_PROTOCOL = 14;
        private const int ENDPOINT_ERROR_AUTHENTICATION_SKEWED_CLOCK = 15;
        private const int ENDPOINT_ERROR_AUTHENTICATION_UNCHALLENGE_SERV = 16;
        private const int ENDPOINT_TIMED_OUT = 20;
        private const int ENDPOINT_ERROR_ALREADY_LOGGED_IN = 21;
        private const int ENDPOINT_ERROR_REAL_TIME_EXCEPTION = 30;
        private const int ENDPOINT_ERROR_INVALID_OPERATION = 40;
        private const int ENDPOINT_ERROR_OPERATION_FAILURE = 60;
        private const int ENDPOINT_ERROR_REGISTER_FAILURE = 70;
        private const int ENDPOINT_ERROR_REGISTER_USER_NOT_ENABLED = 71;
        private const int ENDPOINT_ERROR_UNSUPPORTED_SERVER = 80;

        /// <summary>
        /// Request body for login; sipUri and reqId come from JsonRtcPayload_Base. availability
        /// plays no part in the credential check. It travels in EstablishUserEndpointState and
        /// becomes the first published user state in PresenceSubscribeCompleted.
        /// </summary>
        [DataContract]
        class JsonMethodParams_login : JsonRtcPayload_Base
        {
            [DataMember]
            public string userName { get; set; }

            [DataMember]
            public string userPassword { get; set; }

            [DataMember]
            public string userDomain { get; set; }

            [DataMember]
            public int availability { get; set; }
        }

        /// <summary>
        /// Synchronous success reply of login. It only echoes sipUri and reqId; the outcome of
        /// establishment arrives later as an endpointEstablished or endpointFailed event carrying
        /// the same reqId.
        /// </summary>
        [DataContract]
        class JsonMethodReturnValue_login : JsonRtcPayload_Base
        {
            public JsonMethodReturnValue_login(string sipUri, int reqId)
            {
                this.sipUri = sipUri;
                this.reqId = reqId;
            }
        }


        /// <summary>
        /// Async state handed to BeginEstablish and passed on unchanged to the presence subscribe
        /// and publish calls. Each completion callback can therefore recover the endpoint, the
        /// reqId for its events and the availability requested at login.
        /// </summary>
        private class EstablishUserEndpointState
        {
            public ExtUserEndpoint userEndpoint { get; set; }
            public int initialAvailability { get; set; }
            public int reqId { get; set; }

            public EstablishUserEndpointState(ExtUserEndpoint userEndpoint, int reqId, int availability)
            {
                this.userEndpoint = userEndpoint;
                this.reqId = reqId;
                this.initialAvailability = availability;
            }
        }

        /// <summary>
        /// Success event written by EndpointEstablishCompleted. reqId matches the login request,
        /// and displayName is the endpoint's OwnerDisplayName.
        /// </summary>
        [DataContract]
        class JsonEvent_endpointEstablished : JsonEventCallback_Base
        {
            [DataMember]
            public int reqId { get; set; }

            [DataMember]
            public string displayName { get; set; }

            public JsonEvent_endpointEstablished(string sipUri, int reqId, string displayName)
            {
                eventName = "endpointEstablished";
                this.sipUri = sipUri;
                this.reqId = reqId;
                this.displayName = displayName;
            }
        }

        /// <summary>
        /// Failure event for establishment. errorCode and errorText are inherited and are filled in
        /// by EndpointEstablishCompleted after construction.
        /// </summary>
        [DataContract]
        class JsonEvent_endpointFailed : JsonEventAsyncException
        {
            public JsonEvent_endpointFailed(string sipUri, int reqId)
                : base(sipUri, reqId)
            {
                eventName = "endpointFailed";
            }
        }

        /// <summary>
        /// Written by UserEndpoint_StateChanged when an endpoint reaches Terminated outside
        /// shutdown or logout, right after the endpoint is removed from the cache.
        /// </summary>
        [DataContract]
        class JsonEvent_endpointTerminated : JsonEventCallback_Base
        {
            public JsonEvent_endpointTerminated(string sipUri)
            {
                eventName = "endpointTerminated";
                this.sipUri = sipUri;
            }
        }

        /// <summary>
        /// Own-presence event built from LocalOwnerPresence category notifications and from
        /// PresenceQueryComplete. Fields that the handler does not fill stay null.
        /// </summary>
        [DataContract]
        class JsonEvent_selfPresence : JsonEventCallback_Base
        {
            [DataMember]
            public uint userStateAvailability { get; set; }

            [DataMember]
            public string stateActivity { get; set; }

            [DataMember]
            public string customActivity { get; set; }

            [DataMember]
            public string displayName { get; set; }

            [DataMember]
            public string personalNote { get; set; }

            [DataMember]
            public string oofNote { get; set; }

            /// <summary>
            /// Holds "true", "false" or null. null remains when no aggregateMachineState category
            /// in the batch was parsed.
            /// </summary>
            [DataMember]
            public string isMostRecentlyActive { get; set; }

            public JsonEvent_selfPresence(string sipUri)
            {
                eventName = "selfPresence";
                this.sipUri = sipUri;
            }
        }

        /// <summary>
        /// Describes the owner's access containers. Each Container carries an id and the SIP URIs
        /// explicitly allowed in it. The two default fields name the containers whose
        /// AllowedSourceNetworks is Federated or SameEnterprise.
        /// </summary>
        [DataContract]
        class JsonEvent_containers : JsonEventCallback_Base
        {
            [DataContract]
            public class Container
            {
                [DataMember]
                public int id { get; set; }

                [DataMember]
                public List<string> members { get; set; }  // SIP URIs

                public Container(int id)
                {
                    this.id = id;
                    this.members = new List<string>();
                }

                /// <summary>
                /// Keeps the caller's list reference, so later changes to that list show up in this
                /// container.
                /// </summary>
                public Container(int id, List<string> members)
                {
                    this.id = id;
                    this.members = members;
                }
            }

            [DataMember]
            public List<Container> containers { get; set; }

            /// <summary>
            /// Stays 0 when no container in the notification carries the matching source network.
            /// </summary>
            [DataMember]
            public int defaultSameEnterpriseContainer { get; set; }

            [DataMember]
            public int defaultFederatedContainer { get; set; }

            public JsonEvent_containers(string sipUri)
            {
                eventName = "containers";
                this.sipUri = sipUri;
                this.containers = new List<Container>();
            }
        }

        /// <summary>
        /// Lists who watches the owner's presence; this event is sent only when a notification
        /// holds at least one watcher.
        /// </summary>
        [DataContract]
        class JsonEvent_subscribers : JsonEventCallback_Base
        {
            [DataContract]
            public class Subscriber
            {
                [DataMember]
                public string contactUri { get; set; }

                [DataMember]
                public bool isAcknowledged { get; set; }

                public Subscriber(string contactUri, bool isAcknowledged)
                {
                    this.contactUri = contactUri;
                    this.isAcknowledged = isAcknowledged;
                }
            }

            [DataMember]
            public List<Subscriber> subscribers { get; set; }

            public JsonEvent_subscribers(string sipUri)
            {
                eventName = "subscribers";
                this.sipUri = sipUri;
                this.subscribers = new List<Subscriber>();
            }
        }

        /// <summary>
        /// Contact-list event. With fullList true it carries the whole list; otherwise it is a
        /// partial update tagged with the notification's DeltaNumber.
        /// </summary>
        [DataContract]
        class JsonEvent_contactGroup : JsonEventCallback_Base
        {
            [DataContract]
            public class Contact
            {
                [DataMember]
                public string operation { get; set; }

                [DataMember]
                public string uri { get; set; }

                /// <summary>
                /// Private yet still emitted, because DataContractSerializer writes members marked
                /// DataMember whatever their access. It is set from a tag="true" marker in the
                /// contact's extension XML.
                /// </summary>
                [DataMember]
                private bool alertEnabled { get; set; }

                [DataMember]
                public int[] groupIds { get; set; }

                public Contact(string operation, string uri, bool alertEnabled, int[] groupIds)
                {
                    this.operation = operation;
                    this.uri = uri;
                    this.alertEnabled = alertEnabled;
                    this.groupIds = groupIds;
                }
            }

            [DataMember]
            public List<Contact> contacts { get; set; }

            [DataContract]
            public class Group
            {
                [DataMember]
                public string operation { get; set; }

                [DataMember]
                public string name { get; set; }

                [DataMember]
                public int id { get; set; }

                /// <summary>
                /// Filled from the group's raw GroupData string, not from a parsed field.
                /// </summary>
                [DataMember]
                public string externalUri { get; set; }

                public Group(string operation, string name, int id, string externalUri)
                {
                    this.operation = operation;
                    this.name = name;
                    this.id = id;
                    this.externalUri = externalUri;
                }
            }

            [DataMember]
            public List<Group> groups { get; set; }

            [DataMember]
            public bool fullList { get; set; }

            [DataMember]
            public int deltaNumber { get; set; }

            public JsonEvent_contactGroup(string sipUri, bool fullList, int deltaNumber)
            {
                eventName = "contactGroup";
                this.sipUri = sipUri;
                this.fullList = fullList;
                this.deltaNumber = deltaNumber;
                this.contacts = new List<Contact>();
                this.groups = new List<Group>();
            }

        }

        /// <summary>
        /// Remote-presence event holding one User per target in a notification batch, addressed to
        /// the watching owner in sipUri.
        /// </summary>
        [DataContract]
        class JsonEvent_userPresence : JsonEventCallback_Base
        {
            [DataContract]
            public class User
            {
                [DataMember]
                public string uri { get; set; }

                [DataMember]
                public string displayName { get; set; }

                [DataMember]
                public uint userStateAvailability { get; set; }

                [DataMember]
                public string stateActivity { get; set; }

                [DataMember]
                public string customActivity { get; set; }

                [DataMember]
                public string location { get; set; }

                [DataMember]
                public string personalNote { get; set; }

                [DataMember]
                public string oofNote { get; set; }

                [DataMember]
                public string homePhone { get; set; }

                [DataMember]
                public string mobilePhone { get; set; }

                [DataMember]
                public string workPhone { get; set; }

                [DataMember]
                public string otherPhone { get; set; }

                [DataMember]
                public string sourceNetwork { get; set; }

                [DataMember]
                public string iconUri { get; set; }

                public User(string uri)
                {
                    this.uri = uri;
                    // No need to initialize all data members (by calling multi-argument constructor): 
                    // just let them default to null, which is what the multi-argument constructor would do
                }

            }

            [DataMember]
            public List<User> users { get; set; }

            public JsonEvent_userPresence(string sipUri)
            {
                eventName = "userPresence";
                this.sipUri = sipUri;
                this.users = new List<User>();
            }
        }

        /// <summary>
        /// Returns JSON at once: either the success echo or a JsonMethodException_Base naming the
        /// first check that failed. The checks run in order: password via Authenticate, account and
        /// SIP address in Active Directory, SIP address equality, and no lingering cached endpoint.
        /// Endpoint establishment starts only when all of them pass, and its outcome arrives later
        /// as an event. Each failure path increments FAILED_LOGIN once; success is counted in
        /// EndpointEstablishCompleted.
        /// </summary>
        public string login(string jsonParams)
        {
            // The debug log below shows user name, domain, SIP URI and availability, but not the
            // password.
            JsonMethodParams_login jmpCredentials = (JsonMethodParams_login)JsonUtil.deserializeFromJsonString(jsonParams, typeof(JsonMethodParams_login));

            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                Logger.logDev(MethodBase.GetCurrentMethod(), "Received request to login with parameters userName={0}, userDomain={1}, sipUri={2}, availability={3}",
                    jmpCredentials.userName, jmpCredentials.userDomain, jmpCredentials.sipUri, jmpCredentials.availability);

            // Prepared as the success reply up front. Each failure branch overwrites it, so if
            // nothing fails the caller gets this echo while establishment is still running.
            string jmrv = new JsonMethodReturnValue_login(jmpCredentials.sipUri, jmpCredentials.reqId).serializeToJsonString();

            {
                // Send the authentication request to the user's domain Controller 
                if (Authenticate(jmpCredentials.userName, Marshal.StringToHGlobalAnsi(jmpCredentials.userPassword), jmpCredentials.userDomain))
                {
                    // Settings point the endpoint at the configured server host and port. They are
                    // built before the directory lookup but used only if it succeeds. The password
                    // was copied into unmanaged memory for Authenticate, which zeroes and frees
                    // that copy itself.
                    UserEndpointSettings settings = new UserEndpointSettings(jmpCredentials.sipUri, UcmaProxy.property_ocsHost, UcmaProxy.property_ocsPort);

                    // Both values are escaped before going into the LDAP filter, so characters
                    // such as * or ( become hex escapes and match literally. The filter requires a
                    // single entry whose account name and primary SIP address both match.
                    DirectorySearcher ds = new DirectorySearcher("(&(SAMAccountName=" + escapeLdapFilterValue(jmpCredentials.userName) 
                        + ")(msRTCSIP-PrimaryUserAddress=" + escapeLdapFilterValue(jmpCredentials.sipUri) + "))");
                    SearchResult sr = null;
                    bool found = false;
                    PropertyCollection properties = null;

                    try
                    {

                        // A DirectorySearcher created without a search root searches the domain of
                        // the current process context.
                        sr = ds.FindOne();

                        if (sr != null)
                        {
                            properties = sr.GetDirectoryEntry().Properties;
                            found = true;
                        }
                        else
                        {
                            Logger.logDebug(MethodBase.GetCurrentMethod(), "Unable to find userName={0} in current domain in AD. Trying to search global catalog", jmpCredentials.userName);

                            
                            // Fallback for accounts outside the current domain: the forest's
                            // global catalog is searched with the same filter.
                            Forest forest = Forest.GetCurrentForest();
                            GlobalCatalog gc = forest.FindGlobalCatalog();

                            
                            ds = gc.GetDirectorySearcher();
                            ds.Filter = "(&(SAMAccountName=" + escapeLdapFilterValue(jmpCredentials.userName) + ")(msRTCSIP-PrimaryUserAddress=" + escapeLdapFilterValue(jmpCredentials.sipUri) + "))";
                            sr = ds.FindOne();

                            if (sr != null)
                            {
                                properties = sr.GetDirectoryEntry().Properties;
                                found = true;
                            }
                            else if (UcmaProxy.property_resourceForestEnabled)
                            {
                                // Reached only when resource-forest support is configured.
                                // properties is set by reference, and found takes the method's
                                // result, which is true only when the entry found there also
                                // carries the requested SIP address.
                                found = FindUserByResourceForestLogic(ref jmpCredentials, ref properties);
                            }
                            
                                            

                            if (!found)
                                Logger.logDebug(MethodBase.GetCurrentMethod(), "Unable to find userName={0} in global catalog in AD. Unable to authenticate the user", jmpCredentials.userName);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from the searches is only logged. found keeps its value,
                        // and without a hit the request falls through to the Couldn't find user
                        // reply.
                        if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                            Logger.logDebug(MethodBase.GetCurrentMethod(), "There was a problem trying to authenticate the user: " + ex.Message);
                    }


                    // Complete the authentication and move on to establishing the user endpoint
                    if (found)
                    {
                        // Without this attribute, the reply is UserNotEnabledException with code
                        // 71.
                        if (properties.Contains("msRTCSIP-PrimaryUserAddress"))
                        {
                            string primaryUserAddress = properties["msRTCSIP-PrimaryUserAddress"].Value.ToString();
                            Logger.logDebug(MethodBase.GetCurrentMethod(), "msRTCSIP-PrimaryUserAddress: " + primaryUserAddress);

                            
                            // Letter case is ignored. Any other difference yields
                            // UserNotAuthorizedException with code 12, and no endpoint is created.
                            if (String.Compare(jmpCredentials.sipUri, primaryUserAddress, true) == 0)
                            {
                                // Check to see if we are already logged-in, and logout if that's the case
                                if (RtcRequestHandler.Instance.getCachedUserEndpoint(jmpCredentials.sipUri) != null)
                                {
                                    // go ahead and logout user that was not logged out properly
                                    RtcRequestHandler.Instance.logout("{\"sipUri\":\"" + escapeJsonStringValue(jmpCredentials.sipUri) + "\",\"confirmationRequired\":false,\"reqId\":" + jmpCredentials.reqId + "}");
                                }

                                // Make sure that there is no UserEndpoint object remaining in the cache so that we can create a new one
                                if (RtcRequestHandler.Instance.getCachedUserEndpoint(jmpCredentials.sipUri) != null)
                                {
                                    // Reached when the forced logout above, sent as hand-built
                                    // JSON with confirmationRequired false, did not remove the
                                    // cached endpoint. escapeJsonStringValue keeps quotes or
                                    // backslashes in the SIP URI from breaking that JSON. Login
                                    // stops here with code 21 rather than creating a second
                                    // endpoint for the same URI.
                                    JsonMethodException_Base jmexbLoggedIn = new JsonMethodException_Base(jmpCredentials.sipUri, jmpCredentials.reqId, "AlreadyLoggedInException", ENDPOINT_ERROR_ALREADY_LOGGED_IN, "login attempted for already logged in user");
                                    jmrv = jmexbLoggedIn.serializeToJsonString();
                                    StatisticReporter.Instance.incrementStatistic(Statistics.FAILED_LOGIN);
                                    return jmrv;
                                }

                                // Explicit credentials are attached only when the configured
                                // transport is tcp, compared after ToLower. For any other
                                // transport, the settings carry no credential from this request.
                                if (UcmaProxy.property_ocsTransport.ToLower().Equals("tcp"))
                                {
                                    settings.Credential = new System.Net.NetworkCredential(jmpCredentials.userName, jmpCredentials.userPassword, jmpCredentials.userDomain);
                                }

                                // Cleared after its last use in the NetworkCredential above, so
                                // the deserialized request object no longer holds the password.
                                jmpCredentials.userPassword = null;

                                // Created on the shared collaboration platform. It is not cached
                                // yet; that happens only after establishment succeeds.
                                ExtUserEndpoint extUserEndpoint = new ExtUserEndpoint(UcmaProxy._collabPlatform, settings);

                                (extUserEndpoint.InnerEndpoint as SipEndpoint).RegistrationStateChanged += new EventHandler<RegistrationStateChangedEventArgs>(SipEndpoint_RegistrationStateChanged);
                                // Both handlers are attached before BeginEstablish so that state
                                // changes during establishment reach them. The registration
                                // handler only logs, and the state handler acts on Terminated.
                                extUserEndpoint.StateChanged += new EventHandler<LocalEndpointStateChangedEventArgs>(UserEndpoint_StateChanged);

                                try
                                {
                                    // reqId is associated with the login request and corresponds to the ID
                                    // that will be in the endpointEstablished callback event.
                                    extUserEndpoint.BeginEstablish(EndpointEstablishCompleted, new EstablishUserEndpointState(extUserEndpoint, jmpCredentials.reqId, jmpCredentials.availability));
                                }
                                catch (InvalidOperationException ex)
                                {
                                    if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                                    {
                                        Logger.logDebug(MethodBase.GetCurrentMethod(),
                                            "A User Endpoint for URI: {0} could NOT be established. InvalidOperationException msg: {1}, inner exception: {2}",
                                            extUserEndpoint.OwnerUri, ex.Message, ex.InnerException != null ? ex.InnerException.Message : "none");
                                    }

                                    // BeginEstablish refused synchronously. Code 40 and the
                                    // exception message go back in the reply, and
                                    // EndpointEstablishCompleted does not run for this attempt.
                                    JsonMethodException_Base jmexb = new JsonMethodException_Base(jmpCredentials.sipUri, jmpCredentials.reqId, "InvalidOperationException", ENDPOINT_ERROR_INVALID_OPERATION, ex.Message);
                                    jmrv = jmexb.serializeToJsonString();
                                    StatisticReporter.Instance.incrementStatistic(Statistics.FAILED_LOGIN);
                                }


                            }
                            else
                            {
                                // The directory entry's SIP address differs from the one
                                // requested.
                                JsonMethodException_Base jmexb = new JsonMethodException_Base(jmpCredentials.sipUri, jmpCredentials.reqId, "UserNotAuthorizedException", ENDPOINT_ERROR_AUTHENTICATION_INVALID_CREDS, "login attempted on unmatched SIP address");
                                jmrv = jmexb.serializeToJsonString();
                                StatisticReporter.Instance.incrementStatistic(Statistics.FAILED_LOGIN);
                            }
                        }
                        else
                        {
                            // The entry exists but has no msRTCSIP-PrimaryUserAddress.
                            JsonMethodException_Base jmexb = new JsonMethodException_Base(jmpCredentials.sipUri, jmpCredentials.reqId, "UserNotEnabledException", ENDPOINT_ERROR_REGISTER_USER_NOT_ENABLED, "login attempted for a user not enabled for communications");
                            jmrv = jmexb.serializeToJsonString();
                            StatisticReporter.Instance.incrementStatistic(Statistics.FAILED_LOGIN);
                        }

                    }
                    else
                    {
                        // There was some failure
                        JsonMethodException_Base jmexb = new JsonMethodException_Base(jmpCredentials.sipUri, jmpCredentials.reqId, "UserNotAuthorizedException", ENDPOINT_ERROR_AUTHENTICATION_NO_AUTHORITY, "Couldn't find user in Active Directory");
                        // Authenticate succeeded, but no directory search produced an entry, or a
                        // search threw. The code is 11, the same as for a failed password; only
                        // the message differs.
                        jmrv = jmexb.serializeToJsonString();
                        StatisticReporter.Instance.incrementStatistic(Statistics.FAILED_LOGIN);
                    }
                    
                }
                else
                {
                    // There was some authentication failure
                    JsonMethodException_Base jmexb = new JsonMethodException_Base(jmpCredentials.sipUri, jmpCredentials.reqId, "UserNotAuthorizedException", ENDPOINT_ERROR_AUTHENTICATION_NO_AUTHORITY, "User is not an authorized Active Directory user");
                    // LogonUser rejected the name, password or domain; no directory search is
                    // made.
                    jmrv = jmexb.serializeToJsonString();
                    StatisticReporter.Instance.incrementStatistic(Statistics.FAILED_LOGIN);
                }
            }
            // jmrv is now either the success echo, with the establishment outcome still to come as
            // an event, or one of the exception replies above.
            return jmrv;
        }

        /// <summary>
        /// Resource-forest lookup. For each configured user forest, it finds accounts with the
        /// requested SAMAccountName in that forest's global catalog. It then searches the current
        /// forest's global catalog for an entry whose msRTCSIP-OriginatorSid equals that account's
        /// objectSid. It returns true only when that entry's primary SIP address equals sipUri,
        /// ignoring case. properties can be set even when the result is false.
        /// </summary>
        private bool FindUserByResourceForestLogic(ref JsonMethodParams_login jmpCredentials, ref PropertyCollection properties)
        {
            
            bool result = false;
           

            DirectorySearcher ds;

            SearchResult sr = null;

            GlobalCatalog gc;

                       
            SearchResultCollection src = null;

            // The three configuration arrays are read by the same index i: forest name, bind
            // account and bind password.
            for(int i = 0; i < UcmaProxy.property_userForestDomainsList.Length; i++)
            {

                // Entries equal to "AD:" are skipped without any search.
                if (UcmaProxy.property_userForestDomainsList[i] != "AD:")
                {
                    try
                    {


                        // Binds to the user forest by name with the configured account, not with
                        // the caller's credentials.
                        DirectoryContext dc = new DirectoryContext(DirectoryContextType.Forest,
                            UcmaProxy.property_userForestDomainsList[i], UcmaProxy.property_userForestUserList[i], UcmaProxy.property_userForestPasswordList[i]);

                        Logger.logDebug(MethodBase.GetCurrentMethod(), "Attempting to search within the user forest: " + dc.Name);

                        Forest forest = Forest.GetForest(dc);

                        gc = forest.FindGlobalCatalog();

                        Logger.logDebug(MethodBase.GetCurrentMethod(), "Using global catalog: " + gc.Name);

                        ds = gc.GetDirectorySearcher();
                        // Only the escaped account name is matched here; the SIP address is
                        // checked on the resource-forest entry found below. FindAll can return
                        // several accounts with that name, and each is tried in turn.
                        ds.Filter = "SAMAccountName=" + escapeLdapFilterValue(jmpCredentials.userName);

                        src = ds.FindAll();

                        if (src.Count > 0)
                        {
                            Logger.logDev(MethodBase.GetCurrentMethod(), "The search for SAMAccountName=" + jmpCredentials.userName + " resulted in " + src.Count + " matches" );

                            // The resource forest is the one this process runs in. Its global
                            // catalog is looked up once for each user forest that had matches.
                            Forest resourceForest = Forest.GetCurrentForest();

                            Logger.logDebug(MethodBase.GetCurrentMethod(), "Attempting to search within the resource forest: " + resourceForest.Name);

                            gc = resourceForest.FindGlobalCatalog();
                            ds = gc.GetDirectorySearcher();

                            Logger.logDebug(MethodBase.GetCurrentMethod(), "Using global catalog: " + gc.Name);


                            foreach (SearchResult s in src)
                            {
                                // objectSid is read as raw binary and converted by
                                // SecurityIdentifier into its string form, so it can be compared
                                // in an LDAP filter.
                                byte[] sidBytes = (byte[])s.GetDirectoryEntry().Properties["objectSid"].Value;

                                SecurityIdentifier sid = new SecurityIdentifier(sidBytes, 0);

                                // The SID string form consists of the letter S, digits and
                                // hyphens, so it goes into the filter unescaped.
                                ds.Filter = "msRTCSIP-OriginatorSid=" + sid.ToString();


                                Logger.logDev(MethodBase.GetCurrentMethod(), "LDAP search filter for resource forest config: " + ds.Filter);

                                sr = ds.FindOne();

                                // The first resource-forest entry that has a primary SIP address
                                // ends the scan of this forest's matches, whether or not its
                                // address equals the requested one.
                                if (sr != null && sr.Properties.Contains("msRTCSIP-PrimaryUserAddress"))
                                {
                                    Logger.logDev(MethodBase.GetCurrentMethod(), "Found msRTCSIP-PrimaryUserAddress: " + sr.GetDirectoryEntry().Properties["msRTCSIP-PrimaryUserAddress"].Value.ToString());

                                    // Assigned before the address check, so properties can hold a
                                    // non-matching entry. The caller uses it only when the result
                                    // is true.
                                    properties = sr.GetDirectoryEntry().Properties;

                                    if (sr.GetDirectoryEntry().Properties["msRTCSIP-PrimaryUserAddress"].Value.ToString().Equals(
                                        jmpCredentials.sipUri, StringComparison.OrdinalIgnoreCase))
                                    {
                                        result = true;

                                        Logger.logDebug(MethodBase.GetCurrentMethod(), "Verified the account and SIP URI ownership");


                                    }

                                    Logger.logDebug(MethodBase.GetCurrentMethod(), "Found user in resource forest by msRTCSIP-OriginatorSid");
                                    break;
                                }
                            }

                        }
                        else
                            Logger.logWarning(MethodBase.GetCurrentMethod(), "Unable to find userName={0} in forest {1}", jmpCredentials.userName, dc.Name);



                    }
                    catch (Exception ex)
                    {
                        if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                            Logger.logDebug(MethodBase.GetCurrentMethod(), "There was a exception trying to find the user using resource forest topology logic: " + ex.Message);

                        // An exception in this forest counts as no match, and the loop moves on to
                        // the next configured forest.
                        result = false;
                    }
                    finally
                    {
                        // The results of this forest's search are released before the next one.
                        if (src != null)
                            src.Dispose();
                        src = null;
                    }
                }


                // Stops at the first forest that verified the SIP address; later forests are not
                // contacted.
                if (result)
                    break;




            }

            return result;

        }


        /// <summary>
        /// Diagnostic only: logs each SIP registration state and reason, and does nothing during
        /// shutdown.
        /// </summary>
        void SipEndpoint_RegistrationStateChanged(object sender, RegistrationStateChangedEventArgs regStateChangedEventArgs)
        {
            if (RtcShutdownHandler.Instance.isShuttingDown())
                return;

            SipEndpoint sipEndpoint = sender as SipEndpoint;

            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                Logger.logDev(MethodBase.GetCurrentMethod(), "{0} RegistrationStateChangedEvent: State={1}, Reason={2}",
                    sipEndpoint.Uri,
                    regStateChangedEventArgs.State,
                    regStateChangedEventArgs.Reason);
        }

        /// <summary>
        /// Internal and static, so no handler instance is needed to attach it. It returns early
        /// during shutdown or while the endpoint is logging out. Any other change to Terminated
        /// removes the endpoint from RtcRequestHandler's cache and writes an endpointTerminated
        /// event; other states are only logged.
        /// </summary>
        internal static void UserEndpoint_StateChanged(object sender, LocalEndpointStateChangedEventArgs e)
        {
            if (RtcShutdownHandler.Instance.isShuttingDown())
                return;

            
            ExtUserEndpoint uep = sender as ExtUserEndpoint;
            if (uep.isLoggingOut())
                return;

            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                Logger.logDev(MethodBase.GetCurrentMethod(), "{0} LocalEndpointStateChangedEvent: State={1}",
                    uep.OwnerUri,
                    e.State);

            if (e.State == LocalEndpointState.Terminated)
            {
                RtcRequestHandler.Instance.removeCachedUserEndpoint(uep.OwnerUri);
                JsonEvent_endpointTerminated jre = new JsonEvent_endpointTerminated(uep.OwnerUri);
                string jreString = jre.serializeToJsonString();
                UcmaProxy.eventChannel.Write(jreString);
            }
        }

        /// <summary>
        /// Completion of the BeginEstablish call started in login. On success it checks the server,
        /// registers the instant-message call handler, caches the endpoint, starts the
        /// self-presence and contact-group subscriptions and remote-presence handling, and then
        /// reports endpointEstablished. Each expected UCMA exception type maps to one error
        /// constant, and the finally block writes one endpointFailed event and counts FAILED_LOGIN.
        /// </summary>
        private void EndpointEstablishCompleted(IAsyncResult result)
        {
            EstablishUserEndpointState establishState = result.AsyncState as EstablishUserEndpointState;
            ExtUserEndpoint uep = establishState.userEndpoint;

            // ex is set only by the catch blocks that use the shared failure report in finally.
            // exText is not assigned in this method, so the event text is the exception message.
            Exception ex = null;
            string exText = null;
            int exErrCode = 0;
            try
            {
                // EndEstablish rethrows any failure of the establishment, which the catch blocks
                // below translate into error codes.
                SipResponseData sipResData = uep.EndEstablish(result);

                // A server that UcmaUtil rejects is handled by its own catch block, which also
                // terminates the endpoint.
                if (!UcmaUtil.isCommunicationsServerSupported(sipResData))
                    throw new CommunicationsServerNotSupportedException();


                // We register in RtcCallConversationRequestHandler because we need to have access to the session object
                uep.RegisterForIncomingCall<InstantMessagingCall>(RtcCallConversationRequestHandler.Endpoint_CallReceived);
                
                // Note that the processing of Endpoint_CallReceived occurs on a separate thread, that's why we need to 
                // have a mechanism to access the already-established UserEndpoint
                RtcRequestHandler.Instance.addCachedUserEndPoint(uep.OwnerUri, uep);

                ((SipEndpoint)uep.InnerEndpoint).IsEndpointThrottled = false;
                // The same SIP endpoint Uuid is compared in
                // LocalOwnerPresence_CategoryNotificationReceived to decide whether this endpoint
                // is the most recently active one.
                string uuid = ((SipEndpoint)uep.InnerEndpoint).Uuid;
                if (Logger.isLogEnabled(Logger.DEBUG_LEVEL) && (Logger.isVerboseEnabled(Logger.VERBOSE_HIGH)))
                    Logger.logDebug(MethodBase.GetCurrentMethod(),
                        "A User Endpoint owned by URI: {0} is now established and registered. EndpointId={1}, SipEndpoint.Uuid={2}",
                        uep.OwnerUri, uep.InnerEndpoint.Id, uuid);


                // initialize and subscribe to the local presence
                LocalOwnerPresence lop = uep.LocalOwnerPresence;
                // Handlers are attached before BeginSubscribe so the notifications produced by the
                // subscription reach them.
                lop.CategoryNotificationReceived += new EventHandler<Microsoft.Rtc.Collaboration.Presence.CategoryNotificationEventArgs>(LocalOwnerPresence_CategoryNotificationReceived);
                lop.ContainerNotificationReceived += new EventHandler<Microsoft.Rtc.Collaboration.Presence.ContainerNotificationEventArgs>(LocalOwnerPresence_ContainerNotificationReceived);
                lop.SubscriberNotificationReceived += new EventHandler<Microsoft.Rtc.Collaboration.Presence.SubscriberNotificationEventArgs>(LocalOwnerPresence_SubscriberNotificationReceived);
                // establishState is passed on so PresenceSubscribeCompleted can publish the
                // availability chosen at login; publishing waits until the subscription completes.
                lop.BeginSubscribe(PresenceSubscribeCompleted, establishState);
                if (Logger.isLogEnabled(Logger.DEBUG_LEVEL) && (Logger.isVerboseEnabled(Logger.VERBOSE_HIGH)))
                    Logger.logDebug(MethodBase.GetCurrentMethod(), "Beginning the subscription for {0}'s presence notifications.", uep.OwnerUri);

                // Subscribe to the ContactGroup notification
                ContactGroupServices cgs = uep.ContactGroupServices;
                cgs.NotificationReceived += new EventHandler<ContactGroupNotificationEventArgs>(CGNotificationReceived);
                // The ContactGroupServices object is its own async state, so
                // ContactGroupSubscriptionCompleted can call EndSubscribe on it.
                cgs.BeginSubscribe(ContactGroupSubscriptionCompleted, cgs);

                // Register for remote presence notification
                PresenceNotificationReceivedHandler pnr = new PresenceNotificationReceivedHandler(uep.OwnerUri);
                // A separate handler object per endpoint carries the owner URI into each remote
                // presence event it writes.
                uep.RemotePresence.PresenceNotificationReceived += pnr.RemotePresence_PresenceNotificationReceived;

                uep.ConferenceInvitationReceived += RtcCallConversationRequestHandler.Endpoint_ConferenceInvitationReceived;

                // Written after all handlers and subscriptions have been started; those
                // subscriptions can still complete afterwards.
                JsonEvent_endpointEstablished jree = new JsonEvent_endpointEstablished(uep.OwnerUri, establishState.reqId, uep.OwnerDisplayName);
                string jreString = jree.serializeToJsonString();
                UcmaProxy.eventChannel.Write(jreString);

                StatisticReporter.Instance.incrementStatistic(Statistics.SUCCESSFUL_LOGIN);
            }
            catch (CommunicationsServerNotSupportedException ex_)
            {
                // Unsupported server, reported here with code 80. ex stays null on this path, so
                // the finally block adds no second event.
                JsonEvent_endpointFailed jref = new JsonEvent_endpointFailed(uep.OwnerUri, establishState.reqId);
                jref.errorCode = ENDPOINT_ERROR_UNSUPPORTED_SERVER;
                jref.errorText = exText == null ? ex_.Message : exText;
                string jrefString = jref.serializeToJsonString();
                UcmaProxy.eventChannel.Write(jrefString);

                // Terminate endpoint so we don't keep the unsupported conn to the server
                IAsyncResult termRes = uep.BeginTerminate(null,null);
                // EndTerminate waits for termination to finish. The endpoint was never cached,
                // because the server check ran before caching.
                uep.EndTerminate(termRes);
            }
            catch (OperationFailureException ex_)
            {
                if (Logger.logLevel >= Logger.WARNING_LEVEL)
                {
                    Logger.logWarning(MethodBase.GetCurrentMethod(),
                        "A User Endpoint for URI: {0} could NOT be established. OperationFailureException msg: {1}, FailureReason: {2}, inner exception: {3}",
                        uep.OwnerUri, ex_.Message, ex_.FailureReason, ex_.InnerException != null ? ex_.InnerException.Message : "none");
                }

                ex = ex_;
                exErrCode = ENDPOINT_ERROR_OPERATION_FAILURE;
            }
            catch (RegisterException ex_)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                {
                    Logger.logDebug(MethodBase.GetCurrentMethod(),
                        "A User Endpoint for URI: {0} could NOT be established. RegisterException msg: {1} ErrorCode={2}, ErrorText={3}, DeregisterReason={4}",
                        uep.OwnerUri, ex_.Message, ex_.ResponseData.ResponseCode, ex_.ResponseData.ResponseText, ex_.DeregisterReason);
                }

                ex = ex_;
                exErrCode = ENDPOINT_ERROR_REGISTER_FAILURE;
                // A registration refused with diagnostic error code 4005 is reported as code 71
                // instead of 70.
                if (ex_.DiagnosticInformation.ErrorCode == 4005)
                    exErrCode = ENDPOINT_ERROR_REGISTER_USER_NOT_ENABLED;
            }
            catch (AuthenticationException ex_)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                {
                    Logger.logDebug(MethodBase.GetCurrentMethod(),
                        "A User Endpoint for URI: {0} could NOT be established. AuthenticationException msg: {1}, inner exception: {2}",
                        uep.OwnerUri, ex_.Message, ex_.InnerException != null ? ex_.InnerException.Message : "none");
                }

                ex = ex_;

                // Initial value; the switch below always assigns, and its default case gives 10
                // for None or any reason not listed.
                exErrCode = ENDPOINT_ERROR_AUTHENTICATION_NO_AUTHORITY;

                // Maps each failure reason to a constant: for example, InvalidCredential gives 12,
                // NoServiceIdentity 15 and NoServiceCertificate 16.
                switch (ex_.FailureReason)
                {
                    case AuthenticationFailureReason.AuthenticationSchemeDisabled:
                        exErrCode = ENDPOINT_ERROR_AUTHENTICATION_NO_AUTHORITY;
                        break;

                    case AuthenticationFailureReason.InvalidCredential:
                        exErrCode = ENDPOINT_ERROR_AUTHENTICATION_INVALID_CREDS;
                        break;

                    case AuthenticationFailureReason.MissingCredential:
                        exErrCode = ENDPOINT_ERROR_AUTHENTICATION_MISSING_CREDS;
                        break;

                    case AuthenticationFailureReason.NoCommonProtocol:
                        exErrCode = ENDPOINT_ERROR_AUTHENTICATION_NO_COMMON_PROTOCOL;
                        break;

                    case AuthenticationFailureReason.NoServiceCertificate:
                        exErrCode = ENDPOINT_ERROR_AUTHENTICATION_UNCHALLENGE_SERV;
                        break;

                    case AuthenticationFailureReason.NoServiceIdentity:
                        exErrCode = ENDPOINT_ERROR_AUTHENTICATION_SKEWED_CLOCK;
                        break;

                    case AuthenticationFailureReason.None:
                    default:
                        exErrCode = ENDPOINT_ERROR_AUTHENTICATION_NONE;
                        break;
                }
            }
            catch (OperationTimeoutException ex_)
            {
                if (Logger.logLevel >= Logger.WARNING_LEVEL)
                {
                    Logger.logWarning(MethodBase.GetCurrentMethod(),
                        "A User Endpoint for URI: {0} could NOT be established. OperationTimeoutException msg: {1}, inner exception: {2}",
                        uep.OwnerUri, ex_.Message, ex_.InnerException != null ? ex_.InnerException.Message : "none");
                }

                ex = ex_;
                exErrCode = ENDPOINT_TIMED_OUT;
            }
            catch (RealTimeException ex_)
            {
                if (Logger.logLevel >= Logger.WARNING_LEVEL)
                {
                    Logger.logWarning(MethodBase.GetCurrentMethod(),
                        "A User Endpoint for URI: {0} could NOT be established. RealTimeException msg: {1}, inner exception: {2}",
                        uep.OwnerUri, ex_.Message, ex_.InnerException != null ? ex_.InnerException.Message : "none");
                }

                ex = ex_;
                exErrCode = ENDPOINT_ERROR_REAL_TIME_EXCEPTION;
            }
            catch (InvalidOperationException ex_)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                {
                    Logger.logDebug(MethodBase.GetCurrentMethod(),
                        "A User Endpoint for URI: {0} could NOT be established. InvalidOperationException msg: {1}, inner exception: {2}",
                        uep.OwnerUri, ex_.Message, ex_.InnerException != null ? ex_.InnerException.Message : "none");
                }

                ex = ex_;
                exErrCode = ENDPOINT_ERROR_INVALID_OPERATION;
            }
            finally
            {
                // Runs on every path. A failure event is written only when a catch above recorded
                // ex, so success and the unsupported-server path send nothing here.
                if (ex != null)
                {
                    JsonEvent_endpointFailed jref = new JsonEvent_endpointFailed(uep.OwnerUri, establishState.reqId);
                    jref.errorCode = exErrCode;
                    jref.errorText = exText == null ? ex.Message : exText;
                    string jrefString = jref.serializeToJsonString();
                    UcmaProxy.eventChannel.Write(jrefString);

                    StatisticReporter.Instance.incrementStatistic(Statistics.FAILED_LOGIN);
                }
            }

        }		// endpointEstablishCompleted

        /// <summary>
        /// Turns a batch of the owner's own published categories into one selfPresence event. It
        /// reads state in container 2 with instance 0 or 1 (availability and activity), other state
        /// instances in container 2 (for the most-recently-active flag), contactCard in container 0
        /// instance 0 (display name) and note in container 400. Empty or unparsable state and
        /// contactCard categories are skipped, an empty note clears both notes, and the event is
        /// sent even if nothing was filled in.
        /// </summary>
        private void LocalOwnerPresence_CategoryNotificationReceived(object sender, Microsoft.Rtc.Collaboration.Presence.CategoryNotificationEventArgs e)
        {
            LocalOwnerPresence lop = sender as LocalOwnerPresence;

            // Uuid of this process's own SIP endpoint, compared below with the endpointId of an
            // aggregateMachineState.
            string uuid = ((SipEndpoint)lop.SubscriberEndpoint.InnerEndpoint).Uuid;

            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                Logger.logDev(MethodBase.GetCurrentMethod(), "Received {0} presence category notifications for {1}",
                    e.CategoryList.Count, lop.SubscriberEndpoint.OwnerUri);

            JsonEvent_selfPresence jsp = new JsonEvent_selfPresence(lop.SubscriberEndpoint.OwnerUri);
            jsp.isMostRecentlyActive = null;        // so that it won't be serialized

            foreach (PresenceCategoryWithMetaData catWithMetaData in e.CategoryList)
            {
                #region process category type "state" and Container "2" (pertaining to the user)

                // If several matching state categories arrive in one batch, the later one
                // overwrites availability and activity.
                if (catWithMetaData.Name.Equals("state") && catWithMetaData.ContainerId == 2
                    && (catWithMetaData.InstanceId == 1 || catWithMetaData.InstanceId == 0))
                {
                    // load it into an old-school MicrosoftState and examine the data
                    string rawXml = catWithMetaData.CreateInnerDataXml();
                    if (rawXml == null || rawXml.Trim().Length == 0)      // Enumerate all
                    {
                        logCategory(MethodBase.GetCurrentMethod(), false, catWithMetaData);
                        continue;
                    }
                    else
                        logCategory(MethodBase.GetCurrentMethod(), true, catWithMetaData);


                    StringReader sr = new StringReader(rawXml);
                    // In this branch the state is read only for availability and activity,
                    // whatever derived type it deserializes to.
                    XmlSerializer ser = new XmlSerializer(typeof(stateType)); // or as required
                    stateType md = null;
                    try
                    {
                        md = (stateType)ser.Deserialize(sr);
                    }
                    catch (InvalidOperationException ioe)
                    {
                        // Ignore for now, there seams to be a bug with RoamingSelfState that can be handled by making this late-binding catch
                        if (Logger.logLevel >= Logger.WARNING_LEVEL)
                            Logger.logWarning("    InvalidOperationException encountered while processing state data: " + ioe.Message + ", rawXml = " + rawXml);
                        continue;
                    }


                    // store state Availability
                    uint availability = md.availability;
                    jsp.userStateAvailability = availability;

                    string activityStr = null;
                    string customActivityStr = null;
                    if (md.activity != null)
                    {
                        // Activities are walked in order, and activityStr takes each token in
                        // turn, so the last one wins. The loop stops early once some custom text
                        // with LCID 1033 has been found. For example, [away, busy with custom
                        // text] gives busy and its text, while [busy with custom text, away] stops
                        // at busy.
                        foreach (activityType at in md.activity)
                        {
                            activityStr = at.token;

                            if (at.custom != null)
                            {
                                foreach (LCIDType lcidtype in at.custom)
                                {
                                    // Only the custom text whose LCID is 1033 is taken; entries
                                    // with other LCIDs are ignored.
                                    if (lcidtype.LCID == 1033)
                                    {
                                        customActivityStr = lcidtype.Value;
                                        break;
                                    }
                                }
                            }

                            if (activityStr != null && customActivityStr != null)
                                break;      // Break out if we have created some activity data both "official" and "custom"
                        }



                        // process state Activity (for all endpoints and the stored custom activity if there was one
                        jsp.stateActivity = activityStr;
                        jsp.customActivity = customActivityStr;
                    }


                    if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                        Logger.logDev("    Availability for {0} received: {1}, activityStr={2}, customActivityStr={3}",
                            lop.SubscriberEndpoint.OwnerUri, availability, activityStr, customActivityStr);

                }

                #endregion process category type "state" and Container "2" (pertaining to the user)


                #region process category type "state" and Container "2" (aggregateMachineState)

                else if (catWithMetaData.Name.Equals("state") && catWithMetaData.ContainerId == 2)
                {
                    // load it into an old-school MicrosoftState and examine the data
                    string rawXml = catWithMetaData.CreateInnerDataXml();
                    if (rawXml == null || rawXml.Trim().Length == 0)      // Enumerate all
                    {
                        logCategory(MethodBase.GetCurrentMethod(), false, catWithMetaData);
                        continue;
                    }
                    else
                        logCategory(MethodBase.GetCurrentMethod(), true, catWithMetaData);


                    StringReader sr = new StringReader(rawXml);
                    XmlSerializer ser = new XmlSerializer(typeof(stateType)); // or as required
                    stateType md = null;
                    try
                    {
                        md = (stateType)ser.Deserialize(sr);
                    }
                    catch (InvalidOperationException ioe)
                    {
                        // Ignore for now, there seams to be a bug with RoamingSelfState that can be handled by making this late-binding catch
                        if (rawXml.Contains("aggregateMachineState"))
                            if (Logger.logLevel >= Logger.WARNING_LEVEL)
                                Logger.logWarning("    InvalidOperationException encountered while processing aggregateMachineState data: " + ioe.Message + ", rawXml = " + rawXml);
                    }

                    // A failed parse leaves md null, which is not an aggregateMachineState, so the
                    // flag stays unset.
                    if (md is aggregateMachineState)
                    {
                        string endpointId = (md as aggregateMachineState).endpointId;
                        // Case-insensitive: this endpoint counts as most recently active only when
                        // its Uuid equals the endpointId reported in the aggregate machine state.
                        jsp.isMostRecentlyActive = String.Compare(uuid, endpointId, true) == 0 ? "true" : "false";
                        // Also stored per owner URI in RtcRequestHandler, alongside the copy sent
                        // in this event.
                        RtcRequestHandler.Instance.setMostRecentlyActiveTable(lop.SubscriberEndpoint.OwnerUri, jsp.isMostRecentlyActive);
                    }
                }

                #endregion process category type "state" and Container "2" (aggregateMachineState)


                #region process category type "contactCard" and Container "0"

                // Custom contactCard are the default, initial contactCard either set by us, or by the client... to find out the identity of the user
                else if (catWithMetaData.Name.Equals("contactCard") && catWithMetaData.ContainerId == 0
                    && catWithMetaData.InstanceId == 0)
                {
                    // load it into an old-school MicrosoftState and examine the data
                    string rawXml = catWithMetaData.CreateInnerDataXml();
                    if (rawXml == null || rawXml.Trim().Length == 0)      // Enumerate all
                    {
                        logCategory(MethodBase.GetCurrentMethod(), false, catWithMetaData);
                        continue;
                    }
                    else
                        logCategory(MethodBase.GetCurrentMethod(), true, catWithMetaData);

                    StringReader sr = new StringReader(rawXml);
                    XmlSerializer ser = new XmlSerializer(typeof(contactCardType)); // or as required
                    contactCardType cct = null;
                    try
                    {
                        cct = (contactCardType)ser.Deserialize(sr);
                    }
                    catch (InvalidOperationException ioe)
                    {
                        // Ignore for now, there seams to be a bug with RoamingSelfState that can be handled by making this late-binding catch
                        if (Logger.logLevel >= Logger.WARNING_LEVEL)
                            Logger.logWarning("    InvalidOperationException encountered while processing contactCard data: " + ioe.Message + ", rawXml = " + rawXml);
                        continue;
                    }

                    string displayName = null;

                    // Each level is checked for null or emptiness before indexing. Only the first
                    // identity's first display name is used, trimmed.
                    if (cct.identity != null && cct.identity.Length > 0 && cct.identity[0].name != null && cct.identity[0].name.displayName != null && cct.identity[0].name.displayName.Length > 0)
                    {
                        displayName = cct.identity[0].name.displayName[0].Value.Trim();
                        jsp.displayName = displayName;

                        if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                            Logger.logDev("    Display name for {0} received: {1}", lop.SubscriberEndpoint.OwnerUri, displayName);
                    }
                    else
                    {
                        if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                            Logger.logDev("    Display name not found");
                    }
                }

                #endregion process category type "contactCard" and Container "0"


                #region process category type "note" and Container "400" (pertaining to the user)

                else if (catWithMetaData.Name.Equals("note") && catWithMetaData.ContainerId == 400)
                {
                    // Logged as processed before the emptiness test, because an empty note is
                    // acted on below.
                    logCategory(MethodBase.GetCurrentMethod(), true, catWithMetaData);

                    // load it into an old-school MicrosoftState and examine the data
                    string rawXml = catWithMetaData.CreateInnerDataXml();
                    // Both notes become empty strings rather than null, so the cleared value is
                    // sent.
                    if (rawXml == null || rawXml.Trim().Length == 0)      // Enumerate all
                    {
                        // Must clear the personal note if it has been removed
                        jsp.personalNote = "";
                        jsp.oofNote = "";
                        if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                            Logger.logDev("    Empty note data for {0} received", lop.SubscriberEndpoint.OwnerUri);
                    }
                    else
                    {
                        StringReader sr = new StringReader(rawXml);
                        XmlSerializer ser = new XmlSerializer(typeof(noteType)); // or as required
                        noteType nt = null;
                        try
                        {
                            nt = (noteType)ser.Deserialize(sr);
                        }
                        catch (InvalidOperationException ioe)
                        {
                            // Ignore for now, there seams to be a bug with RoamingSelfState that can be handled by making this late-binding catch
                            if (Logger.logLevel >= Logger.WARNING_LEVEL)
                                Logger.logWarning("    InvalidOperationException encountered while processing note data: " + ioe.Message + ", rawXml = " + rawXml);
                            continue;
                        }


                        // Body entries are matched by type, ignoring case. Entries of other types
                        // are skipped, a later entry of the same type overwrites an earlier one,
                        // and a null Value becomes an empty string.
                        if (nt.body != null)
                        {
                            for (int i = 0; i < nt.body.Length; i++)
                            {
                                if (nt.body[i].type.ToLower().Equals("personal"))
                                {
                                    jsp.personalNote = nt.body[i].Value == null ? "" : nt.body[i].Value;
                                    if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                                        Logger.logDev("    Personal note for {0} received: {1}", lop.SubscriberEndpoint.OwnerUri, jsp.personalNote);

                                }
                                else if (nt.body[i].type.ToLower().Equals("oof"))
                                {
                                    jsp.oofNote = nt.body[i].Value == null ? "" : nt.body[i].Value;
                                    if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                                        Logger.logDev("    OOF note for {0} received: {1}", lop.SubscriberEndpoint.OwnerUri, jsp.oofNote);
                                }
                            }
                        }
                    }
                }

                #endregion process category type "note" and Container "400" (pertaining to the user)
                else
                    if (Logger.isLogEnabled(Logger.DEBUG_LEVEL) && (Logger.isVerboseEnabled(Logger.VERBOSE_ULTRA)))
                        logCategory(MethodBase.GetCurrentMethod(), false, catWithMetaData);

            }

            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                Logger.logDev(MethodBase.GetCurrentMethod(), "{0} local endpoint isMostRecentlyActive: {1}", lop.SubscriberEndpoint.OwnerUri, jsp.isMostRecentlyActive);

            // One event per notification batch, even when no category was recognised; it is
            // counted as a PRESENCE_NOTIF statistic.
            string jspString = jsp.serializeToJsonString();
            UcmaProxy.eventChannel.Write(jspString);

            StatisticReporter.Instance.incrementStatistic(Statistics.PRESENCE_NOTIF);

        }

        /// <summary>
        /// Logs a category's metadata and XML only when the configured level equals
        /// DEVELOPER_DEBUG_LEVEL exactly, not when it is merely at or above it. processed false
        /// adds the SKIPPED: prefix.
        /// </summary>
        private static void logCategory(MethodBase mb, bool processed, PresenceCategoryWithMetaData category)
        {
            if (UcmaProxy.property_logLevel == Logger.DEVELOPER_DEBUG_LEVEL)
            {
                string rawXml = category.CreateInnerDataXml();
                Logger.logDev(mb, (processed ? "" : "SKIPPED: ") + "Category name: " + category.Name + ", Container id: " + category.ContainerId + ", InstanceId: " + category.InstanceId + ", version: " + category.Version + ", PublishTime: " + category.PublishTime + ", Expires: " + category.Expires + "\n    rawXml=" + rawXml);
            }
        }

        /// <summary>
        /// Turns the owner's container memberships into one containers event. Every container is
        /// listed with its allowed subscriber URIs, and those open to federated or same-enterprise
        /// sources are recorded as defaults.
        /// </summary>
        private void LocalOwnerPresence_ContainerNotificationReceived(object sender, Microsoft.Rtc.Collaboration.Presence.ContainerNotificationEventArgs e)
        {
            LocalOwnerPresence lop = sender as LocalOwnerPresence;

            JsonEvent_containers jc = new JsonEvent_containers(lop.SubscriberEndpoint.OwnerUri);

            foreach (ContainerMembership containerMembership in e.ContainerList)
            {

                if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                    Logger.logDev(MethodBase.GetCurrentMethod(), "Container " + containerMembership.ContainerId + " contains " + containerMembership.AllowedSubscribers.Count + " subscribers, " +
                        containerMembership.AllowedSipDomains.Count + " domains" +
                        (containerMembership.AllowedSourceNetworks == SourceNetwork.Federated ? ". This is the default container for sourceNetwork=Federated" : "") +
                        (containerMembership.AllowedSourceNetworks == SourceNetwork.SameEnterprise ? ". This is the default container for sourceNetwork=SameEnterprise" : ""));

                // If two containers carry the same source network, the last one in the list
                // becomes the default.
                if (containerMembership.AllowedSourceNetworks == SourceNetwork.Federated)
                    jc.defaultFederatedContainer = containerMembership.ContainerId;

                else if (containerMembership.AllowedSourceNetworks == SourceNetwork.SameEnterprise)
                    jc.defaultSameEnterpriseContainer = containerMembership.ContainerId;

                JsonEvent_containers.Container jc_container = new JsonEvent_containers.Container(containerMembership.ContainerId);

                if (containerMembership.AllowedSubscribers.Count > 0)
                {
                    string s = "";
                    foreach (RealTimeAddress rtaddr in containerMembership.AllowedSubscribers)
                    {
                        jc_container.members.Add(rtaddr.Uri);
                        s = s + rtaddr.Uri + ", ";
                    }
                    if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                        Logger.logDev("    members (AllowedSubscribers): " + s);
                }
                // Containers without allowed subscribers are still added, with an empty members
                // list.
                jc.containers.Add(jc_container);

            }

            string jcString = jc.serializeToJsonString();
            UcmaProxy.eventChannel.Write(jcString);

            StatisticReporter.Instance.incrementStatistic(Statistics.PRESENCE_NOTIF);
        }

        /**
         * This event is received when a subscribes to a user's presence
         */
        private void LocalOwnerPresence_SubscriberNotificationReceived(object sender, SubscriberNotificationEventArgs e)
        {
            // An empty watcher list sends nothing; otherwise each watcher's Id and acknowledgement
            // flag are passed on. No statistic is counted here.
            if (e.WatcherList.Count > 0)
            {
                LocalOwnerPresence lop = sender as LocalOwnerPresence;

                JsonEvent_subscribers js = new JsonEvent_subscribers(lop.SubscriberEndpoint.OwnerUri);
                foreach (Subscriber subscriber in e.WatcherList)
                {
                    if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                        Logger.logDev(MethodBase.GetCurrentMethod(), "Owner Uri=" + lop.SubscriberEndpoint.OwnerUri + ", Subscriber=" + subscriber.Id + ", acknowledged=" + subscriber.IsAcknowledged);

                    js.subscribers.Add(new JsonEvent_subscribers.Subscriber(subscriber.Id, subscriber.IsAcknowledged));
                }

                string jsString = js.serializeToJsonString();
                UcmaProxy.eventChannel.Write(jsString);
            }
        }

        /// <summary>
        /// Second step after establishment: it ends the self-presence subscription, then publishes
        /// the initial presence. A failure in EndSubscribe or in starting the publish is only
        /// logged; endpointEstablished has already been sent by then.
        /// </summary>
        private void PresenceSubscribeCompleted(IAsyncResult result)
        {
            EstablishUserEndpointState establishState = result.AsyncState as EstablishUserEndpointState;
            UserEndpoint uep = establishState.userEndpoint;

            LocalOwnerPresence lop = uep.LocalOwnerPresence;

            try
            {
                lop.EndSubscribe(result);

                List<PresenceCategory> pcl = new List<PresenceCategory>();

                
                // User state built with String.Format from the availability in the login request,
                // with an empty string as the second argument.
                pcl.Add(new CustomPresenceCategory("state", String.Format(RtcPresenceRequestHandler._userStateXml,
                    establishState.initialAvailability, "")));
                // Machine state with the fixed value 3500, the same number the PIDF mapping in
                // this class uses for Online.
                pcl.Add(new CustomPresenceCategory("state", String.Format(RtcPresenceRequestHandler._machineStateXml,
                    3500, "")));
                // Device category identifying this SIP endpoint by its Uuid and URI.
                pcl.Add(new CustomPresenceCategory("device", String.Format(RtcPresenceRequestHandler._deviceXML,
                   ((SipEndpoint)uep.InnerEndpoint).Uuid, ((SipEndpoint)uep.InnerEndpoint).Uri
                   )));


                // All three categories go out in one publish call, and the same state object
                // continues on to PublishPresenceCompleted.
                lop.BeginPublishPresence(pcl, PublishPresenceCompleted, establishState);
            }
            catch (Exception ex)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                {
                    Logger.logDebug(MethodBase.GetCurrentMethod(), "Presence for URI {0} could NOT be subscribed or published. {1}: {2}, inner exception: {3}",
                        uep.OwnerUri, ex.GetType(), ex.Message, ex.InnerException == null ? "none" : ex.InnerException.Message);
                }
            }
        }

        /// <summary>
        /// Last step of the self-presence chain: it ends the publish and logs the outcome. Failures
        /// are not reported to the client.
        /// </summary>
        private void PublishPresenceCompleted(IAsyncResult result)
        {
            EstablishUserEndpointState establishState = result.AsyncState as EstablishUserEndpointState;
            UserEndpoint uep = establishState.userEndpoint;
            LocalOwnerPresence lop = uep.LocalOwnerPresence;

            try
            {
                lop.EndPublishPresence(result);

                if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                    Logger.logDev(MethodBase.GetCurrentMethod(), "Presence state has been published for {0}", uep.OwnerUri);
            }
            catch (Exception ex)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                {
                    Logger.logDebug(MethodBase.GetCurrentMethod(), "Presence for URI {0} could NOT be published. {1}: {2}, inner exception: {3}",
                        uep.OwnerUri, ex.GetType(), ex.Message, ex.InnerException == null ? "none" : ex.InnerException.Message);
                }
            }
        }

        /// <summary>
        /// Ends the contact-group subscription; failures are only logged. The notifications
        /// themselves arrive through CGNotificationReceived.
        /// </summary>
        private void ContactGroupSubscriptionCompleted(IAsyncResult asyncResult)
        {
            ContactGroupServices cgs = asyncResult.AsyncState as ContactGroupServices;
            try
            {
                cgs.EndSubscribe(asyncResult);
            }
            catch (Exception ex)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                {
                    Logger.logDebug(MethodBase.GetCurrentMethod(), "Contact/group subscription by URI {0} was not successful. {1}: {2}, inner exception: {3}",
                        cgs.SubscriberEndpoint == null ? "unknown" : cgs.SubscriberEndpoint.OwnerUri, ex.GetType(), ex.Message, ex.InnerException == null ? "none" : ex.InnerException.Message);
                }
            }
        }

        /// <summary>
        /// Turns a contact-group notification into one contactGroup event. It also subscribes to
        /// the presence of every contact the notification adds, so their presence later arrives
        /// through PresenceNotificationReceivedHandler.
        /// </summary>
        private void CGNotificationReceived(object sender, ContactGroupNotificationEventArgs e)
        {
            ContactGroupServices cgs = sender as ContactGroupServices;
            string sipUri = cgs.SubscriberEndpoint.OwnerUri;

            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                Logger.logDev(MethodBase.GetCurrentMethod(), "Got {0} notification of ContactGroup for {1}",
                    e.IsFullNotification ? "full" : "partial", sipUri);
            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                Logger.logDev(MethodBase.GetCurrentMethod(), "Delta Number for this notification for {0} = {1}", sipUri, e.DeltaNumber);

            // fullList and DeltaNumber are copied from the notification unchanged.
            JsonEvent_contactGroup cge = new JsonEvent_contactGroup(sipUri, e.IsFullNotification, e.DeltaNumber);

            List<RemotePresentitySubscriptionTarget> newRPSTs = new List<RemotePresentitySubscriptionTarget>();

            // pass on the Contacts details
            foreach (NotificationItem<Contact> nic in e.Contacts)
            {
                string op = mapPublishOperationToString(nic.Operation);
                if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                    Logger.logDev(MethodBase.GetCurrentMethod(), "Contact {0} for {1}: uri = {2}, groupIds = {3}", op, sipUri, nic.Item.Uri, RtcRequestHandler.formatForConsoleWrite(nic.Item.GroupIds));
                // alertEnabled is true when the contact's extension text contains tag="true"
                // anywhere, found by plain substring search.
                cge.contacts.Add(new JsonEvent_contactGroup.Contact(op, nic.Item.Uri, nic.Item.ContactExtension.Contains("tag=\"true\"") ? true : false, nic.Item.GroupIds));

                // Only Add items become presence targets; Update and Delete items change no
                // subscription here.
                if (nic.Operation == PublishOperation.Add)
                {
                    RemotePresentitySubscriptionTarget target = new RemotePresentitySubscriptionTarget(nic.Item.Uri);
                    newRPSTs.Add(target);
                }
            }

            if (newRPSTs.Count > 0)
            {
                try
                {
                    // All new targets go in one call, with the endpoint as async state for
                    // SubscribeToRemoteUsersCompleted. An ArgumentException is dropped without
                    // logging; other exceptions are logged at debug level.
                    cgs.SubscriberEndpoint.RemotePresence.BeginAddTargets(newRPSTs, SubscribeToRemoteUsersCompleted, cgs.SubscriberEndpoint);
                }
                catch (ArgumentException) { /* eat this exception, apparently some users don't exist, don't care about logging the exception if one happens */}
                catch (Exception ex)
                {
                    if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                    {
                        Logger.logDebug(MethodBase.GetCurrentMethod(), "Contact/group add targets by URI {0} was not successful. {1}: {2}, inner exception: {3}",
                            cgs.SubscriberEndpoint == null ? "unknown" : cgs.SubscriberEndpoint.OwnerUri, ex.GetType(), ex.Message, ex.InnerException == null ? "none" : ex.InnerException.Message);
                    }
                }
            }


            // pass on the Groups details
            foreach (NotificationItem<Group> nig in e.Groups)
            {
                string op = mapPublishOperationToString(nig.Operation);
                // GroupData is passed through unparsed as externalUri.
                string gd = nig.Item.GroupData;
                if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                    Logger.logDev(MethodBase.GetCurrentMethod(), "Group {0} for {1}: name={2}, groupId={3}, externalUri={4}", op, sipUri, nig.Item.Name, nig.Item.GroupId, gd);
                cge.groups.Add(new JsonEvent_contactGroup.Group(op, nig.Item.Name, nig.Item.GroupId, gd));
            }

            string cgeString = cge.serializeToJsonString();
            UcmaProxy.eventChannel.Write(cgeString);
        }

        /// <summary>
        /// Maps the three known operations to their names and anything else to Unknown; for
        /// example, PublishOperation.Delete gives Delete.
        /// </summary>
        private string mapPublishOperationToString(PublishOperation op)
        {
            string result = null;

            switch (op)
            {
                case PublishOperation.Add:
                    result = "Add";
                    break;

                case PublishOperation.Delete:
                    result = "Delete";
                    break;

                case PublishOperation.Update:
                    result = "Update";
                    break;

                default:
                    result = "Unknown";
                    break;
            }

            return result;
        }

        /// <summary>
        /// Ends the batch subscription started in CGNotificationReceived, using the endpoint passed
        /// as async state; errors are only logged.
        /// </summary>
        private void SubscribeToRemoteUsersCompleted(IAsyncResult result)
        {
            LocalEndpoint le = result.AsyncState as LocalEndpoint;

            try
            {
                RemotePresence rp = le.RemotePresence;
                rp.EndAddTargets(result);

                if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                    Logger.logDev(MethodBase.GetCurrentMethod(), "subscribe to remote users completed for {0}: ", le.OwnerUri);
            }
            catch (Exception ex)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                {
                    Logger.logDebug(MethodBase.GetCurrentMethod(), "Subscribe to remote users by URI {0} was not successful. {1}: {2}, inner exception: {3}",
                        le.OwnerUri, ex.GetType(), ex.Message, ex.InnerException == null ? "none" : ex.InnerException.Message);
                }
            }
        }

        /// <summary>
        /// Checks the credentials against the domain with LogonUser and returns whether the call
        /// succeeded; the Win32 error code is not read. The password arrives as unmanaged memory
        /// from Marshal.StringToHGlobalAnsi. This method owns it and zeroes and frees it whatever
        /// the outcome, so the caller must not use or free that pointer afterwards.
        /// </summary>
        private bool Authenticate(string userName, IntPtr password, string userDomain)
        {
            bool result = false;
            IntPtr token = IntPtr.Zero;

            // The unmanaged ANSI copy is turned back into a managed string for the call.
            if (LogonUser(userName, userDomain, Marshal.PtrToStringAnsi(password), 3, 0, ref token))
            {
                result = true;
                // Only the check is needed, so the token that LogonUser opened is closed at once.
                new Microsoft.Win32.SafeHandles.SafeAccessTokenHandle(token).Dispose();
            }


            // Runs on both outcomes, after the call, so the unmanaged copy is zeroed before it is
            // released.
            Marshal.ZeroFreeGlobalAllocAnsi(password);

            return result;
        }

        /// <summary>
        /// Escapes a value for an LDAP search filter by turning backslash, *, (, ) and NUL into a
        /// backslash plus two hex digits; for example, a*b(c) becomes a\2ab\28c\29. null comes back
        /// as null, which the string concatenation in the filters renders as empty.
        /// </summary>
        private static string escapeLdapFilterValue(string value)
        {
            if (value == null)
                return null;

            StringBuilder sb = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\':
                        sb.Append("\\5c");
                        break;

                    case '*':
                        sb.Append("\\2a");
                        break;

                    case '(':
                        sb.Append("\\28");
                        break;

                    case ')':
                        sb.Append("\\29");
                        break;

                    case '\0':
                        sb.Append("\\00");
                        break;

                    default:
                        sb.Append(ch);
                        break;
                }
            }

            return sb.ToString();
        }

        private static string escapeJsonStringValue(string value)
        {
            if (value == null)
                return null;

            StringBuilder sb = new StringBuilder();
            foreach (char ch in value)
            {
                if (ch == '"')
                    sb.Append("\\\"");
                else if (ch == '\\')
                    sb.Append("\\\\");
                else if (ch < ' ')
                    sb.Append("\\u").Append(((int)ch).ToString("x4"));
                else
                    sb.Append(ch);
            }

            return sb.ToString();
        }
        #endregion login and helper classes




        #region getSelfPresence and helper classes

        /// <summary>
        /// Needs nothing beyond the base payload's sipUri and reqId.
        /// </summary>
        [DataContract]
        class JsonMethodParams_getSelfPresence : JsonRtcPayload_Base
        {
        }

        [DataContract]
        class JsonMethodReturnValue_getSelfPresence : JsonRtcPayload_Base
        {
            public JsonMethodReturnValue_getSelfPresence(string sipUri, int reqId)
            {
                this.sipUri = sipUri;
                this.reqId = reqId;
            }
        }


        /// <summary>
        /// Starts a one-off query for the owner's own state category and returns the base echo at
        /// once. The answer arrives later through PresenceQueryComplete as a selfPresence event,
        /// which carries no reqId.
        /// </summary>
        public string getSelfPresence(string jsonParams)
        {
            JsonMethodParams_getSelfPresence jmpGetSelfPresence = (JsonMethodParams_getSelfPresence)JsonUtil.deserializeFromJsonString(jsonParams, typeof(JsonMethodParams_getSelfPresence));

            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                Logger.logDev(MethodBase.GetCurrentMethod(), "Received request to get self presence sipUri={0}", jmpGetSelfPresence.sipUri);

            // In any case set up the return message
            string jmrv = new JsonMethodReturnValue_getSelfPresence(jmpGetSelfPresence.sipUri, jmpGetSelfPresence.reqId).serializeToJsonString();

            UserEndpoint uep = RtcRequestHandler.Instance.getCachedUserEndpoint(jmpGetSelfPresence.sipUri);
            // Any exception here, including one caused by a missing cached endpoint, is only
            // logged; the caller still receives the plain reply.
            try
            {
                // Asks only for state categories of the owner's own URI. Results come through the
                // notification handler PresenceQueryComplete, and no completion callback is given.
                uep.RemotePresence.BeginPresenceQuery(new string[] { jmpGetSelfPresence.sipUri }, new string[] { "state" }, PresenceQueryComplete, null, null);
            }
            catch (Exception ex)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                {
                    Logger.logDebug(MethodBase.GetCurrentMethod(), "Get self presence for {0} failed: {1}: {2}, inner exception: {3}",
                        jmpGetSelfPresence.sipUri,
                        ex.GetType(), ex.Message, ex.InnerException == null ? "none" : ex.InnerException.Message);
                }
            }

            return jmrv;
        }

        /// <summary>
        /// Handles results of getSelfPresence's query. For each returned URI, the first state
        /// category that has XML and parses produces a selfPresence event with only the
        /// availability. Empty or unparsable state categories are skipped in favour of the next
        /// one.
        /// </summary>
        private void PresenceQueryComplete(object sender, RemotePresenceNotificationEventArgs e)
        {
            foreach (RemotePresentityNotificationData subscriberNotification in e.Notifications)
            {

                string uri = subscriberNotification.Uri;


                foreach (PresenceCategoryWithMetaData catWithMetaData in subscriberNotification.Categories)
                {
                    #region process category type "state"
                    if (catWithMetaData.Name.Equals("state"))
                    {

                        // load it into an old-school MicrosoftState and examine the data
                        string rawXml = catWithMetaData.CreateInnerDataXml();
                        if (rawXml == null || rawXml.Trim().Length == 0)      // Enumerate all
                        {
                            logCategory(MethodBase.GetCurrentMethod(), false, catWithMetaData);
                            continue;
                        }
                        else
                            logCategory(MethodBase.GetCurrentMethod(), true, catWithMetaData);

                        StringReader sr = new StringReader(rawXml);
                        XmlSerializer ser = new XmlSerializer(typeof(stateType)); // or as required
                        stateType md = null;
                        try
                        {
                            md = (stateType)ser.Deserialize(sr);
                        }
                        catch (InvalidOperationException ioe)
                        {
                            // Ignore for now, there seams to be a bug with RoamingSelfState that can be handled by making this late-binding catch
                            if (Logger.logLevel >= Logger.WARNING_LEVEL)
                                Logger.logWarning("    InvalidOperationException encountered while processing state data: " + ioe.Message + ", rawXml = " + rawXml);
                            continue;
                        }

                        // store state Availability
                        uint availability = md.availability;
                        // A fresh event for the queried URI, carrying only userStateAvailability;
                        // the other fields stay null.
                        JsonEvent_selfPresence jsp = new JsonEvent_selfPresence(uri);
                        jsp.userStateAvailability = availability;

                        if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                            Logger.logDev(MethodBase.GetCurrentMethod(), "{0} local endpoint userStateAvailability: {1}", uri, jsp.userStateAvailability);


                        string jspString = jsp.serializeToJsonString();
                        UcmaProxy.eventChannel.Write(jspString);

                        break;      // only the first state category is reported
                    }
                    #endregion process category type "state"
                }

            }
        }
        #endregion getSelfPresence and helper classes

        #region remote presence notification helper classes

        /// <summary>
        /// Per-owner remote presence listener created in EndpointEstablishCompleted. Its only state
        /// is the owner URI, so the events it writes are addressed to that owner.
        /// </summary>
        private class PresenceNotificationReceivedHandler
        {
            /// <summary>
            /// Owner URI fixed at construction.
            /// </summary>
            private string sipUri;

            public PresenceNotificationReceivedHandler(string sipUri)
            {
                this.sipUri = sipUri;
            }

            /// <summary>
            /// Builds one userPresence event for the whole batch, with one User per notified
            /// target. Targets without a PIDF document are read from their categories, and targets
            /// with one are read from its fields. Every User then gets a sourceNetwork name, and
            /// the event is written even if the batch is empty.
            /// </summary>
            public void RemotePresence_PresenceNotificationReceived(object sender, RemotePresenceNotificationEventArgs e)
            {
                string ownerUri = sipUri;

                if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                    Logger.logDev(MethodBase.GetCurrentMethod(), "{0} received {1} notifications", ownerUri, e.Notifications.Count);

                JsonEvent_userPresence jup = new JsonEvent_userPresence(ownerUri);

                foreach (RemotePresentityNotificationData subscriberNotification in e.Notifications)
                {
                    if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                        Logger.logDev(MethodBase.GetCurrentMethod(), "{0} received {1} presence category notifications for target URI: {2}",
                            ownerUri, subscriberNotification.Categories.Count, subscriberNotification.Uri);

                    JsonEvent_userPresence.User user = new JsonEvent_userPresence.User(subscriberNotification.Uri);

                    // Category path; the PIDF path below is taken instead when PresenceData is
                    // present.
                    if (subscriberNotification.PresenceData == null)
                    {
                        #region process categories
                        foreach (PresenceCategoryWithMetaData catWithMetaData in subscriberNotification.Categories)
                        {
                            #region process category type "state" and Container "0"
                            // Remote state is read from container 0 whatever the instance, unlike
                            // the owner's own state in container 2. A later state category in the
                            // batch overwrites earlier values.
                            if (catWithMetaData.Name.Equals("state") && catWithMetaData.ContainerId == 0)
                            {
                                string rawXml = catWithMetaData.CreateInnerDataXml();
                                if (rawXml == null || rawXml.Trim().Length == 0)
                                {
                                    logCategory(MethodBase.GetCurrentMethod(), false, catWithMetaData);
                                    continue;
                                }
                                else
                                    logCategory(MethodBase.GetCurrentMethod(), true, catWithMetaData);


                                StringReader sr = new StringReader(rawXml);
                                XmlSerializer ser = new XmlSerializer(typeof(stateType));
                                stateType md = null;
                                try
                                {
                                    md = (stateType)ser.Deserialize(sr);
                                }
                                catch (InvalidOperationException ioe)
                                {
                                    if (Logger.logLevel >= Logger.WARNING_LEVEL)
                                        Logger.logWarning("    InvalidOperationException encountered while processing state data: " + ioe.Message + ", rawXml = " + rawXml);
                                    continue;
                                }


                                // store state Availability
                                uint availability = md.availability;
                                user.userStateAvailability = availability;


                                string activityStr = null;
                                string customActivityStr = null;
                                if (md.activity != null)
                                {
                                    foreach (activityType at in md.activity)
                                    {
                                        activityStr = at.token;

                                        if (at.custom != null)
                                        {
                                            foreach (LCIDType lcidtype in at.custom)
                                            {
                                                if (lcidtype.LCID == 1033)
                                                {
                                                    customActivityStr = lcidtype.Value;
                                                    break;
                                                }
                                            }
                                        }
                                        // Break out if we have created some activity data both "official" and "custom"
                                        if (activityStr != null && customActivityStr != null)
                                            break;

                                    }

                                    user.stateActivity = activityStr;
                                    user.customActivity = customActivityStr;
                                }


                                // process state Location
                                String locationStr = null;
                                // Location is taken only from an aggregateState; for other state
                                // types it stays null.
                                if (md is aggregateState)
                                {
                                    locationStr = (md as aggregateState).endpointLocation;
                                    // The two known custom location names become Home and Office,
                                    // compared ignoring case. A null or empty location becomes the
                                    // empty string, and any other text passes through unchanged.
                                    if (String.Compare("Home_Custom_EndPoint_Location", locationStr, true) == 0)
                                    {
                                        locationStr = "Home";
                                    }
                                    else if (String.Compare("Work_Custom_Endpoint_Location", locationStr, true) == 0)
                                    {
                                        locationStr = "Office";
                                    }
                                    else if (locationStr == null || locationStr.Length == 0)
                                    {
                                        locationStr = "";
                                    }
                                }
                                user.location = locationStr;

                                if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                                    Logger.logDev("    {0} received state for presence target {1}: availability={2}, activity={3}, customActivity={4}, location={5}",
                                        ownerUri, subscriberNotification.Uri, availability, activityStr, customActivityStr, locationStr);

                            }
                            #endregion process category type "state" and Container "0"


                            #region process category type "contactCard", Container "0" and Instance "0"
                            else if (catWithMetaData.Name.Equals("contactCard") && catWithMetaData.ContainerId == 0
                                && catWithMetaData.InstanceId == 0)
                            {
                                string rawXml = catWithMetaData.CreateInnerDataXml();
                                if (rawXml == null || rawXml.Trim().Length == 0)
                                {
                                    logCategory(MethodBase.GetCurrentMethod(), false, catWithMetaData);
                                    continue;
                                }
                                else
                                    logCategory(MethodBase.GetCurrentMethod(), true, catWithMetaData);

                                StringReader sr = new StringReader(rawXml);
                                XmlSerializer ser = new XmlSerializer(typeof(contactCardType));
                                contactCardType cct = null;
                                try
                                {
                                    cct = (contactCardType)ser.Deserialize(sr);
                                }
                                catch (InvalidOperationException ioe)
                                {
                                    if (Logger.logLevel >= Logger.WARNING_LEVEL)
                                        Logger.logWarning("    InvalidOperationException encountered while processing contactCard data: " + ioe.Message + ", rawXml = " + rawXml);
                                    continue;
                                }


                                String displayName = null;

                                if (cct.identity != null && cct.identity.Length > 0 && cct.identity[0].name != null && cct.identity[0].name.displayName != null && cct.identity[0].name.displayName.Length > 0)
                                {
                                    displayName = cct.identity[0].name.displayName[0].Value.Trim();
                                    user.displayName = displayName;

                                    if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                                        Logger.logDev("    {0} received DisplayName for presence target {1}: {2}", ownerUri, subscriberNotification.Uri, displayName);

                                }
                            }
                            #endregion process category type "contactCard", Container "0" and Instance "0"


                            #region process category type "contactCard", Container "0" and phone Instances

                            else if (catWithMetaData.Name.Equals("contactCard") && catWithMetaData.ContainerId == 0
                                && (catWithMetaData.InstanceId == 1 || catWithMetaData.InstanceId == 3))
                            {
                                string rawXml = catWithMetaData.CreateInnerDataXml();
                                if (rawXml == null || rawXml.Trim().Length == 0)
                                {
                                    logCategory(MethodBase.GetCurrentMethod(), false, catWithMetaData);
                                    continue;
                                }
                                else
                                    logCategory(MethodBase.GetCurrentMethod(), true, catWithMetaData);

                                StringReader sr = new StringReader(rawXml);
                                XmlSerializer ser = new XmlSerializer(typeof(contactCardType));
                                contactCardType cct = null;
                                try
                                {
                                    cct = (contactCardType)ser.Deserialize(sr);
                                }
                                catch (InvalidOperationException ioe)
                                {
                                    if (Logger.logLevel >= Logger.WARNING_LEVEL)
                                        Logger.logWarning("    InvalidOperationException encountered while processing contactCard data: " + ioe.Message + ", rawXml = " + rawXml);
                                    continue;
                                }

                                // Phone numbers come from contactCard instances 1 and 3 of
                                // container 0. The type is matched ignoring case, and the first
                                // four characters of the URI are dropped, so tel:+123 becomes
                                // +123. Unknown types and entries without a URI value are skipped.
                                if (cct.phone != null && cct.phone.Length > 0)
                                {
                                    foreach (phoneType phone in cct.phone)
                                    {
                                        if ("work".Equals(phone.type.ToLower()))
                                        {
                                            if (phone.uri != null && phone.uri.Value != null)
                                                user.workPhone = phone.uri.Value.Substring(4);
                                        }
                                        else if ("home".Equals(phone.type.ToLower()))
                                        {
                                            if (phone.uri != null && phone.uri.Value != null)
                                                user.homePhone = phone.uri.Value.Substring(4);
                                        }
                                        else if ("mobile".Equals(phone.type.ToLower()))
                                        {
                                            if (phone.uri != null && phone.uri.Value != null)
                                                user.mobilePhone = phone.uri.Value.Substring(4);
                                        }
                                        else if ("other".Equals(phone.type.ToLower()))
                                        {
                                            if (phone.uri != null && phone.uri.Value != null)
                                                user.otherPhone = phone.uri.Value.Substring(4);
                                        }
                                    }
                                }
                            }
                            #endregion process category type "contactCard", Container "0" and phone Instances


                            #region process category type "note", Container "0" and Instance "0"

                            else if (catWithMetaData.Name.Equals("note") && catWithMetaData.ContainerId == 0
                                && catWithMetaData.InstanceId == 0)
                            {
                                // Same note handling as for the owner, but read from container 0
                                // instance 0; an empty note clears both notes to empty strings.
                                logCategory(MethodBase.GetCurrentMethod(), true, catWithMetaData);

                                string rawXml = catWithMetaData.CreateInnerDataXml();
                                if (rawXml == null || rawXml.Trim().Length == 0)
                                {
                                    // Must clear the personal note if it has been removed
                                    user.personalNote = "";
                                    user.oofNote = "";

                                    if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                                        Logger.logDev("    {0} received empty note data for presence target {1}", ownerUri, subscriberNotification.Uri);
                                }
                                else
                                {
                                    StringReader sr = new StringReader(rawXml);
                                    XmlSerializer ser = new XmlSerializer(typeof(noteType));
                                    noteType nt = null;
                                    try
                                    {
                                        nt = (noteType)ser.Deserialize(sr);
                                    }
                                    catch (InvalidOperationException ioe)
                                    {
                                        if (Logger.logLevel >= Logger.WARNING_LEVEL)
                                            Logger.logWarning("    InvalidOperationException encountered while processing note data: " + ioe.Message + ", rawXml = " + rawXml);
                                        continue;
                                    }

                                    if (nt.body != null)
                                    {
                                        for (int i = 0; i < nt.body.Length; i++)
                                        {
                                            if (nt.body[i].type.ToLower().Equals("personal"))
                                            {
                                                user.personalNote = nt.body[i].Value == null ? "" : nt.body[i].Value;

                                                if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                                                    Logger.logDev("    {0} received Personal note for presence target {1}: {2}", ownerUri, subscriberNotification.Uri, user.personalNote);

                                            }
                                            else if (nt.body[i].type.ToLower().Equals("oof"))
                                            {
                                                user.oofNote = nt.body[i].Value == null ? "" : nt.body[i].Value;

                                                if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                                                    Logger.logDev("    {0} received OOF note for presence target {1}: {2}", ownerUri, subscriberNotification.Uri, user.oofNote);
                                            }
                                        }
                                    }
                                }
                            }
                            #endregion process category type "note", Container "0" and Instance "0"

                            else
                            {
                                if (Logger.isLogEnabled(Logger.DEBUG_LEVEL) && (Logger.isVerboseEnabled(Logger.VERBOSE_ULTRA)))
                                    logCategory(MethodBase.GetCurrentMethod(), false, catWithMetaData);
                            }

                        }
                        #endregion process categories
                    }
                    else
                    {
                        PidfDocument pd = subscriberNotification.PresenceData;

                        // Maps the PIDF aggregate state to the numeric availability used in these
                        // events; for example, Busy gives 6500 and Away gives 15500. None, or any
                        // value not listed, leaves userStateAvailability at its default of 0.
                        switch (pd.AggregatePresenceState)
                        {
                            case PresenceAvailability.Online:
                                user.userStateAvailability = 3500;
                                break;

                            case PresenceAvailability.IdleOnline:
                                user.userStateAvailability = 5000;
                                break;

                            case PresenceAvailability.Busy:
                                user.userStateAvailability = 6500;
                                break;

                            case PresenceAvailability.IdleBusy:
                                user.userStateAvailability = 8000;
                                break;

                            case PresenceAvailability.DoNotDisturb:
                                user.userStateAvailability = 9500;
                                break;

                            case PresenceAvailability.BeRightBack:
                                user.userStateAvailability = 12500;
                                break;

                            case PresenceAvailability.Away:
                                user.userStateAvailability = 15500;
                                break;

                            case PresenceAvailability.Offline:
                                user.userStateAvailability = 18000;
                                break;

                            case PresenceAvailability.None:
                                break;
                        }

                        // Only non-null PIDF fields are copied, so absent values stay null in the
                        // event. Note goes into personalNote and UserName into displayName.
                        if (pd.HomePhone != null)
                            user.homePhone = pd.HomePhone;
                        if (pd.IconUri != null)
                            user.iconUri = pd.IconUri;
                        if (pd.MobilePhone != null)
                            user.mobilePhone = pd.MobilePhone;
                        if (pd.Note != null)
                            user.personalNote = pd.Note;
                        if (pd.OtherPhone != null)
                            user.otherPhone = pd.OtherPhone;
                        if (pd.UserName != null)
                            user.displayName = pd.UserName;
                        if (pd.WorkPhone != null)
                            user.workPhone = pd.WorkPhone;
                    }

                    // Unknown is sent as none; any source network value not listed here stays as
                    // the empty string.
                    String sourceNetwork = "";
                    if (subscriberNotification.SourceNetwork == SourceNetwork.Unknown)
                        sourceNetwork = "none";
                    else if (subscriberNotification.SourceNetwork == SourceNetwork.Domain)
                        sourceNetwork = "Domain";
                    else if (subscriberNotification.SourceNetwork == SourceNetwork.Federated)
                        sourceNetwork = "Federated";
                    else if (subscriberNotification.SourceNetwork == SourceNetwork.PublicCloud)
                        sourceNetwork = "PublicCloud";
                    else if (subscriberNotification.SourceNetwork == SourceNetwork.SameEnterprise)
                        sourceNetwork = "SameEnterprise";
                    user.sourceNetwork = sourceNetwork;

                    // For PIDF-based targets the icon URI is copied here as well, null included.
                    if (subscriberNotification.PresenceData != null)
                        user.iconUri = subscriberNotification.PresenceData.IconUri;

                    jup.users.Add(user);
                }

                // Written to the event channel once per batch, after all targets have been added.
                String jupString = jup.serializeToJsonString();
                UcmaProxy.eventChannel.Write(jupString);
            }
        }

        #endregion remote presence notification helper classes
    }
}
