// Stand-in for UCMA (see Server.cs): presence publication, subscriptions, containers and watchers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security;
using System.Xml;
using Microsoft.Rtc.Collaboration.ContactsGroups;
using Microsoft.Rtc.Signaling;

namespace Microsoft.Rtc.Collaboration.Presence
{
    public enum PresenceAvailability
    {
        None = 0, Online = 3000, IdleOnline = 4500, Busy = 6000, IdleBusy = 7500, DoNotDisturb = 9000, BeRightBack = 12000, Away = 15000, Offline = 18000
    }

    public enum PublishOperation { Add, Update, Delete }

    public enum ExpiryPolicy { Persistent, Endpoint }

    public enum SourceNetwork { Unknown, Domain, SameEnterprise, Federated, PublicCloud }

    public abstract class PresenceCategory
    {
        public abstract string CategoryName { get; }

        internal abstract string Xml { get; }
    }

    /// <summary>A category given by its name and its XML document; "" publishes it empty (removes it).</summary>
    public class CustomPresenceCategory : PresenceCategory
    {
        private readonly string name;
        private readonly string xml;

        public CustomPresenceCategory(string categoryName, string xml)
        {
            name = categoryName;
            this.xml = xml ?? "";
        }

        public override string CategoryName { get { return name; } }

        internal override string Xml { get { return xml; } }
    }

    /// <summary>A category with the instance and container it is published to.</summary>
    public class PresenceCategoryWithMetaData : PresenceCategory
    {
        public PresenceCategoryWithMetaData(long instanceId, int containerId, PresenceCategory category)
        {
            InstanceId = instanceId;
            ContainerId = containerId;
            Category = category;
            ExpiryPolicy = ExpiryPolicy.Persistent;
            Expires = -1;
        }

        public PresenceCategory Category { get; private set; }
        public string Name { get { return Category.CategoryName; } }
        public override string CategoryName { get { return Category.CategoryName; } }
        public long InstanceId { get; private set; }
        public int ContainerId { get; private set; }
        public int Version { get; internal set; }
        public DateTime PublishTime { get; internal set; }
        public long Expires { get; set; }
        public ExpiryPolicy ExpiryPolicy { get; set; }

        public string CreateInnerDataXml() { return Category.Xml; }

        internal override string Xml { get { return Category.Xml; } }
    }

    public class CategoryNotificationEventArgs : EventArgs
    {
        internal CategoryNotificationEventArgs(List<PresenceCategoryWithMetaData> categories)
        {
            CategoryList = new ReadOnlyCollection<PresenceCategoryWithMetaData>(categories);
        }

        public ReadOnlyCollection<PresenceCategoryWithMetaData> CategoryList { get; private set; }
    }

    public class ContainerMembership
    {
        internal ContainerMembership(int containerId, SourceNetwork allowedSourceNetworks)
        {
            ContainerId = containerId;
            AllowedSourceNetworks = allowedSourceNetworks;
            AllowedSubscribers = new Collection<RealTimeAddress>();
            AllowedSipDomains = new Collection<string>();
        }

        public int ContainerId { get; private set; }
        public SourceNetwork AllowedSourceNetworks { get; private set; }
        public Collection<RealTimeAddress> AllowedSubscribers { get; private set; }
        public Collection<string> AllowedSipDomains { get; private set; }
    }

    public class ContainerNotificationEventArgs : EventArgs
    {
        internal ContainerNotificationEventArgs(List<ContainerMembership> containers)
        {
            ContainerList = new ReadOnlyCollection<ContainerMembership>(containers);
        }

        public ReadOnlyCollection<ContainerMembership> ContainerList { get; private set; }
    }

    /// <summary>Adds URIs to and deletes URIs from one container.</summary>
    public class ContainerUpdateOperation
    {
        internal readonly List<string> added = new List<string>();
        internal readonly List<string> deleted = new List<string>();

        public ContainerUpdateOperation(int containerId) { ContainerId = containerId; }

        public int ContainerId { get; private set; }

        public void AddUri(string uri) { added.Add(uri); }

        public void DeleteUri(string uri) { deleted.Add(uri); }
    }

    /// <summary>A user who watches the owner's presence.</summary>
    public class Subscriber
    {
        internal Subscriber(string id, bool isAcknowledged)
        {
            Id = id;
            IsAcknowledged = isAcknowledged;
        }

