// Stand-in for the OPC Foundation UA .NET Standard server library (namespace Opc.Ua.Server), which no package
// registry here serves. No wire protocol, no security, no subscriptions: a server is reached in-process through
// StandardServer.Find(endpointUrl), and the caller plays the OPC UA client with CreateSession, Read and Write.
using System;
using System.Collections.Generic;

namespace Opc.Ua.Server
{
    /// <summary>
    /// The server metadata a client sees.
    /// </summary>
    public class ServerProperties
    {
        public string ManufacturerName { get; set; }
        public string ProductName { get; set; }
        public string ProductUri { get; set; }
        public string SoftwareVersion { get; set; }
        public string BuildNumber { get; set; }
        public DateTime BuildDate { get; set; }
    }

    public interface ISession
    {
        IUserIdentity Identity { get; }
    }

    /// <summary>
    /// A client's session, created by StandardServer.CreateSession.
    /// </summary>
    public class Session : ISession
    {
        public IUserIdentity Identity { get; internal set; }
    }

    public enum SessionEventReason
    {
        Created,
        Activated,
        Closing
    }

    public delegate void SessionEventHandler(ISession session, SessionEventReason reason);

    public delegate void ImpersonateEventHandler(ISession session, ImpersonateEventArgs args);

    /// <summary>
    /// Lets a handler turn the client's identity token into the session's identity.
    /// </summary>
    public class ImpersonateEventArgs : EventArgs
    {
        public ImpersonateEventArgs(UserIdentityToken newIdentity)
        {
            NewIdentity = newIdentity;
        }

        public UserIdentityToken NewIdentity { get; }
        public IUserIdentity Identity { get; set; }
    }

    /// <summary>
    /// Raises the session events of one server.
    /// </summary>
    public class SessionManager
    {
        public event SessionEventHandler SessionCreated;
        public event SessionEventHandler SessionActivated;
        public event SessionEventHandler SessionClosing;
        public event ImpersonateEventHandler ImpersonateUser;

        internal void Raise(ISession session, SessionEventReason reason)
        {
            var handler = reason == SessionEventReason.Created ? SessionCreated
                        : reason == SessionEventReason.Activated ? SessionActivated
                        : SessionClosing;
            handler?.Invoke(session, reason);
        }

        internal void RaiseImpersonateUser(ISession session, ImpersonateEventArgs args)
        {
            ImpersonateUser?.Invoke(session, args);
        }
    }

    public interface IServerInternal
    {
        SessionManager SessionManager { get; }
    }

    /// <summary>
    /// Holds part of the address space; Read and Write return false for a node that is not this manager's.
    /// </summary>
    public interface INodeManager
    {
        bool Read(string nodeId, out object value);
        bool Write(string nodeId, object value);
    }

    /// <summary>
    /// Sends each Read and Write to the node manager that holds the node.
    /// </summary>
    public class MasterNodeManager
    {
        private readonly INodeManager[] _nodeManagers;

        public MasterNodeManager(
            IServerInternal server,
            ApplicationConfiguration configuration,
            string dynamicNamespaceUri,
            params INodeManager[] additionalManagers)
        {
            // Only the passed managers are kept, and the server, configuration and namespace
            // arguments are ignored. The library's MasterNodeManager also builds its own core and
            // diagnostics node managers and registers the dynamic namespace.
            _nodeManagers = additionalManagers ?? new INodeManager[0];
        }

        public object Read(string nodeId)
        {
            foreach (var nodeManager in _nodeManagers)
            {
                if (nodeManager.Read(nodeId, out object value))
                    return value;
            }
            // Each call takes one node id, and an unknown node throws. The library's Read and
            // Write take batches and report a status code per item instead.
            throw new ServiceResultException("BadNodeIdUnknown");
        }

        public void Write(string nodeId, object value)
        {
            foreach (var nodeManager in _nodeManagers)
            {
                if (nodeManager.Write(nodeId, value))
                    return;
            }
            throw new ServiceResultException("BadNodeIdUnknown");
        }
    }

    /// <summary>
    /// An OPC UA server in this process: serves its base addresses from Start until Stop.
    /// </summary>
    public class StandardServer : IServerInternal, IDisposable
    {
        private static readonly Dictionary<string, StandardServer> s_runningServers = new Dictionary<string, StandardServer>();

