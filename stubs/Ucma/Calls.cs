// Stand-in for UCMA (see Server.cs): conversations, IM calls and their message flows between the
// endpoints of this process.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using Microsoft.Rtc.Collaboration.ConferenceManagement;
using Microsoft.Rtc.Signaling;

namespace Microsoft.Rtc.Collaboration
{
    public enum ConversationState { Idle, Establishing, Established, Conferencing, Conferenced, Terminated }

    public enum CallState { Idle, Incoming, Establishing, Established, Terminated }

    public enum MediaFlowState { Idle, Active, Terminated }

    public enum ComposingState { Idle, Composing }

    public class ConversationSettings
    {
        public string Priority { get; set; }
        public string Subject { get; set; }
    }

    /// <summary>A party of a conversation; ToString() is its URI.</summary>
    public class ConversationParticipant
    {
        internal ConversationParticipant(string uri)
        {
            Uri = uri;
            UserAtHost = Server.UserAtHost(uri);
            DisplayName = Server.GetPresentity(uri).DisplayName;
        }

        public string Uri { get; private set; }
        public string UserAtHost { get; private set; }
        public string DisplayName { get; private set; }

        public override string ToString() { return Uri; }
    }

    public class ParticipantEndpoint
    {
        internal ParticipantEndpoint(ConversationParticipant participant) { Participant = participant; }

        public ConversationParticipant Participant { get; private set; }
    }

    public class ToastMessage
    {
        public ToastMessage(string message) { Message = message; }

        public string Message { get; private set; }
    }

    public class ParticipantAttendanceChangedEventArgs : EventArgs
    {
        internal ParticipantAttendanceChangedEventArgs(Collection<ConversationParticipant> added, Collection<ConversationParticipant> removed)
        {
            Added = added;
            Removed = removed;
        }

        public Collection<ConversationParticipant> Added { get; private set; }
        public Collection<ConversationParticipant> Removed { get; private set; }
    }

    public class EscalateToConferenceRequestedEventArgs : EventArgs { }

    public class CallReceivedEventArgs<TCall> : EventArgs
    {
        internal CallReceivedEventArgs(TCall call, ToastMessage toastMessage)
        {
            Call = call;
            ToastMessage = toastMessage;
        }

        public TCall Call { get; private set; }
        public ToastMessage ToastMessage { get; private set; }
    }

    public class CallStateChangedEventArgs : EventArgs
    {
        internal CallStateChangedEventArgs(CallState previousState, CallState state)
        {
            PreviousState = previousState;
            State = state;
        }

        public CallState PreviousState { get; private set; }
        public CallState State { get; private set; }
    }

    public class InstantMessagingFlowConfigurationRequestedEventArgs : EventArgs
    {
        internal InstantMessagingFlowConfigurationRequestedEventArgs() { }
    }

    public class MediaFlowStateChangedEventArgs : EventArgs
    {
        internal MediaFlowStateChangedEventArgs(MediaFlowState previousState, MediaFlowState state)
        {
            PreviousState = previousState;
            State = state;
        }

        public MediaFlowState PreviousState { get; private set; }
        public MediaFlowState State { get; private set; }
    }

    public class InstantMessageReceivedEventArgs : EventArgs
    {
        internal InstantMessageReceivedEventArgs(ConversationParticipant sender, string textBody)
        {
            Sender = sender;
            TextBody = textBody;
        }

        public ConversationParticipant Sender { get; private set; }
        public string TextBody { get; private set; }
    }

    public class ComposingStateChangedEventArgs : EventArgs
    {
        internal ComposingStateChangedEventArgs(ConversationParticipant participant, ComposingState composingState)
        {
            Participant = participant;
            ComposingState = composingState;
        }

        public ConversationParticipant Participant { get; private set; }
        public ComposingState ComposingState { get; private set; }
    }

