/*
 * Exercises presence requests sent through the Connector helper: publishing a user's own presence
 * and machine state, changing access levels, acknowledging subscribers, and sending requests for a
 * user who is not logged in. Most tests start from BobWatchingAlice, send an Rtc request, then
 * wait for an event for one user that matches a predicate. Where the same kind of event can arrive
 * more than once, a test first records a position or count in Events, so that a later wait matches
 * only newer events.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace OCSConnector.Tests
{
    using Json = Dictionary<string, object>;

    public class PresenceTests
    {
        /// <summary>Alice and Bob logged in, Bob watching Alice.</summary>
        private static Connector BobWatchingAlice()
        {
            Connector c = new Connector();
            c.Configure();
            c.LoggedIn("alice", 1);
            c.LoggedIn("bob", 2);
            c.Rtc("subscribePresence", new { sipUri = Connector.Bob, reqId = 3, userUri = Connector.Alice });
            // Returning only after Bob's first userPresence means every test starts with the
            // subscription already delivering.
            c.WaitEvent("userPresence", Connector.Bob);
            return c;
        }

        private static Json Alice(Json userPresence)
        {
            // Single fails the test if Alice is missing from the users list or appears twice.
            return ((IEnumerable)userPresence["users"]).Cast<Json>().Single(u => (string)u["uri"] == Connector.Alice);
        }

        [Fact]
        public void BasicSelfPresenceReachesTheOwnerAndTheWatchersAndResetFallsBackToTheMachineState()
        {
            using (Connector c = BobWatchingAlice())
            {
                c.Rtc("publishBasicSelfPresence", new { sipUri = Connector.Alice, reqId = 4, availability = 6500, activity = "In a meeting", note = "back at 3", resetStatus = false });
                Json self = c.WaitEvent("selfPresence", Connector.Alice, e => (int)e["userStateAvailability"] == 6500);
                Assert.Equal(new object[] { "In a meeting", "back at 3" }, new[] { self["customActivity"], self["personalNote"] });
                // The same publish must also reach the watcher, seen through Bob's view of Alice.
                Json watched = Alice(c.WaitEvent("userPresence", Connector.Bob, e => (int)Alice(e)["userStateAvailability"] == 6500));
                Assert.Equal(new object[] { "In a meeting", "back at 3" }, new[] { watched["customActivity"], watched["personalNote"] });

                c.Rtc("publishBasicSelfPresence", new { sipUri = Connector.Alice, reqId = 5, availability = 0, resetStatus = true });
                // IndexOf matches by reference, so this is the position of the exact event
                // received above; the next wait accepts only a later event, which after the reset
                // must carry 3500 and no custom activity.
                int manual = c.Events("selfPresence", Connector.Alice).IndexOf(self);
                c.WaitEvent("selfPresence", Connector.Alice, e => c.Events("selfPresence", Connector.Alice).IndexOf(e) > manual && (int)e["userStateAvailability"] == 3500 && e["customActivity"] == null);
                int published = c.Events("selfPresence", Connector.Alice).Count;
                // A non-reset publish with availability 0 must produce no selfPresence at all,
                // checked by the count staying the same after 500 ms.
                c.Rtc("publishBasicSelfPresence", new { sipUri = Connector.Alice, reqId = 6, availability = 0, resetStatus = false });
                Thread.Sleep(500);
                Assert.Equal(published, c.Events("selfPresence", Connector.Alice).Count);
            }
        }

        [Fact]
        public void MachineStateGivesTheWatchersTheLocation()
        {
            using (Connector c = BobWatchingAlice())
            {
                c.Rtc("publishMachineState", new { sipUri = Connector.Alice, reqId = 4, availability = 3500, location = "home" });
                // The location is sent as "home", but watchers must see "Home".
                c.WaitEvent("userPresence", Connector.Bob, e => (string)Alice(e)["location"] == "Home");
            }
        }

        [Fact]
        public void AccessLevelChangesMoveTheContactBetweenContainers()
        {
            using (Connector c = BobWatchingAlice())
            {
                c.Rtc("changeAccessLevel", new { sipUri = Connector.Alice, reqId = 4, contactUri = Connector.Bob, oldAccessLevel = -1, newAccessLevel = 200 });
                c.WaitEvent("containers", Connector.Alice, e => Members(e, 200).Contains(Connector.Bob));
                c.Rtc("changeAccessLevel", new { sipUri = Connector.Alice, reqId = 5, contactUri = Connector.Bob, oldAccessLevel = 200, newAccessLevel = 300 });
                c.WaitEvent("containers", Connector.Alice, e => Members(e, 300).Contains(Connector.Bob) && !Members(e, 200).Contains(Connector.Bob));
                // This is the event count before the last change, so index moved is the first
                // event that change can produce, and the wait below skips earlier events that
                // already lacked Bob.
                int moved = c.Events("containers", Connector.Alice).Count;
                c.Rtc("changeAccessLevel", new { sipUri = Connector.Alice, reqId = 6, contactUri = Connector.Bob, oldAccessLevel = 300, newAccessLevel = -1 });
                c.WaitEvent("containers", Connector.Alice, e => c.Events("containers", Connector.Alice).IndexOf(e) >= moved && !Members(e, 300).Contains(Connector.Bob) && !Members(e, 200).Contains(Connector.Bob));
            }
        }

        [Fact]
        public void PresenceRequestsForAUserWhoIsNotLoggedInGetTheNormalReply()
        {
            using (Connector c = new Connector())
            {
                c.Configure();
                // Each reply only has to come back without an exceptionName key, even though Alice
                // never logged in.
                Assert.DoesNotContain("exceptionName", c.Rtc("changeAccessLevel", new { sipUri = Connector.Alice, reqId = 1, contactUri = Connector.Bob, oldAccessLevel = -1, newAccessLevel = 200 }).Keys);
                Assert.DoesNotContain("exceptionName", c.Rtc("acknowledgeSubscriber", new { sipUri = Connector.Alice, reqId = 2, contactId = Connector.Bob }).Keys);
                Assert.DoesNotContain("exceptionName", c.Rtc("publishMachineState", new { sipUri = Connector.Alice, reqId = 3, availability = 3500 }).Keys);
                Assert.DoesNotContain("exceptionName", c.Rtc("publishBasicSelfPresence", new { sipUri = Connector.Alice, reqId = 4, availability = 3500, resetStatus = false }).Keys);
            }
        }

        private static List<string> Members(Json containers, int id)
        {
            // Single picks the one container with the given id and fails if it is absent or
            // duplicated; its members are returned as strings.
            return ((IEnumerable)((IEnumerable)containers["containers"]).Cast<Json>().Single(k => (int)k["id"] == id)["members"]).Cast<string>().ToList();
        }

        [Fact]
        public void NewWatcherIsASubscriberUntilAcknowledged()
        {
            using (Connector c = BobWatchingAlice())
            {
                // There is exactly one subscriber, Bob, and he stays unacknowledged until the
                // request below.
                Json pending = ((IEnumerable)c.WaitEvent("subscribers", Connector.Alice)["subscribers"]).Cast<Json>().Single();
                Assert.Equal(new object[] { Connector.Bob, false }, new[] { pending["contactUri"], pending["isAcknowledged"] });
                c.Rtc("acknowledgeSubscriber", new { sipUri = Connector.Alice, reqId = 4, contactId = Connector.Bob });
                c.WaitEvent("subscribers", Connector.Alice, e => (bool)((IEnumerable)e["subscribers"]).Cast<Json>().Single()["isAcknowledged"]);
                c.Rtc("acknowledgeSubscriber", new { sipUri = Connector.Alice, reqId = 5, contactId = Connector.Carol });
                // Carol never subscribed, so acknowledging her fails, and the test sees that only
                // as a logged PublishSubscribeException line.
                c.WaitOutput(l => l.StartsWith("6Acknowledge subscriber for sip:alice@example.com failed: Microsoft.Rtc.Signaling.PublishSubscribeException"));
            }
        }
    }
}
