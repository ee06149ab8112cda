/*
 * Handles a login request and the life of the user endpoint it creates. login checks the
 * credentials with a Windows logon, finds the account in Active Directory, requires its SIP
 * address to match the request, and starts establishing the endpoint, returning a JSON reply at
 * once. EndpointEstablishCompleted caches the endpoint, attaches presence, contact-group,
 * remote-presence, call and conference handlers, and starts subscriptions whose callbacks chain
 * through EstablishUserEndpointState to publish initial presence. The handlers parse presence
 * category XML or PIDF data into the nested event types and write them as JSON to
 * UcmaProxy.eventChannel; getSelfPresence queries the owner's own state in a similar way.
 */
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AVMCU;
using Microsoft.Rtc.Signaling;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Net;
using Microsoft.Rtc.Collaboration.Presence;
using System.Runtime.Serialization.Json;
using System.IO;
using System.ServiceModel.Syndication;
using Microsoft.Rtc.Collaboration.ContactsGroups;
using System.Xml.Serialization;
using System.Web;
using System.Text;
using NetworkCredential = System.Net.NetworkCredential;
using DirectoryServices = System.DirectoryServices;

namespace OCSConnector
{
	/// <summary>
	/// Reached through the Instance singleton; apart from that and its lock the class keeps no
	/// fields, so the data for each login travels in EstablishUserEndpointState objects, in the
	/// endpoint cache kept by RtcRequestHandler, and in the handler objects attached to each
	/// endpoint.
	/// </summary>
	class RtcLoginRequestHandler
	{
		///////////////////////////////
		// OUR CUSTOM JSON OBJECT TYPES
		//////////////////////////////

		[DataContract]
		class JsonMethodParams_login : JsonRtcPayload_Base
		{
			/// <summary>
			/// Request fields beyond the sipUri and reqId that login reads from the base type. The
			/// password is copied into unmanaged memory for the Windows logon check and, on the tcp
			/// transport, into the endpoint credential; availability becomes the initial state
			/// published once the presence subscription completes.
			/// </summary>
			[DataMember] public string userName { get; set; }
			[DataMember] public string userPassword { get; set; }
			[DataMember] public string userDomain { get; set; }
			[DataMember] public int availability { get; set; }
		};

		/// <summary>
		/// Immediate reply for an accepted login request; it only echoes sipUri and reqId, because
		/// whether the endpoint actually came up is reported later by an endpointEstablished or
		/// endpointFailed event.
		/// </summary>
		[DataContract]
		class JsonMethodReturnValue_login : JsonRtcPayload_Base
		{
			/// <summary>
			/// Sets the inherited sipUri and reqId so the client can pair the reply with its
			/// request.
			/// </summary>
			public JsonMethodReturnValue_login(  string sipUri, int reqId) 
			{
				this.sipUri = sipUri;
				this.reqId = reqId;
			}
		}
		///////////////////////

		private static volatile RtcLoginRequestHandler instance;
		/// <summary>
		/// Lock used only while creating the singleton; instance is volatile so a thread reading it
		/// outside the lock sees a fully constructed object.
		/// </summary>
		private static object syncRoot = new Object();

        /// <summary>
        /// CONSTANTS
        /// </summary>
        private const int ENDPOINT_ERROR_AUTHENTICATION_NONE = 10;
        /// <summary>
        /// Error codes sent to the client. Codes 10 to 16 mirror AuthenticationFailureReason values
        /// in EndpointEstablishCompleted; 11 is also used by login when the Windows logon or the
        /// directory lookup fails, and 12 doubles as the code for a SIP address that does not match
        /// the directory entry.
        /// </summary>
        private const int ENDPOINT_ERROR_AUTHENTICATION_NO_AUTHORITY = 11;
        private const int ENDPOINT_ERROR_AUTHENTICATION_INVALID_CREDS = 12;
        private const int ENDPOINT_ERROR_AUTHENTICATION_MISSING_CREDS = 13;
        private const int ENDPOINT_ERROR_AUTHENTICATION_NO_COMMON_PROTOCOL = 14;
        private const int ENDPOINT_ERROR_AUTHENTICATION_SKEWED_CLOCK = 15;
        private const int ENDPOINT_ERROR_AUTHENTICATION_UNCHALLENGE_SERV = 16;
        /// <summary>
        /// Codes 20 to 80 cover the remaining failures: timeout, duplicate login, generic real-time
        /// error, invalid operation, operation failure, registration failure (71 when the server's
        /// diagnostic code says the account is not enabled, or when the directory entry lacks a SIP
        /// address) and an unsupported server.
        /// </summary>
        private const int ENDPOINT_TIMED_OUT = 20;
        private const int ENDPOINT_ERROR_ALREADY_LOGGED_IN = 21;
        private const int ENDPOINT_ERROR_REAL_TIME_EXECPTION = 30;
        private const int ENDPOINT_ERROR_INVALID_OPERATION = 40;
        private const int ENDPOINT_ERROR_OPERATION_FAILURE = 60;
        private const int ENDPOINT_ERROR_REGISTER_FAILURE =  70;
        private const int ENDPOINT_ERROR_REGISTER_USER_NOT_ENABLED = 71;
        private const int ENDPOINT_ERROR_UNSUPPORTED_SERVER = 80;