        public string Id { get; private set; }
        public bool IsAcknowledged { get; private set; }
    }

    public class SubscriberNotificationEventArgs : EventArgs
    {
        internal SubscriberNotificationEventArgs(List<Subscriber> watchers)
        {
            WatcherList = new ReadOnlyCollection<Subscriber>(watchers);
        }

        public ReadOnlyCollection<Subscriber> WatcherList { get; private set; }
    }

    /// <summary>
    /// Presence as a PIDF document. The server answers in categories mode, so it never sends one.
    /// </summary>
    public class PidfDocument
    {
        private PidfDocument() { }

        public PresenceAvailability AggregatePresenceState { get; private set; }
        public string HomePhone { get; private set; }
        public string IconUri { get; private set; }
        public string MobilePhone { get; private set; }
        public string Note { get; private set; }
        public string OtherPhone { get; private set; }
        public string UserName { get; private set; }
        public string WorkPhone { get; private set; }
    }

    public class RemotePresentityNotificationData
    {
        internal RemotePresentityNotificationData(string uri, List<PresenceCategoryWithMetaData> categories)
        {
            Uri = uri;
            Categories = new ReadOnlyCollection<PresenceCategoryWithMetaData>(categories);
            // Every notification reports SameEnterprise here, unlike UCMA, which reports the
            // network that the presentity's data actually came from, such as Federated or
            // PublicCloud.
            SourceNetwork = SourceNetwork.SameEnterprise;
        }

        public string Uri { get; private set; }
        public ReadOnlyCollection<PresenceCategoryWithMetaData> Categories { get; private set; }
        public PidfDocument PresenceData { get { return null; } }
        public SourceNetwork SourceNetwork { get; private set; }
    }

    public class RemotePresenceNotificationEventArgs : EventArgs
    {
        internal RemotePresenceNotificationEventArgs(List<RemotePresentityNotificationData> notifications)
        {
            Notifications = new ReadOnlyCollection<RemotePresentityNotificationData>(notifications);
        }

        public ReadOnlyCollection<RemotePresentityNotificationData> Notifications { get; private set; }
    }

    public class RemotePresentitySubscriptionTarget
    {
        public RemotePresentitySubscriptionTarget(string uri) { Uri = uri; }

        /// <param name="endpointId">the endpoint to watch; the server watches the whole user</param>
        public RemotePresentitySubscriptionTarget(string uri, string endpointId) : this(uri) { }

        public string Uri { get; private set; }
    }

    /// <summary>The owner's own presence: its subscription, publication, containers and watchers.</summary>
    public class LocalOwnerPresence
    {
        internal LocalOwnerPresence(UserEndpoint endpoint) { SubscriberEndpoint = endpoint; }

        public UserEndpoint SubscriberEndpoint { get; private set; }

        public event EventHandler<CategoryNotificationEventArgs> CategoryNotificationReceived;
        public event EventHandler<ContainerNotificationEventArgs> ContainerNotificationReceived;
        public event EventHandler<SubscriberNotificationEventArgs> SubscriberNotificationReceived;

        private Presentity Owner { get { return Server.GetPresentity(SubscriberEndpoint.OwnerUri); } }

        /// <summary>Subscribes to the owner's categories, containers and watchers; each is notified at once.</summary>
        public IAsyncResult BeginSubscribe(AsyncCallback callback, object state)
        {
            lock (Server.Sync)
            {
                SubscriberEndpoint.CheckEstablished();
                Presentity owner = Owner;
                if (!owner.OwnerSubscriptions.Contains(this)) owner.OwnerSubscriptions.Add(this);
                NotifyCategories(owner.View(true, null));
                NotifyContainers(owner.Containers());
                if (owner.Watchers.Count > 0) NotifySubscribers(owner.Watchers);
                return new Operation(callback, state).Complete();
            }
        }

        public void EndSubscribe(IAsyncResult result) { Operation.End(result); }

        public IAsyncResult BeginUnsubscribe(AsyncCallback callback, object state)
        {
            lock (Server.Sync) Owner.OwnerSubscriptions.Remove(this);
            return new Operation(callback, state).Complete();
        }

        public void EndUnsubscribe(IAsyncResult result) { Operation.End(result); }

