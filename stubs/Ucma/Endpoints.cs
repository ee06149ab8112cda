// Stand-in for UCMA (see Server.cs): user endpoints and their registration with the server.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using System.Threading;
using Microsoft.Rtc.Collaboration.ConferenceManagement;
using Microsoft.Rtc.Collaboration.ContactsGroups;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;

namespace Microsoft.Rtc.Collaboration
{
    public enum LocalEndpointState { Idle, Establishing, Established, Terminating, Terminated }

    public class LocalEndpointStateChangedEventArgs : EventArgs
    {
        internal LocalEndpointStateChangedEventArgs(LocalEndpointState state) { State = state; }

        public LocalEndpointState State { get; private set; }
    }

    public class UserEndpointSettings
    {
        public UserEndpointSettings(string ownerUri, string serverFqdn, int serverPort)
        {
            OwnerUri = ownerUri;
            ServerFqdn = serverFqdn;
            ServerPort = serverPort;
        }

        public string OwnerUri { get; private set; }
        public string ServerFqdn { get; private set; }
        public int ServerPort { get; private set; }
        public NetworkCredential Credential { get; set; }
    }

    public abstract class LocalEndpoint
    {
        internal readonly List<Conversation> Conversations = new List<Conversation>();

        internal LocalEndpoint(CollaborationPlatform platform, string ownerUri)
        {
            if (platform == null) throw new ArgumentNullException("platform");
            Platform = platform;
            OwnerUri = ownerUri;
            RemotePresence = new RemotePresence(this);
        }

        internal CollaborationPlatform Platform { get; private set; }
        public string OwnerUri { get; private set; }
        public string OwnerDisplayName { get; internal set; }
        internal LocalEndpointState State { get; private set; }
        public RemotePresence RemotePresence { get; private set; }

        public event EventHandler<LocalEndpointStateChangedEventArgs> StateChanged;

        public Collection<Conversation> GetConversations()
        {
            lock (Server.Sync) return new Collection<Conversation>(new List<Conversation>(Conversations));
        }

        /// <summary>Ends the endpoint's conversations and subscriptions and its registration.</summary>
        public IAsyncResult BeginTerminate(AsyncCallback callback, object state)
        {
            lock (Server.Sync) Terminate(null);
            return new Operation(callback, state).Complete();
        }

        public void EndTerminate(IAsyncResult result) { Operation.End(result); }

        internal void CheckEstablished()
        {
            if (State != LocalEndpointState.Established) throw new InvalidOperationException("The endpoint " + OwnerUri + " is not established");
        }

        internal void SetState(LocalEndpointState state)
        {
            State = state;
            Dispatcher.Raise(() => StateChanged, this, new LocalEndpointStateChangedEventArgs(state));
        }

        internal abstract void Terminate(string reason);
    }

    public class UserEndpoint : LocalEndpoint
    {
        private readonly Dictionary<Type, Delegate> callHandlers = new Dictionary<Type, Delegate>();
        private Timer registrationExpiry;

        public UserEndpoint(CollaborationPlatform platform, UserEndpointSettings settings)
            : base(platform, settings.OwnerUri)
        {
            Settings = settings;
            InnerEndpoint = new SipEndpoint(settings.OwnerUri);
            LocalOwnerPresence = new LocalOwnerPresence(this);
            ContactGroupServices = new ContactGroupServices(this);
            ConferenceServices = new ConferenceServices(this);
        }

        internal UserEndpointSettings Settings { get; private set; }
        public SipEndpoint InnerEndpoint { get; private set; }
        public LocalOwnerPresence LocalOwnerPresence { get; private set; }
        public ContactGroupServices ContactGroupServices { get; private set; }
        public ConferenceServices ConferenceServices { get; private set; }
        internal long Sequence { get; private set; }

        public event EventHandler<ConferenceInvitationReceivedEventArgs> ConferenceInvitationReceived;

        /// <summary>Calls of this type that reach the endpoint go to the handler; without one they are refused.</summary>
        public void RegisterForIncomingCall<TCall>(EventHandler<CallReceivedEventArgs<TCall>> handler) where TCall : class
        {
            lock (Server.Sync) callHandlers[typeof(TCall)] = handler;
        }

        internal EventHandler<CallReceivedEventArgs<TCall>> CallHandler<TCall>() where TCall : class
        {
            Delegate handler;
            return callHandlers.TryGetValue(typeof(TCall), out handler) ? (EventHandler<CallReceivedEventArgs<TCall>>)handler : null;
        }

        internal void InviteToConference(ConferenceInvitationReceivedEventArgs args)
        {
            Dispatcher.Raise(() => ConferenceInvitationReceived, this, args);
        }

        /// <summary>
        /// Registers the endpoint with the server; the response carries the server's Server header.
        /// </summary>
        public IAsyncResult BeginEstablish(AsyncCallback callback, object state)
        {
            lock (Server.Sync)
            {
                if (State != LocalEndpointState.Idle) throw new InvalidOperationException("The endpoint " + OwnerUri + " has already been established");
                if (!Platform.IsStarted) throw new InvalidOperationException("The platform has not been started");
                SetState(LocalEndpointState.Establishing);
                InnerEndpoint.SetRegistrationState(RegistrationState.Registering, null);
                // Only finds or adds a pool entry for the configured server and opens no
                // connection, whereas UCMA's BeginEstablish connects to that server and sends it a
                // registration request.
                Platform.ConnectionManager.GetPool(Settings.ServerFqdn, Settings.ServerPort);
                Sequence = Server.NextId();
                OwnerDisplayName = Server.GetPresentity(OwnerUri).DisplayName;
                Server.Register(this);
                Platform.Add(this);
                InnerEndpoint.SetRegistrationState(RegistrationState.Registered, "Registered");
                SetState(LocalEndpointState.Established);
                int seconds = Server.RegistrationSeconds;
                if (seconds > 0)
                {
                    // Once Server.RegistrationSeconds run out, the endpoint is terminated with the
                    // reason "Registration expired"; UCMA instead renews the registration by
                    // itself for as long as the endpoint stays established.
                    registrationExpiry = new Timer(delegate { lock (Server.Sync) Terminate("Registration expired"); }, null, seconds * 1000, Timeout.Infinite);
                }
                // The result is a fixed 200 OK whose only header is Server carrying
                // Server.Version, unlike UCMA, where EndEstablish returns the response that the
                // real server sent to the registration.
                return new Operation(callback, state).Complete(new SipResponseData(200, "OK", new SignalingHeader("Server", Server.Version)));
            }
        }

        public SipResponseData EndEstablish(IAsyncResult result) { return (SipResponseData)Operation.End(result); }

        internal override void Terminate(string reason)
        {
            if (State == LocalEndpointState.Terminating || State == LocalEndpointState.Terminated) return;
            bool registered = State == LocalEndpointState.Established;
            SetState(LocalEndpointState.Terminating);
            foreach (Conversation conversation in Conversations.ToArray()) conversation.Terminate();
            LocalOwnerPresence.BeginUnsubscribe(null, null);
            ContactGroupServices.BeginUnsubscribe(null, null);
            RemotePresence.Close();
            if (registered)
            {
                Server.Unregister(this);
                InnerEndpoint.SetRegistrationState(RegistrationState.Unregistered, reason);
            }
            Platform.Remove(this);
            if (registrationExpiry != null) registrationExpiry.Dispose();
            SetState(LocalEndpointState.Terminated);
        }
    }
}