        /// <summary>
        /// LogonUser.
        /// </summary>
        [DllImport("ADVAPI32.dll", EntryPoint = "LogonUserW", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        /// <summary>
        /// Constructor
        /// </summary>
		private RtcLoginRequestHandler()
		{
		}

        /// <summary>
        /// Property - getter, getter
        /// </summary>
		public static RtcLoginRequestHandler Instance
		{
			get
			{
				// Double-checked locking: the outer test skips the lock on every call after the
				// first, and the inner test stops a thread that waited on the lock from creating a
				// second instance.
				if (instance == null) {
					lock (syncRoot) {
						if (instance == null) 
							instance = new RtcLoginRequestHandler();
					}
				}

				return instance;
			}
		}

        /// <summary>
        /// login method - implementation of login API request
        /// </summary>
        /// <param name="jsonParams"></param>
        /// <returns></returns>
		public string login(String jsonParams)
		{
			// Deserializes the request and answers synchronously. The checks run in order: no
			// cached endpoint yet, Windows logon succeeds, directory entry found, it carries
			// msRTCSIP-PrimaryUserAddress, and that address equals the requested sipUri. Each
			// rejection replaces jsonResult with a serialized JsonMethodException_Base and counts
			// FAILED_LOGIN; success only means the establish was started.
			JsonMethodParams_login methodParams = (JsonMethodParams_login) JsonUtil.deserializeFromJsonString(jsonParams, typeof(JsonMethodParams_login));
			if (Logger.logLevel >= 6) {
				Logger.logDev(MethodInfo.GetCurrentMethod(), "Received request to login with parameters userName={0}, userDomain={1}, sipUri={2}, availability={3}", 
					methodParams.userName, methodParams.userDomain, methodParams.sipUri, methodParams.availability);
			}
			
			// The success reply is prepared first and stays in jsonResult unless a later branch
			// overwrites it.
			JsonMethodReturnValue_login loginResponse = new JsonMethodReturnValue_login(methodParams.sipUri, methodParams.reqId);
			string jsonResult = JsonUtil.serializeToJsonString(loginResponse);
            // A cached endpoint for this sipUri means the user is already logged in; the else
            // branch replies with AlreadyLoggedInException and code 21 without touching the
            // credentials.
            if (RtcRequestHandler.Instance.getCachedUserEndpoint(methodParams.sipUri) == null)
            {
                // The password is copied into an ANSI buffer on the unmanaged heap; Authenticate
                // takes ownership of that buffer and zeroes and frees it before returning, so the
                // pointer must not be used here again.
                if (Authenticate(methodParams.userName, Marshal.StringToHGlobalAnsi(methodParams.userPassword), methodParams.userDomain))
                {

                    // The settings point at the server host and port configured in UcmaProxy; a
                    // credential is added only later, for the tcp transport.
                    UserEndpointSettings userEndpointSettings = new UserEndpointSettings(methodParams.sipUri, UcmaProxy.property_ocsHost, UcmaProxy.property_ocsPort);

                    DirectoryServices.DirectorySearcher oDSSearch = new DirectoryServices.DirectorySearcher();
                    // The user name is escaped so characters such as * or ( are matched literally
                    // instead of changing the meaning of the sAMAccountName filter; no SearchRoot
                    // is set, so the searcher uses its default root.
                    oDSSearch.Filter = "sAMAccountName=" + escapeLdapFilterValue(methodParams.userName);
                    DirectoryServices.SearchResult oDSSearchResult = null;
                    bool success = false;

                    DirectoryServices.PropertyCollection oDSPropertyCollection = null;
                    try
                    {
                        // FindOne returns null when no account matches, and calling
                        // GetDirectoryEntry on null then throws; that exception lands in the catch
                        // below like any directory error, leaving success false so the user gets
                        // the Couldn't find user reply.
                        oDSSearchResult = oDSSearch.FindOne();
                        oDSPropertyCollection = oDSSearchResult.GetDirectoryEntry().Properties;
                        success = true;
                    }
                    catch (Exception ex)
                    {
                        if (Logger.logLevel >= 4)
                        {
                            Logger.logDebug(MethodInfo.GetCurrentMethod(), "There was a problem trying to authenticate the user: " + ex.Message);
                        }
                    }

                    if (success)
                    {
                        // An account without this attribute is refused with
                        // UserNotEnabledException and code 71 before any endpoint is created.
                        if (oDSPropertyCollection.Contains("msRTCSIP-PrimaryUserAddress"))
                        {
                            var msRTCSIP_PrimaryUserAddress = oDSPropertyCollection["msRTCSIP-PrimaryUserAddress"].Value.ToString();
                            Logger.logDebug(MethodInfo.GetCurrentMethod(), "msRTCSIP-PrimaryUserAddress: " + msRTCSIP_PrimaryUserAddress);
                            
                            // The comparison ignores case, so addresses differing only in letter
                            // case count as equal; a mismatch means the logged-on account is not
                            // the owner of the requested SIP address.
                            if (String.Compare(methodParams.sipUri, msRTCSIP_PrimaryUserAddress, true) == 0)
                            {
                                // Explicit credentials are attached only when the configured
                                // transport is tcp, compared in lower case; with any other
                                // transport the endpoint settings carry no credential from this
                                // request.
                                if ("tcp".Equals(UcmaProxy.property_ocsTransport.ToLower()))
                                {
                                    userEndpointSettings.Credential = new NetworkCredential(methodParams.userName, methodParams.userPassword, methodParams.userDomain);
                                }

                                // null out the pwd so it doesn't appear in trace messages...
                                methodParams.userPassword = null;
                                
                                // Handlers are attached before BeginEstablish so state changes
                                // raised during establishment already reach them; the registration
                                // handler only logs, while the state handler cleans up and
                                // notifies the client on termination.
                                ExtUserEndpoint userEndpoint = new ExtUserEndpoint(UcmaProxy._collabPlatform, userEndpointSettings);
                                ((userEndpoint.InnerEndpoint as SipEndpoint) as SipEndpoint).RegistrationStateChanged += new EventHandler<RegistrationStateChangedEventArgs>(SipEndpoint_RegistrationStateChanged);
                                userEndpoint.StateChanged += new EventHandler<LocalEndpointStateChangedEventArgs>(UserEndpoint_StateChanged);
                                
                                try
                                {
                                    // Establishment continues asynchronously in
                                    // EndpointEstablishCompleted, which receives the endpoint,
                                    // reqId and requested availability through the state object;
                                    // only an InvalidOperationException thrown synchronously here
                                    // becomes the reply.
                                    userEndpoint.BeginEstablish(new AsyncCallback(EndpointEstablishCompleted), 
                                        new EstablishUserEndpointState(userEndpoint, methodParams.reqId, methodParams.availability));
                                }
                                catch (InvalidOperationException ioEx)
                                {
                                    if (Logger.logLevel >= 4)
                                    {
                                        Logger.logDebug(MethodInfo.GetCurrentMethod(), "A User Endpoint for URI: {0} could NOT be established. InvalidOperationException msg: {1}, inner exception: {2}",
                                                    userEndpoint.OwnerUri, ioEx.Message, (ioEx.InnerException != null ? ioEx.InnerException.Message : "none"));
                                    }
                                    // The endpoint was never cached, so a later login for the same
                                    // URI still passes the already-logged-in check.
                                    JsonMethodException_Base loginError = new JsonMethodException_Base(methodParams.sipUri, methodParams.reqId, "InvalidOperationException", ENDPOINT_ERROR_INVALID_OPERATION, ioEx.Message);
                                    jsonResult = JsonUtil.serializeToJsonString(loginError);
                                    StatisticReporter.Instance.incrementStatistic(Statistics.FAILED_LOGIN);
                                }
                            }
                            else
                            {
                                // The account authenticated but its directory SIP address differs
                                // from the requested one, so the login is refused with code 12.
                                JsonMethodException_Base error = new JsonMethodException_Base(methodParams.sipUri, methodParams.reqId, "UserNotAuthorizedException", ENDPOINT_ERROR_AUTHENTICATION_INVALID_CREDS, "login attempted on unmatched SIP address");
                                jsonResult = JsonUtil.serializeToJsonString(error);
                                StatisticReporter.Instance.incrementStatistic(Statistics.FAILED_LOGIN);
                            }
                        }
                        else
                        {
                            JsonMethodException_Base error = new JsonMethodException_Base(methodParams.sipUri, methodParams.reqId, "UserNotEnabledException", ENDPOINT_ERROR_REGISTER_USER_NOT_ENABLED, "login attempted for a user not enabled for communications");
                            jsonResult = JsonUtil.serializeToJsonString(error);
                            StatisticReporter.Instance.incrementStatistic(Statistics.FAILED_LOGIN);
                        }
                    }
                    else
                    {
                        // Reached when the directory search threw, including the no-match case
                        // traced above.
                        JsonMethodException_Base error = new JsonMethodException_Base(methodParams.sipUri, methodParams.reqId, "UserNotAuthorizedException", ENDPOINT_ERROR_AUTHENTICATION_NO_AUTHORITY, "Couldn't find user in Active Directory");
                        jsonResult = JsonUtil.serializeToJsonString(error);
                        StatisticReporter.Instance.incrementStatistic(Statistics.FAILED_LOGIN);
                    }
                }
                else
                {
                    // LogonUser rejected the combination of user name, domain and password.
                    JsonMethodException_Base error = new JsonMethodException_Base(methodParams.sipUri, methodParams.reqId, "UserNotAuthorizedException", ENDPOINT_ERROR_AUTHENTICATION_NO_AUTHORITY, "User is not an authorized Active Directory user");
                    jsonResult = JsonUtil.serializeToJsonString(error);
                    StatisticReporter.Instance.incrementStatistic(Statistics.FAILED_LOGIN);
                }
            }
            else
            {
                // Like every rejection, the error echoes sipUri and reqId so the client can match
                // it to its request.
                JsonMethodException_Base error = new JsonMethodException_Base(methodParams.sipUri, methodParams.reqId, "AlreadyLoggedInException", ENDPOINT_ERROR_ALREADY_LOGGED_IN, "login attempted for already logged in user");
                jsonResult = JsonUtil.serializeToJsonString(error);
                StatisticReporter.Instance.incrementStatistic(Statistics.FAILED_LOGIN);
            }
			// Returned before establishment finishes; the client learns the final outcome from the
			// events written by EndpointEstablishCompleted.
			return jsonResult;
		}

        /// <summary>
        /// Escapes the characters that have a special meaning inside an LDAP search filter value
        /// </summary>
        private static string escapeLdapFilterValue(string value)
        {
            // A null name stays null, so the filter becomes sAMAccountName= followed by nothing.
            if (value == null)
            {
                return null;
            }
            // Each special character becomes a backslash and its two-digit hex code while other
            // characters are copied: a*b(c) becomes a\2ab\28c\29, a backslash becomes \5c and a
            // NUL character becomes \00.
            StringBuilder escaped = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                case '\\':
                    escaped.Append("\\5c");
                    break;
                case '*':
                    escaped.Append("\\2a");
                    break;
                case '(':
                    escaped.Append("\\28");
                    break;
                case ')':
                    escaped.Append("\\29");
                    break;
                case '\0':
                    escaped.Append("\\00");
                    break;
                default:
                    escaped.Append(ch);
                    break;
                }
            }
            return escaped.ToString();
        }
		
		[DataContract]
		class JsonEvent_endpointEstablished : JsonEventCallback_Base
		{
			/// <summary>
			/// Sent once the endpoint is registered and wired; it declares its own reqId member so
			/// the client can match it to the login request, plus the owner's display name from the
			/// endpoint.
			/// </summary>
			[DataMember] public int reqId { get; set; }
			[DataMember] public string displayName { get; set; }
			public JsonEvent_endpointEstablished(string sipUri, int reqId, string displayName) {
				eventName = "endpointEstablished";
				this.sipUri = sipUri;
				this.reqId = reqId;
				this.displayName = displayName;
			}
		}
		// A user endpoint failed therefore not able to use this OCS connector
		[DataContract]
		class JsonEvent_endpointFailed : JsonEventAsyncException
		{	
			/// <summary>
			/// Failure event for an establishment that was started; callers set errorCode and
			/// errorText after construction.
			/// </summary>
			public JsonEvent_endpointFailed(string sipUri, int reqId) : base(sipUri, reqId) {
				eventName = "endpointFailed";
			}
		}
		[DataContract]
		class JsonEvent_endpointTerminated : JsonEventCallback_Base
		{
			/// <summary>
			/// Sent by UserEndpoint_StateChanged when an endpoint reaches Terminated outside logout
			/// or shutdown; it names only the owner URI.
			/// </summary>
			public JsonEvent_endpointTerminated(string sipUri) {
				eventName = "endpointTerminated";
				this.sipUri = sipUri;
			}
		}
		[DataContract]
		class JsonEvent_selfPresence : JsonEventCallback_Base
		{
			/// <summary>
			/// Self-presence fields filled from the owner's category notifications and from
			/// presence queries; fields a notification does not cover remain null or zero.
			/// </summary>
			[DataMember] public uint userStateAvailability { get; set; }
			[DataMember] public string stateActivity { get; set; }
			[DataMember] public string customActivity { get; set; }
		    [DataMember]  public string displayName { get; set; }
			[DataMember] public string personalNote { get; set; }
			[DataMember] public string oofNote { get; set; }
		    /// <summary>
		    /// Kept as a string rather than a bool so that null can mean not yet known, alongside
		    /// the strings true and false.
		    /// </summary>
		    [DataMember] public string isMostRecentlyActive { get; set; }
			
			public JsonEvent_selfPresence(string sipUri) {
				eventName = "selfPresence";
				this.sipUri = sipUri;
			}
		}
        [DataContract]
        class JsonEvent_containers : JsonEventCallback_Base
        {
            /// <summary>
            /// One entry per container in a notification, plus the ids of the containers whose
            /// AllowedSourceNetworks is Federated or SameEnterprise; both ids remain 0 if no
            /// container in the notification matched.
            /// </summary>
            [DataMember]
            public List<Container> containers { get; set; }

            [DataMember]
            public int defaultSameEnterpriseContainer { get; set; }

            [DataMember]
            public int defaultFederatedContainer { get; set; }

            public JsonEvent_containers(string sipUri)
            {
                eventName = "containers";
                this.sipUri = sipUri;
                containers = new List<Container>();
            }

            /// <summary>
            /// The one-argument constructor starts with an empty member list so subscribers can be
            /// appended; the other stores the given list reference.
            /// </summary>
            [DataContract]
            public class Container
            {
                [DataMember]
                public int id { get; set; }
                [DataMember]
                public List<string> members { get; set; }
                public Container(int id) {
                    this.id = id;
                    this.members = new List<string>();
                }
                public Container(int id, List<string> members) {
                    this.id = id;
                    this.members = members;
                }
            }
            
        }
        [DataContract]
        class JsonEvent_subscribers : JsonEventCallback_Base
        {
            /// <summary>
            /// Watchers of the owner's presence with their acknowledgement flag; the event is only
            /// built when the watcher list is non-empty.
            /// </summary>
            [DataMember]
            public List<Subscriber> subscribers { get; set; }
            
            public JsonEvent_subscribers(string sipUri)
            {
                eventName = "subscribers";
                this.sipUri = sipUri;
                subscribers = new List<Subscriber>();
            }

            [DataContract]
            public class Subscriber
            {
                [DataMember]
                public string contactUri { get; set; }
                [DataMember]
                public bool isAcknowledged { get; set; }