        public IAsyncResult BeginPublishPresence(IEnumerable<PresenceCategory> categories, AsyncCallback callback, object state)
        {
            lock (Server.Sync)
            {
                SubscriberEndpoint.CheckEstablished();
                Owner.Publish(categories, SubscriberEndpoint);
                return new Operation(callback, state).Complete();
            }
        }

        public void EndPublishPresence(IAsyncResult result) { Operation.End(result); }

        public IAsyncResult BeginUpdateContainerMembership(IEnumerable<ContainerUpdateOperation> operations, AsyncCallback callback, object state)
        {
            lock (Server.Sync)
            {
                SubscriberEndpoint.CheckEstablished();
                return new Operation(callback, state).Complete(null, Owner.UpdateContainers(operations));
            }
        }

        public void EndUpdateContainerMembership(IAsyncResult result) { Operation.End(result); }

        public IAsyncResult BeginAcknowledgeSubscriber(string subscriberUri, AsyncCallback callback, object state)
        {
            lock (Server.Sync)
            {
                SubscriberEndpoint.CheckEstablished();
                return new Operation(callback, state).Complete(null, Owner.Acknowledge(subscriberUri));
            }
        }

        public void EndAcknowledgeSubscriber(IAsyncResult result) { Operation.End(result); }

        internal void NotifyCategories(List<PresenceCategoryWithMetaData> categories)
        {
            Dispatcher.Raise(() => CategoryNotificationReceived, this, new CategoryNotificationEventArgs(categories));
        }

        internal void NotifyContainers(List<ContainerMembership> containers)
        {
            Dispatcher.Raise(() => ContainerNotificationReceived, this, new ContainerNotificationEventArgs(containers));
        }

        internal void NotifySubscribers(List<Subscriber> watchers)
        {
            Dispatcher.Raise(() => SubscriberNotificationReceived, this, new SubscriberNotificationEventArgs(watchers));
        }
    }

    /// <summary>The endpoint's subscriptions to other users' presence, and presence queries.</summary>
    public class RemotePresence
    {
        private readonly LocalEndpoint endpoint;
        private readonly List<Presentity> targets = new List<Presentity>();

        internal RemotePresence(LocalEndpoint endpoint) { this.endpoint = endpoint; }

        public event EventHandler<RemotePresenceNotificationEventArgs> PresenceNotificationReceived;

        /// <summary>
        /// Subscribes to each target's presence; the current presence of the new targets is notified
        /// at once, and again whenever they publish. Each target learns of the new watcher.
        /// </summary>
        public IAsyncResult BeginAddTargets(IEnumerable<RemotePresentitySubscriptionTarget> subscriptionTargets, AsyncCallback callback, object state)
        {
            lock (Server.Sync)
            {
                List<Presentity> added = new List<Presentity>();
                foreach (RemotePresentitySubscriptionTarget target in subscriptionTargets) Presentity.CheckUri(target.Uri);
                endpoint.CheckEstablished();
                foreach (RemotePresentitySubscriptionTarget target in subscriptionTargets)
                {
                    Presentity presentity = Server.GetPresentity(target.Uri);
                    if (targets.Contains(presentity)) continue;
                    targets.Add(presentity);
                    presentity.WatcherSubscriptions.Add(this);
                    presentity.AddWatcher(endpoint.OwnerUri);
                    added.Add(presentity);
                }
                if (added.Count > 0) Notify(added.ConvertAll(p => p.Notification(null)));
                return new Operation(callback, state).Complete();
            }
        }

        public void EndAddTargets(IAsyncResult result) { Operation.End(result); }

        /// <summary>Ends the subscription to one target; ArgumentException if it is not a target.</summary>
        public IAsyncResult BeginRemoveTarget(string uri, AsyncCallback callback, object state)
        {
            lock (Server.Sync)
            {
                Presentity presentity = targets.Find(p => string.Equals(p.Uri, uri, StringComparison.OrdinalIgnoreCase));
                if (presentity == null) throw new ArgumentException(uri + " is not a subscription target", "uri");
                Remove(presentity);
                return new Operation(callback, state).Complete();
            }
        }

        public void EndRemoveTarget(IAsyncResult result) { Operation.End(result); }

        public IAsyncResult BeginRemoveAllTargets(AsyncCallback callback, object state)
        {
            lock (Server.Sync) Close();
            return new Operation(callback, state).Complete();
        }

