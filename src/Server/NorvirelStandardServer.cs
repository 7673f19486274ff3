/*
 * Replaces the default OPC UA node managers with a single TagNodeManager built from tag
 * definitions supplied through Configure. Configure must run before the server starts, because
 * CreateMasterNodeManager reads the stored tags and namespace when the server builds its node
 * managers. After startup, session events are logged into a concurrent collection. User name
 * logins are checked against the configured password map, and anonymous logins get an empty
 * identity.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Opc.Ua;
using Opc.Ua.Server;
using Runtime.Modules.OPCServer.Models;

namespace Runtime.Modules.OPCServer.Server
{
    /// <summary>
    /// Custom StandardServer that replaces the default Opc.Ua.Sample node managers
    /// with our TagNodeManager for tagged readable/writable/subscribable variables.
    /// </summary>
    public sealed class NorvirelStandardServer : Opc.Ua.Server.StandardServer
    {
        private List<TagDefinition> _tagDefinitions = new List<TagDefinition>();
        private string _namespaceUri = "http://norvirel/opcua";
        private IReadOnlyDictionary<string, string> _users = new Dictionary<string, string>();
        /// <summary>
        /// A concurrent collection, so handlers for server and session events can add entries
        /// without a lock.
        /// </summary>
        private readonly ConcurrentBag<ConnectionEvent> _connectionEvents = new ConcurrentBag<ConnectionEvent>();

        private TagNodeManager _tagNodeManager;

        /// <summary>
        /// Configure this server instance with tag definitions, namespace and user passwords.
        /// Must be called before the server starts.
        /// </summary>
        public void Configure(List<TagDefinition> tags, string namespaceUri, IReadOnlyDictionary<string, string> users)
        {
            // The references are stored as given, not copied, and are only read when
            // CreateMasterNodeManager runs during startup.
            _tagDefinitions = tags;
            _namespaceUri = namespaceUri;
            _users = users;
        }

        /// <summary>Recorded server and session events.</summary>
        public IReadOnlyList<ConnectionEvent> GetConnectionEvents()
        {
            // Returns a new list on each call, so callers can enumerate it while events keep
            // arriving.
            return _connectionEvents.Reverse().ToList();
        }

        /// <summary>
        /// Override CreateMasterNodeManager to inject our TagNodeManager
        /// instead of the default Sample node managers.
        /// </summary>
        protected override MasterNodeManager CreateMasterNodeManager(
            IServerInternal server,
            ApplicationConfiguration configuration)
        {
            System.Diagnostics.Trace.TraceInformation(
                "TagNodeManager: creating with {0} tag definitions.", _tagDefinitions.Count);

            // NodeManager stays null until this line runs, which is why it is only usable after
            // the server has started.
            _tagNodeManager = new TagNodeManager(server, configuration, _namespaceUri, _tagDefinitions);

            // Build master node manager with our custom tag node manager as the only additional manager.
            return new MasterNodeManager(
                server,
                configuration,
                null,
                new INodeManager[] { _tagNodeManager });
        }

        /// <summary>
        /// Provide basic server metadata.
        /// </summary>
        protected override ServerProperties LoadServerProperties()
        {
            return new ServerProperties
            {
                ManufacturerName = "Norvirel",
                ProductName = "Norvirel OPC UA Server",
                ProductUri = "http://norvirel/opcua",
                SoftwareVersion = Utils.GetAssemblySoftwareVersion(),
                BuildNumber = Utils.GetAssemblyBuildNumber(),
                BuildDate = Utils.GetAssemblyTimestamp()
            };
        }

        protected override void OnServerStarting(ApplicationConfiguration configuration)
        {
            base.OnServerStarting(configuration);
            _connectionEvents.Add(new ConnectionEvent(DateTime.Now, "Server starting"));
        }

        protected override void OnServerStarted(IServerInternal server)
        {
            base.OnServerStarted(server);
            _connectionEvents.Add(new ConnectionEvent(DateTime.Now, "Server started"));

            try
            {
                // Failure to hook the events is logged and not rethrown; the server keeps running
                // without event logging or password checks.
                server.SessionManager.SessionActivated += OnSessionActivated;
                server.SessionManager.SessionCreated += OnSessionCreated;
                server.SessionManager.SessionClosing += OnSessionClosing;
                server.SessionManager.ImpersonateUser += OnImpersonateUser;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("Could not subscribe to session events: {0}", ex.Message);
            }
        }

        private void OnImpersonateUser(object sender, ImpersonateEventArgs e)
        {
            // Tokens that are neither user name nor anonymous, such as certificates, pass through
            // without e.Identity being set here.
            if (e.NewIdentity is UserNameIdentityToken userName)
            {
                // A null user name is looked up as "". Example: users {"op": "x"} with login
                // "op"/"y" is rejected with BadUserAccessDenied, and the same applies to an
                // unknown name.
                if (!_users.TryGetValue(userName.UserName ?? "", out var password) || password != userName.DecryptedPassword)
                    throw new ServiceResultException("BadUserAccessDenied");
                e.Identity = new UserIdentity(userName);
                System.Diagnostics.Trace.TraceInformation(
                    "[NorvirelStandardServer] User authenticated: {0}", userName.UserName);
            }
            else if (e.NewIdentity is AnonymousIdentityToken)
            {
                e.Identity = new UserIdentity();
            }
        }

        private void OnSessionCreated(ISession session, SessionEventReason reason)
        {
            _connectionEvents.Add(new ConnectionEvent(
                DateTime.Now,
                "Client connected — " + (session.Identity?.DisplayName ?? "Anonymous")));
        }

        private void OnSessionActivated(ISession session, SessionEventReason reason)
        {
            _connectionEvents.Add(new ConnectionEvent(
                DateTime.Now,
                "Session activated — " + (session.Identity?.DisplayName ?? "Anonymous")));
        }

        private void OnSessionClosing(ISession session, SessionEventReason reason)
        {
            _connectionEvents.Add(new ConnectionEvent(
                DateTime.Now,
                "Session closed — " + (session.Identity?.DisplayName ?? "Anonymous")));
        }

        /// <summary>
        /// Access the underlying TagNodeManager after the server has started.
        /// </summary>
        public TagNodeManager NodeManager => _tagNodeManager;
    }
}