    /// <summary>
    /// The conversations that hear each other: the two parties of a call, or the members of a
    /// conference. A member is present once it has answered or joined.
    /// </summary>
    internal class Room
    {
        internal readonly List<Conversation> Members = new List<Conversation>();
        internal Conference Conference;

        /// <summary>Makes a conversation present; the others present are told it was added.</summary>
        internal void Enter(Conversation conversation)
        {
            if (!Members.Contains(conversation)) Members.Add(conversation);
            conversation.Room = this;
            if (conversation.Present) return;
            conversation.Present = true;
            foreach (Conversation member in Members.ToArray())
            {
                if (member != conversation && member.Present) member.AttendanceChanged(conversation.LocalParticipant, true);
            }
        }

        /// <summary>The active flows of the other members, which hear what a member sends.</summary>
        internal List<InstantMessagingFlow> OtherFlows(Conversation conversation)
        {
            List<InstantMessagingFlow> flows = new List<InstantMessagingFlow>();
            foreach (Conversation member in Members)
            {
                if (member != conversation && member.Call != null && member.Call.Flow != null && member.Call.Flow.State == MediaFlowState.Active) flows.Add(member.Call.Flow);
            }
            return flows;
        }
    }

    public class Conversation
    {
        internal Room Room;
        internal bool Present;
        internal InstantMessagingCall Call;
        internal Conference Conference;
        internal Conference PendingConference;

        public Conversation(LocalEndpoint endpoint, ConversationSettings settings)
        {
            if (endpoint == null) throw new ArgumentNullException("endpoint");
            Endpoint = endpoint;
            Settings = settings ?? new ConversationSettings();
            Id = Guid.NewGuid().ToString("N").ToUpperInvariant();
            ConferenceSession = new ConferenceSession(this);
            lock (Server.Sync)
            {
                LocalParticipant = new ConversationParticipant(endpoint.OwnerUri);
                endpoint.Conversations.Add(this);
            }
        }

        public string Id { get; private set; }
        public LocalEndpoint Endpoint { get; private set; }
        internal ConversationSettings Settings { get; private set; }
        public ConversationParticipant LocalParticipant { get; private set; }
        public ConversationState State { get; internal set; }
        public ConferenceSession ConferenceSession { get; private set; }

        /// <summary>The other parties present.</summary>
        public Collection<ConversationParticipant> RemoteParticipants
        {
            get
            {
                lock (Server.Sync)
                {
                    Collection<ConversationParticipant> participants = new Collection<ConversationParticipant>();
                    if (Room != null)
                    {
                        foreach (Conversation member in Room.Members)
                        {
                            if (member != this && member.Present) participants.Add(member.LocalParticipant);
                        }
                    }
                    return participants;
                }
            }
        }

        public event EventHandler<ParticipantAttendanceChangedEventArgs> RemoteParticipantAttendanceChanged;
        public event EventHandler<EscalateToConferenceRequestedEventArgs> EscalateToConferenceRequested;

        /// <summary>Ends the conversation and its call; it leaves its call or conference.</summary>
        public IAsyncResult BeginTerminate(AsyncCallback callback, object state)
        {
            // In this stub the conversation is terminated under the lock before the IAsyncResult
            // is returned, whereas UCMA carries out the operation asynchronously.
            lock (Server.Sync) Terminate();
            return new Operation(callback, state).Complete();
        }

        public void EndTerminate(IAsyncResult result) { Operation.End(result); }

        /// <summary>
        /// Moves a two-party conversation that has joined a conference into it; the other party is
        /// asked to follow.
        /// </summary>
        public IAsyncResult BeginEscalateToConference(AsyncCallback callback, object state)
        {
            lock (Server.Sync)
            {
                if (Conference == null || State == ConversationState.Terminated) throw new InvalidOperationException("The conversation has not joined a conference");
                if (Room != null && Room.Conference == null)
                {
                    if (Conference.Room != null) throw new InvalidOperationException("The conference already has other members");
                    Conference.Room = Room;
                    Room.Conference = Conference;
                    foreach (Conversation member in Room.Members)
                    {
                        if (member != this && member.Conference == null && member.State != ConversationState.Terminated)
                        {
                            member.PendingConference = Conference;
                            Conversation requested = member;
                            Dispatcher.Raise(() => requested.EscalateToConferenceRequested, requested, new EscalateToConferenceRequestedEventArgs());
                        }
                    }
                }
                State = ConversationState.Conferenced;
                return new Operation(callback, state).Complete();
            }
        }