                public Subscriber(string contactUri, bool isAcknowledged) {
                    this.contactUri = contactUri;
                    this.isAcknowledged = isAcknowledged;
                }
            }
        }
        [DataContract]
        class JsonEvent_contactGroup : JsonEventCallback_Base
        {
            /// <summary>
            /// fullList and deltaNumber pass through the notification's IsFullNotification and
            /// DeltaNumber so the client can tell a complete list from a partial one.
            /// </summary>
            [DataMember]
            public bool fullList { get; set; }
            [DataMember]
            public int deltaNumber { get; set; } 

            [DataMember]
            public List<Contact> contacts { get; set; }
            [DataMember]
            public List<Group> groups { get; set; }

            public JsonEvent_contactGroup(string sipUri, bool fullList, int deltaNumber)
            {
                eventName = "contactGroup";
                this.sipUri = sipUri;
                
                this.fullList = fullList;
                this.deltaNumber = deltaNumber;

                contacts = new List<Contact>();
                groups = new List<Group>();
            }

            [DataContract]
            public class Contact 
            {
                [DataMember]
                public string operation { get; set; }
                [DataMember]
                public string uri { get; set; }
                /// <summary>
                /// Private, but marked DataMember, so data-contract serialization still writes it;
                /// it is set from whether the contact extension text contains tag="true".
                /// </summary>
                [DataMember]
                private bool alertEnabled { get; set; }
                [DataMember]
                public int[] groupIds { get; set; }

                public Contact(string operation, string uri, bool alertEnabled, int[] groupIds) {
                    this.operation = operation;
                    this.uri = uri;
                    this.alertEnabled = alertEnabled;
                    this.groupIds = groupIds;
                }
            }
            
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
                /// externalUri is filled from the group's GroupData string.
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
           
        }
        [DataContract]
        class JsonEvent_userPresence : JsonEventCallback_Base
        {
            /// <summary>
            /// Remote presence for the owner's contacts, one User per notified target; one event
            /// carries all targets of a single notification.
            /// </summary>
            [DataMember]
            public List<User> users { get; set; }

            public JsonEvent_userPresence(string sipUri)
            {
                eventName = "userPresence";
                this.sipUri = sipUri;
                users = new List<User>();
            }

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

                /// <summary>
                /// Only the URI is required; every other field stays null or zero unless a category
                /// or PIDF value supplies it.
                /// </summary>
                public User(string uri) {
                    this.uri = uri;
                }
            }
        }
		/// <summary>
		/// A helper class for holding the state of the ExtUserEndpoint while it registers and gets initial presence data  
		/// ....this data structure holds both the userEndpoint (when establishing a User Endpoint) and the initialAvailability state (when subscribing for presence)
		/// </summary>
		private class EstablishUserEndpointState
		{
			/// <summary>
			/// The same instance is handed from login to BeginEstablish, then to BeginSubscribe and
			/// BeginPublishPresence, so each callback recovers the endpoint, reqId and requested
			/// initial availability from AsyncState.
			/// </summary>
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

        #region methods for SDK Endpoint processing
		/// <summary>
		/// Only logs registration changes of the inner SIP endpoint, and does nothing while
		/// shutdown is in progress; cleanup on termination is handled by UserEndpoint_StateChanged.
		/// </summary>
		private void SipEndpoint_RegistrationStateChanged(object sender, RegistrationStateChangedEventArgs regStateChangedEventArgs)
        {
            // if we are shutting down the shutdown handler will clean things up...
            if (RtcShutdownHandler.Instance.isShuttingDown())
            {
                return;
            }

            SipEndpoint sipEndpoint = sender as SipEndpoint;
			if (Logger.logLevel >= 6) {
				Logger.logDev(MethodInfo.GetCurrentMethod(), "{0} RegistrationStateChangedEvent: State={1}, Reason={2}", 
					sipEndpoint.Uri, regStateChangedEventArgs.State, regStateChangedEventArgs.Reason);
			}
		}

		/// <summary>
		/// Returns early during shutdown or when the endpoint itself is logging out, since those
		/// paths handle the endpoint themselves; otherwise only the Terminated state has an effect.
		/// </summary>
		internal static void UserEndpoint_StateChanged(object sender, LocalEndpointStateChangedEventArgs e)
        {
            // if we are shutting down the shutdown handler will clean things up...
            if (RtcShutdownHandler.Instance.isShuttingDown())
            {
                return;
            }
            // The sender is the ExtUserEndpoint the handler was attached to in login.
            ExtUserEndpoint userEndpoint = sender as ExtUserEndpoint;
            
            // If the user logged out this will be a normal shutdown...
            if(userEndpoint.isLoggingOut()) {
                return;
            }

            if (Logger.logLevel >= 6)
            {
                Logger.logDev(MethodInfo.GetCurrentMethod(), "{0} LocalEndpointStateChangedEvent: State={1}", userEndpoint.OwnerUri, e.State);
            }

            // On Terminated the endpoint is removed from the cache first, so a later login for the
            // same URI passes the already-logged-in check, and the client is then told with an
            // endpointTerminated event.
            if (e.State == LocalEndpointState.Terminated)
            {
                RtcRequestHandler.Instance.removeCachedUserEndpoint(userEndpoint.OwnerUri);
                JsonEvent_endpointTerminated lostUserEndpoint = new JsonEvent_endpointTerminated(userEndpoint.OwnerUri);
                String jsonResult = JsonUtil.serializeToJsonString(lostUserEndpoint);
                UcmaProxy.eventChannel.Write(jsonResult);
            }
        }
		
