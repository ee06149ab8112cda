/*
 * Turns JSON requests into asynchronous presence operations on a user's cached endpoint: moving a
 * contact between access-level containers, acknowledging a subscriber, and publishing machine
 * state, user state with a note, or a blanking reset. Each public method deserializes its request
 * into a nested data-contract class. It serializes a reply that echoes sipUri and reqId before
 * starting the operation, and returns that reply whatever happens next. Exceptions raised while
 * starting an operation are logged at debug level. A completion method ends each operation and
 * logs failures, and successful publishes increment a statistic. One shared instance is reached
 * through Instance.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;
using Microsoft.Rtc.Collaboration.Presence;

namespace OCSConnector
{
    /**
     * Singleton request handler for the RTC Presence functionality 
     */
    class RtcPresenceRequestHandler
    {
        // template strings used for presence PUBLISH action
        internal static String _userStateXml = "<state xmlns=\"http://schemas.microsoft.com/2006/09/sip/state\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" manual=\"true\" xsi:type=\"userState\"><availability>{0}</availability>{1}</state>";
        /// <summary>
        /// Fills the {1} slot of _userStateXml, and {0} takes the escaped activity text. When
        /// activity is empty an empty string goes in that slot instead.
        /// </summary>
        internal static String _activityXml = "<activity><custom LCID=\"1033\">{0}</custom></activity>";
        /// <summary>
        /// Machine state template: {0} takes the integer availability and {1} takes the
        /// endpointLocation fragment or an empty string. Unlike the user state template, it carries
        /// manual="false".
        /// </summary>
        internal static String _machineStateXml = "<state xmlns=\"http://schemas.microsoft.com/2006/09/sip/state\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"  manual=\"false\" xsi:type=\"machineState\"><availability>{0}</availability>{1}</state>";
        /// <summary>
        /// {0} receives the location after it has been mapped and XML-escaped in
        /// publishMachineState.
        /// </summary>
        internal static String _locationXml = "<endpointLocation>{0}</endpointLocation>";
        internal static String _deviceXML = "<device xmlns=\"http://schemas.microsoft.com/2006/09/sip/device\" endpointId=\"{0}\"><capabilities preferred=\"false\" uri=\"{1}\"><text capture=\"true\" render=\"true\" publish=\"false\"/></capabilities></device>";
        /// <summary>
        /// {0} is the escaped note text, published as the "note" category in the same call as the
        /// user state.
        /// </summary>
        internal static String _noteXml = "<note xmlns=\"http://schemas.microsoft.com/2006/09/sip/note\"><body type=\"personal\">{0}</body></note>";

        /**
        * Singleton object
        */
        private static volatile RtcPresenceRequestHandler instance;
        /// <summary>
        /// Lock object used only by the Instance getter to guard the first creation of instance.
        /// </summary>
        private static object syncRoot = new Object();

        /// <summary>
        /// Private, so Instance is the only way to obtain an object.
        /// </summary>
        private RtcPresenceRequestHandler()
        {

        }

        /**
         * Singleton accessor
         */
        public static RtcPresenceRequestHandler Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once an instance exists.
                // The inner test stops two threads that both saw null from each creating one, and
                // the volatile field makes the stored reference visible to other threads.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new RtcPresenceRequestHandler();
                        }
                    }
                }

                return instance;
            }
        }

        /**
        * Change the access level for a contact
        */
        public String changeAccessLevel(String jsonParams)
        {
            // Deserialization sits outside the try block, so malformed JSON throws to the caller
            // and no reply is returned.
            JsonMethodParams_changeAccessLevel parameters = (JsonMethodParams_changeAccessLevel)JsonUtil.deserializeFromJsonString(jsonParams, typeof(JsonMethodParams_changeAccessLevel));
            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
            {
                Logger.logDev(System.Reflection.MethodBase.GetCurrentMethod(), "Received request to change access level with parameters sipUri={0}, reqId={1}, contactUri={2}, oldAccessLevel={3}, newAccessLevel={4}", parameters.sipUri, parameters.reqId, parameters.contactUri, parameters.oldAccessLevel, parameters.newAccessLevel);
            }

            // The reply carries only the echoed sipUri and reqId and is built before the
            // membership change starts. It confirms receipt, not success; the outcome is only
            // logged.
            JsonMethodReturnValue_Normal response = new JsonMethodReturnValue_Normal(parameters.sipUri, parameters.reqId);
            String responseJson = JsonUtil.serializeToJsonString(response);

            // If no endpoint is cached, the null reference is caught and logged below.
            UserEndpoint ep = RtcRequestHandler.Instance.getCachedUserEndpoint(parameters.sipUri);
            try
            {
                // The container id given to ContainerUpdateOperation is the new access level, so
                // the contact is added to container newAccessLevel.
                ContainerUpdateOperation newUpdate = new ContainerUpdateOperation(parameters.newAccessLevel);
                newUpdate.AddUri(parameters.contactUri);

                ContainerUpdateOperation[] operations;
                // Branch example: old 200, new -1 sends only a delete from container 200. Old -1,
                // new 400 sends only an add to container 400.
                if (parameters.newAccessLevel == -1)
                {
                    //Blocking is done by moving contact into blocked list and removing it from any other container
                    ContainerUpdateOperation removeUpdate = new ContainerUpdateOperation(parameters.oldAccessLevel);
                    removeUpdate.DeleteUri(parameters.contactUri);
                    //Since blocked container has access level -1 (<= 0) we can call UpdateContainerMembership with one update.

                    operations = new ContainerUpdateOperation[] { removeUpdate };
                }
                else if (parameters.oldAccessLevel == -1)
                {
                    //Unblocking - the contact needs to be moved from the blocked list to desired level.
                    operations = new ContainerUpdateOperation[] { newUpdate };
                }
                else if (parameters.oldAccessLevel == parameters.newAccessLevel)
                {
                    // Equal levels send only the add. For example, 400 to 400 re-adds the contact
                    // to container 400 without removing it.
                    operations = new ContainerUpdateOperation[] { newUpdate };
                }
                else
                {
                    //Moving a contact between two containers. We need to add it to the new one first (in order to not loose visibility)
                    //but UpdateContainerMembership call expects a call with one container to remove form, and one to add the contact to.
                    ContainerUpdateOperation removeUpdate = new ContainerUpdateOperation(parameters.oldAccessLevel);
                    removeUpdate.DeleteUri(parameters.contactUri);

                    // Example: old 200, new 400 gives {delete from 200, add to 400}, sent in one
                    // request.
                    operations = new ContainerUpdateOperation[] { removeUpdate, newUpdate };
                }

                // The LocalOwnerPresence itself is passed as the async state, so
                // ContainerUpdateCompleted can call the matching End method on the same object.
                ep.LocalOwnerPresence.BeginUpdateContainerMembership(operations, ContainerUpdateCompleted, ep.LocalOwnerPresence);
            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                {
                    Logger.logDebug(System.Reflection.MethodBase.GetCurrentMethod(), "Change access level for {0} failed: {1}: {2}, inner exception: {3}",
                                parameters.sipUri, e.GetType(), e.Message, (e.InnerException == null ? "none" : e.InnerException.Message));
                }
            }

            return responseJson;
        }

        /// <summary>
        /// Completion callback for BeginUpdateContainerMembership. The End call rethrows any
        /// failure of the batch, which is logged with the owner's URI and otherwise dropped,
        /// because the reply has already been returned.
        /// </summary>
        private void ContainerUpdateCompleted(IAsyncResult result)
        {
            LocalOwnerPresence source = result.AsyncState as LocalOwnerPresence;
            try
            {
                source.EndUpdateContainerMembership(result);
            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                {
                    Logger.logDebug(System.Reflection.MethodBase.GetCurrentMethod(), "Container update for {0} failed: {1}: {2}, inner exception: {3}",
                                source.SubscriberEndpoint.OwnerUri, e.GetType(), e.Message, (e.InnerException == null ? "none" : e.InnerException.Message));
                }
            }
        }




        /**
        * Acknowledge the user as a subscriber
        */
        public String acknowledgeSubscriber(String jsonParams)
        {
            // As in changeAccessLevel, parsing is outside the try block, and the reply is fixed
            // before the acknowledgement starts.
            JsonMethodParams_acknowledgeSubscriber parameters = (JsonMethodParams_acknowledgeSubscriber)JsonUtil.deserializeFromJsonString(jsonParams, typeof(JsonMethodParams_acknowledgeSubscriber));
            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
            {
                Logger.logDev(System.Reflection.MethodBase.GetCurrentMethod(), "Received request to acknowledge subscriber with parameters sipUri={0}, reqId={1}, contactId={2}", parameters.sipUri, parameters.reqId, parameters.contactId);
            }

            JsonMethodReturnValue_Normal response = new JsonMethodReturnValue_Normal(parameters.sipUri, parameters.reqId);
            String responseJson = JsonUtil.serializeToJsonString(response);

            UserEndpoint ep = RtcRequestHandler.Instance.getCachedUserEndpoint(parameters.sipUri);
            try
            {
                // The endpoint, not its presence object, is the async state here, so
                // AcknowledgeSubscriberCompleted reaches presence through ep.
                ep.LocalOwnerPresence.BeginAcknowledgeSubscriber(parameters.contactId, AcknowledgeSubscriberCompleted, ep);
            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                {
                    Logger.logDebug(System.Reflection.MethodBase.GetCurrentMethod(), "Acknowledge subscriber for {0} failed: {1}: {2}, inner exception: {3}",
                                parameters.sipUri, e.GetType(), e.Message, (e.InnerException == null ? "none" : e.InnerException.Message));
                }
            }

            return responseJson;
        }

        /// <summary>
        /// Completion callback for BeginAcknowledgeSubscriber. It ends the operation and only logs
        /// failures.
        /// </summary>
        private void AcknowledgeSubscriberCompleted(IAsyncResult result)
        {
            UserEndpoint ep = result.AsyncState as UserEndpoint;

            try
            {
                ep.LocalOwnerPresence.EndAcknowledgeSubscriber(result);
            }
            catch (PublishSubscribeException e)
            {
                // PublishSubscribeException is logged only at developer level, while any other
                // exception is logged at debug level.
                if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                {
                    Logger.logDev(System.Reflection.MethodBase.GetCurrentMethod(), "Acknowledge subscriber for {0} failed: {1}: {2}, inner exception: {3}", ep.OwnerUri, e.GetType(), e.Message, (e.InnerException == null ? "none" : e.InnerException.Message));
                }
            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                {
                    Logger.logDebug(System.Reflection.MethodBase.GetCurrentMethod(), "Acknowledge subscriber for {0} failed: {1}: {2}, inner exception: {3}",
                                ep.OwnerUri, e.GetType(), e.Message, (e.InnerException == null ? "none" : e.InnerException.Message));
                }
            }
        }



        /**
         * Set the presence state for when the mobile device is active
         */
        public String publishMachineState(String jsonParams)
        {
            // Parsing is outside the try block, as in the other handlers.
            JsonMethodParams_publishMachineState parameters = (JsonMethodParams_publishMachineState)JsonUtil.deserializeFromJsonString(jsonParams, typeof(JsonMethodParams_publishMachineState));
            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
            {
                Logger.logDev(System.Reflection.MethodBase.GetCurrentMethod(), "Received request to publish machine state with parameters sipUri={0}, reqId={1}, availability={2}",
                    parameters.sipUri, parameters.reqId, parameters.availability);
            }

            JsonMethodReturnValue_Normal response = new JsonMethodReturnValue_Normal(parameters.sipUri, parameters.reqId);
            String responseJson = JsonUtil.serializeToJsonString(response);

            UserEndpoint ep = RtcRequestHandler.Instance.getCachedUserEndpoint(parameters.sipUri);
            try
            {
                // Stays empty when no location is sent, so the {1} slot of the template collapses
                // and no endpointLocation element is published.
                String customXmlPresenceData = "";
                String location = parameters.location;
                if (location != null)
                {
                    // convert "home" and "office" back to iOS value
                    if (location.ToLower().Equals("home"))
                    {
                        location = "Home_Custom_EndPoint_Location";
                    }
                    else if (location.ToLower().Equals("office"))
                    {
                        // The comparison is case-insensitive through ToLower, so "Office" also
                        // maps here. Any other text, such as "Cafe", is published as sent.
                        location = "Work_Custom_Endpoint_Location";
                    }

                    // Escape turns characters such as < and & into entities, so free-text
                    // locations cannot break the surrounding XML.
                    customXmlPresenceData = String.Format(_locationXml, System.Security.SecurityElement.Escape(location));
                }


                // availability is inserted as an unescaped int. For example, 3500 with location
                // "home" gives
                // <availability>3500</availability><endpointLocation>Home_Custom_EndPoint_Location</endpointLocation>
                // inside the state element.
                CustomPresenceCategory cat = new CustomPresenceCategory("state", String.Format(_machineStateXml, parameters.availability, customXmlPresenceData));
                // Published as one "state" category. PublishPresenceCompleted ends the call and
                // counts it.
                ep.LocalOwnerPresence.BeginPublishPresence(new PresenceCategory[] { cat }, PublishPresenceCompleted, ep);
            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                {
                    Logger.logDebug(System.Reflection.MethodBase.GetCurrentMethod(), "Publish machine state for {0} failed: {1}: {2}, inner exception: {3}",
                                parameters.sipUri, e.GetType(), e.Message, (e.InnerException == null ? "none" : e.InnerException.Message));
                }
            }

            return responseJson;
        }

        /**
        * Set the (manual) presence state for when the user is active
        */
        public String publishBasicSelfPresence(String jsonParams)
        {
            JsonMethodParams_publishBasicSelfPresence parameters = (JsonMethodParams_publishBasicSelfPresence)JsonUtil.deserializeFromJsonString(jsonParams, typeof(JsonMethodParams_publishBasicSelfPresence));
            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
            {
                Logger.logDev(System.Reflection.MethodBase.GetCurrentMethod(), "Received request to publish basic self presence with parameters sipUri={0}, reqId={1}, availability={2}, activity={3}, resetStatus={4}, note={5}",
                    parameters.sipUri, parameters.reqId, parameters.availability, parameters.activity, parameters.resetStatus, parameters.note);
            }

            JsonMethodReturnValue_Normal response = new JsonMethodReturnValue_Normal(parameters.sipUri, parameters.reqId);
            String responseJson = JsonUtil.serializeToJsonString(response);

            UserEndpoint ep = RtcRequestHandler.Instance.getCachedUserEndpoint(parameters.sipUri);
            try
            {


                // A reset takes precedence: availability, activity and note are all ignored.
                if (parameters.resetStatus)
                {
                    //Setting expiration to immediate seems to cause a race condition if fetched by ALM shortly after being changed.
                    CustomPresenceCategory blankCustom = new CustomPresenceCategory("state", "");

                    // Each entry publishes the blank state under an instance id and a container
                    // with Expires 0. Two instance ids, one with endpoint expiry and one
                    // persistent, are paired with containers 3 and 2, giving four entries.
                    PresenceCategoryWithMetaData m1 = new PresenceCategoryWithMetaData(536870912L, 3, blankCustom);
                    m1.ExpiryPolicy = ExpiryPolicy.Endpoint;
                    m1.Expires = 0;

                    PresenceCategoryWithMetaData m2 = new PresenceCategoryWithMetaData(603979776L, 3, blankCustom);
                    m2.ExpiryPolicy = ExpiryPolicy.Persistent;
                    m2.Expires = 0;

                    PresenceCategoryWithMetaData m3 = new PresenceCategoryWithMetaData(536870912L, 2, blankCustom);
                    m3.ExpiryPolicy = ExpiryPolicy.Endpoint;
                    m3.Expires = 0;

                    PresenceCategoryWithMetaData m4 = new PresenceCategoryWithMetaData(603979776L, 2, blankCustom);
                    m4.ExpiryPolicy = ExpiryPolicy.Persistent;
                    m4.Expires = 0;

                    // The four entries go in a single publish call and share one completion
                    // callback.
                    ep.LocalOwnerPresence.BeginPublishPresence(new PresenceCategoryWithMetaData[] { m1, m2, m3, m4 }, PublishPresenceCompleted, ep);
                }
                else
                {
                    // With no reset and an availability of 0 or less, nothing is published, yet
                    // the same reply is still returned.
                    if (parameters.availability > 0)
                    {

                        String stateActivity = "";
                        // Null and empty activity both omit the activity element, so
                        // <availability>N</availability> is followed directly by </state>.
                        if (parameters.activity != null && parameters.activity != "")
                        {
                            stateActivity = String.Format(_activityXml, System.Security.SecurityElement.Escape(parameters.activity));
                        }

                        CustomPresenceCategory state = new CustomPresenceCategory("state", String.Format(_userStateXml, parameters.availability, stateActivity));
                        // The note goes in the same publish as the state, so both are sent
                        // together even when the note text is empty.
                        CustomPresenceCategory note = new CustomPresenceCategory("note", String.Format(_noteXml, System.Security.SecurityElement.Escape(parameters.note)));
                        ep.LocalOwnerPresence.BeginPublishPresence(new PresenceCategory[] { state, note }, PublishPresenceCompleted, ep);
                    }
                }
            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                {
                    Logger.logDebug(System.Reflection.MethodBase.GetCurrentMethod(), "Publish basic self presence for {0} failed: {1}: {2}, inner exception: {3}",
                                parameters.sipUri, e.GetType(), e.Message, (e.InnerException == null ? "none" : e.InnerException.Message));
                }
            }

            return responseJson;
        }

        /// <summary>
        /// Shared completion callback for every BeginPublishPresence above. The statistic is
        /// incremented only when EndPublishPresence returns without throwing, so a failed publish
        /// is logged but not counted.
        /// </summary>
        private void PublishPresenceCompleted(IAsyncResult result)
        {
            UserEndpoint ep = result.AsyncState as UserEndpoint;
            try
            {

                ep.LocalOwnerPresence.EndPublishPresence(result);
            StatisticReporter.Instance.incrementStatistic(Statistics.PRESENCE_UPDATE);

            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                {
                    Logger.logDebug(System.Reflection.MethodBase.GetCurrentMethod(), "Publish presence for {0} failed: {1}: {2}, inner exception: {3}",
                                ep.OwnerUri, e.GetType(), e.Message, (e.InnerException == null ? "none" : e.InnerException.Message));
                }
            }
        }




        /// <summary>
        /// sipUri and reqId are used but not declared in these request classes, so they come from
        /// JsonRtcPayload_Base. The serializer matches each [DataMember] by property name, so JSON
        /// keys must equal these names exactly.
        /// </summary>
        [DataContract]
        class JsonMethodParams_changeAccessLevel : JsonRtcPayload_Base
        {
            [DataMember]
            public String contactUri { get; set; }
            /// <summary>
            /// In changeAccessLevel these levels serve as container ids, and -1 selects the
            /// blocking and unblocking branches.
            /// </summary>
            [DataMember]
            public int oldAccessLevel { get; set; }
            [DataMember]
            public int newAccessLevel { get; set; }
        }

        [DataContract]
        class JsonMethodParams_acknowledgeSubscriber : JsonRtcPayload_Base
        {
            /// <summary>
            /// Passed unchanged to BeginAcknowledgeSubscriber.
            /// </summary>
            [DataMember]
            public String contactId { get; set; }

        }

        [DataContract]
        class JsonMethodParams_publishMachineState : JsonRtcPayload_Base
        {
            /// <summary>
            /// A missing int member stays 0 and a missing string stays null. A null location
            /// publishes no location element.
            /// </summary>
            [DataMember]
            public int availability { get; set; }
            [DataMember]
            public String location { get; set; }
        }

        [DataContract]
        class JsonMethodParams_publishBasicSelfPresence : JsonRtcPayload_Base
        {
            [DataMember]
            public int availability { get; set; }
            [DataMember]
            public String activity { get; set; }
            /// <summary>
            /// When true, availability, activity and note in the same request have no effect.
            /// </summary>
            [DataMember]
            public bool resetStatus { get; set; }
            [DataMember]
            public String note { get; set; }
        }
    }
}
