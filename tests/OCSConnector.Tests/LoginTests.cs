/*
 * Covers logging in and out. It checks what a successful login reports, refusals for bad
 * credentials, a repeated login and logout with or without ending conversations. It also covers an
 * endpoint ended by the server, the server version check and the order of shutdown steps. Two
 * tests pass an environment variable to the process to change the server side's behaviour for that
 * run, as their assertions show.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace OCSConnector.Tests
{
    using Json = Dictionary<string, object>;

    public class LoginTests
    {
        [Fact]
        public void LoginEstablishesTheEndpointAndReportsItsPresenceContainersAndContacts()
        {
            using (Connector c = new Connector())
            {
                c.Configure();
                // The reply echoes reqId 7, and the availability given here comes back in
                // selfPresence.
                Json reply = c.Login("alice", 7, 6500);
                Assert.Equal(7, reply["reqId"]);
                Assert.False(reply.ContainsKey("exceptionName"));
                Assert.Equal("Alice Smith", c.WaitEvent("endpointEstablished", Connector.Alice)["displayName"]);
                c.WaitEvent("selfPresence", Connector.Alice, e => (int)e["userStateAvailability"] == 6500);
                Assert.Equal(200, c.WaitEvent("containers", Connector.Alice)["defaultSameEnterpriseContainer"]);
                Assert.True((bool)c.WaitEvent("contactGroup", Connector.Alice)["fullList"]);
            }
        }

        [Fact]
        public void LoginIsRefusedForAWrongPasswordAndASipAddressThatIsNotTheUsers()
        {
            using (Connector c = new Connector())
            {
                c.Configure();
                // Both refusals use errorCode 11 and differ only in errorText, and neither
                // establishes an endpoint.
                Json refused = c.Login("alice", 1, password: "bad");
                Assert.Equal(11, refused["errorCode"]);
                Assert.Equal("User is not an authorized Active Directory user", refused["errorText"]);
                refused = c.Login("alice", 2, sipUri: Connector.Bob);
                Assert.Equal(11, refused["errorCode"]);
                Assert.Equal("Couldn't find user in Active Directory", refused["errorText"]);
                Assert.Empty(c.Events("endpointEstablished"));
            }
        }

        [Fact]
        public void SecondLoginReplacesTheEndpointWithoutTerminationEvent()
        {
            using (Connector c = new Connector())
            {
                c.Configure();
                c.LoggedIn("alice", 1);
                // The second login for the same user uses a new reqId. The 500 ms pause lets any
                // endpointTerminated arrive before the check that none did.
                c.LoggedIn("alice", 2);
                Thread.Sleep(500);
                Assert.Empty(c.Events("endpointTerminated"));
                c.Rtc("getSelfPresence", new { sipUri = Connector.Alice, reqId = 3 });
                // After the replacement, presence reports no display name and the default
                // availability 3500.
                c.WaitEvent("selfPresence", Connector.Alice, e => e["displayName"] == null && (int)e["userStateAvailability"] == 3500);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LogoutRemovesTheUserAndHerConversationsWithOrWithoutTheOption(bool terminateConversations)
        {
            using (Connector c = new Connector())
            {
                // Both option values must lead to the same observable result below.
                c.Configure(new Json { { "ocsTerminateConversationsOnLogout", terminateConversations } });
                c.LoggedIn("alice", 1);
                c.LoggedIn("bob", 2);
                string conversation = (string)c.Rtc("sendMessage", new { sipUri = Connector.Alice, reqId = 3, recipients = new[] { Connector.Bob }, conversationId = (string)null, message = "hi" })["conversationId"];
                c.WaitEvent("callReceived", Connector.Bob);

                Assert.False(c.Rtc("logout", new { sipUri = Connector.Alice, reqId = 4 }).ContainsKey("exceptionName"));
                // Bob's side of the conversation ends in both cases.
                c.WaitEvent("callState", Connector.Bob, e => (string)e["state"] == "TERMINATED");
                Assert.Equal("InvalidConversationException", c.Rtc("endConversation", new { sipUri = Connector.Alice, reqId = 5, conversationId = conversation })["exceptionName"]);
                // A getSelfPresence for a logged-out user must produce no new event within one
                // second.
                int selfPresence = c.Events("selfPresence", Connector.Alice).Count;
                c.Rtc("getSelfPresence", new { sipUri = Connector.Alice, reqId = 6 });
                Thread.Sleep(1000);
                Assert.Equal(selfPresence, c.Events("selfPresence", Connector.Alice).Count);
                Assert.Empty(c.Events("endpointTerminated"));
            }
        }

        [Fact]
        public void EndpointEndedByTheServerIsReported()
        {
            // The variable is set to 1 for the whole process; once the endpoint has ended, logout
            // answers with errorCode 40.
            using (Connector c = new Connector(env: "UCMA_STANDIN_REGISTRATION_SECONDS=1"))
            {
                c.Configure();
                c.LoggedIn("alice", 1);
                c.WaitEvent("endpointTerminated", Connector.Alice);
                Assert.Equal(40, c.Rtc("logout", new { sipUri = Connector.Alice, reqId = 2 })["errorCode"]);
            }
        }

        [Theory]
        [InlineData("RTC/2.0.6362 LCS", 4, false)]
        [InlineData("RTC/5.0.8308.0 Lync 2013", 5, true)]
        public void OnlyASupportedServerVersionEstablishesTheEndpoint(string server, int imsubtype, bool supported)
        {
            using (Connector c = new Connector(env: "UCMA_STANDIN_SERVER=" + server))
            {
                // Each case configures the imsubtype that goes with its server string.
                c.Configure(new Json { { "imsubtype", imsubtype } });
                c.Login("alice", 1);
                if (supported)
                {
                    c.WaitEvent("endpointEstablished", Connector.Alice);
                }
                else
                {
                    // The unsupported server gives endpointFailed with errorCode 80 and never
                    // endpointEstablished.
                    Assert.Equal(80, c.WaitEvent("endpointFailed", Connector.Alice)["errorCode"]);
                    Assert.Empty(c.Events("endpointEstablished"));
                }
            }
        }

        [Fact]
        public void StopTerminatesTheConversationsThenTheEndpoints()
        {
            using (Connector c = new Connector())
            {
                c.Configure(new Json { { "ocsTerminateConversationsOnShutdown", true } });
                c.LoggedIn("alice", 1);
                c.LoggedIn("bob", 2);
                c.Rtc("sendMessage", new { sipUri = Connector.Alice, reqId = 3, recipients = new[] { Connector.Bob }, conversationId = (string)null, message = "hi" });
                c.WaitEvent("callReceived", Connector.Bob);
                // Reason 1 stops the process, with ocsTerminateConversationsOnShutdown set to true
                // above.
                c.Config("configureConnectorStop", new { reason = 1 });
                Assert.True(c.Process.WaitForExit(15000));
                List<string> log = c.Output;
                // FindIndex gives -1 for a missing line, so a missing endpoints line also fails
                // the ordering check. The "9" must come after the conversations line.
                int conversations = log.FindIndex(l => l.StartsWith("3Conversations terminated"));
                Assert.True(conversations >= 0 && conversations < log.FindIndex(l => l.StartsWith("3User endpoints terminated")));
                Assert.True(log.IndexOf("9") > conversations);
                // No callState events are sent during the shutdown.
                Assert.Empty(c.Events("callState"));
            }
        }
    }
}