		/// <summary>
		/// This method is the callback that is invoked when the User Endpoint has been established.
		/// We now need to
		/// 1> Register the endpoint i.e. if this completes w/o exception we now are registered
		/// 2> Subscribe for presence
		/// 3> Publish presence, 
		///		Availability,
		///		Activity - Category
		///		CustomCategory
		///	4> Add Callback for callConversations
		/// </summary>
		private void EndpointEstablishCompleted(IAsyncResult result)
        {
			// Completion callback for BeginEstablish. The try block performs every setup step in
			// order; each catch records the exception and maps it to an error code, and the
			// finally block sends one endpointFailed event and counts FAILED_LOGIN when something
			// was recorded.
			EstablishUserEndpointState state = result.AsyncState as EstablishUserEndpointState;
			ExtUserEndpoint userEndpoint = state.userEndpoint;
			
			// savedException and returnedErrorCode carry the outcome of the catches into the
			// finally block.
			Exception savedException = null;
			string txtMsg = null;
			int returnedErrorCode=0;
            try
            {
                // EndEstablish rethrows a failure of the establish operation; the catches below
                // map it to a client error code.
                SipResponseData responseData = userEndpoint.EndEstablish(result);

                // A server that UcmaUtil does not accept stops setup before the endpoint is cached
                // or given any handlers.
                if (!UcmaUtil.isCommunicationsServerSupported(responseData)) {
                    throw new CommunicationsServerNotSupportedException();
                }

                // Incoming instant messaging calls are routed to RtcCallConversationRequestHandler
                // before the endpoint is cached, so it can accept calls from the moment other
                // requests can find it.
                userEndpoint.RegisterForIncomingCall<InstantMessagingCall>(RtcCallConversationRequestHandler.Endpoint_CallReceived);

                // cache well...
				RtcRequestHandler.Instance.addCachedUserEndPoint(userEndpoint.OwnerUri, userEndpoint);
				
				(userEndpoint.InnerEndpoint as SipEndpoint).IsEndpointThrottled = false;
				// The Uuid is read here only for the log line; the category handler reads it again
				// from the subscriber endpoint to decide isMostRecentlyActive.
				string uuid = (userEndpoint.InnerEndpoint as SipEndpoint).Uuid;
                
                if (Logger.isLogEnabled(4) && Logger.isVerboseEnabled(3)) {
                    Logger.logDebug(MethodInfo.GetCurrentMethod(), 
                        "A User Endpoint owned by URI: {0} is now established and registered. EndpointId={1}, SipEndpoint.Uuid={2}",
                            userEndpoint.OwnerUri, userEndpoint.InnerEndpoint.Id, uuid);
                }

				// Set up the Local Owner's Presence object
				LocalOwnerPresence ownerPresence = userEndpoint.LocalOwnerPresence;
				
				// hook up the category notificaiton, etc.
				ownerPresence.CategoryNotificationReceived += new EventHandler<CategoryNotificationEventArgs>(LocalOwnerPresence_CategoryNotificationReceived2);
				// Handlers are attached before BeginSubscribe so the notifications produced by the
				// subscription find them in place.
				ownerPresence.ContainerNotificationReceived += new EventHandler<ContainerNotificationEventArgs>(LocalOwnerPresence_ContainerNotificationReceived);
				ownerPresence.SubscriberNotificationReceived += new EventHandler<SubscriberNotificationEventArgs>(LocalOwnerPresence_SubscriberNotificationReceived);
				
				// The state object is passed on so PresenceSubscribeCompleted can publish the
				// availability the client requested at login.
				ownerPresence.BeginSubscribe(new AsyncCallback(PresenceSubscribeCompleted), state);
				if (Logger.isLogEnabled(4) && Logger.isVerboseEnabled(3)) {
					Logger.logDebug(MethodInfo.GetCurrentMethod(), "Beginning the subscription for {0}'s presence notifications.", userEndpoint.OwnerUri);
				}

				// Set up a contact/group subscription
				ContactGroupServices contactGroupService = userEndpoint.ContactGroupServices;
				contactGroupService.NotificationReceived += new EventHandler<ContactGroupNotificationEventArgs>(CGNotificationReceived);
				// Here the AsyncState is the ContactGroupServices itself, since its completion
				// callback needs nothing else.
				contactGroupService.BeginSubscribe(new AsyncCallback(ContactGroupSubscriptionCompleted), contactGroupService);
				
				// per contact subscriptions
                PresenceNotificationReceivedHandler remotePresenceReceivedHandler =
                    new PresenceNotificationReceivedHandler(userEndpoint.OwnerUri);
                // Each endpoint gets its own handler object that remembers the owner URI, and the
                // userPresence events it builds are labeled with that URI.
                userEndpoint.RemotePresence.PresenceNotificationReceived +=
                    new EventHandler<RemotePresenceNotificationEventArgs>(remotePresenceReceivedHandler.RemotePresence_PresenceNotificationReceived);
				
				// hook up conference invitation
                userEndpoint.ConferenceInvitationReceived += new EventHandler<ConferenceInvitationReceivedEventArgs>(RtcCallConversationRequestHandler.Endpoint_ConferenceInvitationReceived);
                
                // create the JSON event
                JsonEvent_endpointEstablished establishEvent = new JsonEvent_endpointEstablished(userEndpoint.OwnerUri, state.reqId, userEndpoint.OwnerDisplayName);
                // Success is reported once the subscriptions have been started, not completed;
                // their own failures are only logged by the completion callbacks.
                String jsonResult = JsonUtil.serializeToJsonString(establishEvent);
                UcmaProxy.eventChannel.Write(jsonResult);
                StatisticReporter.Instance.incrementStatistic(Statistics.SUCCESSFUL_LOGIN);
            }
            catch (CommunicationsServerNotSupportedException unsEx) {
                // This path sends its own endpointFailed event with code 80 and terminates the
                // endpoint synchronously; savedException stays null, so the finally block sends
                // nothing more and FAILED_LOGIN is not counted.
                JsonEvent_endpointFailed endFailedEvent = new JsonEvent_endpointFailed(userEndpoint.OwnerUri, state.reqId);
                endFailedEvent.errorCode = ENDPOINT_ERROR_UNSUPPORTED_SERVER;
                endFailedEvent.errorText = txtMsg == null ? unsEx.Message : txtMsg;
                String jsonResult = JsonUtil.serializeToJsonString(endFailedEvent);
                UcmaProxy.eventChannel.Write(jsonResult);

                IAsyncResult retVal = userEndpoint.BeginTerminate(null, null);
                userEndpoint.EndTerminate(retVal);
            }
            catch (OperationFailureException operationFailureEx)
            {
                if (Logger.logLevel >= 2)
                {
                    Logger.logWarning(MethodInfo.GetCurrentMethod(), "A User Endpoint for URI: {0} could NOT be established. OperationFailureException msg: {1}, FailureReason: {2}, inner exception: {3}",
                                userEndpoint.OwnerUri, operationFailureEx.Message, operationFailureEx.FailureReason, (operationFailureEx.InnerException != null ? operationFailureEx.InnerException.Message : "none"));
                }
                savedException = operationFailureEx;
                returnedErrorCode = ENDPOINT_ERROR_OPERATION_FAILURE;
            }
            catch (RegisterException regEx)
            {
                if (Logger.logLevel >= 4)
                {
                   Logger.logDebug(MethodInfo.GetCurrentMethod(), "A User Endpoint for URI: {0} could NOT be established. RegisterException msg: {1} ErrorCode={2}, ErrorText={3}, DeregisterReason={4}", 
                                userEndpoint.OwnerUri, regEx.Message, regEx.ResponseData.ResponseCode, regEx.ResponseData.ResponseText, regEx.DeregisterReason);
                }
                savedException = regEx;
               
                // at this point we need to be more granular based on the appropriate failure code...
                returnedErrorCode = ENDPOINT_ERROR_REGISTER_FAILURE;
                // Registration failures start at code 70 and are narrowed to 71 when the server's
                // diagnostic error code is 4005, as the inline note says.
                int ocsErrorCode = regEx.DiagnosticInformation.ErrorCode;
                if (ocsErrorCode == 4005 /* ACCOUNT_NOT_ENABLED_FOR_IM */)
                {
                    returnedErrorCode = ENDPOINT_ERROR_REGISTER_USER_NOT_ENABLED;
                }
            }
            catch (AuthenticationException authEx)
            {
                if (Logger.logLevel >= 4)
                {
                    Logger.logDebug(MethodInfo.GetCurrentMethod(), "A User Endpoint for URI: {0} could NOT be established. AuthenticationException msg: {1}, inner exception: {2}",
                                userEndpoint.OwnerUri, authEx.Message, (authEx.InnerException != null ? authEx.InnerException.Message : "none"));
                }
                savedException = authEx;
                AuthenticationFailureReason authFailureReason = authEx.FailureReason;
                returnedErrorCode = ENDPOINT_ERROR_AUTHENTICATION_NO_AUTHORITY;
				// Each listed AuthenticationFailureReason maps to one code between 10 and 16; None
				// and any unlisted reason give 10, so the assignment before the switch is always
				// overwritten.
				switch(authEx.FailureReason)
				{
				case AuthenticationFailureReason.NoAuthority:
                    returnedErrorCode = ENDPOINT_ERROR_AUTHENTICATION_NO_AUTHORITY;
                    break;
				case AuthenticationFailureReason.InvalidCredentials:
                    returnedErrorCode = ENDPOINT_ERROR_AUTHENTICATION_INVALID_CREDS;
					break;
				case AuthenticationFailureReason.MissingCredentials:
                    returnedErrorCode = ENDPOINT_ERROR_AUTHENTICATION_MISSING_CREDS;
					break;
				case AuthenticationFailureReason.NoCommonProtocol:
                    returnedErrorCode = ENDPOINT_ERROR_AUTHENTICATION_NO_COMMON_PROTOCOL;
					break;
				case AuthenticationFailureReason.UnchallengedServiceError:
                    returnedErrorCode = ENDPOINT_ERROR_AUTHENTICATION_UNCHALLENGE_SERV;
					break;
				case AuthenticationFailureReason.SkewedClockError:
                    returnedErrorCode = ENDPOINT_ERROR_AUTHENTICATION_SKEWED_CLOCK;
					break;
				case AuthenticationFailureReason.None:
				default:
                    returnedErrorCode = ENDPOINT_ERROR_AUTHENTICATION_NONE;
					break;
				}
            }
            catch (OperationTimeoutException toEx)
            {
                if (Logger.logLevel >= 2)
                {
                    Logger.logWarning(MethodInfo.GetCurrentMethod(), "A User Endpoint for URI: {0} could NOT be established. OperationTimeoutException msg: {1}, inner exception: {2}",
                                userEndpoint.OwnerUri, toEx.Message, (toEx.InnerException != null ? toEx.InnerException.Message : "none"));
                }
				savedException = toEx;
                returnedErrorCode = ENDPOINT_TIMED_OUT;
            }
            catch (RealTimeException reEx)
            {
                if (Logger.logLevel >= 2)
                {
                    Logger.logWarning(MethodInfo.GetCurrentMethod(), "A User Endpoint for URI: {0} could NOT be established. RealTimeException msg: {1}, inner exception: {2}",
                                userEndpoint.OwnerUri, reEx.Message, (reEx.InnerException != null ? reEx.InnerException.Message : "none"));
                }
                savedException = reEx;
                // Catches any RealTimeException not matched by the narrower catches above and
                // reports it with code 30.
                returnedErrorCode = ENDPOINT_ERROR_REAL_TIME_EXECPTION;
            }
            catch (InvalidOperationException ioEx)
            {
                if (Logger.logLevel >= 4)
                {
                    Logger.logDebug(MethodInfo.GetCurrentMethod(), "A User Endpoint for URI: {0} could NOT be established. InvalidOperationException msg: {1}, inner exception: {2}",
                                userEndpoint.OwnerUri, ioEx.Message, (ioEx.InnerException != null ? ioEx.InnerException.Message : "none"));
                }
                savedException = ioEx;
                // Same code 40 as a synchronous InvalidOperationException in login, but here it
                // reaches the client as an event.
                returnedErrorCode = ENDPOINT_ERROR_INVALID_OPERATION;
            }
            finally
            {
                // finally if we had an exception initializing or getting around to the registrations and presence above send an failure event
				if(savedException != null)
				{
                   // Runs after success too, but only sends when a catch stored an exception;
                   // errorText falls back to the exception message when txtMsg is null.
                   JsonEvent_endpointFailed epEstError = new JsonEvent_endpointFailed(userEndpoint.OwnerUri, state.reqId);
                   epEstError.errorCode = returnedErrorCode;
                   epEstError.errorText = (txtMsg == null ? savedException.Message : txtMsg);
                   String jsonResult = JsonUtil.serializeToJsonString(epEstError);
                   UcmaProxy.eventChannel.Write(jsonResult);
                   StatisticReporter.Instance.incrementStatistic(Statistics.FAILED_LOGIN);
				}
            }
        }
		
