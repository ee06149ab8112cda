// Stand-in for UCMA (see Server.cs): the user's contact list (contacts and groups), which the
// server keeps for the process's life, so it is there again at the next login.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;

namespace Microsoft.Rtc.Collaboration.ContactsGroups
{
    public class Contact
    {
        internal Contact(string uri) { Uri = uri; }

        public string Uri { get; private set; }
        public bool IsSubscribed { get; set; }
        public string ContactExtension { get; set; }
        public int[] GroupIds { get; set; }

        internal Contact Copy()
        {
            Contact copy = new Contact(Uri);
            copy.IsSubscribed = IsSubscribed;
            copy.ContactExtension = ContactExtension;
            copy.GroupIds = (int[])GroupIds.Clone();
            return copy;
        }
    }

    public class Group
    {
        internal Group(int groupId) { GroupId = groupId; }

        public int GroupId { get; private set; }
        public string Name { get; set; }
        public string GroupData { get; set; }

        internal Group Copy()
        {
            Group copy = new Group(GroupId);
            copy.Name = Name;
            copy.GroupData = GroupData;
            return copy;
        }
    }

    public class NotificationItem<T> where T : class
    {
        internal NotificationItem(PublishOperation operation, T item)
        {
            Operation = operation;
            Item = item;
        }

        public PublishOperation Operation { get; private set; }
        public T Item { get; private set; }
    }

    public class ContactGroupNotificationEventArgs : EventArgs
    {
        internal ContactGroupNotificationEventArgs(bool isFullNotification, int deltaNumber, List<NotificationItem<Contact>> contacts, List<NotificationItem<Group>> groups)
        {
            IsFullNotification = isFullNotification;
            DeltaNumber = deltaNumber;
            Contacts = new ReadOnlyCollection<NotificationItem<Contact>>(contacts);
            Groups = new ReadOnlyCollection<NotificationItem<Group>>(groups);
        }

        public bool IsFullNotification { get; private set; }
        public int DeltaNumber { get; private set; }
        public ReadOnlyCollection<NotificationItem<Contact>> Contacts { get; private set; }
        public ReadOnlyCollection<NotificationItem<Group>> Groups { get; private set; }
    }

    /// <summary>
    /// The endpoint's access to its owner's contact list. A subscription gets the full list, then
    /// each change as a delta with a rising delta number. Operations on an unknown group or
    /// contact fail in their End call.
    /// </summary>
    public class ContactGroupServices
    {
        internal ContactGroupServices(UserEndpoint endpoint) { SubscriberEndpoint = endpoint; }

        public UserEndpoint SubscriberEndpoint { get; private set; }

        public event EventHandler<ContactGroupNotificationEventArgs> NotificationReceived;

        private ContactList List { get { return Server.GetPresentity(SubscriberEndpoint.OwnerUri).ContactList; } }

        public IAsyncResult BeginSubscribe(AsyncCallback callback, object state)
        {
            lock (Server.Sync)
            {
                SubscriberEndpoint.CheckEstablished();
                ContactList list = List;
                if (!list.Subscriptions.Contains(this)) list.Subscriptions.Add(this);
                List<NotificationItem<Contact>> contacts = new List<NotificationItem<Contact>>();
                foreach (Contact contact in list.Contacts) contacts.Add(new NotificationItem<Contact>(PublishOperation.Add, contact.Copy()));
                List<NotificationItem<Group>> groups = new List<NotificationItem<Group>>();
                foreach (Group group in list.Groups.Values) groups.Add(new NotificationItem<Group>(PublishOperation.Add, group.Copy()));
                Notify(new ContactGroupNotificationEventArgs(true, list.DeltaNumber, contacts, groups));
                return new Operation(callback, state).Complete();
            }
        }

        public void EndSubscribe(IAsyncResult result) { Operation.End(result); }

        public IAsyncResult BeginUnsubscribe(AsyncCallback callback, object state)
        {
            lock (Server.Sync) List.Subscriptions.Remove(this);
            return new Operation(callback, state).Complete();
        }

        public void EndUnsubscribe(IAsyncResult result) { Operation.End(result); }

        /// <summary>
        /// The name and contactData arguments are not stored in this stub; its Contact keeps only
        /// the URI, subscription flag, extension and group ids, unlike UCMA's Contact, which also
        /// carries a name and contact data.
        /// </summary>
        public IAsyncResult BeginAddContact(string contactUri, string name, bool isSubscribed, string contactExtension, string contactData, int[] groupIds, AsyncCallback callback, object state)
        {
            return Run(callback, state, list =>
            {
                Presentity.CheckUri(contactUri);
                if (list.Find(contactUri) != null) throw new PublishSubscribeException(contactUri + " is already a contact");
                list.CheckGroups(groupIds);
                Contact contact = new Contact(contactUri);
                contact.IsSubscribed = isSubscribed;
                contact.ContactExtension = contactExtension ?? "";
                contact.GroupIds = groupIds == null ? new int[0] : (int[])groupIds.Clone();
                list.Contacts.Add(contact);
                list.Changed(contact, PublishOperation.Add);
                return null;
            });
        }

        public void EndAddContact(IAsyncResult result) { Operation.End(result); }

        public IAsyncResult BeginGetCachedContact(string contactUri, AsyncCallback callback, object state)
        {
            return Run(callback, state, list => list.Get(contactUri).Copy());
        }

        public Contact EndGetCachedContact(IAsyncResult result) { return (Contact)Operation.End(result); }