        public void EndEscalateToConference(IAsyncResult result) { Operation.End(result); }

        /// <summary>
        /// Invites users into the conference: each one's endpoint receives an invitation. The
        /// operation fails, after the others have been invited, if a user has no endpoint.
        /// </summary>
        /// <param name="options">no invitation options are supported; pass null</param>
        public IAsyncResult BeginInviteRemoteParticipants(IEnumerable<string> participantUris, object options, AsyncCallback callback, object state)
        {
            lock (Server.Sync)
            {
                if (Room == null || Room.Conference == null || State != ConversationState.Conferenced) throw new InvalidOperationException("Only a conference can invite participants");
                List<string> unreachable = new List<string>();
                foreach (string uri in participantUris)
                {
                    UserEndpoint invitee = Server.FindEndpoint(uri);
                    if (invitee == null)
                    {
                        unreachable.Add(uri);
                        continue;
                    }
                    Conversation conversation = new Conversation(invitee, new ConversationSettings());
                    conversation.PendingConference = Room.Conference;
                    invitee.InviteToConference(new ConferenceInvitationReceivedEventArgs(new ConferenceInvitation(conversation, Room.Conference), LocalParticipant, null, false));
                }
                Exception error = unreachable.Count == 0 ? null : new FailureResponseException("Could not invite " + string.Join(", ", unreachable.ToArray()) + ": 480 Temporarily Unavailable", new SipResponseData(480, "Temporarily Unavailable"));
                return new Operation(callback, state).Complete(null, error);
            }
        }

        public void EndInviteRemoteParticipants(IAsyncResult result) { Operation.End(result); }

        internal void AttendanceChanged(ConversationParticipant participant, bool added)
        {
            Collection<ConversationParticipant> changed = new Collection<ConversationParticipant> { participant };
            Collection<ConversationParticipant> none = new Collection<ConversationParticipant>();
            Dispatcher.Raise(() => RemoteParticipantAttendanceChanged, this, new ParticipantAttendanceChangedEventArgs(added ? changed : none, added ? none : changed));
        }

        internal void Terminate()
        {
            if (State == ConversationState.Terminated) return;
            State = ConversationState.Terminated;
            if (Call != null) Call.End();
            Leave();
            Endpoint.Conversations.Remove(this);
        }

        /// <summary>
        /// Leaves the call or conference: the others present are told it was removed, and the other
        /// party of a two-party call is hung up.
        /// </summary>
        internal void Leave()
        {
            Room room = Room;
            if (room == null) return;
            room.Members.Remove(this);
            Room = null;
            bool present = Present;
            Present = false;
            foreach (Conversation member in room.Members.ToArray())
            {
                if (present && member.Present) member.AttendanceChanged(LocalParticipant, false);
                if (room.Conference == null && member.Call != null) member.Call.End();
            }
        }
    }

    public abstract class MediaFlow
    {
        public MediaFlowState State { get; private set; }

        public event EventHandler<MediaFlowStateChangedEventArgs> StateChanged;

        internal void SetState(MediaFlowState state)
        {
            MediaFlowState previous = State;
            State = state;
            Dispatcher.Raise(() => StateChanged, this, new MediaFlowStateChangedEventArgs(previous, state));
        }
    }

    /// <summary>The message flow of an IM call: what it sends reaches every other member's flow.</summary>
    public class InstantMessagingFlow : MediaFlow
    {
        private readonly InstantMessagingCall call;
        private ComposingState localComposingState;

