/*
 * Turns the shared runtime configuration into an embedded OPC UA server that mirrors tags from a
 * TagManager. Initialize finds the first OPC UA entry whose mode is "server" and reads the
 * endpoint, names, allowed tokens, users and exposed tag names from it. Start then builds one
 * definition per exposed tag, starts the host, and wires both directions. OPC client writes go
 * into the TagManager, and TagManager changes are pushed back into the host. The required call
 * order is SetTagManager, then Initialize, then Start; Stop and Shutdown undo the wiring and
 * release the host.
 */
using Runtime.Modules.ExecutionEngine;
using Runtime.Modules.OPCServer.Models;
using Runtime.Modules.OPCServer.Server;
using Runtime.Modules.OPCServer.Services;
using Runtime.Modules.TagsEngine;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Runtime.Modules.OPCServer
{
    /// <summary>
    /// OPC UA Server communication module.
    /// Hosts a tiny, server-managed tag address space that OPC UA clients can read/write/subscribe to.
    ///
    /// Each OPC UA server instance hosts its OWN embedded address space that mirrors
    /// a subset of tags from the shared TagManager — no other module conflicts.
    /// </summary>
    public sealed class OpcServerModule : ModuleBase
    {
        /// <summary>
        /// Single host for the module's lifetime: Start starts it, Stop stops it and only Shutdown
        /// disposes it.
        /// </summary>
        private readonly OpcServerHost _host = new OpcServerHost();
        /// <summary>
        /// Handles returned by TagManager.Subscribe, kept so Stop or a repeated wiring can dispose
        /// every one of them.
        /// </summary>
        private readonly List<IDisposable> _tagSubscriptions = new List<IDisposable>();

        private string _endpoint = "opc.tcp://0.0.0.0:4840/";
        private string _serverName = "Norvirel OPC UA Server";
        private string _namespaceUri = "http://norvirel/opcua";
        /// <summary>
        /// Initialize clears this list and restores these three values whenever the configuration
        /// yields no usable token names.
        /// </summary>
        private List<string> _allowedUserTokens = new List<string> { "Anonymous", "UserName", "Certificate" };
        /// <summary>
        /// User name to password map handed to the host on Start; Initialize clears and refills it
        /// each time.
        /// </summary>
        private readonly Dictionary<string, string> _users = new Dictionary<string, string>();
        // Symbol names to expose (empty = all tags from TagManager)
        private List<string> _exposedTags = new List<string>();
        /// <summary>
        /// Stays null until SetTagManager is called; Start fails with "TagManager not set" while it
        /// is null.
        /// </summary>
        private TagManager _tagManager;

        public override string ModuleName => "OpcUaServerModule";
        public override string DisplayName => "NorviRel OPC/UA Server";

        // ==========================================================
        // CONFIGURE: TagManager must be set before Initialize/Start.
        // ==========================================================
        public void SetTagManager(TagManager tagManager)
        {
            _tagManager = tagManager;
        }

        // ==========================================================
        // INITIALIZE: Parse OPC/UA server config from the shared
        // system configuration.
        // ==========================================================
        private bool _serverConfigured;

        public override bool Initialize(JsonObject config = null)
        {
            // Reset first so that a repeated Initialize that finds no entry leaves Start idle
            // instead of reusing the old settings.
            _serverConfigured = false;

            // A missing config still counts as success; Start will then only set the status "No
            // server config" and bind nothing.
            if (config == null)
            {
                RaiseInitialized();
                return true;
            }

            var entry = FindServerEntry(config);
            if (entry == null)
            {
                // No OPC/UA server entry found — this module is intentionally
                // unconfigured. Register but remain idle (no port bind).
                System.Diagnostics.Trace.WriteLine("[OpcUaServerModule] No OPC UA server entry found in config.");
                RaiseInitialized();
                return true;
            }

            // Settings can be under "settings", "config", or directly on the entry
            var settings = entry["settings"] as JsonObject
                        ?? entry["config"] as JsonObject
                        ?? entry;

            // The first key present wins. GetValue<string> throws if the key holds a JSON number
            // or bool, so a mistyped value aborts Initialize instead of falling back to the
            // default.
            _endpoint = settings["serverEndpoint"]?.GetValue<string>()
                     ?? settings["endpointUrl"]?.GetValue<string>()
                     ?? "opc.tcp://0.0.0.0:4840/";
            _serverName = settings["serverName"]?.GetValue<string>() ?? "Norvirel OPC UA Server";
            _namespaceUri = settings["namespaceUri"]?.GetValue<string>() ?? "http://norvirel/opcua";

            // Example: allowedUserTokens ["", " "] adds nothing because both are whitespace, so
            // the count check below restores all three defaults.
            _allowedUserTokens.Clear();
            var tokensArr = settings["allowedUserTokens"] as JsonArray;
            if (tokensArr != null)
            {
                foreach (var t in tokensArr)
                {
                    string val = t?.GetValue<string>();
                    if (!string.IsNullOrWhiteSpace(val))
                        _allowedUserTokens.Add(val);
                }
            }
            if (_allowedUserTokens.Count == 0)
                _allowedUserTokens.AddRange(new[] { "Anonymous", "UserName", "Certificate" });

            _users.Clear();
            // Each property becomes a user, and a later Initialize replaces the whole set; a JSON
            // null value is stored as a null password.
            if (settings["users"] is JsonObject usersObj)
            {
                foreach (var user in usersObj)
                    _users[user.Key] = user.Value?.GetValue<string>();
            }

            _exposedTags.Clear();
            // Exposed tag names are read from the entry itself, not from the settings object
            // chosen above.
            var tagsArr = entry["exposedTags"] as JsonArray;
            if (tagsArr != null)
            {
                foreach (var t in tagsArr)
                {
                    string val = t?.GetValue<string>();
                    if (!string.IsNullOrEmpty(val))
                        _exposedTags.Add(val);
                }
            }

            _serverConfigured = true;
            System.Diagnostics.Trace.WriteLine($"[OpcUaServerModule] Configured: endpoint={_endpoint}, name={_serverName}, " +
                $"namespace={_namespaceUri}, exposedTags={_exposedTags.Count}");

            RaiseInitialized();
            return true;
        }

        // ==========================================================
        // START: Build tag list from TagManager, start host.
        // ==========================================================
        public override bool Start()
        {
            // Start also lands here if it runs before Initialize, since the flag defaults to
            // false; it returns true so an unconfigured module counts as started.
            if (!_serverConfigured)
            {
                SetStatus("No server config");
                return true;
            }

            if (_tagManager == null)
            {
                RaiseError("TagManager not set");
                return false;
            }

            try
            {
                // Built before the host starts, so the tag count in the log and status matches
                // what the host was given.
                var tags = BuildTagDefinitions();
                System.Diagnostics.Trace.WriteLine($"[OpcUaServerModule] Starting server with {tags.Count} tag(s) on {_endpoint}");
                _host.StartAsync(tags, _endpoint, _serverName, _namespaceUri, _allowedUserTokens, _users)
                    .GetAwaiter().GetResult();

                // Both wirings run only after StartAsync has completed, because the write callback
                // is set on the node manager the host exposes.
                WireWriteCallback();

                // Subscribe to the shared TagManager so external write changes
                // are reflected in the OPC server's address space.
                WireTagSubscriptions();

                SetRunning(true);
                SetStatus($"Running on {_endpoint} ({tags.Count} tags)");

                return true;
            }
            catch (Exception ex)
            {
                // Example: an outer message "A" with inner message "B" is reported as "A -> B".
                var innerMsg = ex.InnerException != null ? ex.Message + " -> " + ex.InnerException.Message : ex.Message;
                RaiseError($"Failed to start OPC server: {innerMsg}");
                System.Diagnostics.Trace.TraceError("[OpcUaServerModule] Start error: {0}", ex);
                System.Diagnostics.Trace.WriteLine($"[OpcUaServerModule] OPC SERVER FAILED: {innerMsg}");
                System.Diagnostics.Trace.WriteLine(ex.StackTrace);
                if (ex.InnerException != null)
                    System.Diagnostics.Trace.WriteLine($"[OpcUaServerModule] Inner: {ex.InnerException}");
                return false;
            }
        }

        public override void Stop()
        {
            // Subscriptions are removed before the host stops, so TagManager changes stop calling
            // _host.WriteTag on a stopping server.
            UnwireTagSubscriptions();
            _host.Stop();
            SetRunning(false);
        }

        public override void Shutdown()
        {
            Stop();
            _host.Dispose();
        }

        // ==========================================================
        // Build tag definitions from the shared TagManager.
        // ==========================================================
        private List<TagDefinition> BuildTagDefinitions()
        {
            var tags = new List<TagDefinition>();
            if (_tagManager == null) return tags;

            foreach (var name in _tagManager.GetTagNames())
            {
                // An empty list exposes every tag. Example: with exposedTags ["Pump1"] and
                // TagManager names Pump1 and Pump2, only Pump1 is kept; a listed name that the
                // TagManager lacks never appears.
                if (_exposedTags.Count > 0 && !_exposedTags.Contains(name))
                    continue;

                var rt = _tagManager.GetTag(name);
                if (rt == null) continue;

                tags.Add(new TagDefinition
                {
                    Name = rt.Name,
                    Address = rt.Address ?? "",
                    DataType = string.IsNullOrEmpty(rt.DataType) ? "Float32" : rt.DataType
                });
            }

            return tags;
        }

        // ==========================================================
        // Wire the node manager's write callback so OPC client writes
        // flow back into the shared TagManager, which propagates them
        // to ALL consuming modules (MQTT, REST API, etc.).
        // ==========================================================
        private void WireWriteCallback()
        {
            var nodeManager = _host.NodeManager;
            if (nodeManager == null || _tagManager == null) return;

            // Client writes are stored with GOOD quality; the quality of the written value is not
            // checked.
            nodeManager.WriteCallback = (tagName, value) =>
            {
                _tagManager.UpdateTagValue(tagName, value, TagQuality.GOOD);
            };
        }

        // ==========================================================
        // Wire tag subscriptions: when the shared TagManager value changes,
        // push the new value into the OPC server's internal address space
        // so OPC clients see real-time updates.
        // ==========================================================
        private void WireTagSubscriptions()
        {
            UnwireTagSubscriptions();
            if (_tagManager == null) return;

            foreach (var name in _tagManager.GetTagNames())
            {
                // Uses the same filter as BuildTagDefinitions, so only tags that exist as server
                // nodes get subscriptions.
                if (_exposedTags.Count > 0 && !_exposedTags.Contains(name))
                    continue;

                var subscription = _tagManager.Subscribe(name, (tagName, value, quality) =>
                {
                    try
                    {
                        // The callback's quality argument is ignored, and a null value becomes the
                        // tag's typed zero. Exceptions are swallowed so a failing push never
                        // escapes into the TagManager's notification.
                        _host.WriteTag(tagName, value ?? GetDefaultForTag(tagName));
                    }
                    catch
                    {
                        // Ignore errors during write propagation
                    }
                });
                _tagSubscriptions.Add(subscription);
            }

            System.Diagnostics.Trace.WriteLine($"[OpcUaServerModule] Wired {_tagSubscriptions.Count} tag subscription(s) to OPC server");
        }

        private void UnwireTagSubscriptions()
        {
            // Disposing ends each subscription, and clearing the list keeps a later
            // WireTagSubscriptions from disposing them twice.
            foreach (var sub in _tagSubscriptions)
                sub.Dispose();
            _tagSubscriptions.Clear();
        }

        private object GetDefaultForTag(string tagName)
        {
            var rt = _tagManager?.GetTag(tagName);
            return GetDefaultForType(rt?.DataType);
        }

        /// <summary>Typed zero of a tag data type; Float32 for an unknown one.</summary>
        internal static object GetDefaultForType(string dataType)
        {
            // The match ignores case. Example: "INT16" becomes "int16" and yields (short)0, while
            // null or an unknown name such as "Int64" yields 0.0f.
            return dataType?.ToLowerInvariant() switch
            {
                "bit" or "bool" or "boolean" => false,
                "float32" or "float" => 0.0f,
                "float64" or "double" => 0.0,
                "int16" => (short)0,
                "int32" => 0,
                "uint16" => (ushort)0,
                "uint32" => 0u,
                "string" => "",
                _ => 0.0f
            };
        }

        // ==========================================================
        // Find the OPC/UA Server entry in the communication_modules
        // array of the shared system config.
        // ==========================================================
        private static JsonObject FindServerEntry(JsonObject config)
        {
            // "modules" is only consulted when "communication_modules" is missing or is not an
            // array.
            var modules = config["communication_modules"] as JsonArray
                       ?? config["modules"] as JsonArray;
            if (modules == null)
                return null;

            foreach (var item in modules)
            {
                if (item is not JsonObject obj) continue;

                string moduleType = obj["type"]?.GetValue<string>() ?? "";
                if (!IsOpcUaType(moduleType)) continue;

                // Determine mode from settings/config/entry level
                var settings = obj["settings"] as JsonObject
                    ?? obj["config"] as JsonObject
                    ?? obj;

                // The mode comes from settings first, then the entry, and defaults to "client". An
                // entry without a mode is therefore skipped, and only the first "server" entry is
                // returned.
                string mode = settings["mode"]?.GetValue<string>()
                            ?? obj["mode"]?.GetValue<string>()
                            ?? "client";

                if (mode.Equals("server", StringComparison.OrdinalIgnoreCase))
                    return obj;
            }

            return null;
        }

        private static bool IsOpcUaType(string type)
        {
            // Only these four spellings match, in any case: "opc ua" matches, but "OPC-UA" does
            // not.
            return type.Equals("OPC", StringComparison.OrdinalIgnoreCase)
                || type.Equals("OpcUa", StringComparison.OrdinalIgnoreCase)
                || type.Equals("OPCUA", StringComparison.OrdinalIgnoreCase)
                || type.Equals("OPC UA", StringComparison.OrdinalIgnoreCase);
        }
    }
}
