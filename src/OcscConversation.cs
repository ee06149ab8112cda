/*
 * Wraps one UCMA Conversation with the InstantMessagingCall that belongs to it and turns the
 * call's activity into JSON events written to UcmaProxy.eventChannel. The send-message handler
 * creates the wrapper, caches it and attaches InstantMessagingCall_StateChanged and
 * instantMessagingCall_FlowConfigurationRequested to the call; the second of these then attaches
 * the flow handlers for flow state, received messages and remote composing. The call states
 * Established and Terminated become callState events, and a Terminated call also ends its cached
 * conversation. Each JSON event class sets its own eventName so the client can tell the event
 * kinds apart.
 */
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.ComponentModel;
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Reflection;

namespace OCSConnector
{
    internal class OcscConversation
    {
        public Conversation conversation { get; private set; }
        public InstantMessagingCall instantMessagingCall { get; private set; }
        public string id { get; private set; }
        /// <summary>
        /// Request id of the send that opened the conversation; it is copied into callFailed events
        /// so the client can match a late failure to its request.
        /// </summary>
        public int reqId { get; set; }

        public OcscConversation(Conversation conversation, InstantMessagingCall instantMessagingCall)
        {
            if (conversation == null)
            {
                throw new ArgumentNullException("conversation");
            }
            if (instantMessagingCall == null)
            {
                throw new ArgumentNullException("instantMessagingCall");
            }
            // Both objects must share one conversation id, because id comes from the conversation
            // while events are raised on the call, and the handlers pass that id with the owner
            // URI to the conversation cache.
            if (instantMessagingCall.Conversation.Id != conversation.Id)
            {
                throw new ArgumentException("instantMessagingCall not associated with provided conversation");
            }
            this.conversation = conversation;
            this.instantMessagingCall = instantMessagingCall;
            this.id = conversation.Id;
        }

        #region Call Callback Methods
        /// <summary>
        /// Handles state changes of an existing call.
        /// </summary>
        /// <param name="sender">Reference to the instance of a <see cref="InstantMessagingCall"/></param>
        /// <param name="e">Contains information about the call state changes.</param>
        public void InstantMessagingCall_StateChanged(object sender, CallStateChangedEventArgs e)
        {
            // Events that arrive during service shutdown or endpoint logout are dropped before any
            // logging. The cast assumes an ExtUserEndpoint; any other endpoint type throws
            // InvalidCastException here.
            if (RtcShutdownHandler.Instance.isShuttingDown() || ((ExtUserEndpoint)conversation.Endpoint).isLoggingOut()) return;
            InstantMessagingCall instantMessagingCall = sender as InstantMessagingCall;

            // From is the local endpoint owner and to is the URI the call was first placed to; the
            // owner URI is also the cache key used below.
            string sipUriFrom = instantMessagingCall.Conversation.Endpoint.OwnerUri;
            string sipUriTo = instantMessagingCall.OriginalDestinationUri;
            Logger.logDev(MethodInfo.GetCurrentMethod(), "Call in conversation {0}: {1} -> {2}, state {3} -> {4}", Logger.scrubID(instantMessagingCall.Conversation.Id), sipUriFrom, sipUriTo, e.PreviousState, e.State);

            // Only Established and Terminated reach the client; states such as Establishing or
            // Terminating are only logged above.
            if (e.State == CallState.Established || e.State == CallState.Terminated)
            {
                string state = (e.State == CallState.Established) ? "ESTABLISHED" : "TERMINATED";
                JsonEvent_callState jsonCallState = new JsonEvent_callState(sipUriFrom, instantMessagingCall.Conversation.Id, state);
                string eventString = JsonUtil.serializeToJsonString(jsonCallState);
                UcmaProxy.eventChannel.Write(eventString);
                if (e.State == CallState.Terminated)
                {
                    // When the call ends, the whole conversation is terminated too, found in the
                    // cache by owner URI and conversation id. If the wrapper is no longer cached,
                    // nothing is terminated; otherwise the wrapper is the async state for the
                    // shared completion handler.
                    OcscConversation ocscConversation = RtcRequestHandler.Instance.getCachedOcscConversation(sipUriFrom, instantMessagingCall.Conversation.Id);
                    if (ocscConversation != null)
                    {
                        ocscConversation.conversation.BeginTerminate(new AsyncCallback(RtcCallConversationRequestHandler.ConversationTerminateCompleted), ocscConversation);
                    }
                }
            }


        }
        #endregion //call callback methods

        #region Instant Messaging Callback Methods