        public void EndRemoveAllTargets(IAsyncResult result) { Operation.End(result); }

        /// <summary>Queries the targets' current categories once; the results go to the given handler.</summary>
        public IAsyncResult BeginPresenceQuery(IEnumerable<string> targetUris, IEnumerable<string> categoryNames,
            EventHandler<RemotePresenceNotificationEventArgs> queryResultsHandler, AsyncCallback callback, object state)
        {
            lock (Server.Sync)
            {
                foreach (string uri in targetUris) Presentity.CheckUri(uri);
                endpoint.CheckEstablished();
                List<string> names = categoryNames == null ? null : new List<string>(categoryNames);
                List<RemotePresentityNotificationData> results = new List<RemotePresentityNotificationData>();
                foreach (string uri in targetUris) results.Add(Server.GetPresentity(uri).Notification(names));
                if (queryResultsHandler != null) Dispatcher.Raise(() => queryResultsHandler, this, new RemotePresenceNotificationEventArgs(results));
                return new Operation(callback, state).Complete(results);
            }
        }

        public IEnumerable<RemotePresentityNotificationData> EndPresenceQuery(IAsyncResult result)
        {
            return (IEnumerable<RemotePresentityNotificationData>)Operation.End(result);
        }

        internal void Notify(List<RemotePresentityNotificationData> notifications)
        {
            Dispatcher.Raise(() => PresenceNotificationReceived, this, new RemotePresenceNotificationEventArgs(notifications));
        }

        internal void Close()
        {
            foreach (Presentity presentity in targets.ToArray()) Remove(presentity);
        }

        private void Remove(Presentity presentity)
        {
            targets.Remove(presentity);
            presentity.WatcherSubscriptions.Remove(this);
        }
    }
}

namespace Microsoft.Rtc.Collaboration
{
    using Microsoft.Rtc.Collaboration.Presence;

    /// <summary>
    /// What the server keeps for one user: published categories, containers, watchers and the
    /// contact list, and the subscriptions that are told of their changes.
    /// </summary>
    internal class Presentity
    {
        private const string StateNs = "http://schemas.microsoft.com/2006/09/sip/state";
        private const string XsiNs = "http://www.w3.org/2001/XMLSchema-instance";
        // Instances that a category published without metadata goes to, as the server assigns them.
        private const long UserStateInstance = 0x20000000;
        private const long MachineStateInstance = 0x30000000;
        private const long DeviceInstance = 0x40000000;

        private readonly List<PresenceCategoryWithMetaData> published = new List<PresenceCategoryWithMetaData>();
        private readonly SortedDictionary<int, ContainerMembership> containers = new SortedDictionary<int, ContainerMembership>();
        private int version;
        private DateTime publishTime = DateTime.Now;
        private string mostRecentEndpointId;
        private string directoryName;
        private bool directoryRead;

        internal readonly List<LocalOwnerPresence> OwnerSubscriptions = new List<LocalOwnerPresence>();
        internal readonly List<RemotePresence> WatcherSubscriptions = new List<RemotePresence>();
        internal readonly List<Subscriber> Watchers = new List<Subscriber>();
        internal readonly ContactList ContactList;

        internal Presentity(string uri)
        {
            Uri = uri;
            ContactList = new ContactList();
            // Every user starts with the default containers of the same enterprise and of federated
            // users, and two containers that no source network reaches by default.
            foreach (int id in new int[] { 100, 200, 300, 400 })
            {
                containers.Add(id, new ContainerMembership(id, id == 100 ? SourceNetwork.Federated : id == 200 ? SourceNetwork.SameEnterprise : SourceNetwork.Unknown));
            }
        }

        internal string Uri { get; private set; }

        /// <summary>The display name of a published contact card, else the directory's.</summary>
        internal string DisplayName
        {
            get
            {
                PresenceCategoryWithMetaData card = Latest("contactCard", null);
                if (card != null)
                {
                    XmlNodeList names = Parse(card.Xml).GetElementsByTagName("displayName");
                    if (names.Count > 0) return names[0].InnerText.Trim();
                }
                if (!directoryRead)
                {
                    directoryName = Server.DisplayName(Uri);
                    directoryRead = true;
                }
                return directoryName;
            }
        }

        internal static void CheckUri(string uri)
        {
            if (uri == null || !uri.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) || uri.IndexOf('@') < 0)
            {
                throw new ArgumentException("'" + uri + "' is not a SIP URI", "uri");
            }
        }

