/*
 * Checks a user's contact list operations against the contactGroup events sent for Alice. Users
 * starts a fresh connector, logs in the named users and waits for Alice's first contactGroup
 * event, the full list. Delta then fetches each later change by its deltaNumber, which counts from
 * 1 in request order. Group ids arrive as numbers in the deltas and are sent back as strings in
 * later requests. Other tests here follow presence subscriptions and show that bad group ids
 * change nothing.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace OCSConnector.Tests
{
    using Json = Dictionary<string, object>;

    public class ContactGroupTests
    {
        private static Connector Users(params string[] users)
        {
            Connector c = new Connector();
            c.Configure();
            // reqIds are 1, 2, … in argument order; bob logs in with availability 6500 and
            // everyone else with 3500. "alice" must be among the users, or the wait below fails.
            for (int i = 0; i < users.Length; i++) c.LoggedIn(users[i], i + 1, users[i] == "bob" ? 6500 : 3500);
            c.WaitEvent("contactGroup", Connector.Alice);
            return c;
        }

        /// <summary>The next delta of Alice's contact list, with its one contact or group.</summary>
        private static Json Delta(Connector c, int deltaNumber, string list)
        {
            // Requires a delta, not a full list, holding exactly one element in the given list;
            // Single throws on zero or several.
            Json delta = c.WaitEvent("contactGroup", Connector.Alice, e => (int)e["deltaNumber"] == deltaNumber);
            Assert.False((bool)delta["fullList"]);
            return ((IEnumerable)delta[list]).Cast<Json>().Single();
        }

        [Fact]
        public void GroupsAreAddedRenamedAndRemoved()
        {
            using (Connector c = Users("alice"))
            {
                c.Rtc("addGroup", new { sipUri = Connector.Alice, reqId = 2, groupName = "Friends" });
                Json added = Delta(c, 1, "groups");
                Assert.Equal("Add", added["operation"]);
                Assert.Equal("Friends", added["name"]);
                // The id is a number after deserialisation; ToString gives the string form the
                // request takes.
                c.Rtc("renameGroup", new { sipUri = Connector.Alice, reqId = 3, groupId = added["id"].ToString(), newName = "Team" });
                Json renamed = Delta(c, 2, "groups");
                Assert.Equal("Update", renamed["operation"]);
                Assert.Equal("Team", renamed["name"]);
                c.Rtc("removeGroup", new { sipUri = Connector.Alice, reqId = 4, groupId = added["id"].ToString() });
                Assert.Equal("Delete", Delta(c, 3, "groups")["operation"]);
            }
        }

        [Fact]
        public void ContactsAreAddedWithPresenceUpdatedAndRemoved()
        {
            using (Connector c = Users("alice", "bob"))
            {
                c.Rtc("addGroup", new { sipUri = Connector.Alice, reqId = 3, groupName = "Friends" });
                c.Rtc("addGroup", new { sipUri = Connector.Alice, reqId = 4, groupName = "Work" });
                // Two adds give deltas 1 and 2 in the order requested.
                string friends = Delta(c, 1, "groups")["id"].ToString(), work = Delta(c, 2, "groups")["id"].ToString();

                c.Rtc("addContact", new { sipUri = Connector.Alice, reqId = 5, contactUri = Connector.Bob, isSubscribed = true, groupIds = new[] { friends } });
                Json added = Delta(c, 3, "contacts");
                // A newly added contact has alertEnabled false.
                Assert.Equal(new object[] { "Add", Connector.Bob, false }, new[] { added["operation"], added["uri"], added["alertEnabled"] });
                // groupIds come back as ints, so the sent string is parsed to compare, for example
                // "1" against 1.
                Assert.Equal(new object[] { int.Parse(friends) }, ((IEnumerable)added["groupIds"]).Cast<object>());
                // The subscribed contact's presence is reported to Alice with the availability Bob
                // logged in with (6500).
                Json bob = ((IEnumerable)c.WaitEvent("userPresence", Connector.Alice)["users"]).Cast<Json>().Single();
                Assert.Equal(new object[] { Connector.Bob, 6500, "Bob Jones" }, new[] { bob["uri"], bob["userStateAvailability"], bob["displayName"] });

                // The new groupIds replace the old ones: afterwards only the Work group is listed.
                c.Rtc("updateContact", new { sipUri = Connector.Alice, reqId = 6, contactUri = Connector.Bob, isSubscribed = true, alertEnabled = true, groupIds = new[] { work } });
                Json updated = Delta(c, 4, "contacts");
                Assert.Equal(new object[] { "Update", true }, new[] { updated["operation"], updated["alertEnabled"] });
                Assert.Equal(new object[] { int.Parse(work) }, ((IEnumerable)updated["groupIds"]).Cast<object>());
                c.Rtc("removeContact", new { sipUri = Connector.Alice, reqId = 7, contactUri = Connector.Bob });
                Assert.Equal("Delete", Delta(c, 5, "contacts")["operation"]);
            }
        }

        [Fact]
        public void ContactListIsThereAgainAtTheNextLogin()
        {
            using (Connector c = Users("alice"))
            {
                c.Rtc("addGroup", new { sipUri = Connector.Alice, reqId = 2, groupName = "Friends" });
                // Carol is not logged in and is added unsubscribed; the group id is taken from
                // delta 1 inline.
                c.Rtc("addContact", new { sipUri = Connector.Alice, reqId = 3, contactUri = Connector.Carol, isSubscribed = false, groupIds = new[] { Delta(c, 1, "groups")["id"].ToString() } });
                Delta(c, 2, "contacts");
                c.Rtc("logout", new { sipUri = Connector.Alice, reqId = 4 });
                // A new reqId, so LoggedIn matches this login's event and not the first one.
                c.LoggedIn("alice", 5);
                // After the new login, the full list carries deltaNumber 2, the number of the last
                // delta before logout (group add, then contact add).
                Json full = c.WaitEvent("contactGroup", Connector.Alice, e => (bool)e["fullList"] && (int)e["deltaNumber"] == 2);
                Assert.Equal(Connector.Carol, ((IEnumerable)full["contacts"]).Cast<Json>().Single()["uri"]);
                Assert.Equal("Friends", ((IEnumerable)full["groups"]).Cast<Json>().Single()["name"]);
            }
        }

        [Fact]
        public void SubscribedPresenceIsNotifiedUntilUnsubscribed()
        {
            using (Connector c = Users("alice", "carol"))
            {
                c.Rtc("subscribePresence", new { sipUri = Connector.Alice, reqId = 3, userUri = Connector.Carol });
                c.WaitEvent("userPresence", Connector.Alice, e => Users(e).Contains(Connector.Carol));
                c.Rtc("publishBasicSelfPresence", new { sipUri = Connector.Carol, reqId = 4, availability = 9500, resetStatus = false });
                // The presence event for this change holds Carol alone, now at 9500.
                c.WaitEvent("userPresence", Connector.Alice, e => (int)((IEnumerable)e["users"]).Cast<Json>().Single()["userStateAvailability"] == 9500);
                c.Rtc("unsubscribePresence", new { sipUri = Connector.Alice, reqId = 5, userUri = Connector.Carol });
                // Counted after the unsubscribe has been answered.
                int count = c.Events("userPresence", Connector.Alice).Count;
                c.Rtc("publishBasicSelfPresence", new { sipUri = Connector.Carol, reqId = 6, availability = 6500, resetStatus = false });
                // Carol's own selfPresence shows the publish was handled. The 500 ms pause gives
                // any notification to Alice time to arrive before the count is compared.
                c.WaitEvent("selfPresence", Connector.Carol, e => (int)e["userStateAvailability"] == 6500);
                Thread.Sleep(500);
                Assert.Equal(count, c.Events("userPresence", Connector.Alice).Count);
            }
        }

        /// <summary>
        /// The sipUris of all users in one userPresence event.
        /// </summary>
        private static List<string> Users(Json userPresence)
        {
            return ((IEnumerable)userPresence["users"]).Cast<Json>().Select(u => (string)u["uri"]).ToList();
        }

        [Fact]
        public void GroupIdThatIsNotANumberOrDoesNotExistChangesNothing()
        {
            using (Connector c = Users("alice"))
            {
                // A group id that is not a number is refused in the reply. A removeGroup with "x"
                // and an addContact with an unknown id "42" get replies without an exception. The
                // failures show only as output lines, and no delta event follows any of them.
                Assert.Equal("MethodInvocationException", c.Rtc("addContact", new { sipUri = Connector.Alice, reqId = 2, contactUri = Connector.Bob, isSubscribed = false, groupIds = new[] { "x" } })["exceptionName"]);
                Assert.False(c.Rtc("removeGroup", new { sipUri = Connector.Alice, reqId = 3, groupId = "x" }).ContainsKey("exceptionName"));
                Assert.False(c.Rtc("addContact", new { sipUri = Connector.Alice, reqId = 4, contactUri = Connector.Bob, isSubscribed = false, groupIds = new[] { "42" } }).ContainsKey("exceptionName"));
                c.Rtc("renameGroup", new { sipUri = Connector.Alice, reqId = 5, groupId = "42", newName = "x" });
                c.WaitOutput(l => l.StartsWith("4Rename group for sip:alice@example.com failed"));
                c.WaitOutput(l => l.StartsWith("4Add contact for sip:alice@example.com failed"));
                Assert.Empty(c.Events("contactGroup", Connector.Alice).Where(e => !(bool)e["fullList"]));
            }
        }
    }
}
