using System;

namespace Runtime.Modules.OPCServer.Models
{
    /// <summary>
    /// A server or session event, as the OPC UA server recorded it.
    /// </summary>
    public class ConnectionEvent
    {
        public ConnectionEvent(DateTime timestamp, string message)
        {
            Timestamp = timestamp;
            Message = message;
        }

        public DateTime Timestamp { get; }
        public string Message { get; }
    }
}
