/*
 * Exercises conferences in the connector with three users logged in: inviting several users into a
 * new conversation, adding a third user to a two-party call, and cases that fail or where a member
 * leaves. Each test builds a fresh connector, sends requests with Rtc and blocks with WaitEvent on
 * the events of one user, using a predicate where several events of the same name can arrive. Each
 * participant sees the conversation under an id of its own. So every check takes that id from the
 * participant's own callReceived event, or from the reply, and compares it with later events.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace OCSConnector.Tests
{
    using Json = Dictionary<string, object>;

    public class ConferenceTests
    {
        /// <summary>
        /// Configure runs before the logins, so every test starts with all three users present,
        /// each logged in with a distinct number.
        /// </summary>
        private static Connector AliceBobAndCarol()
        {
            Connector c = new Connector();
            c.Configure();
            c.LoggedIn("alice", 1);
            c.LoggedIn("bob", 2);
            c.LoggedIn("carol", 3);
            return c;
        }

        /// <summary>
        /// The participants list arrives as a non-generic enumerable of JSON objects, so it is cast
        /// before each entry's sipUri is read.
        /// </summary>
        private static List<string> Participants(Json callReceived)
        {
            return ((IEnumerable)callReceived["participants"]).Cast<Json>().Select(p => (string)p["sipUri"]).ToList();
        }

        [Fact]
        public void InvitingIntoANewConversationMakesAConferenceOfAll()
        {
            using (Connector c = AliceBobAndCarol())
            {
                // A null conversationId asks for a new conversation. The reply is checked at once,
                // before either invitee has answered.
                Json reply = c.Rtc("inviteParticipants", new { sipUri = Connector.Alice, reqId = 4, participants = new[] { Connector.Bob, Connector.Carol }, conversationId = (string)null });
                Assert.Equal(0, reply["conferenceState"]);
                Json bob = c.WaitEvent("callReceived", Connector.Bob);
                Json carol = c.WaitEvent("callReceived", Connector.Carol);
                Assert.True((bool)bob["isConference"] && (bool)carol["isConference"]);
                Assert.Contains(Connector.Alice, Participants(carol));
                // Alice gets a separate participantAdded for each joiner, so each one is matched
                // by its participantUri, whatever order they arrive in.
                c.WaitEvent("participantAdded", Connector.Alice, e => (string)e["participantUri"] == Connector.Bob);
                c.WaitEvent("participantAdded", Connector.Alice, e => (string)e["participantUri"] == Connector.Carol);

                // With empty recipients, the message goes to the whole conference. Each receiver's
                // event must carry the id from that receiver's own callReceived, not Alice's id.
                c.Rtc("sendMessage", new { sipUri = Connector.Alice, reqId = 5, recipients = new string[0], conversationId = reply["conversationId"], message = "all" });
                Assert.Equal(bob["conversationId"], c.WaitEvent("messageReceived", Connector.Bob)["conversationId"]);
                Assert.Equal(carol["conversationId"], c.WaitEvent("messageReceived", Connector.Carol)["conversationId"]);
            }
        }

        [Fact]
        public void InvitingIntoATwoPartyConversationEscalatesIt()
        {
            using (Connector c = AliceBobAndCarol())
            {
                // As used below, call[0] is Alice's id for the conversation and call[1] is Bob's.
                string[] call = c.Call(Connector.Alice, Connector.Bob, "hi");
                c.Rtc("inviteParticipants", new { sipUri = Connector.Alice, reqId = 4, participants = new[] { Connector.Carol }, conversationId = call[0] });
                // Bob's existing conversation, under his own id, is escalated rather than
                // replaced, and Carol joins seeing both earlier members.
                c.WaitEvent("conversationEscalated", Connector.Bob, e => (string)e["conversationId"] == call[1]);
                Json carol = c.WaitEvent("callReceived", Connector.Carol);
                Assert.True((bool)carol["isConference"]);
                Assert.Equal(new[] { Connector.Alice, Connector.Bob }, Participants(carol).OrderBy(p => p));

                // A message from the new member reaches both earlier members, and Bob, still using
                // his two-party id, reaches Carol.
                c.Rtc("sendMessage", new { sipUri = Connector.Carol, reqId = 5, recipients = new string[0], conversationId = carol["conversationId"], message = "from carol" });
                c.WaitEvent("messageReceived", Connector.Alice, e => (string)e["message"] == "from carol");
                c.WaitEvent("messageReceived", Connector.Bob, e => (string)e["message"] == "from carol");
                c.Rtc("sendMessage", new { sipUri = Connector.Bob, reqId = 6, recipients = new string[0], conversationId = call[1], message = "from bob" });
                c.WaitEvent("messageReceived", Connector.Carol, e => (string)e["message"] == "from bob");
            }
        }

        [Fact]
        public void UnknownConversationAbsentInviteeAndLeavingMember()
        {
            using (Connector c = AliceBobAndCarol())
            {
                // An unknown conversation id gives a reply that names the exception instead of an
                // error event.
                Assert.Equal("InvalidConversationException", c.Rtc("inviteParticipants", new { sipUri = Connector.Alice, reqId = 4, participants = new[] { Connector.Bob }, conversationId = "nope" })["exceptionName"]);
                // An unregistered invitee among the others does not stop Bob and Carol from
                // getting the call. Its failure is seen only as an output line that names it.
                Json reply = c.Rtc("inviteParticipants", new { sipUri = Connector.Alice, reqId = 5, participants = new[] { "sip:dave@example.com", Connector.Bob, Connector.Carol }, conversationId = (string)null });
                c.WaitEvent("callReceived", Connector.Bob);
                Json carol = c.WaitEvent("callReceived", Connector.Carol);
                c.WaitOutput(l => l.StartsWith("4Invite participants to conversation") && l.Contains("failed") && l.Contains("sip:dave@example.com"));

                // When Carol ends her side, the two remaining members are told of her removal, and
                // the conference keeps carrying messages between them.
                c.Rtc("endConversation", new { sipUri = Connector.Carol, reqId = 6, conversationId = carol["conversationId"] });
                c.WaitEvent("participantRemoved", Connector.Alice, e => (string)e["participantUri"] == Connector.Carol);
                c.WaitEvent("participantRemoved", Connector.Bob, e => (string)e["participantUri"] == Connector.Carol);
                c.Rtc("sendMessage", new { sipUri = Connector.Alice, reqId = 7, recipients = new string[0], conversationId = reply["conversationId"], message = "still here" });
                c.WaitEvent("messageReceived", Connector.Bob, e => (string)e["message"] == "still here");
            }
        }
    }
}
