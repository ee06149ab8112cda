/*
 * Drives one OCSConnector.exe process under Mono, taking the part of its parent so the xUnit tests
 * can talk to it. A Connector starts the process in a new temp directory. A background thread
 * copies each stdout line into a locked list. The constructor waits for the "8" line and then
 * opens the config and event pipes. RTC pipes are opened on the first Rtc call for each pipe
 * number. Requests go through Channel, which writes one JSON line and blocks for one JSON reply,
 * while events arrive on their own thread into a second locked list that WaitEvent polls. After
 * any restart, Connect must run again before Config or Rtc, and Dispose kills the process and
 * removes its directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OCSConnector.Tests
{
    using Json = Dictionary<string, object>;

    /// <summary>
    /// Runs OCSConnector.exe under Mono as its parent process would: waits for "8", talks to the
    /// config, RTC and event pipes (one JSON object per line) and collects the log and the events.
    /// </summary>
    internal sealed class Connector : IDisposable
    {
        internal const string Alice = "sip:alice@example.com", Bob = "sip:bob@example.com", Carol = "sip:carol@example.com";
        /// <summary>
        /// Login falls back to this table, keyed by the bare user name, when no password is given,
        /// so any other name with no password throws KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, string> Passwords = new Dictionary<string, string> { { "alice", "alice-pw1" }, { "bob", "bob-pw2" }, { "carol", "carol-pw3" } };
        /// <summary>
        /// Shared by Channel and ReadEvents. JavaScriptSerializer turns JSON numbers that fit into
        /// int, which is why tests compare replies with int literals and cast fields with (int).
        /// </summary>
        internal static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
        internal static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;

        internal readonly Process Process;
        /// <summary>
        /// Unique per instance, and used as the process's working directory, so SupportLog.txt is
        /// written here; Dispose deletes it with its contents.
        /// </summary>
        internal readonly string Dir = Path.Combine(Path.GetTempPath(), "ocsc-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> output = new List<string>();
        private readonly List<Json> events = new List<Json>();
        /// <summary>
        /// Keyed by RTC pipe number. Connect clears it, so after a restart the next Rtc call opens
        /// new pipes instead of reusing old channels.
        /// </summary>
        private readonly Dictionary<int, Channel> rtc = new Dictionary<int, Channel>();
        private Channel config;
        /// <summary>
        /// Exposed so a test can read the raw pipe or replace it; the reader thread keeps the
        /// stream it was started with.
        /// </summary>
        internal NamedPipeClientStream EventPipe;

        internal Connector(string args = "", string env = null)
        {
            Directory.CreateDirectory(Dir);
            Process = Start("mono", Quote(Path.Combine(BinDir, "OCSConnector.exe")) + " " + args, env, Dir);
            // Reads until stdout ends. The thread is a background thread so it cannot keep the
            // test run alive, and every access to output is under its lock.
            new Thread(() => { string l; while ((l = Process.StandardOutput.ReadLine()) != null) lock (output) output.Add(l); }) { IsBackground = true }.Start();
            // The pipes are only tried after "8" appears; the wait fails the test after 20
            // seconds.
            WaitOutput(l => l == "8");
            Connect();
        }

        internal static Process Start(string file, string args, string env, string dir)
        {
            // Standard input is redirected for Console, and a null dir falls back to BinDir.
            ProcessStartInfo psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true, WorkingDirectory = dir ?? BinDir };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // env holds one NAME=VALUE pair. For example, "UCMA_STANDIN_REGISTRATION_SECONDS=1"
            // sets that variable to "1"; the value is taken only up to a further '='.
            if (env != null) psi.EnvironmentVariables[env.Split('=')[0]] = env.Split('=')[1];
            return Process.Start(psi);
        }

        /// <summary>
        /// Wraps the path in double quotes so that a path with spaces reaches mono as one argument;
        /// quotes inside s are not escaped.
        /// </summary>
        internal static string Quote(string s) { return "\"" + s + "\""; }

        /// <summary>Connects to the config and event pipes, as the parent does after each "8".</summary>
        internal void Connect()
        {
            config = new Channel(OpenPipe("OCSConnectorConfigPipe1", PipeDirection.InOut));
            rtc.Clear();
            EventPipe = OpenPipe("OCSConnectorEventPipe1", PipeDirection.In);
            // A local copy, so that a later assignment to EventPipe by a test does not change the
            // stream this reader thread uses.
            NamedPipeClientStream pipe = EventPipe;
            new Thread(() => ReadEvents(pipe)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Each try uses a new client with a 500 ms connect timeout and a 200 ms pause after
        /// failure. Once the deadline has passed, the exception filter is false and the connect
        /// exception reaches the caller. With the default 15 seconds that allows roughly twenty
        /// tries.
        /// </summary>
        internal static NamedPipeClientStream OpenPipe(string name, PipeDirection direction, int seconds = 15)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                NamedPipeClientStream pipe = new NamedPipeClientStream(".", name, direction);
                try
                {
                    pipe.Connect(500);
                    return pipe;
                }
                catch (Exception) when (DateTime.Now < end)
                {
                    pipe.Dispose();
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Each line is one JSON event, appended under the lock. End of stream ends the loop, and
        /// any exception (a broken pipe or a bad line) ends the thread silently, so later events
        /// are not collected.
        /// </summary>
        private void ReadEvents(Stream pipe)
        {
            try
            {
                StreamReader reader = new StreamReader(pipe, new UTF8Encoding(false));
                string line;
                while ((line = reader.ReadLine()) != null) lock (events) events.Add(Serializer.Deserialize<Json>(line));
            }
            catch (Exception) { }
        }

        internal Json Config(string method, object methodParams) { return config.Request(method, methodParams); }

        /// <summary>
        /// The pipe number picks the pipe name: pipe = 2 opens OCSConnectorRtcRequestPipe2. The
        /// channel stays cached until the next Connect.
        /// </summary>
        internal Json Rtc(string method, object methodParams, int pipe = 1)
        {
            if (!rtc.ContainsKey(pipe)) rtc[pipe] = new Channel(OpenPipe("OCSConnectorRtcRequestPipe" + pipe, PipeDirection.InOut));
            return rtc[pipe].Request(method, methodParams);
        }

        /// <summary>A TCP configuration with the given keys added or replaced; waits for configComplete.</summary>
        internal Json Configure(Json keys = null)
        {
            // Defaults for every configuration. Entries in keys overwrite or add to them, for
            // example { "ocsTransport", "tls" }.
            Json properties = new Json { { "ocsHost", "pool01.example.com" }, { "ocsPort", 5060 }, { "ocsTransport", "tcp" }, { "imsubtype", 4 }, { "rtcPipePoolSize", 2 },
                { "logLevel", 6 }, { "verboseLevel", 4 }, { "ocsParentMonitorInterval", 1000 }, { "ocsConnectionPoolSize", 2 } };
            if (keys != null) foreach (var key in keys) properties[key.Key] = key.Value;
            // Counts the earlier configComplete events so only a newer one is accepted. With one
            // earlier event, seen is 1: the old event sits at index 0 and is skipped, and the new
            // one at index 1 matches. IndexOf finds the event by reference because each event is
            // its own dictionary.
            int seen = Events("configComplete").Count;
            // A config request is expected to answer with an empty JSON object.
            Assert.Empty(Config("configureConnectorProperties", properties));
            return WaitEvent("configComplete", null, e => Events("configComplete").IndexOf(e) >= seen);
        }

        internal Json Login(string user, int reqId, int availability = 3500, string sipUri = null, string password = null)
        {
            return Rtc("login", new { sipUri = sipUri ?? "sip:" + user + "@example.com", reqId, userName = user, userPassword = password ?? Passwords[user], userDomain = "EXAMPLE", availability });
        }

        /// <summary>Logs a user in and waits until the endpoint is established.</summary>
        internal Json LoggedIn(string user, int reqId, int availability = 3500)
        {
            Login(user, reqId, availability);
            // Matching on reqId keeps an endpointEstablished from an earlier login of the same
            // user from being taken.
            return WaitEvent("endpointEstablished", "sip:" + user + "@example.com", e => (int)e["reqId"] == reqId);
        }

        /// <summary>An IM call from one user to another that the callee accepts: both conversation ids.</summary>
        internal string[] Call(string from, string to, string message)
        {
            // Uses fixed reqIds 50 and 51. The caller's id comes from the reply and the callee's
            // from callReceived, because each side has its own id. It takes the first callReceived
            // ever seen for the callee, so it works once per callee per Connector. It returns only
            // after the caller sees ESTABLISHED and the callee has the message.
            string caller = (string)Rtc("sendMessage", new { sipUri = from, reqId = 50, recipients = new[] { to }, conversationId = (string)null, message })["conversationId"];
            string callee = (string)WaitEvent("callReceived", to)["conversationId"];
            Rtc("acceptImCall", new { sipUri = to, reqId = 51, conversationId = callee, autoAccept = false });
            WaitEvent("callState", from, e => (string)e["conversationId"] == caller && (string)e["state"] == "ESTABLISHED");
            WaitEvent("messageReceived", to, e => (string)e["conversationId"] == callee);
            return new[] { caller, callee };
        }

        internal List<Json> Events(string name, string sipUri = null)
        {
            // Filters on eventName and, if given, sipUri. It returns a copy taken under the lock,
            // in arrival order.
            lock (events) return events.Where(e => (string)e["eventName"] == name && (sipUri == null || (string)e["sipUri"] == sipUri)).ToList();
        }

        internal Json WaitEvent(string name, string sipUri = null, Func<Json, bool> where = null, int seconds = 10)
        {
            Json found = null;
            // Polls every 100 ms and returns the first match in arrival order. The message names
            // the missing event and user.
            Assert.True(Until(() => (found = Events(name, sipUri).FirstOrDefault(where ?? (e => true))) != null, seconds), "no " + name + " event for " + sipUri);
            return found;
        }

        internal string WaitOutput(Func<string, bool> where, int seconds = 20)
        {
            string found = null;
            // Searches every line collected so far, including ones from before the call;
            // ClearOutput first when waiting for a new occurrence.
            Assert.True(Until(() => (found = Output.FirstOrDefault(where)) != null, seconds), "no such output line");
            return found;
        }

        internal List<string> Output { get { lock (output) return output.ToList(); } }

        internal void ClearOutput() { lock (output) output.Clear(); }

        internal string SupportLog { get { return File.ReadAllText(Path.Combine(Dir, "SupportLog.txt")); } }

        /// <summary>
        /// The condition is checked before the deadline, so a condition that is already true
        /// succeeds even with seconds = 0. With 10 seconds there are about 100 checks, 100 ms
        /// apart.
        /// </summary>
        internal static bool Until(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        internal void Console(string line)
        {
            Process.StandardInput.WriteLine(line);
            // Flushed so the process sees the line at once.
            Process.StandardInput.Flush();
        }

        public void Dispose()
        {
            // Waits for exit after the kill so the working directory is released before deletion.
            // An IOException on delete is ignored; other exceptions propagate.
            if (!Process.HasExited) Process.Kill();
            Process.WaitForExit();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// One request at a time per pipe: each written line must be answered by exactly one reply
        /// line, in order.
        /// </summary>
        private sealed class Channel
        {
            private readonly StreamReader reader;
            private readonly StreamWriter writer;

            internal Channel(Stream pipe)
            {
                reader = new StreamReader(pipe, new UTF8Encoding(false));
                // No BOM, a "\n" newline and AutoFlush, so each request leaves as exactly one line
                // immediately.
                writer = new StreamWriter(pipe, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
            }

            internal Json Request(string method, object methodParams)
            {
                // methodParams is serialised twice, so it travels as a JSON string inside the
                // outer object, for example {"method":"heartbeat","methodParams":"{}"}.
                writer.WriteLine(Serializer.Serialize(new { method, methodParams = Serializer.Serialize(methodParams) }));
                string reply = reader.ReadLine();
                // A null reply means the server closed the pipe without answering.
                Assert.NotNull(reply);
                return Serializer.Deserialize<Json>(reply);
            }
        }
    }
}
