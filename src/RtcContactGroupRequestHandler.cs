/*
 * Turns JSON requests into asynchronous contact, group and presence-subscription calls on a user's
 * endpoint, and answers each request at once. Every public method parses its parameter class,
 * builds and serializes a reply from the request's sipUri and reqId, and looks up the cached
 * endpoint for that sipUri through RtcRequestHandler. It then starts one or more Begin calls and
 * returns the reply without waiting for them. Completion callbacks call the matching End method
 * and log any exception; none of them reports back to the caller. Where a second step needs
 * request data, as in updating a contact or renaming a group, a small operation object carries
 * that data through AsyncState to the callback, which changes the cached item and starts the
 * update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.ContactsGroups;
using Microsoft.Rtc.Collaboration.Presence;

namespace OCSConnector
{
    /// <summary>
    /// Singleton object to execute REST requests on contacts, groups and presence subscriptions.
    /// </summary>
    class RtcContactGroupRequestHandler
    {
        /// <summary>
        /// Request body for addContact. Besides the members here, the sipUri and reqId read from
        /// every request come from JsonRtcPayload_Base. Group IDs arrive as strings, and addContact
        /// converts them to integers before use.
        /// </summary>
        [DataContract]
        class JsonMethodParams_addContact : JsonRtcPayload_Base
        {
            /// <summary>
            /// The URI of the contact to add
            /// </summary>
            [DataMember]
            public string contactUri { get; set; }
            /// <summary>
            /// Whether to subscribe to the contact's presence
            /// </summary>
            [DataMember]
            public bool isSubscribed { get; set; }
            /// <summary>
            /// The list of the IDs of the groups to add the contact to.
            /// </summary>
            [DataMember]
            public String[] groupIds { get; set; }
        }

        /// <summary>
        /// Request body for updateContact. Unlike addContact, it also carries alertEnabled, which
        /// GetCachedContactCompleted writes into the contact's extension XML. Its groupIds becomes
        /// the contact's whole group list rather than being added to it.
        /// </summary>
        [DataContract]
        class JsonMethodParams_updateContact: JsonRtcPayload_Base
        {
            /// <summary>
            /// The URI of the contact to update
            /// </summary>
            [DataMember]
            public string contactUri { get; set; }
            /// <summary>
            /// Whether to subscribe to the contact's presence
            /// </summary>
            [DataMember]
            public bool isSubscribed { get; set; }
            /// <summary>
            /// Whether to enable alert sound on incoming messages
            /// </summary>
            [DataMember]
            public bool alertEnabled { get; set; }
            /// <summary>
            /// The list of the IDs of the groups the contact belongs to
            /// </summary>
            [DataMember]
            public String[] groupIds { get; set; }
        }

        /// <summary>
        /// Carries the parsed updateContact settings across the asynchronous hop. It is passed as
        /// the AsyncState of BeginGetCachedContact, so GetCachedContactCompleted can apply the
        /// settings to the fetched contact. The callback has no other way to reach the request's
        /// values.
        /// </summary>
        class UpdateContactOperation
        {
            /// <summary>
            /// The same service both fetches the contact and sends the update, so the callback
            /// needs no second endpoint lookup.
            /// </summary>
            public ContactGroupServices contactGroupServices { get; private set; }

            public bool isSubscribed { get; private set; }

            /// <summary>
            /// Written into the contact's extension as the tag attribute, either "true" or "false".
            /// </summary>
            public bool alertEnabled { get; private set; }

            /// <summary>
            /// Holds group IDs already converted from the request's strings. They are assigned to
            /// Contact.GroupIds as a whole, which replaces the contact's previous list.
            /// </summary>
            public int[] groupIds { get; private set; }

            public UpdateContactOperation(ContactGroupServices contactGroupServices, bool isSubscribed, bool alertEnabled, int[] groupIds)
            {
                this.contactGroupServices = contactGroupServices;
                this.isSubscribed = isSubscribed;
                this.alertEnabled = alertEnabled;
                this.groupIds = groupIds;
            }
        }

        /// <summary>
        /// Request body for removeContact. The contact is identified by its URI only.
        /// </summary>
        [DataContract]
        class JsonMethodParams_removeContact : JsonRtcPayload_Base
        {
            /// <summary>
            /// The URI of the contact to remove
            /// </summary>
            [DataMember]
            public string contactUri { get; set; }
        }

        /// <summary>
        /// Request body for addGroup. It carries only the new group's name.
        /// </summary>
        [DataContract]
        class JsonMethodParams_addGroup : JsonRtcPayload_Base
        {
            /// <summary>
            /// The name of the group to add
            /// </summary>
            [DataMember]
            public string groupName { get; set; }
        }

        /// <summary>
        /// Request body for removeGroup. groupId is a string in JSON and is converted with
        /// Convert.ToInt32 when the call is made, so a non-numeric value fails there and a missing
        /// one becomes 0.
        /// </summary>
        [DataContract]
        class JsonMethodParams_removeGroup : JsonRtcPayload_Base
        {
            /// <summary>
            /// The ID of the group to remove
            /// </summary>
            [DataMember]
            public string groupId { get; set; }
        }

        /// <summary>
        /// Request body for renameGroup. groupId selects the cached group, and newName replaces
        /// that group's Name.
        /// </summary>
        [DataContract]
        class JsonMethodParams_renameGroup : JsonRtcPayload_Base
        {
            /// <summary>
            /// The ID of the group to rename
            /// </summary>
            [DataMember]
            public string groupId { get; set; }

            /// <summary>
            /// The new name of the group to be renamed to.
            /// </summary>
            [DataMember]
            public string newName { get; set; }
        }

        /// <summary>
        /// Carries the new name through BeginGetCachedGroup's AsyncState. GetCachedGroupCompleted
        /// uses it to rename the fetched group and then sends the update with the same service.
        /// </summary>
        class RenameGroupOperation
        {
            public ContactGroupServices contactGroupServices { get; private set; }

            public string newName { get; private set; }

            public RenameGroupOperation(ContactGroupServices contactGroupServices, string newName)
            {
                this.contactGroupServices = contactGroupServices;
                this.newName = newName;
            }
        }

        /// <summary>
        /// Request body for subscribePresence. userUri is the remote user whose presence target is
        /// removed and then added again.
        /// </summary>
        [DataContract]
        class JsonMethodParams_subscribePresence : JsonRtcPayload_Base
        {
            /// <summary>
            /// The URI of the user to subscribe to
            /// </summary>
            [DataMember]
            public string userUri { get; set; }
        }

        /// <summary>
        /// Request body for unsubscribePresence. userUri is the remote user whose presence target
        /// is removed.
        /// </summary>
        [DataContract]
        class JsonMethodParams_unsubscribePresence : JsonRtcPayload_Base
        {
            /// <summary>
            /// The URI of the user to unsubscribe from
            /// </summary>
            [DataMember]
            public string userUri { get; set; }
        }

        /// <summary>
        /// The constructor is private, so the only instance is the one created by Instance.
        /// </summary>
        private RtcContactGroupRequestHandler() { }

        /// <summary>
        /// The field is volatile so that a thread which sees a non-null reference outside the lock
        /// also sees the fully constructed object. The unlocked first check in Instance relies on
        /// this.
        /// </summary>
        private static volatile RtcContactGroupRequestHandler instance;
        /// <summary>
        /// This lock object is used only while creating the instance. Because it is private, no
        /// outside code can lock on it.
        /// </summary>
        private static object syncRoot = new Object();

        // The singleton instance of the handler
        public static RtcContactGroupRequestHandler Instance
        {
            get
            {
                // Fast path: once the instance exists, callers return without taking the lock.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        // The check is repeated under the lock because another thread may have
                        // created the instance between the first check and acquiring the lock.
                        // Without this second check, two handlers could be built.
                        if (instance == null)
                            instance = new RtcContactGroupRequestHandler();
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Add a contact to a list of groups and subscribe to its presence if specified.
        /// </summary>
        /// <param name="jsonParams">
        /// JSON object containing sipUri of the user to add contact from, 
        /// the contact URI to add (contactUri), an indicator of whether to subscribe to the 
        /// contact's presence (isSubscribed), and group IDs.
        /// </param>
        /// <returns>JSON object indicating success or failure of executing the REST query.</returns>
        public string addContact(string jsonParams)
        {
            // Every public method opens with the same steps: parse the JSON into its parameter
            // class, log it at developer level, build the reply, and look up the caller's
            // endpoint. None of these steps is inside a try, so an exception thrown in them
            // reaches the caller instead of being logged.
            JsonMethodParams_addContact jsonObject = (JsonMethodParams_addContact)JsonUtil.deserializeFromJsonString(jsonParams, typeof(JsonMethodParams_addContact));
            // The level check means the log arguments, including the formatted groupIds, are not
            // built when developer logging is off.
            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                Logger.logDev(MethodBase.GetCurrentMethod(), "Received request to add contact with parameters sipUri={0}, reqId={1}, contactUri={2}, isSubscribed={3}, groupIds={4}", jsonObject.sipUri, jsonObject.reqId, jsonObject.contactUri, jsonObject.isSubscribed, RtcRequestHandler.formatForConsoleWrite(jsonObject.groupIds));
            // The reply holds only the request's sipUri and reqId. It is serialized before any
            // server call, so the same JSON is returned whether or not the later asynchronous
            // operations succeed.
            JsonMethodReturnValue_Normal returnValue = new JsonMethodReturnValue_Normal(jsonObject.sipUri, jsonObject.reqId);
            string returnValueJson = JsonUtil.serializeToJsonString(returnValue);

            // Finds the user's endpoint in RtcRequestHandler's cache by sipUri. Its
            // ContactGroupServices is used for the contact call and its RemotePresence for the
            // subscription calls.
            UserEndpoint endpoint = RtcRequestHandler.Instance.getCachedUserEndpoint(jsonObject.sipUri);
            ContactGroupServices contactGroupServices = endpoint.ContactGroupServices;

            // Converts the string group IDs before the try block. A malformed ID such as "x"
            // therefore throws FormatException out of addContact instead of being logged, and a
            // value above Int32.MaxValue throws OverflowException. A null entry converts to 0, and
            // a missing groupIds array fails on Length. For example, ["1","12"] becomes {1, 12}.
            int[] groupIds = new int[jsonObject.groupIds.Length];
            int i = 0;
            foreach (string sGroupId in jsonObject.groupIds)
            {
                groupIds[i++] = Convert.ToInt32(sGroupId);
            }

            // Holds the name of the step being started, so the shared catch below can report which
            // call threw.
            string operationDescription = "";
            try
            {
                operationDescription = "Add contact";
                // Starts adding the contact, and AddContactCompleted receives the service as
                // AsyncState. The presence steps below are started immediately afterwards; they do
                // not wait for this add to finish.
                contactGroupServices.BeginAddContact(jsonObject.contactUri, "", jsonObject.isSubscribed, string.Empty, null, groupIds, new AsyncCallback(AddContactCompleted), contactGroupServices);
                try
                {
                    operationDescription = "Remove target";
                    // Removes any existing presence target for the contact before it is added
                    // again. An ArgumentException here is ignored so the add step still runs. Any
                    // other exception skips the add and is logged by the outer catch.
                    endpoint.RemotePresence.BeginRemoveTarget(jsonObject.contactUri, new AsyncCallback(RemoveSubscriptionToRemoteUserCompleted), endpoint);
                }
                catch (ArgumentException) { }
                try
                {
                    operationDescription = "Add targets";
                    // Builds a one-element target list for the contact, because BeginAddTargets
                    // takes a list. SubscribeToRemoteUserCompleted receives the endpoint as
                    // AsyncState.
                    List<RemotePresentitySubscriptionTarget> targets = new List<RemotePresentitySubscriptionTarget>();
                    targets.Add(new RemotePresentitySubscriptionTarget(jsonObject.contactUri, string.Empty));
                    endpoint.RemotePresence.BeginAddTargets(targets, new AsyncCallback(SubscribeToRemoteUserCompleted), endpoint);
                }
                catch (ArgumentException) { }
            }
            catch (Exception e)
            {
                // The message prefix comes from operationDescription. For example, a
                // non-ArgumentException thrown while starting the third step is logged as "Add
                // targets for ... failed". The exception is not rethrown, so addContact still
                // returns the reply.
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                    Logger.logDebug(MethodBase.GetCurrentMethod(), operationDescription + " for {0} failed: {1}: {2}, inner exception: {3}", endpoint.OwnerUri, e.GetType(), e.Message, e.InnerException == null ? "none" : e.InnerException.Message);
            }

            // Returned whatever happened in the try, since the reply was fixed before it.
            return returnValueJson;
        }

        /// <summary>
        /// Completion callback for BeginAddContact. AsyncState is the ContactGroupServices passed
        /// at the start, so the callback can end the operation without any other state.
        /// </summary>
        void AddContactCompleted(IAsyncResult asyncResult)
        {
            ContactGroupServices contactGroupServices = asyncResult.AsyncState as ContactGroupServices;

            try
            {
                // EndAddContact surfaces any failure of the asynchronous add as an exception. That
                // exception is caught and logged here, not propagated.
                contactGroupServices.EndAddContact(asyncResult);
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                    Logger.logDebug(MethodBase.GetCurrentMethod(), "Add contact for {0} completed: ", contactGroupServices.SubscriberEndpoint.OwnerUri);
            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                    Logger.logDebug(MethodBase.GetCurrentMethod(), "Add contact for {0} failed: {1}: {2}, inner exception: {3}", contactGroupServices.SubscriberEndpoint.OwnerUri, e.GetType(), e.Message, e.InnerException == null ? "none" : e.InnerException.Message);
            }
        }

        /// <summary>
        /// Completion for BeginRemoveTarget, shared by addContact, subscribePresence and
        /// unsubscribePresence. Each of them passes its UserEndpoint as AsyncState, which is read
        /// here through its LocalEndpoint base type.
        /// </summary>
        void RemoveSubscriptionToRemoteUserCompleted(IAsyncResult result)
        {
            LocalEndpoint endpoint = result.AsyncState as LocalEndpoint;
            try
            {
                // Success is logged only at developer level; failure is logged at debug level.
                endpoint.RemotePresence.EndRemoveTarget(result);
                if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                    Logger.logDev(MethodBase.GetCurrentMethod(), "Remove subscription to remote user presence completed for {0}: ", endpoint.OwnerUri);
            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                    Logger.logDebug(MethodBase.GetCurrentMethod(), "Remove subscription to remote user presence failed for {0}: {1}: {2}, inner exception: {3}", endpoint.OwnerUri, e.GetType(), e.Message, e.InnerException == null ? "none" : e.InnerException.Message);
            }
        }

        /// <summary>
        /// Completion for BeginAddTargets, shared by addContact and subscribePresence. It uses the
        /// same endpoint-as-state convention as the remove callback.
        /// </summary>
        void SubscribeToRemoteUserCompleted(IAsyncResult result)
        {
            LocalEndpoint endpoint = result.AsyncState as LocalEndpoint;
            try
            {
                // A subscription failure ends here as a log entry and does not affect any request
                // reply.
                endpoint.RemotePresence.EndAddTargets(result);
                if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                    Logger.logDev(MethodBase.GetCurrentMethod(), "Subscribe to remote user presence completed for {0}: ", endpoint.OwnerUri);
            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                    Logger.logDebug(MethodBase.GetCurrentMethod(), "Subscribe to remote user presence failed for {0}: {1}: {2}, inner exception: {3}", endpoint.OwnerUri, e.GetType(), e.Message, e.InnerException == null ? "none" : e.InnerException.Message);
            }
        }

        void PresenceQueryComplete(IAsyncResult asyncResult)
        {
            UserEndpoint endpoint = asyncResult.AsyncState as UserEndpoint;
            try
            {
                endpoint.RemotePresence.EndPresenceQuery(asyncResult);
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                    Logger.logDebug(MethodBase.GetCurrentMethod(), "Presence query for {0} completed", endpoint.OwnerUri);
            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                    Logger.logDebug(MethodBase.GetCurrentMethod(), "Presence query for {0} failed: {1}: {2}, inner exception: {3}", endpoint.OwnerUri, e.GetType(), e.Message, e.InnerException == null ? "none" : e.InnerException.Message);
            }
        }

        /// <summary>
        /// Update the contact to the new contact settings.
        /// </summary>
        /// <param name="jsonParams">
        /// JSON object containing sipUri of the user to update contact for, 
        /// the contact URI to update (contactUri), an indicator of whether to subscribe to the 
        /// contact's presence (isSubscribed), an indicator of whether to enable alert sound 
        /// on incoming messages (alertEnabled), and group IDs.
        /// </param>
        /// <returns>JSON object indicating success or failure of executing the query.</returns>
        public string updateContact(string jsonParams)
        {
            JsonMethodParams_updateContact jsonObject = (JsonMethodParams_updateContact)JsonUtil.deserializeFromJsonString(jsonParams, typeof(JsonMethodParams_updateContact));
            // Unlike addContact, this log also includes alertEnabled. The groupIds are formatted
            // only when developer logging is on.
            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                Logger.logDev(MethodBase.GetCurrentMethod(), "Received request to update contact with parameters sipUri={0}, reqId={1}, contactUri={2}, isSubscribed={3}, alertEnabled={4}, groupIds={5}", jsonObject.sipUri, jsonObject.reqId, jsonObject.contactUri, jsonObject.isSubscribed, jsonObject.alertEnabled, RtcRequestHandler.formatForConsoleWrite(jsonObject.groupIds));
            JsonMethodReturnValue_Normal returnValue = new JsonMethodReturnValue_Normal(jsonObject.sipUri, jsonObject.reqId);
            string returnValueJson = JsonUtil.serializeToJsonString(returnValue);

            UserEndpoint endpoint = RtcRequestHandler.Instance.getCachedUserEndpoint(jsonObject.sipUri);
            ContactGroupServices contactGroupServices = endpoint.ContactGroupServices;

            try
            {
                // Unlike addContact, the group ID conversion here is inside the try. A malformed
                // ID or a missing array is logged as an update failure, and the reply is still
                // returned. For example, ["2","x"] fails on "x" before any server call is made.
                int[] groupIds = new int[jsonObject.groupIds.Length];
                int i = 0;
                foreach (string sGroupId in jsonObject.groupIds)
                {
                    groupIds[i++] = Convert.ToInt32(sGroupId);
                }

                // Packs the parsed settings so they survive the wait for the cached contact.
                UpdateContactOperation updateContactOperation = new UpdateContactOperation(contactGroupServices, jsonObject.isSubscribed, jsonObject.alertEnabled, groupIds);

                // The update is a read-modify-write: the cached Contact is fetched by URI first,
                // then GetCachedContactCompleted changes it and sends it back. Fields that the
                // callback does not set keep their fetched values.
                contactGroupServices.BeginGetCachedContact(jsonObject.contactUri, new AsyncCallback(GetCachedContactCompleted), updateContactOperation);
            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                    Logger.logDebug(MethodBase.GetCurrentMethod(), "Update contact for {0} failed: {1}: {2}, inner exception: {3}", endpoint.OwnerUri, e.GetType(), e.Message, e.InnerException == null ? "none" : e.InnerException.Message);
            }

            return returnValueJson;
        }

        /// <summary>
        /// Second stage of updateContact. Failures from fetching the contact and from starting the
        /// update share one catch and are both logged as "Update contact".
        /// </summary>
        void GetCachedContactCompleted(IAsyncResult asyncResult)
        {
            UpdateContactOperation updateContactOperation = asyncResult.AsyncState as UpdateContactOperation;
            ContactGroupServices contactGroupServices = updateContactOperation.contactGroupServices;

            try
            {
                Contact contact = contactGroupServices.EndGetCachedContact(asyncResult);
                // The request's values overwrite the fetched contact's subscription flag,
                // extension and groups.
                contact.IsSubscribed = updateContactOperation.isSubscribed;
                // The whole extension is replaced by one element. When alertEnabled is true it
                // becomes <contactSettings tag="true"/>, and anything else the extension held is
                // dropped.
                contact.ContactExtension = String.Format("<contactSettings tag=\"{0}\"/>", updateContactOperation.alertEnabled ? "true" : "false");
                // The group list is replaced, not merged. For example, requesting {4} for a
                // contact in groups {2, 4} leaves it only in {4}.
                contact.GroupIds = updateContactOperation.groupIds;
                // Passes the service as AsyncState so UpdateContactCompleted can end the call.
                contactGroupServices.BeginUpdateContact(contact, new AsyncCallback(UpdateContactCompleted), contactGroupServices);
            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                    Logger.logDebug(MethodBase.GetCurrentMethod(), "Update contact for {0} failed: {1}: {2}, inner exception: {3}", contactGroupServices.SubscriberEndpoint.OwnerUri, e.GetType(), e.Message, e.InnerException == null ? "none" : e.InnerException.Message);
            }
        }

        /// <summary>
        /// Final stage of updateContact. It logs only failures.
        /// </summary>
        void UpdateContactCompleted(IAsyncResult asyncResult)
        {
            ContactGroupServices contactGroupServices = asyncResult.AsyncState as ContactGroupServices;

            try
            {
                contactGroupServices.EndUpdateContact(asyncResult);
            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                    Logger.logDebug(MethodBase.GetCurrentMethod(), "Update contact for {0} failed: {1}: {2}, inner exception: {3}", contactGroupServices.SubscriberEndpoint.OwnerUri, e.GetType(), e.Message, e.InnerException == null ? "none" : e.InnerException.Message);
            }
        }

        /// <summary>
        /// Remove the contact.
        /// </summary>
        /// <param name="jsonParams">
        /// JSON object containing sipUri of the user to remove contact for and the 
        /// contact URI to remove (contactUri).
        /// </param>
        /// <returns>
        /// JSON object indicating success or failure of removing the contact.
        /// </returns>
        public string removeContact(string jsonParams)
        {
            JsonMethodParams_removeContact jsonObject = (JsonMethodParams_removeContact)JsonUtil.deserializeFromJsonString(jsonParams, typeof(JsonMethodParams_removeContact));
            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                Logger.logDev(MethodBase.GetCurrentMethod(), "Received request to remove contact invoked with parameters sipUri={0}, reqId={1}, contactId={2}", jsonObject.sipUri, jsonObject.reqId, jsonObject.contactUri );
                JsonMethodReturnValue_Normal returnValue = new JsonMethodReturnValue_Normal(jsonObject.sipUri, jsonObject.reqId);
            string returnValueJson = JsonUtil.serializeToJsonString(returnValue);

            UserEndpoint endpoint = RtcRequestHandler.Instance.getCachedUserEndpoint(jsonObject.sipUri);
            ContactGroupServices contactGroupServices = endpoint.ContactGroupServices;

            try
            {
                // Deletes the contact by URI. This method makes no RemotePresence call, unlike
                // addContact, which also adds a presence target.
                contactGroupServices.BeginDeleteContact(jsonObject.contactUri, new AsyncCallback(DeleteContactCompleted), contactGroupServices);
            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                    Logger.logDebug(MethodBase.GetCurrentMethod(), "Delete contact for {0} failed: {1}: {2}, inner exception: {3}", endpoint.OwnerUri, e.GetType(), e.Message, e.InnerException == null ? "none" : e.InnerException.Message);
            }

            return returnValueJson;
        }

        /// <summary>
        /// Completion for BeginDeleteContact. It logs only failures.
        /// </summary>
        void DeleteContactCompleted(IAsyncResult asyncResult)
        {
            ContactGroupServices contactGroupServices = asyncResult.AsyncState as ContactGroupServices;

            try
            {
                contactGroupServices.EndDeleteContact(asyncResult);
            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                    Logger.logDebug(MethodBase.GetCurrentMethod(), "Delete contact for {0} failed: {1}: {2}, inner exception: {3}", contactGroupServices.SubscriberEndpoint.OwnerUri, e.GetType(), e.Message, e.InnerException == null ? "none" : e.InnerException.Message);
            }
        }

        /// <summary>
        /// Add a group.
        /// </summary>
        /// <param name="jsonParams">
        /// JSON object containing sipUri of the user to add group to, 
        /// and the group name (groupName) to add.
        /// </param>
        /// <returns>
        /// JSON object indicating success or failure of creating group.
        /// </returns>
        public string addGroup(string jsonParams)
        {
            JsonMethodParams_addGroup jsonObject = (JsonMethodParams_addGroup)JsonUtil.deserializeFromJsonString(jsonParams, typeof(JsonMethodParams_addGroup));
            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                Logger.logDev(MethodBase.GetCurrentMethod(), "Received request to add group with parameters sipUri={0}, reqId={1}, groupName={2}", jsonObject.sipUri, jsonObject.reqId, jsonObject.groupName);
                JsonMethodReturnValue_Normal returnValue = new JsonMethodReturnValue_Normal(jsonObject.sipUri, jsonObject.reqId);
            string returnValueJson = JsonUtil.serializeToJsonString(returnValue);

            UserEndpoint endpoint = RtcRequestHandler.Instance.getCachedUserEndpoint(jsonObject.sipUri);
            ContactGroupServices contactGroupServices = endpoint.ContactGroupServices;

            try
            {
                // Starts creating the group by name, and AddGroupCompleted ends the call. The
                // reply returned by addGroup carries no group ID.
                contactGroupServices.BeginAddGroup(jsonObject.groupName, null, new AsyncCallback(AddGroupCompleted), contactGroupServices);
            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                    Logger.logDebug(MethodBase.GetCurrentMethod(), "Add group for {0} failed: {1}: {2}, inner exception: {3}", endpoint.OwnerUri, e.GetType(), e.Message, e.InnerException == null ? "none" : e.InnerException.Message);
            }

            return returnValueJson;
        }

        void AddGroupCompleted(IAsyncResult asyncResult)
        {
            ContactGroupServices contactGroupServices = asyncResult.AsyncState as ContactGroupServices;

            try
            {
                // Any value EndAddGroup returns is discarded; only an exception leaves a trace, in
                // the log.
                contactGroupServices.EndAddGroup(asyncResult);
            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                    Logger.logDebug(MethodBase.GetCurrentMethod(), "Add group for {0} failed: {1}: {2}, inner exception: {3}", contactGroupServices.SubscriberEndpoint.OwnerUri, e.GetType(), e.Message, e.InnerException == null ? "none" : e.InnerException.Message);
            }
        }

        /// <summary>
        /// Remove a group.
        /// </summary>
        /// <param name="jsonParams">
        /// JSON object containing sipUri of the user to remove the group from, 
        /// and the group ID to remove (groupId).
        /// </param>
        /// <returns>
        /// JSON object indicating success or failure of removing the group.
        /// </returns>
        public string removeGroup(string jsonParams)
        {
            JsonMethodParams_removeGroup jsonObject = (JsonMethodParams_removeGroup)JsonUtil.deserializeFromJsonString(jsonParams, typeof(JsonMethodParams_removeGroup));
            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                Logger.logDev(MethodBase.GetCurrentMethod(), "Received request to remove group parameters sipUri={0}, reqId={1}, groupId={2}", jsonObject.sipUri, jsonObject.reqId, jsonObject.groupId);
                JsonMethodReturnValue_Normal returnValue = new JsonMethodReturnValue_Normal(jsonObject.sipUri, jsonObject.reqId);
            string returnValueJson = JsonUtil.serializeToJsonString(returnValue);

            UserEndpoint endpoint = RtcRequestHandler.Instance.getCachedUserEndpoint(jsonObject.sipUri);
            ContactGroupServices contactGroupServices = endpoint.ContactGroupServices;

            try
            {
                // Convert.ToInt32 runs inside the try. "15" becomes 15, while "abc" throws
                // FormatException and is logged as a delete failure. A missing groupId converts to
                // 0, and that ID is the one sent.
                contactGroupServices.BeginDeleteGroup(Convert.ToInt32(jsonObject.groupId), new AsyncCallback(DeleteGroupCompleted), contactGroupServices);
            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                    Logger.logDebug(MethodBase.GetCurrentMethod(), "Delete group for {0} failed: {1}: {2}, inner exception: {3}", endpoint.OwnerUri, e.GetType(), e.Message, e.InnerException == null ? "none" : e.InnerException.Message);
            }

            return returnValueJson;
        }

        /// <summary>
        /// Completion for BeginDeleteGroup. It logs only failures.
        /// </summary>
        void DeleteGroupCompleted(IAsyncResult asyncResult)
        {
            ContactGroupServices contactGroupServices = asyncResult.AsyncState as ContactGroupServices;

            try
            {
                contactGroupServices.EndDeleteGroup(asyncResult);
            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                    Logger.logDebug(MethodBase.GetCurrentMethod(), "Delete group for {0} failed: {1}: {2}, inner exception: {3}", contactGroupServices.SubscriberEndpoint.OwnerUri, e.GetType(), e.Message, e.InnerException == null ? "none" : e.InnerException.Message);
            }
        }

        /// <summary>
        /// Rename a group to a new name.
        /// </summary>
        /// <param name="jsonParams">
        /// JSON object containing sipUri of the user, the ID of the group to rename, and
        /// the new name of the group (newName).
        /// </param>
        /// <returns>
        /// JSON object indicating success or failure of renaming the group.
        /// </returns>
        public string renameGroup(string jsonParams)
        {
            JsonMethodParams_renameGroup jsonObject = (JsonMethodParams_renameGroup)JsonUtil.deserializeFromJsonString(jsonParams, typeof(JsonMethodParams_renameGroup));
            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                Logger.logDev(MethodBase.GetCurrentMethod(), "Received request to rename group with parameters sipUri={0}, reqId={1}, groupId={2}, newName={3}", jsonObject.sipUri, jsonObject.reqId, jsonObject.groupId, jsonObject.newName);
            JsonMethodReturnValue_Normal returnValue = new JsonMethodReturnValue_Normal(jsonObject.sipUri, jsonObject.reqId);
            string returnValueJson = JsonUtil.serializeToJsonString(returnValue);

            UserEndpoint endpoint = RtcRequestHandler.Instance.getCachedUserEndpoint(jsonObject.sipUri);
            ContactGroupServices contactGroupServices = endpoint.ContactGroupServices;

            try
            {
                // The rename is also a read-modify-write, and this operation object carries
                // newName to GetCachedGroupCompleted.
                RenameGroupOperation renameGroupOperation = new RenameGroupOperation(contactGroupServices, jsonObject.newName);

                // Uses the same ID conversion as removeGroup. A conversion error is caught before
                // any server call and logged as a rename failure.
                contactGroupServices.BeginGetCachedGroup(Convert.ToInt32(jsonObject.groupId), new AsyncCallback(GetCachedGroupCompleted), renameGroupOperation);
            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                    Logger.logDebug(MethodBase.GetCurrentMethod(), "Rename group for {0} failed: {1}: {2}, inner exception: {3}", endpoint.OwnerUri, e.GetType(), e.Message, e.InnerException == null ? "none" : e.InnerException.Message);
            }

            return returnValueJson;
        }

        /// <summary>
        /// Second stage of renameGroup. It receives the cached Group, sets the new name, and starts
        /// the update with the same service.
        /// </summary>
        void GetCachedGroupCompleted(IAsyncResult asyncResult)
        {
            RenameGroupOperation renameGroupOperation = asyncResult.AsyncState as RenameGroupOperation;
            ContactGroupServices contactGroupServices = renameGroupOperation.contactGroupServices;

            try
            {
                Group group = contactGroupServices.EndGetCachedGroup(asyncResult);
                // Only Name changes; the group's other properties are sent back as fetched.
                group.Name = renameGroupOperation.newName;
                contactGroupServices.BeginUpdateGroup(group, new AsyncCallback(UpdateGroupCompleted), contactGroupServices);
            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                    Logger.logDebug(MethodBase.GetCurrentMethod(), "Rename group for {0} failed: {1}: {2}, inner exception: {3}", contactGroupServices.SubscriberEndpoint.OwnerUri, e.GetType(), e.Message, e.InnerException == null ? "none" : e.InnerException.Message);
            }
        }

        /// <summary>
        /// Final stage of renameGroup, so its failure log also says "Rename group".
        /// </summary>
        void UpdateGroupCompleted(IAsyncResult asyncResult)
        {
            ContactGroupServices contactGroupServices = asyncResult.AsyncState as ContactGroupServices;

            try
            {
                contactGroupServices.EndUpdateGroup(asyncResult);
            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                    Logger.logDebug(MethodBase.GetCurrentMethod(), "Rename group for {0} failed: {1}: {2}, inner exception: {3}", contactGroupServices.SubscriberEndpoint.OwnerUri, e.GetType(), e.Message, e.InnerException == null ? "none" : e.InnerException.Message);
            }
        }

        /// <summary>
        /// Subscribe to the presence of a user immediately.
        /// Note that the same behavior can also be achieved
        /// by adding the user to a contact group.
        /// </summary>
        /// <param name="jsonParams">
        /// JSON object containing sipUri of the user to subscribe presence for,
        /// and the URI of the user to subscribe (userUri).
        /// </param>
        /// <returns>
        /// JSON object indicating success or failure of subscribing to the presence.
        /// </returns>
        public string subscribePresence(string jsonParams)
        {
            JsonMethodParams_subscribePresence jsonObject = (JsonMethodParams_subscribePresence)JsonUtil.deserializeFromJsonString(jsonParams, typeof(JsonMethodParams_subscribePresence));
            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                Logger.logDev(MethodBase.GetCurrentMethod(), "Received request to subscribe to the presence of a user with parameters sipUri={0}, reqId={1}", jsonObject.sipUri, jsonObject.reqId);
            JsonMethodReturnValue_Normal returnValue = new JsonMethodReturnValue_Normal(jsonObject.sipUri, jsonObject.reqId);
            string returnValueJson = JsonUtil.serializeToJsonString(returnValue);

            string operationDescription = "";
            UserEndpoint endpoint = RtcRequestHandler.Instance.getCachedUserEndpoint(jsonObject.sipUri);
            try
            {
                try
                {
                    operationDescription = "unsubscribe target";
                    // Removes any existing target for the user first, and an ArgumentException
                    // here is ignored so the add still runs. The add is started right after this
                    // call; it is not started from the removal's callback.
                    endpoint.RemotePresence.BeginRemoveTarget(jsonObject.userUri, new AsyncCallback(RemoveSubscriptionToRemoteUserCompleted), endpoint);
                }
                catch (ArgumentException){ }

                operationDescription = "subscribe targets";
                List<RemotePresentitySubscriptionTarget> targets = new List<RemotePresentitySubscriptionTarget>();
                // Unlike addContact, the target is built with null rather than string.Empty as its
                // second argument.
                targets.Add(new RemotePresentitySubscriptionTarget(jsonObject.userUri, null));
                endpoint.RemotePresence.BeginAddTargets(targets, new AsyncCallback(SubscribeToRemoteUserCompleted), endpoint);
            }
            catch (Exception e)
            {
                // Because the add is outside the inner try, an ArgumentException from it reaches
                // this catch and is logged as "subscribe targets". An ArgumentException from the
                // removal is not logged.
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                    Logger.logDebug(MethodBase.GetCurrentMethod(), operationDescription + " for {0} failed: {1}: {2}, inner exception: {3}", endpoint.OwnerUri, e.GetType(), e.Message, e.InnerException == null ? "none" : e.InnerException.Message);
            }

            return returnValueJson;
        }

        /// <summary>
        /// Unsubscribe from the presence of a user immediately.
        /// </summary>
        /// <param name="jsonParams">
        /// JSON object containing sipUri of the user to unsubscribe presence for,
        /// and the URI of the user to unsubscribe from (userUri).
        /// </param>
        /// <returns>
        /// JSON object indicating success or failure of unsubscribing from the presence.
        /// </returns>
        public string unsubscribePresence(string jsonParams)
        {
            JsonMethodParams_unsubscribePresence jsonObject = (JsonMethodParams_unsubscribePresence)JsonUtil.deserializeFromJsonString(jsonParams, typeof(JsonMethodParams_unsubscribePresence));
            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                Logger.logDev(MethodBase.GetCurrentMethod(), "Received request to unsubscribe from the presence of a user with parameters sipUri={0}, reqId={1}", jsonObject.sipUri, jsonObject.reqId);
            JsonMethodReturnValue_Normal returnValue = new JsonMethodReturnValue_Normal(jsonObject.sipUri, jsonObject.reqId);
            string returnValueJson = JsonUtil.serializeToJsonString(returnValue);

            UserEndpoint endpoint = RtcRequestHandler.Instance.getCachedUserEndpoint(jsonObject.sipUri);
            try
            {
                // Only the target is removed. Here an ArgumentException is not swallowed on its
                // own; it is logged like any other exception, and the reply is still returned.
                endpoint.RemotePresence.BeginRemoveTarget(jsonObject.userUri, new AsyncCallback(RemoveSubscriptionToRemoteUserCompleted), endpoint);
            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                    Logger.logDebug(MethodBase.GetCurrentMethod(), "unsubscribe target for {0} failed: {1}: {2}, inner exception: {3}", endpoint.OwnerUri, e.GetType(), e.Message, e.InnerException == null ? "none" : e.InnerException.Message);
            }

            return returnValueJson;
        }
    }
}
