// Stand-in for UCMA (see Server.cs): scheduled conferences, conference sessions and invitations.
using System;
using System.Collections.ObjectModel;
using Microsoft.Rtc.Collaboration.ComponentModel;
using Microsoft.Rtc.Collaboration.ConferenceManagement;

namespace Microsoft.Rtc.Collaboration.ComponentModel
{
    public class StateChangedEventArgs<TState> : EventArgs
    {
        internal StateChangedEventArgs(TState previousState, TState state)
        {
            PreviousState = previousState;
            State = state;
        }

        public TState PreviousState { get; private set; }
        public TState State { get; private set; }
    }
}

namespace Microsoft.Rtc.Collaboration.ConferenceManagement
{
    /// <summary>
    /// Only Anonymous is defined in this stub, whereas UCMA's enum also has policies that admit
    /// only authenticated users.
    /// </summary>
    public enum ConferenceAdmissionPolicy { Anonymous }

    public class ConferenceMcuInformation
    {
        public ConferenceMcuInformation(string mcuType) { McuType = mcuType; }

        public string McuType { get; private set; }
    }

    public class ConferenceScheduleInformation
    {
        public ConferenceScheduleInformation() { Mcus = new Collection<ConferenceMcuInformation>(); }

        public ConferenceAdmissionPolicy AdmissionPolicy { get; set; }
        public Collection<ConferenceMcuInformation> Mcus { get; private set; }
    }

    /// <summary>A scheduled conference; its media types follow its MCUs ("chat" gives "message").</summary>
    public class Conference
    {
        internal Room Room;
        internal readonly Collection<string> MediaTypes = new Collection<string>();

        internal Conference(string conferenceUri, ConferenceScheduleInformation information)
        {
            ConferenceUri = conferenceUri;
            foreach (ConferenceMcuInformation mcu in information.Mcus) MediaTypes.Add(mcu.McuType == "chat" ? "message" : mcu.McuType);
        }

        public string ConferenceUri { get; private set; }
    }

    public class ConferenceServices
    {
        private readonly UserEndpoint endpoint;

        internal ConferenceServices(UserEndpoint endpoint) { this.endpoint = endpoint; }

        public IAsyncResult BeginScheduleConference(ConferenceScheduleInformation information, AsyncCallback callback, object state)
        {
            lock (Server.Sync)
            {
                endpoint.CheckEstablished();
                // The call completes at once under the server lock, with no request to a
                // conference server as in UCMA. The URI is the owner URI followed by an
                // eight-digit hexadecimal id from Server.NextId.
                Conference conference = new Conference(endpoint.OwnerUri + ";gruu;opaque=app:conf:focus:id:" + Server.NextId().ToString("X8"), information);
                return new Operation(callback, state).Complete(conference);
            }
        }

        public Conference EndScheduleConference(IAsyncResult result) { return (Conference)Operation.End(result); }
    }
}

namespace Microsoft.Rtc.Collaboration
{
    /// <summary>
    /// This stub has only Idle and Connected, and a join moves straight from one to the other;
    /// UCMA's enum also has connecting, disconnecting and disconnected states.
    /// </summary>
    public enum ConferenceSessionState { Idle, Connected }

    public class ConferenceJoinInformation
    {
        public ConferenceJoinInformation(Conference conference) { Conference = conference; }

        public Conference Conference { get; private set; }
    }

    public class ConferenceSession
    {
        internal ConferenceSession(Conversation conversation) { Conversation = conversation; }

        public Conversation Conversation { get; private set; }
        public ConferenceSessionState State { get; private set; }

        public event EventHandler<StateChangedEventArgs<ConferenceSessionState>> StateChanged;

        public IAsyncResult BeginJoin(ConferenceJoinInformation joinInformation, AsyncCallback callback, object state)
        {
            return Join(joinInformation.Conference, callback, state);
        }

        /// <summary>Joins the conference the conversation was invited or asked to escalate to.</summary>
        public IAsyncResult BeginJoin(AsyncCallback callback, object state)
        {
            lock (Server.Sync)
            {
                if (Conversation.PendingConference == null) throw new InvalidOperationException("The conversation has no conference to join");
                return Join(Conversation.PendingConference, callback, state);
            }
        }

        public void EndJoin(IAsyncResult result) { Operation.End(result); }

        /// <summary>
        /// A conversation in a two-party call joins pending its escalation; any other joins the
        /// conference's members at once.
        /// </summary>
        private IAsyncResult Join(Conference conference, AsyncCallback callback, object state)
        {
            lock (Server.Sync)
            {
                if (Conversation.State == ConversationState.Terminated || State == ConferenceSessionState.Connected) throw new InvalidOperationException("The conversation cannot join a conference now");
                Conversation.Conference = conference;
                if (Conversation.Room != null)
                {
                    Conversation.State = ConversationState.Conferencing;
                }
                else
                {
                    if (conference.Room == null) conference.Room = new Room { Conference = conference };
                    conference.Room.Enter(Conversation);
                    Conversation.State = ConversationState.Conferenced;
                }
                ConferenceSessionState previous = State;
                State = ConferenceSessionState.Connected;
                Dispatcher.Raise(() => StateChanged, this, new StateChangedEventArgs<ConferenceSessionState>(previous, State));
                return new Operation(callback, state).Complete();
            }
        }
    }

    public class AutoAcceptNeededEventArgs : EventArgs { }

    public class ConferenceInvitation
    {
        private readonly Conference conference;
        private bool accepted;

        internal ConferenceInvitation(Conversation conversation, Conference conference)
        {
            Conversation = conversation;
            this.conference = conference;
        }

        public Conversation Conversation { get; private set; }
        public string ConferenceUri { get { return conference.ConferenceUri; } }
        /// <summary>
        /// This stub always returns false, while in UCMA it can be true when the invitation has to
        /// be accepted immediately.
        /// </summary>
        public bool IsImmediateAutoAcceptNeeded { get { return false; } }

#pragma warning disable 0067 // the server never asks for an automatic accept
        public event EventHandler<AutoAcceptNeededEventArgs> AutoAcceptNeeded;
#pragma warning restore 0067

        public Collection<string> GetAvailableMediaTypes() { return new Collection<string>(new System.Collections.Generic.List<string>(conference.MediaTypes)); }

        public IAsyncResult BeginAccept(AsyncCallback callback, object state)
        {
            lock (Server.Sync)
            {
                if (accepted || Conversation.State == ConversationState.Terminated) throw new InvalidOperationException("The invitation has already been answered");
                accepted = true;
                return new Operation(callback, state).Complete();
            }
        }

        public void EndAccept(IAsyncResult result) { Operation.End(result); }
    }

    public class ConferenceInvitationReceivedEventArgs : EventArgs
    {
        internal ConferenceInvitationReceivedEventArgs(ConferenceInvitation invitation, ConversationParticipant remoteParticipant, ToastMessage toastMessage, bool isForked)
        {
            Invitation = invitation;
            RemoteParticipant = remoteParticipant;
            ToastMessage = toastMessage;
            IsForked = isForked;
        }

        public ConferenceInvitation Invitation { get; private set; }
        public ConversationParticipant RemoteParticipant { get; private set; }
        public ToastMessage ToastMessage { get; private set; }
        public bool IsForked { get; private set; }
    }
}
