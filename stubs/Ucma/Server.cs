// Stand-in for Microsoft's UCMA library (Microsoft.Rtc.*) and the instant-messaging and presence
// server behind it. It holds an in-process server shared by every endpoint of the process:
// registrations, IM calls and conferences between those endpoints, and per-user presence
// categories, containers, watchers and contact lists kept in memory for the process's life.
// Only the members that OCSConnector calls exist. Settings (environment variables):
//   UCMA_STANDIN_SERVER                the Server header the server answers a registration with
//                                      (default "RTC/4.0.7577.0 stand-in"); name another version,
//                                      e.g. "RTC/2.0", to run the unsupported-server path
//   UCMA_STANDIN_REGISTRATION_SECONDS  when set, the server ends each endpoint's registration
//                                      after that many seconds (default: never)
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Threading;
using Microsoft.Rtc.Collaboration.Presence;

namespace Microsoft.Rtc.Collaboration
{
    /// <summary>
    /// Runs every completion callback and event of the library, one after another, on one
    /// background thread, in the order the server produced them.
    /// </summary>
    internal static class Dispatcher
    {
        private static readonly Queue<Action> queue = new Queue<Action>();
        private static Thread thread;

        internal static void Post(Action action)
        {
            lock (queue)
            {
                if (thread == null)
                {
                    thread = new Thread(Run);
                    thread.IsBackground = true;
                    thread.Name = "UCMA stand-in dispatcher";
                    thread.Start();
                }
                queue.Enqueue(action);
                Monitor.Pulse(queue);
            }
        }

        /// <summary>Raises an event on the dispatcher with the handlers attached at that time.</summary>
        internal static void Raise<T>(Func<EventHandler<T>> handler, object sender, T args) where T : EventArgs
        {
            Post(() => { EventHandler<T> h = handler(); if (h != null) h(sender, args); });
        }

        private static void Run()
        {
            while (true)
            {
                Action action;
                lock (queue)
                {
                    while (queue.Count == 0) Monitor.Wait(queue);
                    action = queue.Dequeue();
                }
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    var verify = UnhandledExceptionManager.VerifyAndIgnoreUnhandledThreadPoolException;
                    if (verify == null || !verify(e, null, action.Target)) throw;
                }
            }
        }
    }

    /// <summary>An asynchronous operation: the IAsyncResult of every Begin/End pair.</summary>
    internal class Operation : IAsyncResult
    {
        private readonly AsyncCallback callback;
        private readonly ManualResetEvent done = new ManualResetEvent(false);
        private object result;
        private Exception error;

        internal Operation(AsyncCallback callback, object state)
        {
            this.callback = callback;
            AsyncState = state;
        }

        public object AsyncState { get; private set; }
        public WaitHandle AsyncWaitHandle { get { return done; } }
        public bool CompletedSynchronously { get { return false; } }
        public bool IsCompleted { get; private set; }

        /// <summary>Completes the operation; the callback runs on the dispatcher.</summary>
        internal Operation Complete(object result = null, Exception error = null)
        {
            lock (this)
            {
                if (IsCompleted) return this;
                this.result = result;
                this.error = error;
                IsCompleted = true;
                done.Set();
            }
            if (callback != null) Dispatcher.Post(() => callback(this));
            return this;
        }

        internal static object End(IAsyncResult asyncResult)
        {
            Operation operation = asyncResult as Operation;
            if (operation == null) throw new ArgumentException("The result does not come from this object's Begin method", "asyncResult");
            operation.done.WaitOne();
            if (operation.error != null) throw operation.error;
            return operation.result;
        }
    }

    /// <summary>The in-process server: registrations, presentities and the directory lookups.</summary>
    internal static class Server
    {
        internal static readonly object Sync = new object();
        internal static readonly string Version = Environment.GetEnvironmentVariable("UCMA_STANDIN_SERVER") ?? "RTC/4.0.7577.0 stand-in";

        private static readonly List<UserEndpoint> registered = new List<UserEndpoint>();
        private static readonly Dictionary<string, Presentity> presentities = new Dictionary<string, Presentity>(StringComparer.OrdinalIgnoreCase);
        private static long sequence;

        internal static int RegistrationSeconds
        {
            get
            {
                int seconds;
                return int.TryParse(Environment.GetEnvironmentVariable("UCMA_STANDIN_REGISTRATION_SECONDS"), out seconds) ? seconds : 0;
            }
        }

        internal static long NextId()
        {
            return Interlocked.Increment(ref sequence);
        }

        internal static void Register(UserEndpoint endpoint) { registered.Add(endpoint); }

        internal static void Unregister(UserEndpoint endpoint) { registered.Remove(endpoint); }

        /// <summary>The first established endpoint registered for a URI, or null.</summary>
        internal static UserEndpoint FindEndpoint(string uri)
        {
            return registered.Find(e => string.Equals(e.OwnerUri, uri, StringComparison.OrdinalIgnoreCase));
        }

        internal static Presentity GetPresentity(string uri)
        {
            Presentity presentity;
            if (!presentities.TryGetValue(uri, out presentity))
            {
                presentity = new Presentity(uri);
                presentities.Add(uri, presentity);
            }
            return presentity;
        }

        /// <summary>The display name that the directory holds for a SIP address, or null.</summary>
        internal static string DisplayName(string uri)
        {
            try
            {
                SearchResult result = new DirectorySearcher("(msRTCSIP-PrimaryUserAddress=" + EscapeFilter(uri) + ")").FindOne();
                return result != null && result.Properties.Contains("displayName") ? result.Properties["displayName"][0].ToString() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string EscapeFilter(string value)
        {
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }

        internal static string UserAtHost(string uri)
        {
            return uri.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) ? uri.Substring(4) : uri;
        }
    }
}
