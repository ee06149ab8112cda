/*
 * Handles JSON requests from a client to invite participants, accept an incoming IM call and end a
 * conversation, and reacts to UCMA endpoint events for incoming IM calls, conference invitations
 * and escalation to a conference. Each public request method deserializes its JSON parameters,
 * looks up the cached UserEndpoint and OcscConversation through RtcRequestHandler.Instance, and
 * starts asynchronous UCMA Begin/End chains. It then returns a JSON reply at once, without waiting
 * for those chains to finish. Callbacks pass their state along as the AsyncState, using small
 * holder objects (InviteParticipantsOperation, ScheduleConferenceOperation, ConferenceJoinState)
 * or the Conversation itself. Results that arrive later, such as new callers, participant changes,
 * escalation and conference failures, are written as JSON events to UcmaProxy.eventChannel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.Rtc.Collaboration.ConferenceManagement;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.ComponentModel;
using Microsoft.Rtc.Signaling;
using System.Reflection;

namespace OCSConnector
{
    /// <summary>
    /// Conversation and Call operations are grouped into the same request handler because they can be very
    /// closely interelated, especially when initiating a call to a conversation when no conversation exists.
    /// </summary>
    class RtcCallConversationRequestHandler
    {
        /// <summary>
        /// Lock object for the one-time creation in Instance. Because it is static, every thread
        /// contends on the same object.
        /// </summary>
        private static object syncRoot = new object();
        /// <summary>
        /// Marked volatile so the unlocked first check in Instance reads the current reference
        /// rather than a stale copy, and never sees a reference published before construction has
        /// finished.
        /// </summary>
        private static volatile RtcCallConversationRequestHandler instance = null;
        /// <summary>
        /// The private constructor makes Instance the only way to get the object. The class has no
        /// instance fields, so the single object holds no per-request state.
        /// </summary>
        private RtcCallConversationRequestHandler() { }

        /// <summary>
        /// Every caller shares this one handler. All per-request data travels in the JSON
        /// parameters, in the cached OcscConversation objects or in AsyncState holders.
        /// </summary>
        public static RtcCallConversationRequestHandler Instance
        {
            get
            {
                // Implement the Double-Checked Locking pattern to avoid the expense of exclusive
                // locking in the (typical) non-first-time access to the singleton, and still prevent the race
                // condition that involves two threads simultaneously discovering there's no singleton object
                // when checking the instance variable for the first time.
                if (instance == null)
                {
                    // The singleton object doesn't exist. so ask for exclusive locking before trying to create
                    // the object. This exclusive locking is an "expensive" operation, and we want to avoid
                    // it whenever possible, which is why it comes after we check and discover that the object
                    // doesn't exist.
                    lock (syncRoot)
                    {
                        // We have the exclusive lock, but between the time we discovered that we need
                        // the singleton object and the time we moved to lock it, another thread may
                        // have managed to create it. Therefore, we check to see if the object has
                        // already been created before trying to create it again.
                        if (instance == null)
                        {
                            instance = new RtcCallConversationRequestHandler();
                        }
                    }
                }
                return instance;
            }
        }
        
        /// <summary>
        /// JSON request to inivite participants to a conversation.
        /// </summary>
        [DataContract]
        private class JsonMethodParams_inviteParticipants : JsonRtcPayload_Base
        {
            /// <summary>
            /// List of SIP-URI values of the participants to invite.
            /// </summary>
            [DataMember] public string[] participants { get; set; }
            /// <summary>
            /// Conversation id provided by the SIP client, or null to start a new conversation.
            /// </summary>
            [DataMember] public string conversationId { get; set; }

        } // JsonMethodParams_inviteParticipants

        /// <summary>
        /// JSON return value to make call to conversation
        /// </summary>
        [DataContract]
        private class JsonMethodReturnValue_inviteParticipants : JsonRtcPayload_Base
        {
            /// <summary>
            /// Returned conversationId for use by subsequent client operations.
            /// </summary>
            [DataMember] public string conversationId { get; set; }
            /// <summary>
            /// 0 when the invitation was started, 1 when the conversation was already being escalated to a conference.
            /// </summary>
            [DataMember] public int conferenceState { get; set; }

            /// <summary>
            /// sipUri and reqId are inherited payload members. The reply carries the same pair as
            /// the request it answers, plus the conference state and the id of the conversation
            /// used or created.
            /// </summary>
            public JsonMethodReturnValue_inviteParticipants(string sipUri, int reqId, int conferenceState, string conversationId)
            {
                this.sipUri = sipUri;
                this.reqId = reqId;
                this.conferenceState = conferenceState;
                this.conversationId = conversationId;
            }

        } // JsonMethodReturnValue_inviteParticipants

        /// <summary>
        /// State carried through the async calls to BeginInviteRemoteParticipants() for inviteParticipants().
        /// </summary>
        private class InviteParticipantsOperation
        {
            /// <summary>
            /// The cached wrapper whose Conversation and InstantMessagingCall each later step of
            /// the invite chain reads. Its reqId and id also go into failure events.
            /// </summary>
            public OcscConversation ocscConv { get; private set; }
            /// <summary>
            /// SIP URIs exactly as the client sent them. They are passed unchanged to
            /// BeginInviteRemoteParticipants, and the last element is named as the target in
            /// failure events.
            /// </summary>
            public string[] participants { get; private set; }

            /// <summary>
            /// Built once in inviteParticipants, just before scheduling starts. The same instance
            /// then travels through the schedule, join, establish and escalate callbacks.
            /// </summary>
            public InviteParticipantsOperation(OcscConversation ocscConv, string[] participants)
            {
                this.ocscConv = ocscConv;
                this.participants = participants;
            }
        }

        /// <summary>
        /// State carried through the async calls to ConferenceSession.Join() [via Conference Schedule] for inviteParticipants().
        /// </summary>
        private class ScheduleConferenceOperation
        {
            /// <summary>
            /// Carried forward so ScheduleConferenceCompleted can hand it on unchanged as the
            /// AsyncState of the conference join.
            /// </summary>
            public InviteParticipantsOperation inviteParticipants { get; private set; }
            /// <summary>
            /// The requesting user's URI. ScheduleConferenceCompleted uses it to look up the
            /// endpoint again, because the endpoint object itself is not stored here.
            /// </summary>
            public string sipUri { get; private set; }
            /// <summary>
            /// The same schedule information object that was passed to BeginScheduleConference.
            /// </summary>
            public ConferenceScheduleInformation csi { get; private set; }

            public ScheduleConferenceOperation(InviteParticipantsOperation inviteParticipants, string sipUri, ConferenceScheduleInformation csi)
            {
                this.inviteParticipants = inviteParticipants;
                this.sipUri = sipUri;
                this.csi = csi;
            }
        }

        /// <summary>
        /// Inivite participants to a new or existing conversation.
        /// </summary>
        /// <param name="jsonParams">contains ordered method call parameters in JSON format</param>
        /// <returns>JsonMethodReturnValue_inviteParticipants</returns>
        public string inviteParticipants(string jsonParams)
        {
            // The cast assumes deserializeFromJsonString returns an instance of the requested
            // type. The fields that decide what happens next are participants and conversationId.
            JsonMethodParams_inviteParticipants mParams =
                (JsonMethodParams_inviteParticipants)JsonUtil.deserializeFromJsonString(
                    jsonParams, typeof(JsonMethodParams_inviteParticipants));

            // The level check comes first so the argument formatting, including scrubbing the
            // conversation id and formatting the participant array, only runs when developer
            // logging is on.
            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL) Logger.logDev(
                MethodBase.GetCurrentMethod(),
                "Received request to invite participants with parameters sipUri={0}, reqId={1}, conversationId={2}, participants={3}",
                mParams.sipUri, mParams.reqId, Logger.scrubID(mParams.conversationId),
                RtcRequestHandler.formatForConsoleWrite(mParams.participants)
            );

            // assume everything will succeed since this will allow us to quickly return a response
            // to the client from cached data - if an unexpected async exception occurs we will later
            // return an status update event for conference join failure
            JsonMethodReturnValue_Normal jsonRetVal = new JsonMethodReturnValue_Normal(mParams.sipUri, mParams.reqId);
            // This normal reply is the default. It is replaced by an exception reply when a
            // supplied conversationId is not cached, and by the inviteParticipants return value
            // whenever a conversation is available.
            string jsonRetStr = JsonUtil.serializeToJsonString(jsonRetVal);

            // get the endpoint for the appropriate user
            UserEndpoint uep = RtcRequestHandler.Instance.getCachedUserEndpoint(mParams.sipUri);

            // Stays null only when a conversationId was supplied but not found. That null then
            // skips all UCMA work and keeps the exception reply.
            OcscConversation ocscConv = null;
            // Only a JSON null or missing conversationId creates a new conversation. Any string,
            // including an empty one, goes to the cache lookup.
            if (mParams.conversationId == null)
            {
                // no conversationId was supplied so create a new Conversation and InstantMessagingCall
                ConversationSettings convSettings = new ConversationSettings();
                // Every conversation created here gets the priority string "Normal".
                convSettings.Priority = "Normal";

                // Both the conversation and its IM call belong to the requesting user's cached
                // endpoint. The call is created but not established, so it stays in the Idle state
                // until Conference_JoinCompleted checks it.
                Conversation conv = new Conversation(uep, convSettings);
                InstantMessagingCall imCall = new InstantMessagingCall(conv);
                // Stores the request id on the wrapper so that failure events sent later by
                // sendConferenceCallFailed and CallEstablishCompleted carry the reqId of the
                // invite that created the conversation.
                ocscConv = new OcscConversation(conv, imCall);
                ocscConv.reqId = mParams.reqId;
                // Caching must happen before the reply, because the client uses the conversationId
                // returned below for later requests such as endConversation.
                RtcRequestHandler.Instance.addCachedOcscConversation(ocscConv);

                // must subscribe here because the call does not receive events, it can only generate them
                imCall.StateChanged += ocscConv.InstantMessagingCall_StateChanged;
                // Passes flow-configuration requests from the new call to the wrapper, which
                // prepares the IM flow once the call creates it.
                imCall.InstantMessagingFlowConfigurationRequested += ocscConv.instantMessagingCall_FlowConfigurationRequested;

                if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                    "Invite participants for {0} created new conversation {1} for conference",
                    mParams.sipUri, Logger.scrubID(ocscConv.id) );
            }
            else
            {
                // get the conversation instance so we know whether to use it or create a new one
                ocscConv = RtcRequestHandler.Instance.getCachedOcscConversation(mParams.sipUri, mParams.conversationId);
                // An unknown conversationId starts no UCMA work. The client gets the exception
                // reply built below instead of a conversationId.
                if (ocscConv == null)
                {
                    if (Logger.logLevel >= Logger.WARNING_LEVEL) Logger.logWarning(MethodBase.GetCurrentMethod(),
                        "Invite participants for {0} failed because conversation {1} could not be found",
                        mParams.sipUri, Logger.scrubID(mParams.conversationId) );

                    // Error name "InvalidConversationException" with code 2. acceptImCall and
                    // endConversation use the same name and code for the same not-found case.
                    JsonMethodException_Base jmexb = new JsonMethodException_Base(mParams.sipUri, mParams.reqId,
                        "InvalidConversationException", 2,
                        "conversationId not found");
                    jsonRetStr = JsonUtil.serializeToJsonString(jmexb);
                }
            }
            // Stays 0 unless the Conferencing branch below sets it to 1. It is returned to the
            // client as conferenceState.
            int confState = 0;
            if (ocscConv != null)
            {
                // Only the synchronous start of the asynchronous operations is guarded here. An
                // exception is logged, and the client still receives the inviteParticipants reply
                // built after the catch.
                try
                {
                    ConferenceSession conferenceSession = ocscConv.conversation.ConferenceSession;
                    // Attaches the state-change logger only when developer logging is on. The
                    // handler only logs and never affects the invite chain.
                    if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                        conferenceSession.StateChanged += new EventHandler<StateChangedEventArgs<ConferenceSessionState>>(ConferenceSession_StateChanged);

                    // Chooses by conversation state. Conferenced means a conference already
                    // exists, so participants are invited directly. Conferencing means escalation
                    // is in progress, so nothing is started and confState becomes 1. Any other
                    // state, such as a new Idle conversation or a plain IM conversation, goes
                    // through schedule, join and escalate-or-establish before inviting.
                    if (ocscConv.conversation.State == ConversationState.Conferenced)
                    {
                        // inviting remote participants to an existing conference conversation
                        ocscConv.conversation.BeginInviteRemoteParticipants(
                            mParams.participants, null,
                            new AsyncCallback(InviteParticipantsCompleted),
                            ocscConv.conversation );
                    }
                    else if (ocscConv.conversation.State == ConversationState.Conferencing)
                    {
                        // the conversation is already being escalated - a second attempt to invite
                        // can happen when a conference is sibling forked (two devices, same user)
                        confState = 1;
                    }
                    else
                    {
                        // make the existing conversation a conference - schedule, join and escalate

                        ConferenceScheduleInformation csi = new ConferenceScheduleInformation();
                        // Anonymous admission policy, and exactly one MCU entry of the "chat" type
                        // for the scheduled conference.
                        csi.AdmissionPolicy = ConferenceAdmissionPolicy.Anonymous;
                        csi.Mcus.Add(new ConferenceMcuInformation("chat"));

                        // Initiate Conference Join
                        InviteParticipantsOperation ipo = new InviteParticipantsOperation(ocscConv, mParams.participants);
                        // Bundles the invite data with the requester's URI and the schedule info,
                        // because the schedule callback receives only this one AsyncState object.
                        ScheduleConferenceOperation sco = new ScheduleConferenceOperation(ipo, mParams.sipUri, csi);
                        // Returns without waiting. Scheduling continues in
                        // ScheduleConferenceCompleted, which then joins the conference session of
                        // this same conversation.
                        uep.ConferenceServices.BeginScheduleConference(
                            csi, new AsyncCallback(ScheduleConferenceCompleted), sco);
                    }
                }
                catch (Exception e)
                {
                    // uep.OwnerUri is logged rather than mParams.sipUri. No failure event is sent
                    // for an exception thrown while an operation is being started; only the later
                    // callbacks send conferenceCallFailed.
                    if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                        "Invite participants for {0} failed: {1}: {2}, inner exception: {3}",
                        uep.OwnerUri, e.GetType(), e.Message, ( e.InnerException == null ) ? "none" : e.InnerException.Message);
                }

                // when set to 1 this means the conversation was already being escalated to a conference
                JsonMethodReturnValue_inviteParticipants jsonRetVal2 = new JsonMethodReturnValue_inviteParticipants(
                    mParams.sipUri, mParams.reqId, confState, ocscConv.id);
                // Example: a request with conversationId null and two participants returns
                // conferenceState 0 and the id of the newly created conversation, even though
                // scheduling is still running in the background.
                jsonRetStr = JsonUtil.serializeToJsonString(jsonRetVal2);
            }

            // Exactly one of three JSON strings is returned: the default normal reply, the
            // not-found exception, or the inviteParticipants value.
            return jsonRetStr;
        }

        /// <summary>
        /// First callback of the scheduling path. It ends the schedule operation, then joins the
        /// conversation's conference session to the returned Conference, passing the same
        /// InviteParticipantsOperation to Conference_JoinCompleted. Any failure, whether in
        /// EndScheduleConference or in starting the join, ends the chain with a
        /// conferenceCallFailed event.
        /// </summary>
        private void ScheduleConferenceCompleted(IAsyncResult result)
        {
            // AsyncState is the ScheduleConferenceOperation passed to BeginScheduleConference in
            // inviteParticipants.
            ScheduleConferenceOperation sco = result.AsyncState as ScheduleConferenceOperation;
            InviteParticipantsOperation ipo = sco.inviteParticipants;

            // Looked up again from the cache by the requester's URI, because the operation object
            // stores the URI rather than the endpoint.
            UserEndpoint uep = RtcRequestHandler.Instance.getCachedUserEndpoint( sco.sipUri );

            try
            {
                // EndScheduleConference rethrows any failure from the scheduling step, which sends
                // control to the catch below.
                Conference scheduledConference = uep.ConferenceServices.EndScheduleConference(result);
                ipo.ocscConv.conversation.ConferenceSession.BeginJoin(
                    new ConferenceJoinInformation(scheduledConference),
                    new AsyncCallback(Conference_JoinCompleted),
                    ipo );
            }
            catch (Exception e) {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                    "Schedule conference failed for {0}: {1}: {2}, inner exception: {3}",
                    sco.sipUri, e.GetType(), e.Message, (e.InnerException == null) ? "none" : e.InnerException.Message);
                // Reports the failure to the client as a conferenceCallFailed event, which is the
                // asynchronous counterpart of the reply inviteParticipants already sent.
                sendConferenceCallFailed(ipo, e);
            }
        }

        /// <summary>
        /// Sends the conference join failure event that the inviteParticipants reply promises for
        /// a failed async step, in the form that CallEstablishCompleted uses.
        /// </summary>
        private static void sendConferenceCallFailed(InviteParticipantsOperation ipo, Exception e)
        {
            // Uses the last invited URI as the target, or an empty string when the array is empty.
            // Example: ["sip:a", "sip:b"] yields "sip:b".
            string participantUri = (ipo.participants.Length > 0) ? ipo.participants[ipo.participants.Length - 1] : "";
            // The event is addressed to the local participant's URI and carries the wrapper's
            // reqId and conversation id. The contact display name is passed as an empty string.
            JsonEvent_conferenceCallFailed event_conferenceCallFailed = new JsonEvent_conferenceCallFailed(
                ipo.ocscConv.conversation.LocalParticipant.Uri, ipo.ocscConv.reqId, ipo.ocscConv.id, participantUri, "");
            event_conferenceCallFailed.errorText = e.Message;
            // errorText is the exception message. errorCode is left as the event's base type sets
            // it.
            UcmaProxy.eventChannel.Write(JsonUtil.serializeToJsonString(event_conferenceCallFailed));
        }

        /// <summary>
        /// Attached only at developer log level. Logs each conference session transition as
        /// previous state to new state, for the local participant of the session's conversation.
        /// </summary>
        private void ConferenceSession_StateChanged(object sender, StateChangedEventArgs<ConferenceSessionState> e)
        {
            ConferenceSession conferenceSession = sender as ConferenceSession;
            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL) Logger.logDev(MethodBase.GetCurrentMethod(),
                "Conference session state change for local participant {0}: {1} -> {2}",
                conferenceSession.Conversation.LocalParticipant, e.PreviousState, e.State);
        }

        /// <summary>
        /// Second callback of the scheduling path. After the join, an Idle call (one created by
        /// inviteParticipants with a null conversationId) is established and then
        /// CallEstablishCompleted invites participants. Any other call state means an existing IM
        /// conversation, which is escalated to the conference first and then invited from
        /// Conversation_EscalationCompleted.
        /// </summary>
        private void Conference_JoinCompleted(IAsyncResult result)
        {
            // AsyncState is the InviteParticipantsOperation passed by ScheduleConferenceCompleted.
            InviteParticipantsOperation ipo = result.AsyncState as InviteParticipantsOperation;
            Conversation conv = ipo.ocscConv.conversation;
            try
            {
                // join conference - join is undone by conversation terminate and conference leave
                conv.ConferenceSession.EndJoin(result);

                if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                    "Invite participants conference join to conversation {0} of {1} has completed successfully",
                    Logger.scrubID(conv.Id), conv.LocalParticipant.Uri);

                // make call established before adding participants
                if (ipo.ocscConv.instantMessagingCall.State == CallState.Idle)
                {
                    // The same ipo is passed on so CallEstablishCompleted can reach both the
                    // wrapper and the participant list.
                    ipo.ocscConv.instantMessagingCall.BeginEstablish(
                        new AsyncCallback(CallEstablishCompleted),
                        ipo );
                }
                else
                {
                    // Escalation moves the existing two-party IM session into the conference just
                    // joined. Participants are only invited after it completes.
                    conv.BeginEscalateToConference(
                        new AsyncCallback(Conversation_EscalationCompleted),
                        ipo );
                }
            }
            catch (Exception e) {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                    "Invite participants for {0} failed: {1}: {2}, inner exception: {3}",
                    conv.LocalParticipant.Uri, e.GetType(), e.Message, (e.InnerException == null) ? "none" : e.InnerException.Message);
                // Any failure in EndJoin, or in starting establish or escalate, ends the chain
                // with a conferenceCallFailed event to the client.
                sendConferenceCallFailed(ipo, e);
            }
        }

        /// <summary>
        /// Third callback of the new-conversation path. It ends the establish, subscribes the
        /// attendance handler so participantAdded and participantRemoved events flow to the client,
        /// then invites the participants. Any exception, whether from EndEstablish or from starting
        /// the invite, is captured and turned into one conferenceCallFailed event in the finally
        /// block.
        /// </summary>
        private void CallEstablishCompleted(IAsyncResult result)
        {
            InviteParticipantsOperation ipo = result.AsyncState as InviteParticipantsOperation;
            OcscConversation ocscConv = ipo.ocscConv;

            // Set by whichever catch runs. The finally block uses a non-null value as its signal
            // to send the failure event.
            Exception escapingException = null;
            // excStatusText and excStatusCode keep these initial values in the code shown. So
            // errorText falls back to the exception message and errorCode is 0.
            string excStatusText = null;
            int excStatusCode = 0;

            try
            {
                // Rethrows the establish failure. A FailureResponseException, which carries the
                // SIP response, is handled separately below.
                ocscConv.instantMessagingCall.EndEstablish(result);

                if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                    "The call in conversation {0} is now in the Established state", Logger.scrubID(ocscConv.id));

                // conversation invitation of remote participants
                ocscConv.conversation.RemoteParticipantAttendanceChanged += new EventHandler<ParticipantAttendanceChangedEventArgs>(Conversation_RemoteParticipantAttendanceChanged);
                // AsyncState is the Conversation itself, not the operation object, because
                // InviteParticipantsCompleted only needs the conversation.
                ocscConv.conversation.BeginInviteRemoteParticipants(
                    ipo.participants, null,
                    new AsyncCallback(InviteParticipantsCompleted),
                    ocscConv.conversation );

            }
            catch (FailureResponseException e)
            {
                // The SIP response code and text are only logged. When ResponseData is null, both
                // are logged as "n/a".
                escapingException = e;
                string responseCode = "n/a", responseText = "n/a";
                if (e.ResponseData != null)
                {
                    responseCode = "" + e.ResponseData.ResponseCode;
                    responseText = e.ResponseData.ResponseText;
                }

                if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                    "Call in conversation {0} failed: FailureResponseException: {1}, responseCode={2}, responseText={3}",
                    Logger.scrubID(ocscConv.id), e.Message, responseCode, responseText);
            }
            catch (Exception e)
            {
                // Any other exception type follows the same failure path, with the inner exception
                // message logged when there is one.
                escapingException = e;

                if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                    "Call in conversation {0} failed: {1}: {2}, inner exception: {3}",
                    Logger.scrubID(ocscConv.id), e.GetType(), e.Message, ( e.InnerException == null ) ? "none" : e.InnerException.Message);
            }
            finally
            {
                // The finally block runs after success as well, so this null check limits the
                // event to the failure case.
                if (escapingException != null)
                {
                    // quick and dirty: assume the last contact sip uri is parictipantUri for exceptions
                    string participantUri = "";
                    if (ipo.participants.Length > 0)
                        participantUri = ipo.participants[ipo.participants.Length - 1];

                    // send status update event for conference join failure
                    JsonEvent_conferenceCallFailed event_conferenceCallFailed =
                        new JsonEvent_conferenceCallFailed(ocscConv.conversation.LocalParticipant.Uri, ocscConv.reqId,
                            ocscConv.id, participantUri, "");
                    event_conferenceCallFailed.errorCode = excStatusCode;
                    // Uses the status text when one is set, otherwise the message of the captured
                    // exception.
                    event_conferenceCallFailed.errorText = ( excStatusText == null ) ? escapingException.Message : excStatusText;
                    string cfnEventStr = JsonUtil.serializeToJsonString(event_conferenceCallFailed);
                    // Written directly to the event channel. Nothing is retried, and the
                    // conversation stays in the cache.
                    UcmaProxy.eventChannel.Write(cfnEventStr);
                }
            }
        }

        /// <summary>
        /// Escalation callback for an existing IM conversation. Once EndEscalateToConference
        /// succeeds, the conversation is a conference and the participants from the operation are
        /// invited. A failure in either step sends a conferenceCallFailed event.
        /// </summary>
        private void Conversation_EscalationCompleted(IAsyncResult result)
        {
            // AsyncState is the InviteParticipantsOperation passed on by Conference_JoinCompleted.
            InviteParticipantsOperation ipo = result.AsyncState as InviteParticipantsOperation;
            Conversation conv = ipo.ocscConv.conversation;

            try
            {
                // escalating to conference should happen before adding participants
                conv.EndEscalateToConference(result);

                if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                    "Invite participants escalation to conference of conversation {0} of {1} has completed successfully",
                    Logger.scrubID(conv.Id), conv.LocalParticipant.Uri);

                // As in the other two invite paths, the Conversation is the AsyncState for
                // InviteParticipantsCompleted.
                conv.BeginInviteRemoteParticipants( 
                    ipo.participants, null,
                    new AsyncCallback(InviteParticipantsCompleted),
                    conv );
            }
            catch (Exception e) {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                    "Invite participants escalation to conference of conversation {0} of {1} failed: {2}: {3}, inner exception: {4}",
                    Logger.scrubID(conv.Id), conv.LocalParticipant.Uri, e.GetType(), e.Message, (e.InnerException == null) ? "none" : e.InnerException.Message);
                // The failure event uses the same last-participant rule as the other asynchronous
                // failures of the invite chain.
                sendConferenceCallFailed(ipo, e);
            }
        }

        /// <summary>
        /// Last step shared by all three invite paths: direct invite into an existing conference,
        /// invite after establish, and invite after escalation. It ends the invite and only logs
        /// the outcome. Nothing is written to the event channel here, whether the invite succeeds
        /// or fails.
        /// </summary>
        private void InviteParticipantsCompleted(IAsyncResult result)
        {
            // AsyncState is the Conversation, because each caller passes it as the state of
            // BeginInviteRemoteParticipants.
            Conversation conv = result.AsyncState as Conversation;

            // Logged before EndInviteRemoteParticipants, so the remote participant list shows the
            // conversation as it is when the callback starts.
            if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                "Invite participants completed. Conversation = {0}, LocalParticipant.Uri = {1}, RemoteParticipants = {2}",
                Logger.scrubID(conv.Id), conv.LocalParticipant.Uri, RtcRequestHandler.formatForConsoleWrite(conv.RemoteParticipants));

            try
            {
                // Rethrows any failure of the invitation into the catch, where it is only logged.
                conv.EndInviteRemoteParticipants(result);

                if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                    "Invite participants to conversation {0} of {1} has completed successfully.",
                    Logger.scrubID(conv.Id), conv.LocalParticipant.Uri);
            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                    "Invite participants to conversation {0} of {1} failed: {2}: {3}, inner exception: {4}",
                    Logger.scrubID(conv.Id), conv.LocalParticipant.Uri, e.GetType(), e.Message, ( e.InnerException == null ) ? "none" : e.InnerException.Message);
            }
        }

        /// <summary>
        /// JSON request to accept an incoming im call invitation.
        /// </summary>
        [DataContract]
        private class JsonMethodParams_acceptImCall : JsonRtcPayload_Base
        {
            /// <summary>
            /// Id of a cached conversation. It is looked up together with the requester's sipUri.
            /// </summary>
            [DataMember] public string conversationId { get; set; }
            /// <summary>
            /// When true, the request only accepts calls whose IsImmediateAutoAcceptNeeded flag is
            /// set.
            /// </summary>
            [DataMember] public bool autoAccept { get; set; }
        } // JsonMethodParams_acceptImCall

        /// <summary>
        /// Accept an incoming invitation for an im call.
        /// </summary>
        /// <param name="jsonParams">contains ordered method call parameters in JSON format</param>
        /// <returns>JsonMethodReturnValue_Normal</returns>
        public string acceptImCall(string jsonParams)
        {
            // Same request pattern as inviteParticipants: deserialize, log, build the default
            // reply, then look up the cached endpoint and conversation.
            JsonMethodParams_acceptImCall mParams =
                (JsonMethodParams_acceptImCall)JsonUtil.deserializeFromJsonString(
                    jsonParams, typeof(JsonMethodParams_acceptImCall));

            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL) Logger.logDev(
                MethodBase.GetCurrentMethod(),
                "Received request to accept IM call with parameters sipUri={0}, reqId={1}, conversationId={2}, autoAccept={3}",
                mParams.sipUri, mParams.reqId, Logger.scrubID(mParams.conversationId), mParams.autoAccept
            );

            // assume everything will succeed since this will allow us to quickly return a response
            // to the client from cached data
            JsonMethodReturnValue_Normal jsonRetVal = new JsonMethodReturnValue_Normal(mParams.sipUri, mParams.reqId);
            // Returned unchanged whenever the conversation is found, even when the state checks
            // below decide not to accept.
            string jsonRetStr = JsonUtil.serializeToJsonString(jsonRetVal);

            // get the endpoint for the appropriate user
            UserEndpoint uep = RtcRequestHandler.Instance.getCachedUserEndpoint(mParams.sipUri);

            // get the conversation instance whose call should be accepted
            OcscConversation ocscConv = RtcRequestHandler.Instance.getCachedOcscConversation(mParams.sipUri, mParams.conversationId);
            // Unknown conversation: an exception reply with code 2, and no call is touched.
            if (ocscConv == null)
            {
                if (Logger.logLevel >= Logger.WARNING_LEVEL) Logger.logWarning(MethodBase.GetCurrentMethod(),
                    "Accept IM call for {0} failed because conversation {1} could not be found",
                    mParams.sipUri, Logger.scrubID(mParams.conversationId));

                JsonMethodException_Base jmexb = new JsonMethodException_Base(mParams.sipUri, mParams.reqId,
                    "InvalidConversationException", 2,
                    "conversationId not found");
                jsonRetStr = JsonUtil.serializeToJsonString(jmexb);
            }
            else
            {
                // The call stored in the wrapper, either when Endpoint_CallReceived cached it or
                // when another path created the wrapper.
                InstantMessagingCall imCall = ocscConv.instantMessagingCall;
                try
                {
                    if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL) Logger.logDev(
                        MethodBase.GetCurrentMethod(),
                        "Accept IM call for sipUri={0}, reqId={1}, conversationId={2}, is in state={3}",
                        mParams.sipUri, mParams.reqId, Logger.scrubID(mParams.conversationId), imCall.State);

                    // ensure accepts happen only for correct state and immediateAutoAccept flags
                    if (!mParams.autoAccept || imCall.IsImmediateAutoAcceptNeeded)
                    {
                        // Accepts only in the Incoming or Establishing state, and only when
                        // autoAccept is false or the call needs immediate auto-accept. Examples:
                        // autoAccept false with an Incoming call starts an accept; autoAccept true
                        // with IsImmediateAutoAcceptNeeded false does nothing, and the client
                        // still gets the normal reply.
                        if ( imCall.State == CallState.Incoming || imCall.State == CallState.Establishing )
                        {
                            // The wrapper is passed as the state so AcceptCallCompleted can attach
                            // its message handlers to the call's flow.
                            imCall.BeginAccept(new AsyncCallback(AcceptCallCompleted), ocscConv);
                        }
                    }
                }
                catch (InvalidOperationException e)
                {
                    // InvalidOperationException is logged only at developer level. Other
                    // exceptions are logged at debug level. Neither changes the reply.
                    if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL) Logger.logDev(MethodBase.GetCurrentMethod(),
                        "Accept IM call for {0} failed: {1}: {2}, inner exception: {3}",
                        uep.OwnerUri, e.GetType(), e.Message, (e.InnerException == null) ? "none" : e.InnerException.Message);
                }
                catch (Exception e)
                {
                    if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                        "Accept IM call for {0} failed: {1}: {2}, inner exception: {3}",
                        uep.OwnerUri, e.GetType(), e.Message, ( e.InnerException == null ) ? "none" : e.InnerException.Message);
                }
            }

            return jsonRetStr;
        }

        /// <summary>
        /// Completes an accept started by acceptImCall. After EndAccept succeeds, the call's Flow
        /// is read and the wrapper's message and composing-state handlers are attached. A failure
        /// is only logged, and no event is sent to the client.
        /// </summary>
        private void AcceptCallCompleted(IAsyncResult result)
        {
            // AsyncState is the OcscConversation passed to BeginAccept.
            OcscConversation ocscConv = result.AsyncState as OcscConversation;
            InstantMessagingCall imCall = ocscConv.instantMessagingCall;
            try
            {
                imCall.EndAccept(result);

                // These handlers are attached only after EndAccept, and only on this accept path.
                // Messages and typing notifications then go to the wrapper.
                imCall.Flow.MessageReceived += new EventHandler<InstantMessageReceivedEventArgs>(ocscConv.InstantMessagingFlow_MessageReceived);
                imCall.Flow.RemoteComposingStateChanged += new EventHandler<ComposingStateChangedEventArgs>(ocscConv.InstantMessagingFlow_RemoteComposingStateChanged);

                if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                    "Call for conversation {0} of {1} has been accepted.",
                    Logger.scrubID(imCall.Conversation.Id), imCall.Conversation.LocalParticipant.Uri);
            }
            catch (Exception e) {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                    "Accept IM call for {0} failed: {1}: {2}, inner exception: {3}",
                    imCall.Conversation.LocalParticipant.Uri, e.GetType(), e.Message, ( e.InnerException == null ) ? "none" : e.InnerException.Message);
            }
        }

        /// <summary>
        /// JSON request to end a conversation.
        /// </summary>
        [DataContract]
        private class JsonMethodParams_endConversation : JsonRtcPayload_Base
        {
            /// <summary>
            /// Id of the cached conversation to terminate. It is looked up together with the
            /// requester's sipUri.
            /// </summary>
            [DataMember] public string conversationId { get; set; }
        } // JsonMethodParams_endConversation

        /// <summary>
        /// End a conversation and terminate the call.
        /// Based on "Implementing a Simple Application Messaging Client" in UCMA documentation
        /// </summary>
        /// <param name="jsonParams">contains ordered method call parameters in JSON format</param>
        /// <returns>JsonMethodReturnValue_Normal</returns>
        public string endConversation(string jsonParams)
        {
            // Same request pattern as the other request methods: deserialize, log, and build the
            // default normal reply.
            JsonMethodParams_endConversation mParams =
                (JsonMethodParams_endConversation)JsonUtil.deserializeFromJsonString(
                    jsonParams, typeof(JsonMethodParams_endConversation));

            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL) Logger.logDev(
                MethodBase.GetCurrentMethod(),
                "Received request to leave conversation with parameters sipUri={0}, reqId={1}, conversationId={2}",
                mParams.sipUri, mParams.reqId, Logger.scrubID(mParams.conversationId)
            );

            // assume everything will succeed since this will allow us to quickly return a response
            // to the client from cached data
            JsonMethodReturnValue_Normal jsonRetVal = new JsonMethodReturnValue_Normal(mParams.sipUri, mParams.reqId);
            string jsonRetStr = JsonUtil.serializeToJsonString(jsonRetVal);

            // get the conversation instance which we should leave and terminate
            OcscConversation ocscConv = RtcRequestHandler.Instance.getCachedOcscConversation(mParams.sipUri, mParams.conversationId);
            // When the conversation is found, the static attendance handler is detached first. A
            // new delegate to the same static method compares equal, so the -= removes an earlier
            // subscription. Termination is then started, and ConversationTerminateCompleted
            // removes the cache entry afterwards.
            if (ocscConv == null)
            {
                if (Logger.logLevel >= Logger.WARNING_LEVEL) Logger.logWarning(MethodBase.GetCurrentMethod(),
                    "Leave conversation for {0} failed because conversation {1} could not be found",
                    mParams.sipUri, Logger.scrubID(mParams.conversationId) );

                // send an exception if the conversation cannot be left
                JsonMethodException_Base jmexb = new JsonMethodException_Base(mParams.sipUri, mParams.reqId,
                    "InvalidConversationException", 2,
                    "conversationId not found");
                // Same InvalidConversationException reply, with code 2, as the other request
                // methods.
                jsonRetStr = JsonUtil.serializeToJsonString(jmexb);
            }
            else
            {
                // remove handlers to avoid spurious events
                ocscConv.conversation.RemoteParticipantAttendanceChanged -= 
                        new EventHandler<ParticipantAttendanceChangedEventArgs>(Conversation_RemoteParticipantAttendanceChanged);

                // terminate the conversation together with its call
                ocscConv.conversation.BeginTerminate(
                    new AsyncCallback(ConversationTerminateCompleted),
                    ocscConv );
            }

            // Returned before termination has finished. The conversation stays in the cache until
            // ConversationTerminateCompleted runs.
            return jsonRetStr;
        }

        /// <summary>
        /// Completion of BeginTerminate for a cached conversation. It is internal and static, so
        /// other handlers can also use it as their terminate callback. It ends the terminate and
        /// removes the wrapper from the cache, keyed by the local participant URI and the
        /// conversation id.
        /// </summary>
        internal static void ConversationTerminateCompleted(IAsyncResult result)
        {
            // AsyncState must be the OcscConversation, as endConversation passes it.
            OcscConversation ocscConv = result.AsyncState as OcscConversation;
            ocscConv.conversation.EndTerminate(result);

            // remove stored conversation instance after call and conversation are terminated
            RtcRequestHandler.Instance.removeCachedOcscConversation(ocscConv.conversation.LocalParticipant.Uri, ocscConv.id);

            // Logged only when debug level and medium verbosity are both enabled.
            if (Logger.isLogEnabled(Logger.DEBUG_LEVEL) && Logger.isVerboseEnabled(Logger.VERBOSE_MEDIUM)) Logger.logDebug(
                MethodBase.GetCurrentMethod(),
                "Conversation {0} of {1} has been terminated.",
                Logger.scrubID(ocscConv.id), ocscConv.conversation.LocalParticipant.Uri );
        }

        /// <summary>
        /// JSON Event to send up when participants are added or deleted.
        /// </summary>
        [DataContract]
        internal class JsonEvent_participantChanged : JsonEventCallback_Base
        {
            /// <summary>
            /// Id of the conversation whose attendance changed.
            /// </summary>
            [DataMember] public string conversationId { get; set; }
            /// <summary>
            /// SIP URI of the participant who joined or left.
            /// </summary>
            [DataMember] public string participantUri { get; set; }
            /// <summary>
            /// Set only for added participants. The removed event leaves it unset.
            /// </summary>
            [DataMember] public string participantDisplayName { get; set; }
        } // JsonEvent_participantChanged

        /// <summary>
        /// JSON Event to send up when participants are added.
        /// </summary>
        [DataContract]
        internal class JsonEvent_participantAdded : JsonEvent_participantChanged
        {
            /// <summary>
            /// Event name "participantAdded". The sipUri is the endpoint owner whose client should
            /// receive the event.
            /// </summary>
            public JsonEvent_participantAdded(string sipUri, string conversationId, string participantUri, string participantDisplayName)
            {
                eventName = "participantAdded";
                this.sipUri = sipUri;
                this.conversationId = conversationId;
                this.participantUri = participantUri;
                this.participantDisplayName = participantDisplayName;
            }
        } // JsonEvent_participantAdded

        /// <summary>
        /// JSON Event to send up when participants are removed - name only.
        /// </summary>
        [DataContract]
        private class JsonEvent_participantRemoved : JsonEvent_participantChanged
        {
            /// <summary>
            /// Event name "participantRemoved". It carries the URI only, so participantDisplayName
            /// stays null.
            /// </summary>
            public JsonEvent_participantRemoved(string sipUri, string conversationId, string participantUri)
            {
                eventName = "participantRemoved";
                this.sipUri = sipUri;
                this.conversationId = conversationId;
                this.participantUri = participantUri;

            }
        } // JsonEvent_participantRemoved

        /// <summary>
        /// Sends a participantAdded or participantRemoved event for every remote participant that joined or left.
        /// </summary>
        internal static void Conversation_RemoteParticipantAttendanceChanged(object sender, ParticipantAttendanceChangedEventArgs args)
        {
            // The sender is the Conversation the handler was attached to by Endpoint_CallReceived,
            // IncomingConference_EscalationCompleted, CallEstablishCompleted or
            // ConferenceSession_CallEstablishCompleted.
            Conversation conv = sender as Conversation;

            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL) Logger.logDev(MethodBase.GetCurrentMethod(),
                "Conversation {0} owned by {1}: Added participants: {2}, Removed participants: {3}",
                Logger.scrubID(conv.Id), conv.Endpoint.OwnerUri,
                RtcRequestHandler.formatForConsoleWrite(args.Added),
                RtcRequestHandler.formatForConsoleWrite(args.Removed));

            // One event per added participant, in the order of args.Added, addressed to the
            // conversation's endpoint owner. An empty collection writes nothing.
            foreach (ConversationParticipant added in args.Added)
            {
                JsonEvent_participantAdded event_participantAdded =
                    new JsonEvent_participantAdded(conv.Endpoint.OwnerUri, conv.Id, added.Uri, added.DisplayName);
                string addedEventStr = JsonUtil.serializeToJsonString(event_participantAdded);
                UcmaProxy.eventChannel.Write(addedEventStr);
            }

            // Removals are sent after all additions from the same change notification.
            foreach (ConversationParticipant removed in args.Removed)
            {
                JsonEvent_participantRemoved event_participantRemoved =
                    new JsonEvent_participantRemoved(conv.Endpoint.OwnerUri, conv.Id, removed.Uri);
                string removedEventStr = JsonUtil.serializeToJsonString(event_participantRemoved);
                UcmaProxy.eventChannel.Write(removedEventStr);
            }
        }

        /*
         * RtcRequestHandler.onEndpointInstantMessagingCallReceived() will invoke OcscConversation.InstantMessagingCall_StateChanged
         * Conversation.EscalateToConferenceRequested will call a method in the handler class to join conference.
         */
        internal static void Endpoint_CallReceived(object sender, CallReceivedEventArgs<InstantMessagingCall> e)
        {
            // Runs when an endpoint receives an incoming IM call. It wraps and caches the call,
            // subscribes the state, escalation-request and attendance handlers, and sends a
            // callReceived event so the client can later accept it with acceptImCall.
            InstantMessagingCall imCall = e.Call;

            if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(
                MethodBase.GetCurrentMethod(),
                "Conversation {0}, {1} received incoming call from {2}, toast={3}",
                Logger.scrubID(imCall.Conversation.Id),
                imCall.Conversation.LocalParticipant,
                RtcRequestHandler.formatForConsoleWrite(imCall.Conversation.RemoteParticipants),
                (e.ToastMessage == null) ? "n/a" : Logger.scrubMsg(e.ToastMessage.Message) );

            // add the OcscConversation instance
            OcscConversation ocscConv = new OcscConversation(imCall.Conversation, imCall);
            // Caching comes before the event so that an acceptImCall sent in response to
            // callReceived can find the conversation.
            RtcRequestHandler.Instance.addCachedOcscConversation(ocscConv);

            // must subscribe here because the call does not receive events, it can only generate them
            imCall.StateChanged += ocscConv.InstantMessagingCall_StateChanged;

            // When the remote side escalates this conversation,
            // Conversation_EscalateToConferenceRequested joins and escalates on behalf of the
            // local user.
            imCall.Conversation.EscalateToConferenceRequested += new EventHandler<EscalateToConferenceRequestedEventArgs>(Conversation_EscalateToConferenceRequested);
            // This subscription is removed and added again in
            // IncomingConference_EscalationCompleted, which keeps a single subscription after
            // escalation.
            imCall.Conversation.RemoteParticipantAttendanceChanged += new EventHandler<ParticipantAttendanceChangedEventArgs>(Conversation_RemoteParticipantAttendanceChanged);

            // send event containing im invite
            JsonEvent_callReceived event_callReceived = new JsonEvent_callReceived(imCall.Conversation.LocalParticipant.Uri, imCall.Conversation.Id,
                imCall.Conversation.RemoteParticipants[0].Uri, imCall.Conversation.RemoteParticipants[0].DisplayName,
                (e.ToastMessage == null) ? null : e.ToastMessage.Message);
            // The inviter is the first remote participant, RemoteParticipants[0]. The toast is
            // null when the call came without a toast message.
            string callRcvdEventStr = JsonUtil.serializeToJsonString(event_callReceived);
            UcmaProxy.eventChannel.Write(callRcvdEventStr);
        }

        internal static void Conversation_EscalateToConferenceRequested(object sender, EscalateToConferenceRequestedEventArgs args)
        {
            // Reacts to a remote escalation request. It joins the conversation's conference
            // session using the overload without join information, and
            // IncomingConference_JoinCompleted then escalates. Failures are only logged and are
            // not reported to the client.
            Conversation conv = sender as Conversation;

            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL) Logger.logDev(
                MethodBase.GetCurrentMethod(),
                "{0} has been requested to escalate conversation {1} to conference",
                conv.Endpoint.OwnerUri, Logger.scrubID(conv.Id) );

            try
            {
                // join conference (IDEALLY INVITED PARTICIPANTS SHOULD BE READY AND WAITING BEFORE THIS OCCURS)
                conv.ConferenceSession.BeginJoin(
                    new AsyncCallback(IncomingConference_JoinCompleted),
                    conv );
            }
            catch (Exception e) {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                    "{0} failed to join {1} conference: {2}: {3}, inner exception: {4}",
                    conv.LocalParticipant.Uri, Logger.scrubID(conv.Id),
                    e.GetType(), e.Message, (e.InnerException == null) ? "none" : e.InnerException.Message);
            }
        }

        /// <summary>
        /// After the join succeeds, the local conversation is escalated to the conference. Failures
        /// are only logged.
        /// </summary>
        private static void IncomingConference_JoinCompleted(IAsyncResult result)
        {
            Conversation conv = result.AsyncState as Conversation;

            try
            {
                // Rethrows a join failure, which the catch below only logs.
                conv.ConferenceSession.EndJoin(result);

                if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                    "{0} successfully joined {1} conference", Logger.scrubID(conv.Id), conv.LocalParticipant.Uri);

                // The Conversation travels on as the AsyncState to
                // IncomingConference_EscalationCompleted.
                conv.BeginEscalateToConference(
                    new AsyncCallback(IncomingConference_EscalationCompleted),
                    conv );
            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                        "{0} failed to join {1} conference: {2}: {3}, inner exception: {4}",
                        conv.LocalParticipant.Uri, Logger.scrubID(conv.Id),
                        e.GetType(), e.Message, (e.InnerException == null) ? "none" : e.InnerException.Message);
            }
        }

        /// <summary>
        /// Last step of a remotely requested escalation. It makes sure the attendance handler is
        /// subscribed exactly once, then tells the client with a conversationEscalated event.
        /// </summary>
        private static void IncomingConference_EscalationCompleted(IAsyncResult result)
        {
            Conversation conv = result.AsyncState as Conversation;

            try
            {
                conv.EndEscalateToConference(result);

                if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                    "{0} successfully escalated {1} to conference", Logger.scrubID(conv.Id), conv.LocalParticipant.Uri);

                // remove handler potentially added in call received, then add it
                EventHandler<ParticipantAttendanceChangedEventArgs> handler = new EventHandler<ParticipantAttendanceChangedEventArgs>(Conversation_RemoteParticipantAttendanceChanged);
                // Removing first makes the following add leave exactly one subscription, whether
                // or not Endpoint_CallReceived added one. Removing a handler that is not
                // subscribed has no effect. Both delegates target the same static method, so they
                // compare equal.
                conv.RemoteParticipantAttendanceChanged -= handler;
                conv.RemoteParticipantAttendanceChanged += handler;

                // Send an event to say this IM has been converted to a conference session. This will trigger a load of conversation details i.e. name of conference chat and list of participants.
                JsonEvent_conversationEscalated escalationEvent =
                    new JsonEvent_conversationEscalated(conv.Endpoint.OwnerUri, conv.Id);
                string escalationEventMsg = JsonUtil.serializeToJsonString(escalationEvent);
                // The event carries only the endpoint owner and the conversation id. The client
                // fetches the other details itself.
                UcmaProxy.eventChannel.Write(escalationEventMsg);

            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                        "{0} failed to escalate {1} to conference: {2}: {3}, inner exception: {4}",
                        conv.LocalParticipant.Uri, Logger.scrubID(conv.Id),
                        e.GetType(), e.Message, (e.InnerException == null) ? "none" : e.InnerException.Message);
            }
        }

        /*
         * RtcRequestHandler.onEndpointConferenceInvitationReceived() is using a lambda to invoke this handler
         * This handler will invoke InstantMessagingCall_FlowConfigurationRequested to create IM flow
         */
        internal static void Endpoint_ConferenceInvitationReceived(object sender, ConferenceInvitationReceivedEventArgs inviteEventArgs)
        {
            // Handles a conference invitation to an endpoint. Invitations without the "message"
            // media type are only logged. Otherwise the invitation is accepted, unless the
            // most-recently-active table marks this user "false" and no immediate auto-accept is
            // needed. Acceptance leads to ConferenceInvitation_AcceptCompleted, then
            // ConferenceSession_JoinCompleted, then ConferenceSession_CallEstablishCompleted.
            UserEndpoint uep = sender as UserEndpoint;
            ConferenceInvitation inv = inviteEventArgs.Invitation;
            
            if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                "{0} received a conference invitation from {1}. IsImmediateAutoAcceptNeeded = {2}",
                uep.OwnerUri, inviteEventArgs.RemoteParticipant.Uri, inv.IsImmediateAutoAcceptNeeded );

            // ensure the invitation supports messaging
            Collection<String> m = inv.GetAvailableMediaTypes();
            // "message" is the only media type checked. Other modalities in the same invitation
            // are ignored.
            if ( m.Contains("message") )
            {
                // only accept when active according to the most recently active table
                bool shouldAccept = true;
                // When IsImmediateAutoAcceptNeeded is true, the table is not consulted and the
                // invitation is always accepted.
                if (!inv.IsImmediateAutoAcceptNeeded)
                {
                    string state = RtcRequestHandler.Instance.getMostRecentlyActiveTable(uep.OwnerUri);
                    // Only the exact string "false" blocks acceptance. A null entry or any other
                    // value, such as "true", leaves shouldAccept true.
                    if (state != null && state.Equals("false"))
                        shouldAccept = false;
                }

                if (shouldAccept)
                {
                    // accept the invitation
                    try
                    {
                        // The whole event args object is the AsyncState, so that the remote
                        // participant, the toast and IsForked are still available when the
                        // callReceived event is built later.
                        inv.BeginAccept(new AsyncCallback(ConferenceInvitation_AcceptCompleted), inviteEventArgs);
                    }
                    catch (Exception e)
                    {
                        if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                            "{0} failed to autoaccept {1} conference: {2}: {3}, inner exception: {4}",
                            uep.OwnerUri, Logger.scrubID(inv.Conversation.Id),
                            e.GetType(), e.Message, (e.InnerException == null) ? "none" : e.InnerException.Message);
                    }
                }
                else
                {
                    // A declined invitation is not refused. Handling passes to the
                    // AutoAcceptNeeded event.
                    inv.AutoAcceptNeeded += new EventHandler<AutoAcceptNeededEventArgs>(Invite_AutoAcceptNeeded);
                    return;
                }
            }
            else
            {
                // Only a warning is logged. The invitation is neither accepted nor declined here.
                if (Logger.logLevel >= Logger.WARNING_LEVEL) Logger.logWarning(MethodBase.GetCurrentMethod(),
                    "An invitation for {0} to join a conference that does not support messaging " + 
                    "was received from {1}. Message is the only modality supported by this server.",
                    inv.Conversation.LocalParticipant.Uri, inviteEventArgs.RemoteParticipant.Uri);
            }
        }

        private static void Invite_AutoAcceptNeeded(object sender, AutoAcceptNeededEventArgs e)
        {
            ConferenceInvitation conferenceInvitation = sender as ConferenceInvitation;

            if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
             "AutoAcceptNeeded event received. There is no implementation for this scenario. ConferenceUri={0}, conversation={1}",
             conferenceInvitation.ConferenceUri, Logger.scrubID(conferenceInvitation.Conversation.Id));

            throw new NotSupportedException("RtcCallConversationRequestHandler.Invite_AutoAcceptNeeded() was invoked but has no implementation");
        }

        /// <summary>
        /// Completion method for conference accept.
        /// </summary>
        /// <param name="result"></param>
        private static void ConferenceInvitation_AcceptCompleted(IAsyncResult result)
        {
            // After the accept, a new IM call is created on the accepted conversation, wrapped,
            // cached and subscribed. The conference session is then joined, and the wrapper and
            // invitation data travel on together as a ConferenceJoinState. Failures are only
            // logged.
            ConferenceInvitationReceivedEventArgs confInviteData = result.AsyncState as ConferenceInvitationReceivedEventArgs;
            ConferenceInvitation inv = confInviteData.Invitation;

            // join the conversation conference
            try
            {
                // Rethrows a failed accept, which skips creating the wrapper.
                inv.EndAccept(result);

                // conversation has been accepted - now add an OcscConversation for it
                InstantMessagingCall imCall = new InstantMessagingCall(inv.Conversation);
                // This wrapper never gets a reqId assigned here, unlike the ones created by
                // inviteParticipants.
                OcscConversation ocscConv = new OcscConversation(inv.Conversation, imCall);
                // Cached now so that requests using this conversation id can find it as soon as
                // the client receives callReceived.
                RtcRequestHandler.Instance.addCachedOcscConversation(ocscConv);

                // must subscribe here because the call does not receive events, it can only generate them
                imCall.StateChanged += ocscConv.InstantMessagingCall_StateChanged;
                // The flow-configuration handler is needed here because this call is created
                // locally and establishes its own IM flow.
                imCall.InstantMessagingFlowConfigurationRequested += ocscConv.instantMessagingCall_FlowConfigurationRequested;

                if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                    "Conference autoaccept by {0} in conversation {1} completed",
                    inv.Conversation.LocalParticipant.Uri, Logger.scrubID(inv.Conversation.Id) );

                // join the conference, then establish the call once the join has completed
                inv.Conversation.ConferenceSession.BeginJoin(
                    new AsyncCallback(ConferenceSession_JoinCompleted),
                    new ConferenceJoinState(ocscConv, confInviteData) );
            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                    "Conference accept for {0} failed: {1}: {2}, inner exception: {3}",
                    inv.Conversation.LocalParticipant.Uri, e.GetType(), e.Message, (e.InnerException == null) ? "none" : e.InnerException.Message);
            }
        }

        /// <summary>
        /// Second step of the incoming conference path. It ends the join and then establishes the
        /// IM call inside the conference. Failures are only logged.
        /// </summary>
        private static void ConferenceSession_JoinCompleted(IAsyncResult result)
        {

            // AsyncState is the ConferenceJoinState built in ConferenceInvitation_AcceptCompleted.
            ConferenceJoinState conferenceJoinState = result.AsyncState as ConferenceJoinState;
            OcscConversation ocscConv = conferenceJoinState.ocscConv;
            Conversation conv = ocscConv.conversation;
            try
            {
                conv.ConferenceSession.EndJoin(result);

                if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                    "Conference join to conversation {0} by {1} has completed successfully.",
                    Logger.scrubID(conv.Id), conv.LocalParticipant.Uri );

                // The same join state is passed on, because the next step needs the invitation
                // data to build callReceived.
                ocscConv.instantMessagingCall.BeginEstablish(
                    new AsyncCallback(ConferenceSession_CallEstablishCompleted), conferenceJoinState );
            }
            catch (Exception e)
            {
                if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                    "Conference join to conversation {0} by {1} failed: {2}: {3}, inner exception: {4}",
                    Logger.scrubID(conv.Id), conv.LocalParticipant.Uri, e.GetType(), e.Message, ( e.InnerException == null ) ? "none" : e.InnerException.Message);
            }
        }

        /// <summary>
        /// Last step of the incoming conference path. Once the call is established, the client gets
        /// a callReceived event marked as a conference, with fork flag and participant list, and
        /// attendance changes are subscribed. On failure, the finally block sends one
        /// conferenceCallFailed event instead.
        /// </summary>
        private static void ConferenceSession_CallEstablishCompleted(IAsyncResult result)
        {
            ConferenceJoinState conferenceJoinState = result.AsyncState as ConferenceJoinState;
            OcscConversation ocscConv = conferenceJoinState.ocscConv;
            ConferenceInvitationReceivedEventArgs confInviteData = conferenceJoinState.confInviteData;

            // Set by either catch. excStatusText and excStatusCode keep their initial null and 0
            // in the code shown, so errorText comes from the exception message.
            Exception escapingException = null;
            string excStatusText = null;
            int excStatusCode = 0;

            try
            {
                ocscConv.instantMessagingCall.EndEstablish(result);

                if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                    "The call in conversation {0} is now in the Established state", Logger.scrubID(ocscConv.id));

                // send event containing conference invite
                JsonEvent_callReceived event_callReceived = 
                    new JsonEvent_callReceived(ocscConv.conversation.LocalParticipant.Uri, ocscConv.id,
                    confInviteData.RemoteParticipant.Uri, confInviteData.RemoteParticipant.DisplayName,
                    (confInviteData.ToastMessage == null) ? null : confInviteData.ToastMessage.Message);

                // extra attributes for conference: isConference, isForked, participants
                event_callReceived.isConference = true;
                // Copies the fork flag from the invitation. A forked invitation means the same
                // user can receive it on more than one endpoint.
                event_callReceived.isForked = confInviteData.IsForked;
                List<JsonEvent_callReceived.Participant> participants = new List<JsonEvent_callReceived.Participant>();
                // A snapshot of the remote participants at establish time. Later changes arrive as
                // participantAdded and participantRemoved events.
                foreach (ConversationParticipant cp in ocscConv.conversation.RemoteParticipants)
                    participants.Add(new JsonEvent_callReceived.Participant(cp.Uri, cp.DisplayName));
                event_callReceived.participants = participants;
                string callRcvdEventStr = JsonUtil.serializeToJsonString(event_callReceived);
                // The attendance handler is subscribed only after this event is written, so the
                // client learns the initial list before any change events.
                UcmaProxy.eventChannel.Write(callRcvdEventStr);

                // conversation invite of remote participants
                ocscConv.conversation.RemoteParticipantAttendanceChanged += new EventHandler<ParticipantAttendanceChangedEventArgs>(Conversation_RemoteParticipantAttendanceChanged);
            }

            catch (FailureResponseException e)
            {
                escapingException = e;
                string responseCode = "n/a", responseText = "n/a";
                if (e.ResponseData != null)
                {
                    // The SIP response code and text are only logged. Both stay "n/a" when
                    // ResponseData is null.
                    responseCode = "" + e.ResponseData.ResponseCode;
                    responseText = e.ResponseData.ResponseText;
                }

                if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                    "Call in conversation {0} failed: {1}: {2}, responseCode={3}, responseText={4}",
                    Logger.scrubID(ocscConv.id), e.GetType(), e.Message, responseCode, responseText);
            }
            catch (Exception e)
            {
                escapingException = e;

                if (Logger.logLevel >= Logger.DEBUG_LEVEL) Logger.logDebug(MethodBase.GetCurrentMethod(),
                    "Call in conversation {0} failed: {1}: {2}, inner exception: {3}",
                    Logger.scrubID(ocscConv.id), e.GetType(), e.Message, ( e.InnerException == null ) ? "none" : e.InnerException.Message);
            }
            finally
            {
                // This event differs from sendConferenceCallFailed. The sipUri is the inviter's
                // URI, and the local participant is given as the contact, with its display name.
                if (escapingException != null)
                {
                    // send status update event for conference join failure
                    JsonEvent_conferenceCallFailed event_conferenceCallFailed =
                        new JsonEvent_conferenceCallFailed(confInviteData.RemoteParticipant.Uri, ocscConv.reqId,
                                        ocscConv.id, ocscConv.conversation.LocalParticipant.Uri,
                                        ocscConv.conversation.LocalParticipant.DisplayName);
                    event_conferenceCallFailed.errorCode = excStatusCode;
                    event_conferenceCallFailed.errorText = (excStatusText == null) ? escapingException.Message : excStatusText;
                    string cfnEventStr = JsonUtil.serializeToJsonString(event_conferenceCallFailed);
                    UcmaProxy.eventChannel.Write(cfnEventStr);
                }
            }
        }

        /// <summary>
        /// JSON Event to send up when a call is received
        /// <returns>String JsonEvent_callReceived</returns>
        /// </summary>
        [DataContract]
        internal class JsonEvent_callReceived : JsonEventCallback_Base
        {
            /// <summary>
            /// Conversation id the client uses in later requests such as acceptImCall and
            /// endConversation.
            /// </summary>
            [DataMember] public string conversationId { get; set; }
            [DataMember] public string inviterSipUri { get; set; }
            [DataMember] public string inviterDisplayName { get; set; }
            [DataMember] public string toast { get; set; }

            /// <summary>
            /// Set to true only in ConferenceSession_CallEstablishCompleted. For a plain incoming
            /// IM call it stays false.
            /// </summary>
            [DataMember] public bool isConference { get; set; }
            /// <summary>
            /// Copied from the conference invitation. It stays false for plain IM calls.
            /// </summary>
            [DataMember] public bool isForked { get; set; }
            /// <summary>
            /// Filled only for conference calls. For plain IM calls it stays null.
            /// </summary>
            [DataMember] public List<Participant> participants { get; set; } // remote participants

            /// <summary>
            /// Event name "callReceived". The conference-only fields are left for the caller to
            /// set.
            /// </summary>
            public JsonEvent_callReceived(string sipUri, string conversationId, string inviterSipUri,
                    string inviterDisplayName, string toast)
            {
                eventName = "callReceived";
                this.sipUri = sipUri;
                this.conversationId = conversationId;
                this.inviterSipUri = inviterSipUri;
                this.inviterDisplayName = inviterDisplayName;
                this.toast = toast;
            }

            /// <summary>
            /// One remote participant entry in the conference callReceived event.
            /// </summary>
            [DataContract]
            public class Participant
            {
                [DataMember] public string sipUri { get; set; }
                [DataMember] public string displayName { get; set; }

                public Participant(string sipUri, string displayName)
                {
                    this.sipUri = sipUri;
                    this.displayName = displayName;
                }
            }

        } // JsonEvent_callReceived

        /// <summary>
        /// JSON Event to send up when a conversation has been escalated to a conference.
        /// </summary>
        [DataContract]
        private class JsonEvent_conversationEscalated : JsonEventCallback_Base
        {
            /// <summary>
            /// Id of the conversation that is now a conference.
            /// </summary>
            [DataMember] public string conversationId { get; set; }

            /// <summary>
            /// Event name "conversationEscalated", addressed to the conversation's endpoint owner.
            /// </summary>
            public JsonEvent_conversationEscalated(string sipUri, string conversationId)
            {
                eventName = "conversationEscalated";
                this.sipUri = sipUri;
                this.conversationId = conversationId;
            }

        } // JsonEvent_conversationEscalated

        /// <summary>
        /// JSON Event to send up when a conference could not be joined
        /// </summary>
        [DataContract]
        internal class JsonEvent_conferenceCallFailed : JsonEventAsyncException
        {
            /// <summary>
            /// Id of the conversation whose conference call failed.
            /// </summary>
            [DataMember] public string conversationId { get; set; }
            /// <summary>
            /// A participant URI. In the outgoing path it is the last invited URI; in the incoming
            /// path it is the local participant's URI.
            /// </summary>
            [DataMember] public string toContactId { get; set; }
            /// <summary>
            /// Empty in the outgoing path. In the incoming path it is the local participant's
            /// display name.
            /// </summary>
            [DataMember] public string toContactDisplayName { get; set; }

            /// <summary>
            /// sipUri and reqId go to the base exception event. Only the name and the conversation
            /// and contact fields are set here.
            /// </summary>
            public JsonEvent_conferenceCallFailed(string sipUri, int reqId, 
                string conversationId, string toContactId, string toContactDisplayName) 
                : base(sipUri, reqId)
            {
                eventName = "conferenceCallFailed";
                this.conversationId = conversationId;
                this.toContactId = toContactId;
                this.toContactDisplayName = toContactDisplayName;
            }

        } // JsonEvent_conferenceCallFailed

        /// <summary>
        /// Holds the wrapper and the original invitation data, carried from
        /// ConferenceInvitation_AcceptCompleted through the join and establish callbacks of the
        /// incoming conference path.
        /// </summary>
        private class ConferenceJoinState
        {
            public OcscConversation ocscConv { get; private set; }
            public ConferenceInvitationReceivedEventArgs confInviteData { get; private set; }

            public ConferenceJoinState(OcscConversation ocscConv, ConferenceInvitationReceivedEventArgs confInviteData)
            {
                this.ocscConv = ocscConv;
                this.confInviteData = confInviteData;
            }
        }
    }
}