        /// <summary>
        /// Stores the published categories by name and instance (an empty one removes what it
        /// replaces) and notifies the owner's subscriptions and the watchers.
        /// </summary>
        internal void Publish(IEnumerable<PresenceCategory> categories, UserEndpoint publisher)
        {
            version++;
            publishTime = DateTime.Now;
            foreach (PresenceCategory category in categories)
            {
                PresenceCategoryWithMetaData withMetaData = category as PresenceCategoryWithMetaData;
                string name = category.CategoryName;
                string xml = category.Xml;
                string stateType = name == "state" ? StateType(xml) : null;
                long instance = withMetaData != null ? withMetaData.InstanceId
                    : stateType == "userState" ? UserStateInstance
                    : stateType == "machineState" ? MachineStateInstance
                    : name == "device" ? DeviceInstance + publisher.Sequence : 0;
                published.RemoveAll(c => c.Name == name && c.InstanceId == instance);
                if (xml.Trim().Length == 0) continue;

                PresenceCategoryWithMetaData stored = new PresenceCategoryWithMetaData(instance, withMetaData != null ? withMetaData.ContainerId : 0, new CustomPresenceCategory(name, xml));
                stored.Version = version;
                stored.PublishTime = publishTime;
                if (withMetaData != null)
                {
                    stored.ExpiryPolicy = withMetaData.ExpiryPolicy;
                    stored.Expires = withMetaData.Expires;
                }
                published.Add(stored);
                if (name == "device" || stateType == "machineState") mostRecentEndpointId = publisher.InnerEndpoint.Uuid;
            }
            foreach (LocalOwnerPresence owner in OwnerSubscriptions) owner.NotifyCategories(View(true, null));
            foreach (RemotePresence watcher in WatcherSubscriptions) watcher.Notify(new List<RemotePresentityNotificationData> { Notification(null) });
        }

        /// <summary>
        /// The categories as the owner (container 2 state, container 400 note) or a watcher
        /// (container 0) sees them. The state aggregates the user's availability: a manual user
        /// state wins over the machine state; the location comes from the machine state.
        /// </summary>
        internal List<PresenceCategoryWithMetaData> View(bool owner, ICollection<string> names)
        {
            List<PresenceCategoryWithMetaData> view = new List<PresenceCategoryWithMetaData>();
            string displayName = DisplayName;
            if (displayName != null)
            {
                view.Add(Category("contactCard", 0, 0, "<contactCard xmlns=\"http://schemas.microsoft.com/2006/09/sip/contactcard\"><identity><name><displayName>"
                    + SecurityElement.Escape(displayName) + "</displayName></name></identity></contactCard>"));
            }

            PresenceCategoryWithMetaData manual = Latest("state", "userState");
            PresenceCategoryWithMetaData machine = Latest("state", "machineState");
            if (manual != null || machine != null)
            {
                string state = "<state xmlns=\"" + StateNs + "\" xmlns:xsi=\"" + XsiNs + "\" xsi:type=\"aggregateState\"><availability>"
                    + Availability(manual ?? machine) + "</availability>";
                if (manual != null)
                {
                    foreach (XmlNode activity in Parse(manual.Xml).GetElementsByTagName("activity", StateNs)) state += activity.OuterXml;
                }
                XmlNodeList location = machine == null ? null : Parse(machine.Xml).GetElementsByTagName("endpointLocation", StateNs);
                if (location != null && location.Count > 0)
                {
                    state += "<endpointLocation>" + SecurityElement.Escape(location[0].InnerText) + "</endpointLocation>";
                }
                view.Add(Category("state", owner ? 2 : 0, 0, state + "</state>"));
            }
            if (owner && machine != null)
            {
                view.Add(Category("state", 2, MachineStateInstance, "<state xmlns=\"" + StateNs + "\" xmlns:xsi=\"" + XsiNs
                    + "\" xsi:type=\"aggregateMachineState\" endpointId=\"" + mostRecentEndpointId + "\"><availability>" + Availability(machine) + "</availability></state>"));
            }

            PresenceCategoryWithMetaData note = Latest("note", null);
            if (note != null) view.Add(Category("note", owner ? 400 : 0, 0, note.Xml));

            if (names != null) view.RemoveAll(c => !names.Contains(c.Name));
            return view;
        }