		private void LocalOwnerPresence_CategoryNotificationReceived2(object sender, CategoryNotificationEventArgs e)
		{
			// Builds one selfPresence event from all categories of the notification and always
			// sends it, even when no category was understood. Each category is sorted by name,
			// container id and instance id, and only the first matching branch handles it.
			LocalOwnerPresence localOwnerPresence = sender as LocalOwnerPresence;
			String publisherUuid =  ((localOwnerPresence.SubscriberEndpoint.InnerEndpoint as SipEndpoint) as SipEndpoint).Uuid;
			
			if (Logger.logLevel >= 6)
			{
				Logger.logDev(MethodInfo.GetCurrentMethod(), "Received {0} presence category notifications for {1}", e.CategoryList.Count, localOwnerPresence.SubscriberEndpoint.OwnerUri);
			}
			JsonEvent_selfPresence jsonEvent = new JsonEvent_selfPresence(localOwnerPresence.SubscriberEndpoint.OwnerUri);
			jsonEvent.isMostRecentlyActive = null;  // let the system know we don't have a value yet...
			
			foreach (PresenceCategoryWithMetaData category in e.CategoryList)
			{
				// "state" category for availability...
				// because of our container group (which contains one person, this instance id should match the instance id for this endpoint)...
				if (category.Name.Equals("state") && (category.ContainerId == 2) && (category.InstanceId == 1 || category.InstanceId == 0))
				{
				    // Empty XML is logged as skipped and the category ignored; otherwise the state
				    // XML supplies availability and activity.
				    String rawXml = category.CreateInnerDataXml();
				    if (rawXml == null || rawXml.Trim().Length == 0)
				    {
					    logCategory(MethodInfo.GetCurrentMethod(), false, category);
					    continue;
				    }
				    else
				    {
					    logCategory(MethodInfo.GetCurrentMethod(), true, category);
				    }
				    StringReader textReader = new StringReader(rawXml);
				    XmlSerializer serializer = new XmlSerializer(typeof(stateType));
				    
				    stateType state;
				    try
				    {
					    // Malformed state XML is logged and only this category is skipped; the
					    // event still goes out with whatever other categories provided.
					    state = (stateType)serializer.Deserialize(textReader);
				    }
				    catch (InvalidOperationException exc)
				    {
					    if (Logger.logLevel >= 2)
					    {
						    Logger.logWarning("    InvalidOperationException encountered while processing state data: " + exc.Message + ", rawXml = " + rawXml);
					    }
					    continue;
				    }
				    
				    uint availability = state.availability;
				    
				    String activityStr = null;
				    String customActivityStr = null;
				    if (state.activity != null)
				    {
					    // Scans activities in order, overwriting activityStr each time and
					    // stopping once a custom text with LCID 1033 is also found. With
					    // activities A (no custom) and B (custom x) the result is B and x; if none
					    // has custom text, activityStr ends as the last token and
					    // customActivityStr stays null.
					    for (int i = 0; i < state.activity.Length; i++)
					    {
						    activityStr = state.activity[i].token;
						    if (state.activity[i].custom != null)
						    {
							    for (int j = 0; j < state.activity[i].custom.Length; j++)
							    {
								    if (state.activity[i].custom[j].LCID == 1033)
								    {
									    customActivityStr = state.activity[i].custom[j].Value;
									    break;
								    }
							    }
						    }
							    
						    if (activityStr != null && customActivityStr != null) {
							    break;
						    }
					    }
					
					    jsonEvent.stateActivity = activityStr;
					    jsonEvent.customActivity = customActivityStr;
				    }
				    
				    // Pass along this events as JSON
					jsonEvent.userStateAvailability = availability;

                    if(Logger.logLevel >= 6)
                    {
                        Logger.logDev("    Availability for {0} received: {1}, activityStr={2}, customActivityStr={3}",
                            localOwnerPresence.SubscriberEndpoint.OwnerUri, availability, activityStr, customActivityStr);
                    }
				}
				else if (category.Name.Equals("state") && (category.ContainerId == 2))
				{
					// Other instances of state in container 2 are read only for
					// aggregateMachineState data, which decides isMostRecentlyActive.
					String rawXml = category.CreateInnerDataXml();
					if (rawXml == null || rawXml.Trim().Length == 0)
					{
						logCategory(MethodInfo.GetCurrentMethod(), false, category);
					}
					else
					{
						logCategory(MethodInfo.GetCurrentMethod(), true, category);
						
						StringReader textReader = new StringReader(rawXml);
						XmlSerializer serializer = new XmlSerializer(typeof(stateType));
						
						stateType state = null;
						try
						{
                            state = (stateType)serializer.Deserialize(textReader);
						}
						catch (InvalidOperationException exc)
						{
							// Fallback catch, for debuggin issues...should never be called
							if (rawXml.Contains("aggregateMachineState") && Logger.logLevel >= 2)
							{
								Logger.logWarning("    InvalidOperationException encountered while processing aggregateMachineState data: " + exc.Message + ", rawXml = " + rawXml);
							}
						}
						
						// If deserialization failed, state stays null and this test is false, so
						// isMostRecentlyActive keeps its earlier value.
						if(state is aggregateMachineState)
						{
							aggregateMachineState machineState = state as aggregateMachineState;
							// the most recently active instance will include its own endpointId in the aggregateMachineState category data
							String endpointId = machineState.endpointId;							
							
							// if subscriber and publisher uuids match, we have the most recent one
							jsonEvent.isMostRecentlyActive = (String.Compare(publisherUuid, endpointId, true) == 0) ? "true" : "false";
							// The string result is also stored per owner URI in RtcRequestHandler.
							RtcRequestHandler.Instance.setMostRecentlyActiveTable(localOwnerPresence.SubscriberEndpoint.OwnerUri, jsonEvent.isMostRecentlyActive);
						}
					}
				} 
				// "contactCard" category for DISPLAY NAME
				else if (category.Name.Equals("contactCard") && (category.ContainerId == 0) && category.InstanceId == 0 )
				{
					// contactCard in container 0, instance 0 supplies the display name.
					String rawXml = category.CreateInnerDataXml();
					if (rawXml == null || rawXml.Trim().Length == 0)
					{
						logCategory(MethodInfo.GetCurrentMethod(), false, category);
					}
					else
					{
						logCategory(MethodInfo.GetCurrentMethod(), true, category);
					
						StringReader textReader = new StringReader(rawXml);
						XmlSerializer serializer = new XmlSerializer(typeof(contactCardType));
						
						contactCardType cc;
						try
						{
							cc = (contactCardType)serializer.Deserialize(textReader);
						}
						catch (InvalidOperationException exc)
						{
							if (Logger.logLevel >= 2)
							{
								Logger.logWarning("    InvalidOperationException encountered while processing contactCard data: " + exc.Message + ", rawXml = " + rawXml);
							}
							continue;
						}
						
						String displayName = null;
						// Takes the first identity's first display name, trimmed; any missing
						// level in that chain leaves displayName unset.
						if (cc.identity != null && cc.identity.Length > 0 && cc.identity[0].name != null && cc.identity[0].name.displayName != null && cc.identity[0].name.displayName.Length > 0)
						{
							displayName = cc.identity[0].name.displayName[0].Value.Trim();
							jsonEvent.displayName = displayName;
						    if (Logger.logLevel >= 6)
						    {
							    Logger.logDev("    Display name for {0} received: {1}", localOwnerPresence.SubscriberEndpoint.OwnerUri, displayName);
						    }
						} 
						else if (Logger.logLevel >= 6)
						{
							Logger.logDev("    Display name not found");
						}
					}
				}
				else if(category.Name.Equals("note") && (category.ContainerId == 400))
				{
					// Note categories in container 400 supply the personal and out-of-office
					// notes; empty data sets both to empty strings rather than leaving them null.
					logCategory(MethodInfo.GetCurrentMethod(), true, category);

					String rawXml = category.CreateInnerDataXml();
					if (rawXml == null || rawXml.Trim().Length == 0)
					{
						jsonEvent.personalNote = "";
						jsonEvent.oofNote = "";
						
						if (Logger.logLevel >= 6)
						{
							Logger.logDev("    Empty note data for {0} received", localOwnerPresence.SubscriberEndpoint.OwnerUri);
						}
					}
					else
					{
					
					    StringReader textReader = new StringReader(rawXml);
					    XmlSerializer serializer = new XmlSerializer(typeof(noteType));
					    
					    noteType note;
					    try
					    {
						    note = (noteType)serializer.Deserialize(textReader);
					    }
					    catch (InvalidOperationException exc)
					    {
						    if (Logger.logLevel >= 2)
						    {
							    Logger.logWarning("    InvalidOperationException encountered while processing note data: " + exc.Message + ", rawXml = " + rawXml);
						    }
						    continue;
					    }
					    					    
					    // Body types are compared in lower case; bodies of any other type are
					    // ignored, and a later body of the same type overwrites an earlier one.
					    if (note.body != null)
					    {
					        for (int i = 0; i < note.body.Length; i++)
					        {
							    if (note.body[i].type.ToLower().Equals("personal"))
							    {
							        jsonEvent.personalNote = (note.body[i].Value == null) ? "" : note.body[i].Value;
							        if (Logger.logLevel >= 6)
							        {
								        Logger.logDev("    Personal note for {0} received: {1}", localOwnerPresence.SubscriberEndpoint.OwnerUri, jsonEvent.personalNote);
							        }
							    }
							    else if (note.body[i].type.ToLower().Equals("oof"))
							    {
							        jsonEvent.oofNote = (note.body[i].Value == null) ? "" : note.body[i].Value;
							        if (Logger.logLevel >= 6)
							        {
								        Logger.logDev("    OOF note for {0} received: {1}", localOwnerPresence.SubscriberEndpoint.OwnerUri, jsonEvent.oofNote);
							        }
							    }
					        }
					    }
					}
				}
				else
				{
					// Unrecognized categories are logged only when both level 4 logging and
					// verbose level 4 are enabled.
					if (Logger.isLogEnabled(4) && Logger.isVerboseEnabled(4))
					{
						logCategory(MethodInfo.GetCurrentMethod(), false, category);
					}
				}
			}
			
			if (Logger.logLevel >= 6)
			{
				Logger.logDev(MethodInfo.GetCurrentMethod(), "{0} local endpoint isMostRecentlyActive: {1}", localOwnerPresence.SubscriberEndpoint.OwnerUri, jsonEvent.isMostRecentlyActive);
			}
			// One event per notification, counted as PRESENCE_NOTIF.
			String jsonResult = JsonUtil.serializeToJsonString(jsonEvent);
			UcmaProxy.eventChannel.Write(jsonResult);
            StatisticReporter.Instance.incrementStatistic(Statistics.PRESENCE_NOTIF);
        }
		
		private static void logCategory(MethodBase mb, bool processed, PresenceCategoryWithMetaData category) {
			// Logs only when the configured level is exactly 6, and creates the inner XML again
			// for the log line, so callers can use it whether or not they already read the XML.
			if (UcmaProxy.property_logLevel == 6) {
				String rawXml = category.CreateInnerDataXml();
				Logger.logDev(mb, "{0}Category name: {1}, Container id: {2}, InstanceId: {3}, version: {4}, PublishTime: {5}, Expires: {6}\n    rawXml={7}", 
                        (processed ? "" : "SKIPPED: "), category.Name, category.ContainerId, category.InstanceId, category.Version, category.PublishTime, category.Expires, rawXml);
			}
		}
		