        private readonly List<ISession> _sessions = new List<ISession>();
        private readonly List<string> _baseAddresses = new List<string>();
        private MasterNodeManager _masterNodeManager;

        public ApplicationConfiguration Configuration { get; private set; }
        public ServerProperties ServerProperties { get; private set; }
        public SessionManager SessionManager { get; } = new SessionManager();

        protected virtual MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration)
        {
            return new MasterNodeManager(server, configuration, null);
        }

        protected virtual ServerProperties LoadServerProperties()
        {
            return new ServerProperties();
        }

        protected virtual void OnServerStarting(ApplicationConfiguration configuration)
        {
        }

        protected virtual void OnServerStarted(IServerInternal server)
        {
        }

        public void Start(ApplicationConfiguration configuration)
        {
            OnServerStarting(configuration);

            lock (s_runningServers)
            {
                var keys = new List<string>();
                foreach (var baseAddress in configuration.ServerConfiguration.BaseAddresses)
                {
                    string key = ToKey(baseAddress);
                    // Starting only claims the addresses in a process-wide table and opens no
                    // network listener as the library does. An address already claimed, or one
                    // that is not opc.tcp, throws.
                    if (key == null || s_runningServers.ContainsKey(key))
                        throw new ServiceResultException("BadTcpEndpointUrlInvalid");
                    keys.Add(key);
                }

                Configuration = configuration;
                ServerProperties = LoadServerProperties();
                _masterNodeManager = CreateMasterNodeManager(this, configuration);

                foreach (var key in keys)
                    s_runningServers[key] = this;
                _baseAddresses.AddRange(keys);
            }

            OnServerStarted(this);
        }

        /// <summary>
        /// The running server at this base address, or null: stands in for a client's connect.
        /// </summary>
        public static StandardServer Find(string endpointUrl)
        {
            string key = ToKey(endpointUrl);
            lock (s_runningServers)
            {
                return key != null && s_runningServers.TryGetValue(key, out var server) ? server : null;
            }
        }

        public ISession CreateSession(UserIdentityToken identityToken)
        {
            // Creating and activating happen in one call here. The library has separate
            // CreateSession and ActivateSession services and checks the identity token on
            // activation.
            if (!Configuration.ServerConfiguration.UserTokenPolicies.Exists(p => p.TokenType == identityToken.TokenType))
                throw new ServiceResultException("BadIdentityTokenRejected");

            var session = new Session();
            lock (_sessions)
                _sessions.Add(session);
            SessionManager.Raise(session, SessionEventReason.Created);

            var args = new ImpersonateEventArgs(identityToken);
            SessionManager.RaiseImpersonateUser(session, args);
            session.Identity = args.Identity;
            SessionManager.Raise(session, SessionEventReason.Activated);
            return session;
        }

        public object Read(ISession session, string nodeId)
        {
            CheckSession(session);
            return _masterNodeManager.Read(nodeId);
        }

        public void Write(ISession session, string nodeId, object value)
        {
            CheckSession(session);
            _masterNodeManager.Write(nodeId, value);
        }

        public void CloseSession(ISession session)
        {
            lock (_sessions)
            {
                if (!_sessions.Remove(session))
                    return;
            }
            SessionManager.Raise(session, SessionEventReason.Closing);
        }

        public void Stop()
        {
            ISession[] sessions;
            lock (_sessions)
                sessions = _sessions.ToArray();
            foreach (var session in sessions)
                CloseSession(session);

            lock (s_runningServers)
            {
                foreach (var key in _baseAddresses)
                    s_runningServers.Remove(key);
                _baseAddresses.Clear();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void CheckSession(ISession session)
        {
            lock (_sessions)
            {
                if (!_sessions.Contains(session))
                    throw new ServiceResultException("BadSessionIdInvalid");
            }
        }

        private static string ToKey(string endpointUrl)
        {
            if (!Uri.TryCreate(endpointUrl, UriKind.Absolute, out var uri) || uri.Scheme != "opc.tcp")
                return null;
            return uri.AbsoluteUri.TrimEnd('/');
        }
    }
}