        internal RemotePresentityNotificationData Notification(ICollection<string> names)
        {
            return new RemotePresentityNotificationData(Uri, View(false, names));
        }

        internal List<ContainerMembership> Containers()
        {
            List<ContainerMembership> list = new List<ContainerMembership>();
            foreach (ContainerMembership container in containers.Values)
            {
                ContainerMembership copy = new ContainerMembership(container.ContainerId, container.AllowedSourceNetworks);
                foreach (RealTimeAddress address in container.AllowedSubscribers) copy.AllowedSubscribers.Add(address);
                list.Add(copy);
            }
            return list;
        }

        /// <summary>Applies the operations if every container exists; the failure otherwise.</summary>
        internal Exception UpdateContainers(IEnumerable<ContainerUpdateOperation> operations)
        {
            foreach (ContainerUpdateOperation operation in operations)
            {
                if (!containers.ContainsKey(operation.ContainerId)) return new PublishSubscribeException("Container " + operation.ContainerId + " does not exist");
            }
            foreach (ContainerUpdateOperation operation in operations)
            {
                Collection<RealTimeAddress> members = containers[operation.ContainerId].AllowedSubscribers;
                foreach (string uri in operation.deleted)
                {
                    for (int i = members.Count - 1; i >= 0; i--)
                    {
                        if (string.Equals(members[i].Uri, uri, StringComparison.OrdinalIgnoreCase)) members.RemoveAt(i);
                    }
                }
                foreach (string uri in operation.added)
                {
                    bool present = false;
                    foreach (RealTimeAddress member in members) present |= string.Equals(member.Uri, uri, StringComparison.OrdinalIgnoreCase);
                    if (!present) members.Add(new RealTimeAddress(uri));
                }
            }
            foreach (LocalOwnerPresence owner in OwnerSubscriptions) owner.NotifyContainers(Containers());
            return null;
        }

        /// <summary>A user who starts watching becomes an unacknowledged subscriber.</summary>
        internal void AddWatcher(string uri)
        {
            if (Watchers.Exists(w => string.Equals(w.Id, uri, StringComparison.OrdinalIgnoreCase))) return;
            Subscriber subscriber = new Subscriber(uri, false);
            Watchers.Add(subscriber);
            foreach (LocalOwnerPresence owner in OwnerSubscriptions) owner.NotifySubscribers(new List<Subscriber> { subscriber });
        }

        internal Exception Acknowledge(string uri)
        {
            int index = Watchers.FindIndex(w => string.Equals(w.Id, uri, StringComparison.OrdinalIgnoreCase));
            if (index < 0) return new PublishSubscribeException(uri + " is not a subscriber of " + Uri);
            Subscriber subscriber = new Subscriber(Watchers[index].Id, true);
            Watchers[index] = subscriber;
            foreach (LocalOwnerPresence owner in OwnerSubscriptions) owner.NotifySubscribers(new List<Subscriber> { subscriber });
            return null;
        }

        private PresenceCategoryWithMetaData Category(string name, int containerId, long instanceId, string xml)
        {
            PresenceCategoryWithMetaData category = new PresenceCategoryWithMetaData(instanceId, containerId, new CustomPresenceCategory(name, xml));
            category.Version = version;
            category.PublishTime = publishTime;
            return category;
        }

        /// <summary>The last published category of that name (and state type), or null.</summary>
        private PresenceCategoryWithMetaData Latest(string name, string stateType)
        {
            PresenceCategoryWithMetaData latest = null;
            foreach (PresenceCategoryWithMetaData category in published)
            {
                if (category.Name == name && (stateType == null || StateType(category.Xml) == stateType)
                    && (latest == null || category.Version >= latest.Version)) latest = category;
            }
            return latest;
        }

        private static XmlDocument Parse(string xml)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            return document;
        }

        private static string StateType(string xml)
        {
            try
            {
                return Parse(xml).DocumentElement.GetAttribute("type", XsiNs);
            }
            catch (XmlException)
            {
                return null;
            }
        }

        private static string Availability(PresenceCategoryWithMetaData state)
        {
            XmlNodeList availability = Parse(state.Xml).GetElementsByTagName("availability", StateNs);
            return availability.Count > 0 ? availability[0].InnerText.Trim() : "0";
        }
    }
}
