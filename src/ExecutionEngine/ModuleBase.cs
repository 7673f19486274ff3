/*
 * Declares the names and the Initialize, Start, Stop and Shutdown steps every module must supply,
 * and keeps a status text and a running flag that only subclasses change, through the protected
 * helpers. RaiseError sets the status to "Error: " plus the message, so a failure reads like
 * "Error: TagManager not set". It also writes the message to the trace listeners, under the
 * module's name.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Runtime.Modules.ExecutionEngine
{
    /// <summary>
    /// Base class of the runtime's modules: their names, life cycle, status and running state.
    /// </summary>
    public abstract class ModuleBase
    {
        public abstract string ModuleName { get; }
        public abstract string DisplayName { get; }

        public string Status { get; private set; }
        public bool IsRunning { get; private set; }

        public abstract bool Initialize(JsonObject config = null);
        public abstract bool Start();
        public abstract void Stop();
        public abstract void Shutdown();

        protected void RaiseInitialized()
        {
            SetStatus("Initialized");
        }

        protected void SetStatus(string status)
        {
            Status = status;
        }

        protected void RaiseError(string message)
        {
            SetStatus("Error: " + message);
            Trace.TraceError("[{0}] {1}", ModuleName, message);
        }

        protected void SetRunning(bool running)
        {
            IsRunning = running;
        }
    }
}
