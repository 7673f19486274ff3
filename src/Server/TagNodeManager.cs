using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Opc.Ua;
using Opc.Ua.Server;
using Runtime.Modules.OPCServer.Models;

namespace Runtime.Modules.OPCServer.Server
{
    /// <summary>
    /// Address space of the server: one variable per tag, with node id "nsu=&lt;namespaceUri&gt;;s=&lt;tag name&gt;".
    /// </summary>
    public sealed class TagNodeManager : INodeManager
    {
        private readonly string _nodeIdPrefix;
        private readonly ConcurrentDictionary<string, object> _values = new ConcurrentDictionary<string, object>();

        public TagNodeManager(IServerInternal server, ApplicationConfiguration configuration, string namespaceUri, List<TagDefinition> tags)
        {
            _nodeIdPrefix = "nsu=" + namespaceUri + ";s=";
            foreach (var tag in tags)
                _values[tag.Name] = OpcServerModule.GetDefaultForType(tag.DataType);
        }

        /// <summary>
        /// Called with the tag name and value when an OPC UA client writes a variable.
        /// </summary>
        public Action<string, object> WriteCallback { get; set; }

        public bool Read(string nodeId, out object value)
        {
            value = null;
            string tagName = ToTagName(nodeId);
            return tagName != null && _values.TryGetValue(tagName, out value);
        }

        public bool Write(string nodeId, object value)
        {
            string tagName = ToTagName(nodeId);
            if (tagName == null || !_values.ContainsKey(tagName))
                return false;

            _values[tagName] = value;
            WriteCallback?.Invoke(tagName, value);
            return true;
        }

        /// <summary>
        /// Host-side update: stores the value without calling WriteCallback, so it is not echoed back.
        /// </summary>
        public void UpdateValue(string tagName, object value)
        {
            if (_values.ContainsKey(tagName))
                _values[tagName] = value;
        }

        private string ToTagName(string nodeId)
        {
            return nodeId != null && nodeId.StartsWith(_nodeIdPrefix, StringComparison.Ordinal)
                ? nodeId.Substring(_nodeIdPrefix.Length)
                : null;
        }
    }
}