		private void LocalOwnerPresence_ContainerNotificationReceived(object sender, ContainerNotificationEventArgs e)
		{
			// Turns container membership into a containers event; every container appears,
			// including those without allowed subscribers, whose member list is then empty.
			LocalOwnerPresence localOwnerPresence = sender as LocalOwnerPresence;
			JsonEvent_containers containersEvent = new JsonEvent_containers(localOwnerPresence.SubscriberEndpoint.OwnerUri);
			
			foreach (ContainerMembership container in e.ContainerList)
			{
				if (Logger.logLevel >= 6)
				{
					Logger.logDev(MethodInfo.GetCurrentMethod(), "Container " + container.ContainerId + " contains " + container.AllowedSubscribers.Count + " subscribers, " + 
						container.AllowedSipDomains.Count + " domains" + ((container.AllowedSourceNetworks == SourceNetwork.Federated) ? ". This is the default container for sourceNetwork=Federated" : "" ) +
                            ((container.AllowedSourceNetworks == SourceNetwork.SameEnterprise) ? ". This is the default container for sourceNetwork=SameEnterprise" : ""));
				}
                // If several containers have the same source network, the last one in the list
                // sets the default id.
                if (container.AllowedSourceNetworks == SourceNetwork.Federated){
                    containersEvent.defaultFederatedContainer = container.ContainerId;
                }
                else if (container.AllowedSourceNetworks == SourceNetwork.SameEnterprise)
                {
                    containersEvent.defaultSameEnterpriseContainer = container.ContainerId;
                }
				
				// Member URIs come from AllowedSubscribers; allowed domains are counted in the log
				// but not sent.
				JsonEvent_containers.Container containerEvent = new JsonEvent_containers.Container(container.ContainerId);
				if (container.AllowedSubscribers.Count > 0)
				{
					String subscribersStr = "";
					foreach (RealTimeAddress subscriber in container.AllowedSubscribers) {
						containerEvent.members.Add(subscriber.Uri);
						subscribersStr += (subscriber.Uri + ", ");
					}
					if (Logger.logLevel >= 6)
    				{
						Logger.logDev("    members (AllowedSubscribers): " + subscribersStr);
					}
				}
				containersEvent.containers.Add(containerEvent);
			}
			
			String jsonResult = JsonUtil.serializeToJsonString(containersEvent);
			UcmaProxy.eventChannel.Write(jsonResult);
            StatisticReporter.Instance.incrementStatistic(Statistics.PRESENCE_NOTIF);
        }
		
		private void LocalOwnerPresence_SubscriberNotificationReceived(object sender, SubscriberNotificationEventArgs e)
		{
			// An empty watcher list produces no event, and unlike the other owner handlers this
			// one counts no statistic.
			if(e.WatcherList.Count > 0)
			{
				LocalOwnerPresence localOwnerPresence = sender as LocalOwnerPresence;
				JsonEvent_subscribers subscribersEvent = new JsonEvent_subscribers(localOwnerPresence.SubscriberEndpoint.OwnerUri);
				
				foreach (Subscriber subscriber in e.WatcherList)
				{
					if (Logger.logLevel >= 6)
    				{
						Logger.logDev(MethodInfo.GetCurrentMethod(), "Owner Uri=" + localOwnerPresence.SubscriberEndpoint.OwnerUri + ", Subscriber=" + subscriber.Id + ", acknowledged=" + subscriber.IsAcknowledged);
					}
					subscribersEvent.subscribers.Add(new JsonEvent_subscribers.Subscriber(subscriber.Id, subscriber.IsAcknowledged));
				}
				
				String jsonResult = JsonUtil.serializeToJsonString(subscribersEvent);
				UcmaProxy.eventChannel.Write(jsonResult);
			}
		}
		
		private void PresenceSubscribeCompleted(IAsyncResult result)
		{
			// Completion of the owner's presence subscription. On success it publishes two state
			// categories: the availability from the login request and a machine state whose value
			// is fixed in code. Any exception, from EndSubscribe or from starting the publish, is
			// only logged; the client gets no event.
			EstablishUserEndpointState state = result.AsyncState as EstablishUserEndpointState;
			UserEndpoint userEndpoint = state.userEndpoint;
			
			LocalOwnerPresence ownerPresence = userEndpoint.LocalOwnerPresence;
			try
			{
				ownerPresence.EndSubscribe(result);
				
				//Available 6500 state
				CustomPresenceCategory stateAvail = new CustomPresenceCategory("state", String.Format(
					RtcPresenceRequestHandler._userStateXml, state.initialAvailability, ""));

				//Available 3500 machine state -- always publishing this right now!!!
				CustomPresenceCategory machineState = new CustomPresenceCategory("state", String.Format(
					RtcPresenceRequestHandler._machineStateXml, 3500, ""));

				// Both categories go in one BeginPublishPresence call carrying the same state
				// object, so PublishPresenceCompleted can log against the owner URI.
				ownerPresence.BeginPublishPresence(new PresenceCategory[]{ stateAvail, machineState },
					new AsyncCallback(PublishPresenceCompleted), state);
			}
			catch (Exception e)
			{
				if (Logger.logLevel >= 4) {
					Logger.logDebug(MethodInfo.GetCurrentMethod(), "Presence for URI {0} could NOT be subscribed or published. {1}: {2}, inner exception: {3}",
						userEndpoint.OwnerUri, e.GetType(), e.Message, (e.InnerException == null ? "none" : e.InnerException.Message));
				}
			}
		}
		
		private void PublishPresenceCompleted(IAsyncResult result)
		{
			EstablishUserEndpointState state = result.AsyncState as EstablishUserEndpointState;
			UserEndpoint userEndpoint = state.userEndpoint;
			
			LocalOwnerPresence ownerPresence = userEndpoint.LocalOwnerPresence;
			try
			{
				// Publishing failures surface here and are only logged.
				ownerPresence.EndPublishPresence(result);
				
				if(Logger.logLevel >= 6)
				{
					Logger.logDev(MethodInfo.GetCurrentMethod(), "Presence state has been published for {0}", userEndpoint.OwnerUri);
				}
			}
			catch (Exception e)
			{
				if (Logger.logLevel >= 4) {
					Logger.logDebug(MethodInfo.GetCurrentMethod(), "Presence for URI {0} could NOT be published. {1}: {2}, inner exception: {3}",
						userEndpoint.OwnerUri, e.GetType(), e.Message, (e.InnerException == null ? "none" : e.InnerException.Message));
				}
			}
		}

		private void ContactGroupSubscriptionCompleted(IAsyncResult asyncResult)
		{
			// Subscription failures are logged with the owner URI when the subscriber endpoint is
			// known, otherwise with unknown.
			ContactGroupServices cgs = asyncResult.AsyncState as ContactGroupServices;
			try
			{
				cgs.EndSubscribe(asyncResult);
			}
			catch (Exception e) 
			{
				if (Logger.logLevel >= 4) {
						Logger.logDebug(MethodInfo.GetCurrentMethod(), "Contact/group subscription by URI {0} was not successful. {1}: {2}, inner exception: {3}",
								(cgs.SubscriberEndpoint == null ? "unknown" : cgs.SubscriberEndpoint.OwnerUri), e.GetType(), e.Message, (e.InnerException == null ? "none" : e.InnerException.Message));
				}
			}
		}


		private void CGNotificationReceived(object sender, ContactGroupNotificationEventArgs e)
		{
			// Each contact-group notification becomes one contactGroup event listing every contact
			// and group change with its operation name; contacts being added are also subscribed
			// for remote presence in one batch.
			ContactGroupServices cgs = sender as ContactGroupServices;
			String ownerUri = cgs.SubscriberEndpoint.OwnerUri;
			if (Logger.logLevel >= 6)
			{
				Logger.logDev(MethodInfo.GetCurrentMethod(), "Got {0} notification of ContactGroup for {1}", e.IsFullNotification ? "full" : "partial", ownerUri);
			}
			if (Logger.logLevel >= 6)
			{
				Logger.logDev(MethodInfo.GetCurrentMethod(), "Delta Number for this notification for {0} = {1}", ownerUri, e.DeltaNumber);
			}
			JsonEvent_contactGroup jsonEvent = new JsonEvent_contactGroup(ownerUri, e.IsFullNotification, e.DeltaNumber);
			List<RemotePresentitySubscriptionTarget> remoteContactsToAdd = new List<RemotePresentitySubscriptionTarget>();

			// CONTACTS
			foreach (NotificationItem<Contact> contactNfItem in e.Contacts)
			{
				String operation = mapPublishOperationToString(contactNfItem.Operation);
				if (Logger.logLevel >= 6)
				{
					Logger.logDev(MethodInfo.GetCurrentMethod(), "Contact {0} for {1}: uri = {2}, groupIds = {3}", operation, ownerUri, contactNfItem.Item.Uri, RtcRequestHandler.formatForConsoleWrite(contactNfItem.Item.GroupIds));
				}
				// alertEnabled is true only when the contact's extension text contains tag="true".
				jsonEvent.contacts.Add(new JsonEvent_contactGroup.Contact(operation, contactNfItem.Item.Uri, contactNfItem.Item.ContactExtension.Contains("tag=\"true\""), contactNfItem.Item.GroupIds));
				
				// per contact subscription ....
				if (contactNfItem.Operation == PublishOperation.Add) {
					// Only Add operations start a remote presence subscription; Update and Delete
					// leave subscriptions unchanged.
					remoteContactsToAdd.Add(new RemotePresentitySubscriptionTarget(contactNfItem.Item.Uri, null));
				}
			}
			
			if(remoteContactsToAdd.Count > 0)
			{
				try {
					// The endpoint is the async state so SubscribeToRemoteUsersCompleted can
					// finish the call on its RemotePresence. An ArgumentException is dropped
					// without logging, other exceptions are logged, and the event is sent either
					// way.
					cgs.SubscriberEndpoint.RemotePresence.BeginAddTargets(remoteContactsToAdd, new AsyncCallback(SubscribeToRemoteUsersCompleted), cgs.SubscriberEndpoint);
				}
				catch(ArgumentException ) {}
				catch (Exception ex) 
				{
					if (Logger.logLevel >= 4) {
							Logger.logDebug(MethodInfo.GetCurrentMethod(), "Contact/group add targets by URI {0} was not successful. {1}: {2}, inner exception: {3}",
									(cgs.SubscriberEndpoint == null ? "unknown" : cgs.SubscriberEndpoint.OwnerUri), ex.GetType(), ex.Message, (ex.InnerException == null ? "none" : ex.InnerException.Message));
					}
				}
			}

			// GROUPS
			foreach (NotificationItem<Group> groupNfItem in e.Groups)
			{
				String operation = mapPublishOperationToString(groupNfItem.Operation);
				// GroupData is passed to the client unchanged as the group's externalUri.
				String externalUri = groupNfItem.Item.GroupData;
				if (Logger.logLevel >= 6)
				{
					Logger.logDev(MethodInfo.GetCurrentMethod(), "Group {0} for {1}: name={2}, groupId={3}, externalUri={4}", operation, ownerUri, groupNfItem.Item.Name, groupNfItem.Item.GroupId, externalUri);
				}				
				jsonEvent.groups.Add(new JsonEvent_contactGroup.Group(operation, groupNfItem.Item.Name, groupNfItem.Item.GroupId, externalUri));
			}

			String jsonResult = JsonUtil.serializeToJsonString(jsonEvent);
			UcmaProxy.eventChannel.Write(jsonResult);
		}
		
