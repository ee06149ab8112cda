/*
 * Tests instant messaging between Alice and Bob, logged in by AliceAndBob with reqIds 1 and 2. The
 * first sendMessage creates a conversation and returns its id, and the callee gets callReceived
 * with that message as the toast. Messages only become messageReceived events after the callee
 * accepts. Each side has its own conversation id: the caller's comes from the sendMessage reply
 * and the callee's from callReceived. Every later request must use the id of the side that sends
 * it.
 */
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace OCSConnector.Tests
{
    using Json = Dictionary<string, object>;

    public class MessagingTests
    {
        private static Connector AliceAndBob()
        {
            Connector c = new Connector();
            c.Configure();
            c.LoggedIn("alice", 1);
            c.LoggedIn("bob", 2);
            return c;
        }

        [Fact]
        public void FirstMessageRingsTheCalleeAndArrivesWhenAccepted()
        {
            using (Connector c = AliceAndBob())
            {
                // A null conversationId asks for a new conversation.
                Json reply = c.Rtc("sendMessage", new { sipUri = Connector.Alice, reqId = 3, recipients = new[] { Connector.Bob }, conversationId = (string)null, message = "hello bob" });
                string conversation = (string)reply["conversationId"];
                Assert.False(string.IsNullOrEmpty(conversation));
                Json call = c.WaitEvent("callReceived", Connector.Bob);
                Assert.Equal(Connector.Alice, call["inviterSipUri"]);
                Assert.Equal("Alice Smith", call["inviterDisplayName"]);
                Assert.Equal("hello bob", call["toast"]);
                // Until Bob accepts, the first message is only in the toast.
                Assert.Empty(c.Events("messageReceived"));

                c.Rtc("acceptImCall", new { sipUri = Connector.Bob, reqId = 4, conversationId = call["conversationId"], autoAccept = false });
                Json message = c.WaitEvent("messageReceived", Connector.Bob);
                Assert.Equal("hello bob", message["message"]);
                Assert.Equal(Connector.Alice, message["senderUri"]);
                c.WaitEvent("callState", Connector.Alice, e => (string)e["conversationId"] == conversation && (string)e["state"] == "ESTABLISHED");
            }
        }

        [Fact]
        public void MessagesFlowBothWaysAndWaitWhileTheCallIsEstablishing()
        {
            using (Connector c = AliceAndBob())
            {
                string conversation = (string)c.Rtc("sendMessage", new { sipUri = Connector.Alice, reqId = 3, recipients = new[] { Connector.Bob }, conversationId = (string)null, message = "one" })["conversationId"];
                Json call = c.WaitEvent("callReceived", Connector.Bob);
                // A message sent while the call is still establishing gets an empty conversationId
                // and is reported back as pendingSendMessage.
                Assert.Equal("", c.Rtc("sendMessage", new { sipUri = Connector.Alice, reqId = 4, recipients = new[] { Connector.Bob }, conversationId = conversation, message = "two" })["conversationId"]);
                Assert.Equal("two", c.WaitEvent("pendingSendMessage", Connector.Alice)["message"]);

                c.Rtc("acceptImCall", new { sipUri = Connector.Bob, reqId = 5, conversationId = call["conversationId"], autoAccept = false });
                c.WaitEvent("callState", Connector.Alice, e => (string)e["state"] == "ESTABLISHED");
                c.Rtc("sendMessage", new { sipUri = Connector.Alice, reqId = 6, recipients = new[] { Connector.Bob }, conversationId = conversation, message = "three" });
                c.WaitEvent("messageReceived", Connector.Bob, e => (string)e["message"] == "three");
                // Bob replies in his own conversation id, and Alice's event names him as sender.
                c.Rtc("sendMessage", new { sipUri = Connector.Bob, reqId = 7, recipients = new[] { Connector.Alice }, conversationId = call["conversationId"], message = "four" });
                Assert.Equal("Bob Jones", c.WaitEvent("messageReceived", Connector.Alice, e => (string)e["message"] == "four")["senderName"]);
            }
        }

        [Fact]
        public void ComposingStateReachesTheOtherSide()
        {
            using (Connector c = AliceAndBob())
            {
                // Call returns the caller's id first and the callee's second.
                string[] call = c.Call(Connector.Alice, Connector.Bob, "hi");
                c.Rtc("notifyComposing", new { sipUri = Connector.Alice, reqId = 3, conversationId = call[0], typing = true });
                c.WaitEvent("composingState", Connector.Bob, e => (bool)e["typing"] && (string)e["contactUri"] == Connector.Alice);
                // An unknown conversation id is refused, yet the reply still echoes reqId 5.
                Json unknown = c.Rtc("notifyComposing", new { sipUri = Connector.Alice, reqId = 5, conversationId = "nope", typing = true });
                Assert.Equal("InvalidConversationException", unknown["exceptionName"]);
                Assert.Equal(5, unknown["reqId"]);
            }
        }

        [Fact]
        public void EndConversationEndsBothSides()
        {
            using (Connector c = AliceAndBob())
            {
                string[] call = c.Call(Connector.Alice, Connector.Bob, "hi");
                Assert.False(c.Rtc("endConversation", new { sipUri = Connector.Alice, reqId = 3, conversationId = call[0] }).ContainsKey("exceptionName"));
                // Bob's side ends under his own id.
                c.WaitEvent("callState", Connector.Bob, e => (string)e["conversationId"] == call[1] && (string)e["state"] == "TERMINATED");
                // After a short pause, both ids are unknown, on either side.
                Thread.Sleep(500);
                Assert.Equal("InvalidConversationException", c.Rtc("endConversation", new { sipUri = Connector.Alice, reqId = 4, conversationId = call[0] })["exceptionName"]);
                Assert.Equal("InvalidConversationException", c.Rtc("endConversation", new { sipUri = Connector.Bob, reqId = 5, conversationId = call[1] })["exceptionName"]);
            }
        }

        [Fact]
        public void MessageToAUserWhoIsNotLoggedInFailsAndAnEmptySenderIsRefused()
        {
            using (Connector c = AliceAndBob())
            {
                // The reply still carries a new conversation id; the failure arrives later as
                // callFailed with the same id and reqId, and "480" in its text.
                string conversation = (string)c.Rtc("sendMessage", new { sipUri = Connector.Alice, reqId = 3, recipients = new[] { Connector.Carol }, conversationId = (string)null, message = "hi" })["conversationId"];
                Json failed = c.WaitEvent("callFailed", Connector.Alice);
                Assert.Equal(conversation, failed["conversationId"]);
                Assert.Equal(3, failed["reqId"]);
                Assert.Contains("480", (string)failed["errorText"]);
                // An empty sender sipUri is refused with NotSupportedException.
                Assert.Equal("NotSupportedException", c.Rtc("sendMessage", new { sipUri = "", reqId = 4, recipients = new[] { Connector.Bob }, conversationId = (string)null, message = "x" })["exceptionName"]);
            }
        }
    }
}
