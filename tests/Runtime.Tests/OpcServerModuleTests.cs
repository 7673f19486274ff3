/*
 * Checks the OPC UA server module end to end. Each test builds a TagManager with Speed (Int16) and
 * Level (Float32), hands it to a module initialized from JSON and starts it. It then finds the
 * running server by its endpoint and opens sessions on it to read and write as a client would.
 * Each test uses its own port from 48401 to 48408, because the table of running servers is static
 * and shared by all tests, and a start on an address still claimed throws. Tests that start a
 * server stop or shut the module down at the end.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Opc.Ua;
using Opc.Ua.Server;
using Runtime.Modules.OPCServer;
using Runtime.Modules.OPCServer.Server;
using Runtime.Modules.TagsEngine;
using Xunit;

namespace Runtime.Tests
{
    /// <summary>
    /// The module joined as the program joins it; the test plays the OPC UA client through StandardServer.Find.
    /// </summary>
    public class OpcServerModuleTests
    {
        private const string Namespace = "http://test/ns";

        private static string Endpoint(int port) => $"opc.tcp://localhost:{port}/";

        private static string Node(string tagName) => $"nsu={Namespace};s={tagName}";

        /// <summary>
        /// The triple dollar sign leaves single and double braces as literal JSON and interpolates
        /// only the triple-braced parts. Text in entry lands inside the module object ahead of
        /// settings and must end with a comma; text in settings follows namespaceUri and must start
        /// with one.
        /// </summary>
        private static string Config(string endpoint, string settings = "", string entry = "") =>
            $$$"""
            {"communication_modules": [{"type": "OpcUa", {{{entry}}} "settings": {"mode": "server", "serverEndpoint": "{{{endpoint}}}",
              "serverName": "Test Server", "namespaceUri": "{{{Namespace}}}" {{{settings}}}}}]}
            """;

        private static TagManager NewTags()
        {
            var tags = new TagManager();
            tags.AddTag("Speed", "40001", "Int16");
            tags.AddTag("Level", "40002", "Float32");
            return tags;
        }

        private static OpcServerModule NewModule(TagManager tags, string json)
        {
            var module = new OpcServerModule();
            module.SetTagManager(tags);
            module.Initialize(JsonNode.Parse(json).AsObject());
            return module;
        }

        [Fact]
        public void Start_FromConfig_ServesExposedTagsUnderNamespace()
        {
            // Only Speed is listed in exposedTags, so the status counts 1 tag. Reading Level fails
            // because no node manager claims it, and the master node manager throws
            // BadNodeIdUnknown.
            var module = NewModule(NewTags(), Config(Endpoint(48401), entry: "\"exposedTags\": [\"Speed\"],"));
            Assert.True(module.Start());
            var server = StandardServer.Find(Endpoint(48401));
            var session = server.CreateSession(new AnonymousIdentityToken());

            Assert.True(module.IsRunning);
            Assert.Equal("Running on opc.tcp://localhost:48401/ (1 tags)", module.Status);
            Assert.Equal("Test Server", server.Configuration.ApplicationName);
            Assert.Equal("Norvirel", server.ServerProperties.ManufacturerName);
            // A tag that has not been updated reads as the default for its type, 0 for Int16.
            Assert.Equal((short)0, server.Read(session, Node("Speed")));
            var unknown = Assert.Throws<ServiceResultException>(() => server.Read(session, Node("Level")));
            Assert.Equal("BadNodeIdUnknown", unknown.Message);
            module.Shutdown();
        }

        [Theory]
        [InlineData("""{"communication_modules": [{"type": "OPC UA", "config": {"mode": "server", "serverEndpoint": "opc.tcp://localhost:48402/"}}]}""")]
        [InlineData("""{"communication_modules": [{"type": "OPCUA", "mode": "server", "endpointUrl": "opc.tcp://localhost:48402/"}]}""")]
        [InlineData("""{"modules": [{"type": "OPC", "settings": {"mode": "server", "serverEndpoint": "opc.tcp://localhost:48402/"}}]}""")]
        public void Start_ReadsOtherConfigForms(string json)
        {
            var module = NewModule(NewTags(), json);
            Assert.True(module.Start());
            var server = StandardServer.Find(Endpoint(48402));
            var session = server.CreateSession(new AnonymousIdentityToken());

            Assert.Equal(0.0f, server.Read(session, "nsu=http://norvirel/opcua;s=Level"));
            module.Shutdown();
        }

        /// <summary>
        /// An empty module list and an entry in client mode both leave Start returning true, while
        /// nothing runs and the endpoint stays unclaimed.
        /// </summary>
        [Theory]
        [InlineData("""{"communication_modules": []}""")]
        [InlineData("""{"communication_modules": [{"type": "OpcUa", "settings": {"mode": "client", "serverEndpoint": "opc.tcp://localhost:48403/"}}]}""")]
        public void Start_WithoutServerEntry_StaysIdle(string json)
        {
            var module = NewModule(NewTags(), json);

            Assert.True(module.Start());
            Assert.False(module.IsRunning);
            Assert.Equal("No server config", module.Status);
            Assert.Null(StandardServer.Find(Endpoint(48403)));
        }

        [Fact]
        public void Start_Errors_ReturnFalseWithStatus()
        {
            var noTags = new OpcServerModule();
            noTags.Initialize(JsonNode.Parse(Config(Endpoint(48404))).AsObject());
            Assert.False(noTags.Start());
            Assert.Equal("Error: TagManager not set", noTags.Status);

            // The server's Start rejects an http address because it accepts only opc.tcp. The
            // module is expected to report that as a false start with an error status.
            var notOpcTcp = NewModule(NewTags(), Config("http://localhost:48404/"));
            Assert.False(notOpcTcp.Start());
            Assert.StartsWith("Error: Failed to start OPC server", notOpcTcp.Status);
            Assert.False(notOpcTcp.IsRunning);
        }

        [Fact]
        public void ClientWrite_ReachesTagManagerAndItsSubscribers()
        {
            var tags = NewTags();
            var module = NewModule(tags, Config(Endpoint(48405)));
            Assert.True(module.Start());
            object seen = null;
            // Subscribing after Start is enough. The client write below is expected to reach this
            // callback and to store the value with quality GOOD.
            using var subscription = tags.Subscribe("Level", (name, value, quality) => seen = value);
            var server = StandardServer.Find(Endpoint(48405));

            server.Write(server.CreateSession(new AnonymousIdentityToken()), Node("Level"), 12.5f);

            Assert.Equal(12.5f, tags.GetTag("Level").Value);
            Assert.Equal(TagQuality.GOOD, tags.GetTag("Level").Quality);
            Assert.Equal(12.5f, seen);
            module.Shutdown();
        }

        [Fact]
        public void TagManagerChange_IsWhatClientsReadNext()
        {
            var tags = NewTags();
            var module = NewModule(tags, Config(Endpoint(48406)));
            Assert.True(module.Start());
            var server = StandardServer.Find(Endpoint(48406));
            var session = server.CreateSession(new AnonymousIdentityToken());

            tags.UpdateTagValue("Speed", (short)42, TagQuality.GOOD);
            Assert.Equal((short)42, server.Read(session, Node("Speed")));
            // After a BAD update with a null value, the client reads the type default again, not
            // null.
            tags.UpdateTagValue("Speed", null, TagQuality.BAD);
            Assert.Equal((short)0, server.Read(session, Node("Speed")));
            module.Shutdown();
        }

        [Fact]
        public void Sessions_FollowAllowedTokensAndAreRecorded()
        {
            // Only UserName tokens are allowed, and one user is known: operator with password pw.
            var module = NewModule(NewTags(), Config(Endpoint(48407), settings: ", \"allowedUserTokens\": [\"UserName\"], \"users\": {\"operator\": \"pw\"}"));
            Assert.True(module.Start());
            var server = (NorvirelStandardServer)StandardServer.Find(Endpoint(48407));

            var refused = Assert.Throws<ServiceResultException>(() => server.CreateSession(new AnonymousIdentityToken()));
            Assert.Equal("BadIdentityTokenRejected", refused.Message);
            var denied = Assert.Throws<ServiceResultException>(() => server.CreateSession(new UserNameIdentityToken { UserName = "operator", DecryptedPassword = "x" }));
            Assert.Equal("BadUserAccessDenied", denied.Message);
            var session = server.CreateSession(new UserNameIdentityToken { UserName = "operator", DecryptedPassword = "pw" });
            server.CloseSession(session);

            // The anonymous attempt fails the token check before any session exists, so it records
            // nothing. The wrong password gets as far as session creation, whose event fires
            // before impersonation and so names Anonymous. The accepted login does the same, then
            // records its activation and its close under operator.
            Assert.Equal(
                new[] { "Server starting", "Server started", "Client connected — Anonymous", "Client connected — Anonymous", "Session activated — operator", "Session closed — operator" },
                server.GetConnectionEvents().Select(e => e.Message));
            module.Shutdown();
        }

        [Fact]
        public void Stop_ClosesSessionsAndFreesEndpoint()
        {
            var module = NewModule(NewTags(), Config(Endpoint(48408)));
            Assert.True(module.Start());
            var server = StandardServer.Find(Endpoint(48408));
            var session = server.CreateSession(new AnonymousIdentityToken());

            // Stop closes every open session and releases the address, so Find returns null and
            // the old session is no longer valid.
            module.Stop();

            Assert.False(module.IsRunning);
            Assert.Null(StandardServer.Find(Endpoint(48408)));
            var closed = Assert.Throws<ServiceResultException>(() => server.Read(session, Node("Speed")));
            Assert.Equal("BadSessionIdInvalid", closed.Message);
        }
    }
}