		private string mapPublishOperationToString(PublishOperation op) {
			String result = null;
			
			// Maps the three known operations to their names; any other value becomes Unknown.
			switch (op)
			{
			case Microsoft.Rtc.Collaboration.Presence.PublishOperation.Add:
				result = "Add";
				break;
			case Microsoft.Rtc.Collaboration.Presence.PublishOperation.Delete:
				result = "Delete";
				break;
			case Microsoft.Rtc.Collaboration.Presence.PublishOperation.Update:
				result = "Update";
				break;
			default:
				result = "Unknown";
				break;
			}
			return result;
		}

		private void SubscribeToRemoteUsersCompleted(IAsyncResult result)
		{
			// Completes the batch subscription started in CGNotificationReceived; the presence
			// itself arrives through the handler attached in EndpointEstablishCompleted.
			LocalEndpoint localEndpoint = result.AsyncState as LocalEndpoint;
			try
			{
				RemotePresence remotePresence = localEndpoint.RemotePresence;
				remotePresence.EndAddTargets(result);
				
				if(Logger.logLevel >= 6)
				{
					Logger.logDev(MethodInfo.GetCurrentMethod(), "subscribe to remote users completed for {0}: ", localEndpoint.OwnerUri);
				}
			}
			catch (Exception e) 
			{
				if (Logger.logLevel >= 4) {
						Logger.logDebug(MethodInfo.GetCurrentMethod(), "Subscribe to remote users by URI {0} was not successful. {1}: {2}, inner exception: {3}",
							localEndpoint.OwnerUri, e.GetType(), e.Message, (e.InnerException == null ? "none" : e.InnerException.Message));
				}
			}
		}

        /// <summary>
        /// Checks the user's credentials against the domain; the unmanaged copy of the password is zeroed and freed afterwards
        /// </summary>
        private bool Authenticate(string userName, IntPtr password, string userDomain)
        {
            // The password pointer must be an ANSI buffer from Marshal's HGlobal allocation, since
            // it is released with ZeroFreeGlobalAllocAnsi; the caller gives up ownership.
            bool authenticated = false;
            IntPtr token = IntPtr.Zero;
            // 3 = network logon, 0 = default logon provider
            if (LogonUser(userName, userDomain, Marshal.PtrToStringAnsi(password), 3, 0, ref token))
            {
                authenticated = true;
                // Only the check is needed, so the token that LogonUser opened is closed at once.
                new Microsoft.Win32.SafeHandles.SafeAccessTokenHandle(token).Dispose();
            }
            // Runs on both outcomes, after LogonUser has read the password.
            Marshal.ZeroFreeGlobalAllocAnsi(password);
            return authenticated;
        }


        /// <summary>
        /// One instance per endpoint, created in EndpointEstablishCompleted; it holds only the
        /// owner URI so events can be labeled with it.
        /// </summary>
        private class PresenceNotificationReceivedHandler {

            private String sipUri;
            
            public PresenceNotificationReceivedHandler(String sipUri) {
                this.sipUri = sipUri;
            }

            public void RemotePresence_PresenceNotificationReceived(Object sender, RemotePresenceNotificationEventArgs e)
            {
				// Every target in the notification becomes one User in a single userPresence
				// event.
				String ownerUri = sipUri;
                if (Logger.logLevel >= 6)
                {
                    Logger.logDev(MethodInfo.GetCurrentMethod(), "{0} received {1} notifications", ownerUri, e.Notifications.Count);
                }

                JsonEvent_userPresence jsonEvent = new JsonEvent_userPresence(ownerUri);

                foreach (RemotePresentityNotificationData remotePresence in e.Notifications)
                {
                    if (Logger.logLevel >= 6)
                    {
                        Logger.logDev(MethodInfo.GetCurrentMethod(), "{0} received {1} presence category notifications for target URI: {2}", 
									ownerUri, remotePresence.Categories.Count, remotePresence.Uri);
                    }
                    
					JsonEvent_userPresence.User user = new JsonEvent_userPresence.User(remotePresence.Uri);
					
					// A null PresenceData selects the category parser below; otherwise the PIDF
					// branch further down is used.
					if(remotePresence.PresenceData == null) // old style
					{
						foreach (PresenceCategoryWithMetaData category in remotePresence.Categories)
						{
							// "state" category for availability...
							if (category.Name.Equals("state") && category.ContainerId == 0)
							{
								// State in container 0 gives availability, activities and, for
								// aggregateState data, the endpoint location.
								string rawXml = category.CreateInnerDataXml();
								if (rawXml == null || rawXml.Trim().Length == 0)
								{
									logCategory(MethodInfo.GetCurrentMethod(), false, category);
									continue;
								}
								else
								{
									logCategory(MethodInfo.GetCurrentMethod(), true, category);
								}
						
								StringReader textReader = new StringReader(rawXml);
								XmlSerializer serializer = new XmlSerializer(typeof(stateType));
								
								stateType state;
								try 
								{
									state = (stateType)serializer.Deserialize(textReader);
								}
								catch (InvalidOperationException exc)
								{
									if(Logger.logLevel >= 2)
									{
										Logger.logWarning("    InvalidOperationException encountered while processing state data: " + exc.Message + ", rawXml = " + rawXml);
									}
									continue;
								}
								
								// Availability is stored before activities are scanned, so a state
								// without activities still reports it.
								uint availability = state.availability;
								user.userStateAvailability = availability;
								
								String activityStr = null;
								String customActivityStr = null;
								if (state.activity != null)
								{
									for (int i = 0; i < state.activity.Length; i++)
									{
										activityStr = state.activity[i].token;
										if (state.activity[i].custom != null)
										{
											for (int j = 0; j < state.activity[i].custom.Length; j++)
											{
												if (state.activity[i].custom[j].LCID == 1033)
												{
													customActivityStr = state.activity[i].custom[j].Value;
													break;
												}
											}
										}
											
										if (activityStr != null && customActivityStr != null) {
											break;
										}
									}
									
									user.stateActivity = activityStr;
									user.customActivity = customActivityStr;
								}
	
	
								String location = null;
								// Location is set only for aggregateState data and stays null
								// otherwise. Two custom location names map to Home and Office, an
								// empty or null one becomes an empty string, and any other text is
								// passed through.
								if (state is aggregateState)
								{
									aggregateState aggState = state as aggregateState;
									location = aggState.endpointLocation;
									
									if(String.Compare("Home_Custom_EndPoint_Location", location, true) == 0)
									{
										location = "Home";
									}
									else if(String.Compare("Work_Custom_Endpoint_Location", location, true) == 0)
									{
										location = "Office";
									}
									else if (location == null || location.Length == 0)
									{
										// empty string keeps string marshalling on the .as side happy...
										location = ""; 
									}
								}
								user.location = location;

								if(Logger.logLevel >= 6)
								{
									Logger.logDev("    {0} received state for presence target {1}: availability={2}, activity={3}, customActivity={4}, location={5}", 
										ownerUri, remotePresence.Uri, availability, activityStr, customActivityStr, location);
								}
							}
					        else if (category.Name.Equals("contactCard") && (category.ContainerId == 0) && category.InstanceId == 0 )
					        {
								String rawXml = category.CreateInnerDataXml();
								if (rawXml == null || rawXml.Trim().Length == 0)
								{
									logCategory(MethodInfo.GetCurrentMethod(), false, category);
								}
								else
								{
									logCategory(MethodInfo.GetCurrentMethod(), true, category);
							
									StringReader textReader = new StringReader(rawXml);
									XmlSerializer serializer = new XmlSerializer(typeof(contactCardType));
									
									contactCardType cc;
									try
									{
										cc = (contactCardType)serializer.Deserialize(textReader);
									}
									catch (InvalidOperationException exc)
									{
										if (Logger.logLevel >= 2)
										{
											Logger.logWarning("    InvalidOperationException encountered while processing contactCard data: " + exc.Message + ", rawXml = " + rawXml);
										}
										continue;
									}
							
									// Instance 0 of contactCard gives the display name in the same
									// way as for the owner.
									string displayName = null;
									if (cc.identity != null && cc.identity.Length > 0 && cc.identity[0].name != null && cc.identity[0].name.displayName != null && cc.identity[0].name.displayName.Length > 0)
									{
										displayName = cc.identity[0].name.displayName[0].Value.Trim();
										user.displayName = displayName;
										if (Logger.logLevel >= 6)
										{
											Logger.logDev("    {0} received DisplayName for presence target {1}: {2}", ownerUri, remotePresence.Uri, displayName);
										}
									} 
								}
					        }
					        else if (category.Name.Equals("contactCard") && category.ContainerId == 0 &&
                                (category.InstanceId == 1 || // Work Phone
								category.InstanceId == 3))  // Mobile Phone
							{
								// Instances 1 and 3 carry phone entries; each typed phone sets the
								// matching field, and a later entry of the same type overwrites an
								// earlier one.
								String rawXml = category.CreateInnerDataXml();
								if (rawXml == null || rawXml.Trim().Length == 0)
								{
									logCategory(MethodInfo.GetCurrentMethod(), false, category);
								}
								else
								{
									logCategory(MethodInfo.GetCurrentMethod(), true, category);
									
									StringReader textReader = new StringReader(rawXml);
									XmlSerializer serializer = new XmlSerializer(typeof(contactCardType));
									
									contactCardType contactCard = null;
									try 
									{
										contactCard = (contactCardType)serializer.Deserialize(textReader);
									}
									catch (InvalidOperationException exc) 
									{
										if(Logger.logLevel >= 2)
										{
											Logger.logWarning("    InvalidOperationException encountered while processing contactCard data: " + exc.Message + ", rawXml = " + rawXml);
										}
										continue;
									}
									
									if(contactCard.phone != null && contactCard.phone.Length > 0)
									{	
										foreach(phoneType phone in contactCard.phone)
										{
											if ("work".Equals(phone.type.ToLower()))
											{
												// The first four characters of the URI value are
												// dropped, so each value needs at least four
												// characters.
												user.workPhone = phone.uri.Value.Substring(4);
											}
											else if ("home".Equals(phone.type.ToLower()))
											{
												user.homePhone = phone.uri.Value.Substring(4);
											}
											else if ("mobile".Equals(phone.type.ToLower()))
											{
												user.mobilePhone = phone.uri.Value.Substring(4);
											}
											else if ("other".Equals(phone.type.ToLower()))
											{
												user.otherPhone = phone.uri.Value.Substring(4);
											}
										}
									}
								}
					        }
							else if (category.Name.Equals("note") && category.ContainerId == 0 && category.InstanceId == 0) 
							{
								// Notes in container 0, instance 0 are handled as for the owner;
								// empty data sets both notes to empty strings.
								logCategory(MethodInfo.GetCurrentMethod(), true, category);

								String rawXml = category.CreateInnerDataXml();
								if (rawXml == null || rawXml.Trim().Length == 0)
								{
									user.personalNote = "";
									user.oofNote = "";
									if (Logger.logLevel >= 6)
									{
										Logger.logDev("    {0} received empty note data for presence target {1}", ownerUri, remotePresence.Uri);
									}
								}
								else
								{
								    StringReader textReader = new StringReader(rawXml);
								    XmlSerializer serializer = new XmlSerializer(typeof(noteType));
								    
								    noteType note;
								    try
								    {
									    note = (noteType)serializer.Deserialize(textReader);
								    }
								    catch (InvalidOperationException exc)
								    {
									    if (Logger.logLevel >= 2)
									    {
										    Logger.logWarning("    InvalidOperationException encountered while processing note data: " + exc.Message + ", rawXml = " + rawXml);
									    }
									    continue;
								    }
								    
								    if (note.body != null)
								    {
								        for (int i = 0; i < note.body.Length; i++)
								        {
										    if (note.body[i].type.ToLower().Equals("personal"))
										    {
										        user.personalNote = (note.body[i].Value == null) ? "" : note.body[i].Value;
										        if (Logger.logLevel >= 6)
										        {
											        Logger.logDev("    {0} received Personal note for presence target {1}: {2}", ownerUri, remotePresence.Uri, user.personalNote);
										        }
										    }
										    else if (note.body[i].type.ToLower().Equals("oof"))
										    {
										        user.oofNote = (note.body[i].Value == null) ? "" : note.body[i].Value;
										        if (Logger.logLevel >= 6)
										        {
											        Logger.logDev("    {0} received OOF note for presence target {1}: {2}", ownerUri, remotePresence.Uri, user.oofNote);
										        }
										    }
								        }
								    }
								}
							}
							else 
							{
								if (Logger.isLogEnabled(4) && Logger.isVerboseEnabled(4))
								{
									logCategory(MethodInfo.GetCurrentMethod(), false, category);
								}
							}
						}
					}
					else // new sdk node, 
					{
						PidfDocument pidf = remotePresence.PresenceData;
						// PIDF availability is translated to numbers like those the category path
						// delivers: most states get their commented enum value plus 500 (Online
						// 3000 becomes 3500), Offline stays 18000, and None or any other value
						// leaves the field at 0.
						switch (pidf.AggregatePresenceState) {
						case Microsoft.Rtc.Collaboration.Presence.PresenceAvailability.Online: //3000
						user.userStateAvailability = 3500;
						break;
						case Microsoft.Rtc.Collaboration.Presence.PresenceAvailability.IdleOnline: //4500
						user.userStateAvailability = 5000;
						break;
						case Microsoft.Rtc.Collaboration.Presence.PresenceAvailability.Busy: //6000
						user.userStateAvailability = 6500;
						break;
						case Microsoft.Rtc.Collaboration.Presence.PresenceAvailability.IdleBusy: //7500
						user.userStateAvailability = 8000;
						break;
						case Microsoft.Rtc.Collaboration.Presence.PresenceAvailability.DoNotDisturb: //9000
						user.userStateAvailability = 9500;
						break;
						case Microsoft.Rtc.Collaboration.Presence.PresenceAvailability.BeRightBack: //12000
						user.userStateAvailability = 12500;
						break;
						case Microsoft.Rtc.Collaboration.Presence.PresenceAvailability.Away: //15000
						user.userStateAvailability = 15500;
						break;
						case Microsoft.Rtc.Collaboration.Presence.PresenceAvailability.Offline: //18000
						user.userStateAvailability = 18000;
						break;
						default: // Microsoft.Rtc.Collaboration.Presence.PresenceAvailability.None //0
						break;
					}

						// Only non-null PIDF values are copied; the PIDF note becomes the personal
						// note and the oof note stays unset.
						if( pidf.HomePhone != null ) {
							user.homePhone = pidf.HomePhone;
						}
			            if( pidf.IconUri != null ) {
							user.iconUri = pidf.IconUri;
						}
						if( pidf.MobilePhone != null ) {
							user.mobilePhone = pidf.MobilePhone;
						}
						if( pidf.Note != null ) {
							user.personalNote = pidf.Note;
						}
						if( pidf.OtherPhone != null ) {
							user.otherPhone = pidf.OtherPhone;
						}
						if( pidf.UserName != null ) {
							user.displayName = pidf.UserName;
						}
						if( pidf.WorkPhone != null ) {
							user.workPhone = pidf.WorkPhone;
						}
					}
					
					// Source networks other than the five listed leave the text empty.
					String sourceNetworkText = "";
                    if (remotePresence.SourceNetwork == SourceNetwork.None) {
						sourceNetworkText = "none";
					}
					else if (remotePresence.SourceNetwork == SourceNetwork.AllowedDomain) {
						sourceNetworkText = "Domain";
					}
					else if (remotePresence.SourceNetwork == SourceNetwork.Federated ) {
						sourceNetworkText = "Federated";
					}
					else if (remotePresence.SourceNetwork == SourceNetwork.PublicCloud) {
						sourceNetworkText = "PublicCloud";
					}
					else if (remotePresence.SourceNetwork == SourceNetwork.SameEnterprise) {
						sourceNetworkText = "SameEnterprise";
                    }
                    user.sourceNetwork = sourceNetworkText;

					if(remotePresence.PresenceData != null)
					{
						// Overwrites iconUri with the PIDF value even when it is null, so for PIDF
						// targets it always equals PresenceData.IconUri.
						user.iconUri = remotePresence.PresenceData.IconUri;
					}

					jsonEvent.users.Add(user);
                }

                // Sent on the event channel with no statistic counted, unlike the owner's own
                // presence notifications.
                String jsonResult = JsonUtil.serializeToJsonString(jsonEvent);
                UcmaProxy.eventChannel.Write(jsonResult);
            }
		}

