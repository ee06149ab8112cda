// Stand-in for UCMA (see Server.cs): the collaboration platform and its connection managers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Microsoft.Rtc.Signaling;

namespace Microsoft.Rtc.Collaboration
{
    public enum SipTransportType { Tcp, Tls }

    public static class UnhandledExceptionManager
    {
        /// <summary>Asked for every exception that escapes a callback or event handler; true = handled.</summary>
        public static Func<Exception, WaitCallback, object, bool> VerifyAndIgnoreUnhandledThreadPoolException;
    }

    public class ServerPlatformSettings
    {
        public ServerPlatformSettings(string applicationUserAgent, string localhost, int port, string gruu, X509Certificate2 certificate)
        {
            Certificate = certificate;
        }

        public ServerPlatformSettings(string applicationUserAgent, string localhost, int port, string gruu) { }

        internal X509Certificate2 Certificate { get; private set; }
        public bool DefaultAudioVideoProviderEnabled { get; set; }
    }

    /// <summary>The connections of one server (host and port) that the platform's endpoints use.</summary>
    public class ConnectionPool
    {
        internal ConnectionPool(string server, int maximumNumberOfConnections)
        {
            Server = server;
            MaximumNumberOfConnections = maximumNumberOfConnections;
        }

        public string Server { get; private set; }
        public int MaximumNumberOfConnections { get; private set; }
    }

    public abstract class RealTimeServerConnectionManager
    {
        private readonly List<ConnectionPool> pools = new List<ConnectionPool>();

        protected RealTimeServerConnectionManager()
        {
            DefaultMaximumNumberOfConnectionsPerPool = 1;
        }

        public int DefaultMaximumNumberOfConnectionsPerPool { get; set; }

        public ReadOnlyCollection<ConnectionPool> GetConnectionPools()
        {
            lock (pools) return new ReadOnlyCollection<ConnectionPool>(new List<ConnectionPool>(pools));
        }

        /// <summary>The pool for a server, created with the default size at its first use.</summary>
        internal ConnectionPool GetPool(string host, int port)
        {
            string server = host + ":" + port;
            lock (pools)
            {
                ConnectionPool pool = pools.Find(p => string.Equals(p.Server, server, StringComparison.OrdinalIgnoreCase));
                if (pool == null)
                {
                    pool = new ConnectionPool(server, DefaultMaximumNumberOfConnectionsPerPool);
                    pools.Add(pool);
                }
                return pool;
            }
        }
    }

    public class RealTimeServerTcpConnectionManager : RealTimeServerConnectionManager { }

    public class RealTimeServerTlsConnectionManager : RealTimeServerConnectionManager { }

    public class CollaborationPlatform
    {
        private readonly List<UserEndpoint> endpoints = new List<UserEndpoint>();

        /// <summary>A platform with a certificate uses TLS; the certificate must carry its private key.</summary>
        public CollaborationPlatform(ServerPlatformSettings settings)
        {
            if (settings.Certificate != null && !settings.Certificate.HasPrivateKey)
            {
                throw new TlsFailureException("The certificate " + settings.Certificate.Subject + " has no private key", 1, "NoPrivateKey");
            }
            ConnectionManager = settings.Certificate != null
                ? (RealTimeServerConnectionManager)new RealTimeServerTlsConnectionManager()
                : new RealTimeServerTcpConnectionManager();
        }

        public RealTimeServerConnectionManager ConnectionManager { get; private set; }
        internal bool IsStarted { get; private set; }

        public IAsyncResult BeginStartup(AsyncCallback callback, object state)
        {
            lock (Server.Sync)
            {
                if (IsStarted) throw new InvalidOperationException("The platform has already been started");
                IsStarted = true;
            }
            return new Operation(callback, state).Complete();
        }

        public void EndStartup(IAsyncResult result) { Operation.End(result); }

        /// <summary>Terminates the platform's endpoints, then stops it.</summary>
        public IAsyncResult BeginShutdown(AsyncCallback callback, object state)
        {
            lock (Server.Sync)
            {
                foreach (UserEndpoint endpoint in endpoints.ToArray()) endpoint.Terminate("Platform shutdown");
                IsStarted = false;
            }
            return new Operation(callback, state).Complete();
        }

        public void EndShutdown(IAsyncResult result) { Operation.End(result); }

        internal void Add(UserEndpoint endpoint) { endpoints.Add(endpoint); }

        internal void Remove(UserEndpoint endpoint) { endpoints.Remove(endpoint); }
    }
}

namespace Microsoft.Rtc.Collaboration.AudioVideo
{
    /// <summary>
    /// OCSConnector imports this namespace but uses none of its types (the audio/video provider is
    /// switched off); this marker only keeps the namespace in existence.
    /// </summary>
    public static class AudioVideoNamespace { }
}
