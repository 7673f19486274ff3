/*
 * Reads the configuration from the file named by the first argument, or from Data/config.json
 * beside the program. It loads the tag database from the second argument, or from its resolved
 * default, into a TagManager, then gives that manager and the configuration to an OpcServerModule
 * and starts it. A missing file or a failed start ends with exit code 1. Otherwise the main thread
 * waits for Ctrl+C, shuts the module down and returns 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using Runtime.Modules.OPCServer;
using Runtime.Modules.OPCServer.Services;
using Runtime.Modules.TagsEngine;

namespace Runtime
{
    /// <summary>
    /// Starts the OPC UA server module from the shared system configuration and the tag database,
    /// and runs it until Ctrl+C.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Without a console listener, errors that modules write through RaiseError would not
            // appear in the console.
            Trace.Listeners.Add(new ConsoleTraceListener());

            JsonObject config;
            var tagManager = new TagManager();
            try
            {
                string configPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "Data", "config.json");
                config = JsonNode.Parse(File.ReadAllText(configPath)) as JsonObject;
                foreach (var tag in TagDatabaseReader.Read(TagDatabaseReader.ResolvePath(args.Length > 1 ? args[1] : null)))
                    tagManager.AddTag(tag.Name, tag.Address, tag.DataType);
            }
            catch (FileNotFoundException ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }

            var module = new OpcServerModule();
            module.SetTagManager(tagManager);
            module.Initialize(config);
            bool started = module.Start();
            Console.WriteLine($"{module.DisplayName}: {module.Status}");
            if (!started)
                return 1;

            using var stopRequested = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the key press keeps the process alive, so the wait below returns and
                // Shutdown runs.
                e.Cancel = true;
                stopRequested.Set();
            };
            stopRequested.Wait();
            module.Shutdown();
            return 0;
        }
    }
}
