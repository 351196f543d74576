using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using RustServer;
using Xunit;

namespace BelroRa.Tests
{
    [Collection("server")]
    public class ModStartTests
    {
        readonly ServerFixture server;
        public ModStartTests(ServerFixture server) { this.server = server; }

        [Fact]
        public void ModLoadsPatchesAnswersAndUnloadsWithItsData()
        {
            Assert.Contains(server.StartLog, l => l.Contains("[BelroRa] Harmony Host OnLoaded ok"));
            Assert.DoesNotContain(server.StartLog, l => l.Contains("failed"));
            Assert.True(ConsoleSystem.Index.Server.Dict.ContainsKey((Facepunch.StringView)"evlatia.status"));

            JObject status = JObject.Parse(server.Run("evlatia.status"));
            Assert.Equal(0, (int)status["subscriptions"]);
            Assert.NotNull((string)status["version"]);
            Assert.Equal((string)status["version"], (string)JObject.Parse(server.Run("evlatia.ping"))["pong"]);
            // A debug command with debugCommands off answers like an unknown command, from the core.
            Assert.Contains("unknown command evlatia.debug.report", server.Run("evlatia.debug.report"));

            server.Run("sim.connect 76561198000000001 Alice");
            ServerHost.Quit();
            Assert.False(ConsoleSystem.Index.Server.Dict.ContainsKey((Facepunch.StringView)"evlatia.status"));
            foreach (string file in new[] { "state.json", "events.json", "players.json" })
                Assert.True(File.Exists(Path.Combine(server.DataDir, file)), file);
            Assert.Contains("76561198000000001", File.ReadAllText(Path.Combine(server.DataDir, "players.json")));
            server.Load();
            Assert.Contains("pong", server.Run("evlatia.ping"));
        }
    }
}