        /// <summary>
        /// Handles the creation of the instant messaging flow.
        /// </summary>
        /// <param name="sender"/>
        /// <param name="e"/>
        public void instantMessagingCall_FlowConfigurationRequested(object sender, InstantMessagingFlowConfigurationRequestedEventArgs e)
        {
            InstantMessagingCall instantMessagingCall = sender as InstantMessagingCall;
            // Flow handlers are attached here, once the flow is configured; the cast to MediaFlow
            // reaches its StateChanged event.
            Logger.logDev(MethodInfo.GetCurrentMethod(), "Flow in conversation {0} created: {1} -> {2}", Logger.scrubID(instantMessagingCall.Conversation.Id), instantMessagingCall.Conversation.LocalParticipant, instantMessagingCall.OriginalDestinationUri);

            ((MediaFlow)instantMessagingCall.Flow).StateChanged += InstantMessagingFlow_StateChanged;
            instantMessagingCall.Flow.MessageReceived += InstantMessagingFlow_MessageReceived;
            instantMessagingCall.Flow.RemoteComposingStateChanged += InstantMessagingFlow_RemoteComposingStateChanged;
        }

        /// <summary>
        /// Only logs flow transitions; no event reaches the client.
        /// </summary>
        private void InstantMessagingFlow_StateChanged(object sender, MediaFlowStateChangedEventArgs e)
        {
            Logger.logDev(MethodInfo.GetCurrentMethod(), "Flow state {0} -> {1}", e.PreviousState, e.State);
        }

        internal void InstantMessagingFlow_MessageReceived(object sender, InstantMessageReceivedEventArgs e)
        {
            Logger.logDev(MethodInfo.GetCurrentMethod(), "Message in conversation {0} to {1} received from {2}: {3}", Logger.scrubID(id), conversation.LocalParticipant.Uri, e.Sender.Uri, Logger.scrubMsg(e.TextBody));
            // The sender is rebuilt as "sip:" plus UserAtHost, so user@host becomes sip:user@host.
            // The message body goes out unscrubbed, unlike the log line above.
            JsonEvent_messageReceived jsonMessageReceived = new JsonEvent_messageReceived(conversation.LocalParticipant.Uri, "sip:" + e.Sender.UserAtHost, e.Sender.DisplayName, id, e.TextBody);
            string eventString = JsonUtil.serializeToJsonString(jsonMessageReceived);
            UcmaProxy.eventChannel.Write(eventString);
            // The count rises only after the event has been written; a throwing write skips it.
            StatisticReporter.Instance.incrementStatistic(Statistics.MESSAGE_RECEIVED);
        }

        internal void InstantMessagingFlow_RemoteComposingStateChanged(object sender, ComposingStateChangedEventArgs e)
        {
            // typing is true only for ComposingState.Composing; Idle and any other state report
            // false.
            JsonEvent_composingState jsonComposingState = new JsonEvent_composingState(conversation.LocalParticipant.Uri, this.id, "sip:" + e.Participant.UserAtHost, e.ComposingState == ComposingState.Composing);
            string eventString = JsonUtil.serializeToJsonString(jsonComposingState);
            UcmaProxy.eventChannel.Write(eventString);
        }

        #endregion //InstantMessaging callback methods

        #region JsonEvents
        // json event to report call state changes
        [DataContract]
        internal class JsonEvent_callState : JsonEventCallback_Base
        {
            [DataMember]
            public string conversationId { get; set; }
            [DataMember]
            public string state { get; set; }
            /// <summary>
            /// state is either ESTABLISHED or TERMINATED, as chosen by the call handler; eventName
            /// is fixed per class so the client can route the event.
            /// </summary>
            public JsonEvent_callState(string sipUri, string conversationId, string state)
            {
                this.eventName = "callState";
                this.sipUri = sipUri;
                this.conversationId = conversationId;
                this.state = state;
            }
        }

        [DataContract]
        internal class JsonEvent_messageReceived : JsonEventCallback_Base
        {
            [DataMember]
            public string senderUri { get; set; }
            [DataMember]
            public string senderName { get; set; }
            [DataMember]
            public string conversationId { get; set; }
            [DataMember]
            public string message { get; set; }
            /// <summary>
            /// senderName carries the display name, and senderUri the sip: form built by the
            /// message handler.
            /// </summary>
            public JsonEvent_messageReceived(string sipUri, string senderUri, string name, string conversationId, string message)
            {
                this.eventName = "messageReceived";
                this.sipUri = sipUri;
                this.senderUri = senderUri;
                this.senderName = name;
                this.conversationId = conversationId;
                this.message = message;
            }
        }

        [DataContract]
        internal class JsonEvent_composingState : JsonEventCallback_Base
        {
            [DataMember]
            public string conversationId { get; set; }
            [DataMember]
            public string contactUri { get; set; }
            [DataMember]
            public bool typing { get; set; }
            /// <summary>
            /// contactUri is the remote participant whose typing changed; sipUri is the local
            /// participant receiving the notice.
            /// </summary>
            public JsonEvent_composingState(string sipUri, string conversationId, string contactUri, bool typing)
            {
                this.eventName = "composingState";
                this.sipUri = sipUri;
                this.conversationId = conversationId;
                this.contactUri = contactUri;
                this.typing = typing;
            }
        }
        #endregion //JsonEvents
    }
}