        internal InstantMessagingFlow(InstantMessagingCall call) { this.call = call; }

        public event EventHandler<InstantMessageReceivedEventArgs> MessageReceived;
        public event EventHandler<ComposingStateChangedEventArgs> RemoteComposingStateChanged;

        public ComposingState LocalComposingState
        {
            get { return localComposingState; }
            set
            {
                lock (Server.Sync)
                {
                    localComposingState = value;
                    Conversation conversation = call.Conversation;
                    if (State != MediaFlowState.Active || conversation.Room == null) return;
                    foreach (InstantMessagingFlow flow in conversation.Room.OtherFlows(conversation))
                    {
                        InstantMessagingFlow receiver = flow;
                        Dispatcher.Raise(() => receiver.RemoteComposingStateChanged, receiver, new ComposingStateChangedEventArgs(conversation.LocalParticipant, value));
                    }
                }
            }
        }

        public IAsyncResult BeginSendMessage(string textBody, AsyncCallback callback, object state)
        {
            lock (Server.Sync)
            {
                Conversation conversation = call.Conversation;
                if (State != MediaFlowState.Active || conversation.Room == null) throw new InvalidOperationException("The IM flow is not active");
                foreach (InstantMessagingFlow flow in conversation.Room.OtherFlows(conversation))
                {
                    InstantMessagingFlow receiver = flow;
                    Dispatcher.Raise(() => receiver.MessageReceived, receiver, new InstantMessageReceivedEventArgs(conversation.LocalParticipant, textBody));
                }
                return new Operation(callback, state).Complete();
            }
        }

        public void EndSendMessage(IAsyncResult result) { Operation.End(result); }
    }

    public class InstantMessagingCall
    {
        private const int RingSeconds = 20;

        private Operation establishing;
        private InstantMessagingCall caller;
        private Timer ringTimer;

        public InstantMessagingCall(Conversation conversation)
        {
            if (conversation == null) throw new ArgumentNullException("conversation");
            Conversation = conversation;
            lock (Server.Sync) conversation.Call = this;
        }

        public Conversation Conversation { get; private set; }
        public InstantMessagingFlow Flow { get; private set; }
        public CallState State { get; private set; }
        public string OriginalDestinationUri { get; private set; }
        public ParticipantEndpoint RemoteEndpoint { get; private set; }
        public object ApplicationContext { get; set; }
        /// <summary>
        /// This stub always gives false, so a call handler never sees a call that must be accepted
        /// at once; UCMA works this value out for each incoming call.
        /// </summary>
        public bool IsImmediateAutoAcceptNeeded { get { return false; } }

        public event EventHandler<CallStateChangedEventArgs> StateChanged;
        public event EventHandler<InstantMessagingFlowConfigurationRequestedEventArgs> InstantMessagingFlowConfigurationRequested;

        /// <summary>
        /// Calls a user: the user's endpoint receives the call, and the call is established when it
        /// is accepted. It fails if no endpoint of the user takes IM calls, or nobody answers in time.
        /// </summary>
        /// <param name="options">no call options are supported; pass null</param>
        public IAsyncResult BeginEstablish(string destinationUri, ToastMessage toastMessage, object options, AsyncCallback callback, object state)
        {
            lock (Server.Sync)
            {
                if (State != CallState.Idle || Conversation.State == ConversationState.Terminated) throw new InvalidOperationException("The call has already been used");
                Operation operation = new Operation(callback, state);
                OriginalDestinationUri = destinationUri;
                SetState(CallState.Establishing);
                Conversation.State = ConversationState.Establishing;
                UserEndpoint callee = Server.FindEndpoint(destinationUri);
                EventHandler<CallReceivedEventArgs<InstantMessagingCall>> handler = callee == null ? null : callee.CallHandler<InstantMessagingCall>();
                if (handler == null)
                {
                    Fail(operation, 480, "Temporarily Unavailable");
                    return operation;
                }

                Room room = new Room();
                room.Enter(Conversation);
                Conversation answering = new Conversation(callee, new ConversationSettings { Priority = Conversation.Settings.Priority, Subject = Conversation.Settings.Subject });
                answering.Room = room;
                room.Members.Add(answering);
                InstantMessagingCall incoming = new InstantMessagingCall(answering);
                incoming.State = CallState.Incoming;
                incoming.OriginalDestinationUri = destinationUri;
                incoming.RemoteEndpoint = new ParticipantEndpoint(Conversation.LocalParticipant);
                incoming.caller = this;
                establishing = operation;
                ringTimer = new Timer(delegate { lock (Server.Sync) if (establishing == operation) { incoming.End(); Fail(operation, 408, "Request Timeout"); } }, null, RingSeconds * 1000, Timeout.Infinite);
                Dispatcher.Post(() => handler(callee, new CallReceivedEventArgs<InstantMessagingCall>(incoming, toastMessage)));
                return operation;
            }
        }

