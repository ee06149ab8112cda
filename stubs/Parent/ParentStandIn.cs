// Stand-in for the parent process that hosts OCSConnector: starts it and drives it over its named pipes,
// for manual and scripted testing (not product code).
// Usage: mono ParentStandIn.exe <path to OCSConnector.exe> [standalone] [more child args]
//   Starts "mono <exe> [args]" with MONO_IOMAP=all; the child inherits stdin/stdout/stderr, so its log shows as is.
//   Then reads lines "[rtc<N>] <method> [<params-json>]" from stdin (params default {}; empty and # lines skipped),
//   sends {"method":"<method>","methodParams":"<params as a JSON string>"} to OCSConnectorConfigPipe1 if the method
//   starts with "configure", otherwise to OCSConnectorRtcRequestPipe1 (or pipe N with "rtc<N>"), and prints
//   "reply: <line>". Events from OCSConnectorEventPipe1 are printed as "event: <line>". Pipes are (re)connected by
//   retrying, and a request whose pipe failed is sent once more. At end of stdin it waits for the child; when the
//   child exits it prints "child exited with code N" and exits with that code.
// Like a real parent it waits for each reply, not for events: wait for configComplete before a login, and for
// endpointEstablished before using it (README.md shows a paced session).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;

static class ParentStandIn
{
    const string ConfigPipe = "OCSConnectorConfigPipe1", RtcPipe = "OCSConnectorRtcRequestPipe", EventPipe = "OCSConnectorEventPipe1";
    const int ConnectSeconds = 20; // how long a request waits for its pipe to (re)appear
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
    static readonly Dictionary<int, Tuple<Stream, StreamReader, StreamWriter>> pipes = new Dictionary<int, Tuple<Stream, StreamReader, StreamWriter>>();
    static Process child;
    static volatile Stream eventStream;

    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: mono ParentStandIn.exe <path to OCSConnector.exe> [standalone] [more child args]");
            return 2;
        }
        var psi = new ProcessStartInfo("mono", string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
            { UseShellExecute = false }; // no redirection: the child inherits our stdin/stdout/stderr
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        child = Process.Start(psi);
        Say("child pid: " + child.Id);
        new Thread(ReadEvents) { IsBackground = true }.Start();
        new Thread(ReadCommands) { IsBackground = true }.Start();
        child.WaitForExit();
        Say("child exited with code " + child.ExitCode);
        Environment.Exit(child.ExitCode); // also ends the background threads, wherever they block
        return child.ExitCode;
    }

    static void Say(string line) { lock (Utf8) Console.WriteLine(line); }

    static string PipeName(int pipe) { return pipe == 0 ? ConfigPipe : RtcPipe + pipe; }

    static void ReadCommands()
    {
        WaitForProgram(null);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            string method = NextWord(ref line);
            int pipe;
            if (method.StartsWith("rtc") && int.TryParse(method.Substring(3), out pipe) && pipe > 0) method = NextWord(ref line);
            else pipe = method.StartsWith("configure") ? 0 : 1;
            string request = "{\"method\":" + Json(method) + ",\"methodParams\":" + Json(line.Length == 0 ? "{}" : line) + "}";
            string reply = Send(pipe, request);
            Say(reply != null ? "reply: " + reply : "error: no reply on " + PipeName(pipe) + " to " + method);
        }
        // End of stdin: nothing more to send; Main keeps waiting for the child.
    }

    static string NextWord(ref string line)
    {
        int i = line.IndexOfAny(new[] { ' ', '\t' });
        string word = i < 0 ? line : line.Substring(0, i);
        line = i < 0 ? "" : line.Substring(i + 1).Trim();
        return word;
    }

    // Sends one request line and returns its reply line; on a write error or EOF it reconnects and sends once more.
    static string Send(int pipe, string request)
    {
        Stream eventsBefore = eventStream;
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                if (!pipes.ContainsKey(pipe))
                {
                    var s = Connect(PipeName(pipe), PipeDirection.InOut, false);
                    if (s == null) return null;
                    pipes[pipe] = Tuple.Create((Stream)s, new StreamReader(s, Utf8), new StreamWriter(s, Utf8) { AutoFlush = true, NewLine = "\n" });
                    // After a restart the old event pipe may stay open but silent: make the event reader reconnect too.
                    if (attempt > 0 && pipe == 0 && eventsBefore != null) { eventsBefore.Dispose(); WaitForProgram(eventsBefore); }
                }
                pipes[pipe].Item3.WriteLine(request);
                string reply = pipes[pipe].Item2.ReadLine();
                if (reply != null) return reply;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { }
            Tuple<Stream, StreamReader, StreamWriter> old;
            if (pipes.TryGetValue(pipe, out old)) { pipes.Remove(pipe); try { old.Item1.Dispose(); } catch (Exception) { } }
            Say("pipe: " + PipeName(pipe) + " closed, reconnecting");
        }
        return null;
    }

    // Like the real parent, which waits for the program's "8", requests wait until the program is up: it offers the
    // event pipe last and prints 8 about a second later. Waits for a new event connection, then for that second.
    static void WaitForProgram(Stream before)
    {
        while ((eventStream == null || eventStream == before) && !child.HasExited) Thread.Sleep(100);
        Thread.Sleep(1500);
    }

    // Retries until the pipe exists (for ConnectSeconds, or as long as the child runs if forever); null if it never did.
    static NamedPipeClientStream Connect(string name, PipeDirection direction, bool forever)
    {
        var deadline = DateTime.UtcNow.AddSeconds(ConnectSeconds);
        while (!child.HasExited && (forever || DateTime.UtcNow < deadline))
        {
            var c = new NamedPipeClientStream(".", name, direction);
            try { c.Connect(500); Say("pipe: connected " + name); return c; }
            catch (Exception) { c.Dispose(); Thread.Sleep(200); }
        }
        return null;
    }

    static void ReadEvents()
    {
        while (true)
        {
            var s = Connect(EventPipe, PipeDirection.In, true);
            if (s == null) return;
            eventStream = s;
            try
            {
                var reader = new StreamReader(s, Utf8);
                string line;
                while ((line = reader.ReadLine()) != null) Say("event: " + line);
            }
            catch (Exception) { } // IOException at EOF/reset, ObjectDisposedException when Send closed it
            try { s.Dispose(); } catch (Exception) { }
            Say("pipe: " + EventPipe + " closed, reconnecting");
        }
    }

    static string Json(string s)
    {
        var sb = new StringBuilder("\"");
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        return sb.Append('"').ToString();
    }
}
