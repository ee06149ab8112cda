/*
 * Exercises the connector's lifecycle: start, configuration, log levels, heartbeats, closing the
 * event channel, stops and restarts, the standalone console and periodic statistics. Each test
 * owns one Connector that is disposed even after a failed assertion. The restart tests follow the
 * parent's order: wait for "9" and then "8" on stdout, call Connect to reopen the config and event
 * pipes, then Configure again before any RTC request.
 */
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Xunit;

namespace OCSConnector.Tests
{
    using Json = Dictionary<string, object>;

    public class LifecycleTests
    {
        [Fact]
        public void StartOffersTheConfigAndEventPipesAndLogsStarted()
        {
            using (Connector c = new Connector())
            {
                // The harness has waited for 8 and connected to the config and event pipes.
                Assert.Contains("started", c.SupportLog);
            }
        }

        [Fact]
        public void TcpConfigurationOffersTheRtcPipesAndCompletes()
        {
            using (Connector c = new Connector())
            {
                Assert.Equal(0, c.Configure()["errorCode"]);
                // Pipe 2 exists because the default configuration sets rtcPipePoolSize to 2.
                Assert.Equal("echo", c.Rtc("heartbeat", new { }, 2)["sipUri"]);
                Assert.Contains("3UCMA collaboration platform started", c.Output);
            }
        }

        [Fact]
        public void ConfigureLogChangesTheLevels()
        {
            using (Connector c = new Connector())
            {
                c.Configure();
                // The log levels are changed around a heartbeat. Waiting for the logout line
                // proves the output was read past the heartbeat, so the absence of its line under
                // logLevel 2 is meaningful. Alice is not logged in, which the logout still
                // reports.
                c.Config("configureLog", new { logLevel = 2, verboseLevel = 4 });
                c.Rtc("heartbeat", new { });
                c.Config("configureLog", new { logLevel = 100, verboseLevel = 4 });
                c.Rtc("logout", new { sipUri = Connector.Alice, reqId = 1 });
                c.WaitOutput(l => l.StartsWith("6Received request to logout"));
                Assert.DoesNotContain("4Heartbeat sent back", c.Output);
            }
        }

        [Fact]
        public void HeartbeatIsEchoedAndSentAsAnEvent()
        {
            using (Connector c = new Connector())
            {
                c.Configure();
                Json reply = c.Rtc("heartbeat", new { });
                Assert.Equal("echo", reply["sipUri"]);
                // The request sent no reqId and the reply carries 0.
                Assert.Equal(0, reply["reqId"]);
                // The heartbeat event has an empty eventName and "heartbeat" as its sipUri.
                c.WaitEvent("", "heartbeat");
            }
        }

        [Fact]
        public void EventChannelCloseRepliesAfterTheDelayAndOffersTheEventPipeAgain()
        {
            using (Connector c = new Connector())
            {
                c.Configure();
                System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
                // The empty reply must come only after minDelaySeconds, and by then the event pipe
                // must be at end of stream (ReadByte returns -1).
                Assert.Empty(c.Config("configureEventChannelClose", new { minDelaySeconds = 1 }));
                Assert.True(watch.ElapsedMilliseconds >= 1000);
                Assert.Equal(-1, c.EventPipe.ReadByte());
                // While the closed event pipe is out of the pool, an event is dropped and the request still answered.
                c.WaitOutput(l => l.Contains("Closed pipe instance OCSConnectorEventPipe1 removed from pipe pool"));
                Assert.Equal("echo", c.Rtc("heartbeat", new { })["sipUri"]);
                // Reconnecting within 20 seconds shows the event pipe is offered again. The reader
                // thread still holds the old stream, so later events would not be collected.
                c.EventPipe = Connector.OpenPipe("OCSConnectorEventPipe1", PipeDirection.In, 20);
            }
        }

        [Fact]
        public void StopWithAnUndefinedReasonShutsDown()
        {
            using (Connector c = new Connector())
            {
                c.Configure();
                // Reason 77 still gets an empty reply, then the process prints "9", logs shutdown
                // and exits.
                Assert.Empty(c.Config("configureConnectorStop", new { reason = 77 }));
                Assert.True(c.Process.WaitForExit(15000));
                Assert.Contains("9", c.Output);
                Assert.Contains("shutdown complete", c.SupportLog);
            }
        }

        [Fact]
        public void StopWithReasonZeroRestartsAndEachPassNeedsItsOwnSuccessfulConfiguration()
        {
            using (Connector c = new Connector())
            {
                c.Configure();
                // Cleared so the waits below cannot match the first pass's "8".
                c.ClearOutput();
                c.Config("configureConnectorStop", new { reason = 0 });
                c.WaitOutput(l => l == "9");
                c.WaitOutput(l => l == "8");
                c.Connect();
                Assert.Equal(0, c.Configure()["errorCode"]);
                Assert.False(c.Process.HasExited);
                c.ClearOutput();
                c.Config("configureConnectorStop", new { reason = 0 });
                c.WaitOutput(l => l == "8");
                c.Connect();
                // Overrides that make this pass's configuration report errorCode 3, after which
                // the process exits on its own.
                Assert.Equal(3, c.Configure(new Json { { "ocsTransport", "tls" }, { "autoProvision", false } })["errorCode"]);
                Assert.True(c.Process.WaitForExit(15000));
            }
        }

        [Fact]
        public void StandaloneConsoleRestartsAndStops()
        {
            using (Connector c = new Connector("standalone"))
            {
                c.Configure();
                c.ClearOutput();
                c.Console("restart");
                c.WaitOutput(l => l == "9");
                c.WaitOutput(l => l == "8");
                c.Connect();
                c.Configure();
                c.Console("stop");
                Assert.True(c.Process.WaitForExit(15000));
                // Output was cleared before the restart, so both "9" lines come from this test:
                // one from restart and one from stop.
                Assert.Equal(2, c.Output.Count(l => l == "9"));
            }
        }

        [Fact]
        public void StatisticsAreLoggedEveryIntervalAndNotWithoutOne()
        {
            using (Connector c = new Connector())
            {
                // The counters on the statistics line include the single login below.
                c.Configure(new Json { { "ocsStatisticsInterval", 1000 } });
                c.LoggedIn("alice", 1);
                c.WaitOutput(l => l.Contains("Statistics:") && l.Contains("SUCCESSFUL_LOGIN=1") && l.Contains("USER_ENDPOINTS=1"));
                // Interval 0 turns the periodic line off; after clearing, 2.5 seconds pass with no
                // statistics line.
                c.Configure(new Json { { "ocsStatisticsInterval", 0 } });
                c.ClearOutput();
                Thread.Sleep(2500);
                Assert.DoesNotContain(c.Output, l => l.Contains("Statistics:"));
            }
        }
    }
}