        /// <summary>Establishes the call of a conversation that has joined a conference.</summary>
        public IAsyncResult BeginEstablish(AsyncCallback callback, object state)
        {
            lock (Server.Sync)
            {
                if (State != CallState.Idle) throw new InvalidOperationException("The call has already been used");
                if (Conversation.Room == null || Conversation.Room.Conference == null) throw new InvalidOperationException("The conversation has not joined a conference");
                OriginalDestinationUri = Conversation.Room.Conference.ConferenceUri;
                SetState(CallState.Establishing);
                Connect();
                return new Operation(callback, state).Complete();
            }
        }

        public void EndEstablish(IAsyncResult result) { Operation.End(result); }

        /// <summary>Answers an incoming call; the caller's call is established with it.</summary>
        public IAsyncResult BeginAccept(AsyncCallback callback, object state)
        {
            lock (Server.Sync)
            {
                if (State != CallState.Incoming) throw new InvalidOperationException("Only an incoming call can be accepted");
                Operation operation = new Operation(callback, state);
                Connect();
                Conversation.State = ConversationState.Established;
                operation.Complete();
                Conversation.Room.Enter(Conversation);

                caller.ringTimer.Dispose();
                caller.RemoteEndpoint = new ParticipantEndpoint(Conversation.LocalParticipant);
                caller.Connect();
                caller.Conversation.State = ConversationState.Established;
                caller.establishing.Complete();
                caller.establishing = null;
                return operation;
            }
        }

        public void EndAccept(IAsyncResult result) { Operation.End(result); }

        /// <summary>Creates the active flow (after asking for its configuration) and establishes the call.</summary>
        private void Connect()
        {
            Flow = new InstantMessagingFlow(this);
            Dispatcher.Raise(() => InstantMessagingFlowConfigurationRequested, this, new InstantMessagingFlowConfigurationRequestedEventArgs());
            Flow.SetState(MediaFlowState.Active);
            SetState(CallState.Established);
        }

        private void Fail(Operation operation, int code, string text)
        {
            establishing = null;
            End();
            Conversation.Leave();
            operation.Complete(null, new FailureResponseException("The call to " + OriginalDestinationUri + " failed: " + code + " " + text, new SipResponseData(code, text)));
        }

        /// <summary>Hangs up: the flow and the call end; a call still being established fails.</summary>
        internal void End()
        {
            if (State == CallState.Terminated) return;
            if (ringTimer != null) ringTimer.Dispose();
            if (Flow != null) Flow.SetState(MediaFlowState.Terminated);
            SetState(CallState.Terminated);
            if (establishing != null)
            {
                Operation operation = establishing;
                establishing = null;
                operation.Complete(null, new OperationFailureException("The call ended before it was established", "Terminated"));
            }
        }

        private void SetState(CallState state)
        {
            CallState previous = State;
            State = state;
            Dispatcher.Raise(() => StateChanged, this, new CallStateChangedEventArgs(previous, state));
        }
    }
}