        public IAsyncResult BeginUpdateContact(Contact contact, AsyncCallback callback, object state)
        {
            return Run(callback, state, list =>
            {
                Contact stored = list.Get(contact.Uri);
                list.CheckGroups(contact.GroupIds);
                stored.IsSubscribed = contact.IsSubscribed;
                stored.ContactExtension = contact.ContactExtension ?? "";
                stored.GroupIds = contact.GroupIds == null ? new int[0] : (int[])contact.GroupIds.Clone();
                list.Changed(stored, PublishOperation.Update);
                return null;
            });
        }

        public void EndUpdateContact(IAsyncResult result) { Operation.End(result); }

        public IAsyncResult BeginDeleteContact(string contactUri, AsyncCallback callback, object state)
        {
            return Run(callback, state, list =>
            {
                Contact stored = list.Get(contactUri);
                list.Contacts.Remove(stored);
                list.Changed(stored, PublishOperation.Delete);
                return null;
            });
        }

        public void EndDeleteContact(IAsyncResult result) { Operation.End(result); }

        public IAsyncResult BeginAddGroup(string name, string groupData, AsyncCallback callback, object state)
        {
            return Run(callback, state, list =>
            {
                foreach (Group existing in list.Groups.Values)
                {
                    if (string.Equals(existing.Name, name, StringComparison.OrdinalIgnoreCase)) throw new PublishSubscribeException("A group named " + name + " exists");
                }
                Group group = new Group(list.NextGroupId++);
                group.Name = name;
                group.GroupData = groupData;
                list.Groups.Add(group.GroupId, group);
                list.Changed(group, PublishOperation.Add);
                return null;
            });
        }

        public void EndAddGroup(IAsyncResult result) { Operation.End(result); }

        public IAsyncResult BeginGetCachedGroup(int groupId, AsyncCallback callback, object state)
        {
            return Run(callback, state, list => list.GetGroup(groupId).Copy());
        }

        public Group EndGetCachedGroup(IAsyncResult result) { return (Group)Operation.End(result); }

        public IAsyncResult BeginUpdateGroup(Group group, AsyncCallback callback, object state)
        {
            return Run(callback, state, list =>
            {
                Group stored = list.GetGroup(group.GroupId);
                stored.Name = group.Name;
                stored.GroupData = group.GroupData;
                list.Changed(stored, PublishOperation.Update);
                return null;
            });
        }

        public void EndUpdateGroup(IAsyncResult result) { Operation.End(result); }

        public IAsyncResult BeginDeleteGroup(int groupId, AsyncCallback callback, object state)
        {
            return Run(callback, state, list =>
            {
                Group stored = list.GetGroup(groupId);
                list.Groups.Remove(groupId);
                list.Changed(stored, PublishOperation.Delete);
                return null;
            });
        }

        public void EndDeleteGroup(IAsyncResult result) { Operation.End(result); }

        internal void Notify(ContactGroupNotificationEventArgs args)
        {
            Dispatcher.Raise(() => NotificationReceived, this, args);
        }

        /// <summary>Runs an operation on the owner's list; a PublishSubscribeException fails it.</summary>
        private IAsyncResult Run(AsyncCallback callback, object state, Func<ContactList, object> operation)
        {
            // Every contact and group operation completes at once under the server lock against
            // the in-process list, with no round trip to a server as in UCMA. A
            // PublishSubscribeException still reaches the caller only through the End call.
            lock (Server.Sync)
            {
                SubscriberEndpoint.CheckEstablished();
                Operation result = new Operation(callback, state);
                try
                {
                    return result.Complete(operation(List));
                }
                catch (PublishSubscribeException e)
                {
                    return result.Complete(null, e);
                }
            }
        }
    }
}

namespace Microsoft.Rtc.Collaboration
{
    using Microsoft.Rtc.Collaboration.ContactsGroups;
    using Microsoft.Rtc.Collaboration.Presence;
    using Microsoft.Rtc.Signaling;

    internal class ContactList
    {
        internal readonly List<Contact> Contacts = new List<Contact>();
        internal readonly SortedDictionary<int, Group> Groups = new SortedDictionary<int, Group>();
        internal readonly List<ContactGroupServices> Subscriptions = new List<ContactGroupServices>();
        internal int NextGroupId = 1;
        internal int DeltaNumber;

        internal Contact Find(string uri)
        {
            return Contacts.Find(c => string.Equals(c.Uri, uri, StringComparison.OrdinalIgnoreCase));
        }

        internal Contact Get(string uri)
        {
            Contact contact = Find(uri);
            if (contact == null) throw new PublishSubscribeException(uri + " is not a contact");
            return contact;
        }

        internal Group GetGroup(int groupId)
        {
            Group group;
            if (!Groups.TryGetValue(groupId, out group)) throw new PublishSubscribeException("Group " + groupId + " does not exist");
            return group;
        }

        internal void CheckGroups(int[] groupIds)
        {
            if (groupIds != null) foreach (int groupId in groupIds) GetGroup(groupId);
        }

        internal void Changed(Contact contact, PublishOperation operation)
        {
            Notify(new List<NotificationItem<Contact>> { new NotificationItem<Contact>(operation, contact.Copy()) }, new List<NotificationItem<Group>>());
        }

        internal void Changed(Group group, PublishOperation operation)
        {
            Notify(new List<NotificationItem<Contact>>(), new List<NotificationItem<Group>> { new NotificationItem<Group>(operation, group.Copy()) });
        }

        private void Notify(List<NotificationItem<Contact>> contacts, List<NotificationItem<Group>> groups)
        {
            DeltaNumber++;
            foreach (ContactGroupServices subscription in Subscriptions)
            {
                subscription.Notify(new ContactGroupNotificationEventArgs(false, DeltaNumber, contacts, groups));
            }
        }
    }
}
