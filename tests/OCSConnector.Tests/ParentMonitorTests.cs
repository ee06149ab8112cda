/*
 * Checks that the connector program, run beneath a separate parent program, notices the parent
 * being killed and exits with code 1 after logging a shutdown message. The test process becomes a
 * child subreaper so that it adopts the orphaned program and can collect its status with waitpid.
 * Meanwhile a background thread gathers the parent's output lines into a locked list, which the
 * wait helper polls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace OCSConnector.Tests
{
    public class ParentMonitorTests
    {
        private const int PR_SET_CHILD_SUBREAPER = 36;

        [DllImport("libc", SetLastError = true)]
        private static extern int prctl(int option, IntPtr arg2, IntPtr arg3, IntPtr arg4, IntPtr arg5);

        [DllImport("libc", SetLastError = true)]
        private static extern int waitpid(int pid, out int status, int options);

        [Fact]
        public void KilledParentMakesTheProgramCleanUpAndExitWithCode1()
        {
            // The test process adopts the program when its parent dies, so it can read its exit code.
            Assert.Equal(0, prctl(PR_SET_CHILD_SUBREAPER, (IntPtr)1, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));
            List<string> lines = new List<string>();
            Process parent = Connector.Start("mono", Connector.Quote(Path.Combine(Connector.BinDir, "ParentStandIn.exe")) + " " + Connector.Quote(Path.Combine(Connector.BinDir, "OCSConnector.exe")), null, null);
            // Reads until end of stream, adding each line under the list lock; it is a background
            // thread, so an unfinished read cannot keep the test host alive.
            new Thread(() => { string l; while ((l = parent.StandardOutput.ReadLine()) != null) lock (lines) lines.Add(l); }) { IsBackground = true }.Start();
            Func<Func<string, bool>, string> wait = where =>
            {
                string found = null;
                Assert.True(Connector.Until(() => { lock (lines) return (found = lines.FirstOrDefault(where)) != null; }, 30));
                return found;
            };
            // "child pid: " has 11 characters, so "child pid: 4242" yields 4242.
            int program = int.Parse(wait(l => l.StartsWith("child pid: ")).Substring(11));
            parent.StandardInput.WriteLine("configureConnectorProperties {\"ocsHost\":\"pool01.example.com\",\"ocsTransport\":\"tcp\",\"ocsParentMonitorInterval\":500,\"logLevel\":3}");
            parent.StandardInput.Flush();
            wait(l => l.Contains("\"configComplete\""));

            parent.Kill();
            parent.WaitForExit();
            int status;
            Assert.Equal(program, waitpid(program, out status, 0));
            // The exit code sits in bits 8 to 15 of the wait status.
            Assert.Equal(1, (status >> 8) & 0xff);
            wait(l => l.Contains("shutdown requested - due to parent process termination"));
        }
    }
}
