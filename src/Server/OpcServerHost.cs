/*
 * Turns the endpoint, server name and allowed token names into an ApplicationConfiguration, then
 * configures and starts a NorvirelStandardServer with the tags, namespace and user table. It keeps
 * that server for later writes and Stop. StartAsync does all its work synchronously and returns a
 * completed task. WriteTag hands host-side values to the server's node manager, and it does
 * nothing before a start or after Stop.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Opc.Ua;
using Runtime.Modules.OPCServer.Models;

namespace Runtime.Modules.OPCServer.Server
{
    /// <summary>
    /// Builds the server's configuration, starts a NorvirelStandardServer and hands on host-side tag updates.
    /// </summary>
    public sealed class OpcServerHost : IDisposable
    {
        private NorvirelStandardServer _server;

        /// <summary>
        /// The started server's node manager; null before start.
        /// </summary>
        public TagNodeManager NodeManager => _server?.NodeManager;

        public Task StartAsync(List<TagDefinition> tags, string endpoint, string serverName, string namespaceUri, List<string> allowedUserTokens, IReadOnlyDictionary<string, string> users)
        {
            var configuration = new ApplicationConfiguration { ApplicationName = serverName };
            configuration.ServerConfiguration.BaseAddresses.Add(endpoint);
            foreach (var token in allowedUserTokens)
            {
                // Names match without regard to case, so "username" gives UserName, and a name
                // that is no UserTokenType is skipped. With no policy at all, the server's
                // CreateSession refuses every token.
                if (Enum.TryParse(token, true, out UserTokenType tokenType))
                    configuration.ServerConfiguration.UserTokenPolicies.Add(new UserTokenPolicy(tokenType));
            }

            var server = new NorvirelStandardServer();
            server.Configure(tags, namespaceUri, users);
            server.Start(configuration);
            // The field is set only after Start returns, so a start that throws leaves NodeManager
            // null.
            _server = server;
            return Task.CompletedTask;
        }

        public void WriteTag(string tagName, object value)
        {
            NodeManager?.UpdateValue(tagName, value);
        }

        public void Stop()
        {
            _server?.Stop();
            _server = null;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