		/// <summary>
		/// Carries only the inherited sipUri and reqId.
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
        /// Starts an asynchronous state query for the user's own URI on their cached endpoint and
        /// returns the echo reply at once; the result arrives as a selfPresence event from
        /// PresenceQueryComplete. If no endpoint is cached, the null dereference inside the try is
        /// caught and logged, and the same reply is still returned.
        /// </summary>
        public string getSelfPresence(String jsonParams)
		{
			JsonMethodParams_getSelfPresence methodParams = (JsonMethodParams_getSelfPresence)JsonUtil.deserializeFromJsonString(jsonParams, typeof(JsonMethodParams_getSelfPresence));
			if (Logger.logLevel >= 6) {
				Logger.logDev(MethodInfo.GetCurrentMethod(), "Received request to get self presence sipUri={0}", methodParams.sipUri);
			}
			
			JsonMethodReturnValue_getSelfPresence getSelfPresenceResponse = new JsonMethodReturnValue_getSelfPresence(methodParams.sipUri, methodParams.reqId);
			string jsonResult = JsonUtil.serializeToJsonString(getSelfPresenceResponse);
			
			UserEndpoint userEndpoint = RtcRequestHandler.Instance.getCachedUserEndpoint(methodParams.sipUri);
            try
            {
                // Only the state category is requested, and PresenceQueryComplete is given as the
                // notification handler.
                userEndpoint.RemotePresence.BeginPresenceQuery(new string[] { methodParams.sipUri }, new string[] { "state" },
                            new EventHandler<RemotePresenceNotificationEventArgs>(PresenceQueryComplete), null, null);
            }
            catch (Exception e) {
                if (Logger.logLevel >= 4) {
					Logger.logDebug(MethodInfo.GetCurrentMethod(), "Get self presence for {0} failed: {1}: {2}, inner exception: {3}",
						methodParams.sipUri, e.GetType(), e.Message, (e.InnerException == null ? "none" : e.InnerException.Message));
				}
			}
			return jsonResult;
		}

        /// <summary>
        /// For each queried URI, sends at most one selfPresence event, taken from the first state
        /// category whose XML parses; empty or malformed state categories are skipped and later
        /// ones tried.
        /// </summary>
        private void PresenceQueryComplete(Object sender, RemotePresenceNotificationEventArgs e)
        {
            foreach (RemotePresentityNotificationData notification in e.Notifications)
            {
                string remoteUri = notification.Uri;
                foreach(PresenceCategoryWithMetaData category in notification.Categories)
                {
                    string categoryName = category.Category.CategoryName;
                    // "state" category for availability...
                    if (category.Name.Equals("state"))
					{
						String rawXml = category.CreateInnerDataXml();
						if (rawXml == null || rawXml.Trim().Length == 0)
						{
							logCategory(MethodInfo.GetCurrentMethod(), false, category);
                            continue;//exit out of this loop for current category and go on to the next one...
                        }
						else
						{
							logCategory(MethodInfo.GetCurrentMethod(), true, category);
						}
						
						StringReader textReader = new StringReader(rawXml);
						XmlSerializer serializer = new XmlSerializer(typeof(stateType));
						
						stateType state;
						try 
						{
							state = (stateType)serializer.Deserialize(textReader);
						}
						catch (InvalidOperationException exc)
						{
							if(Logger.logLevel >= 2)
							{
								Logger.logWarning("    InvalidOperationException encountered while processing state data: " + exc.Message + ", rawXml = " + rawXml);
							}
							continue;//exit out of this loop for current category and go on to the next one...
                        }
						
						uint availability = state.availability;
                        // A fresh event per URI; only userStateAvailability is set, so activity,
                        // notes, display name and isMostRecentlyActive stay null.
                        JsonEvent_selfPresence jsonEvent = new JsonEvent_selfPresence(remoteUri);
						
						jsonEvent.userStateAvailability = availability;
						
                        if(Logger.logLevel >= 6)
                        {
                            Logger.logDev(MethodInfo.GetCurrentMethod(), "{0} local endpoint userStateAvailability: {1}",
                                remoteUri, jsonEvent.userStateAvailability);
                        }
                        String jsonResult = JsonUtil.serializeToJsonString(jsonEvent);
                        UcmaProxy.eventChannel.Write(jsonResult);
						break;//users may be noting all their own presence instances, pick the first we find and stop 
					}   
                }
            }
        }
        #endregion
	}
}
