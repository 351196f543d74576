using System.Linq;
using Oxide.Plugins.BelroRaCore;
using RustServer;
using Xunit;

namespace BelroRa.Tests
{
    // The self-updater command. The pinned update host is not reachable from a test (updates.example does not
    // resolve and its certificate is not trusted here), so only the command's answers and the logged failure run here.
    [Collection("server")]
    public class UpdateTests
    {
        readonly ServerFixture server;
        public UpdateTests(ServerFixture server) { this.server = server; }

        [Fact]
        public void UpdateAnswersAtOnceAndLogsTheFailedFetch()
        {
            const string player = "76561198000001301";
            server.Run("sim.connect " + player + " Thirteen");
            int before = server.LogLines().Length;
            // A player's client never runs it: refused by the server as an admin command, and ignored by the mod for an admin.
            Assert.Equal("client Thirteen: Permission denied: evlatia.update", server.Run("sim.client " + player + " evlatia.update"));
            server.Run("sim.admin " + player);
            Assert.Equal("client Thirteen: (no reply)", server.Run("sim.client " + player + " evlatia.update force"));
            Assert.Equal(EvlatiaJson.Error("invalid_request", "usage: evlatia.update [check|force]"), server.Run("evlatia.update now"));

            // The answer (JSON, as the other replies) comes at once; a second call before the worker ends is busy.
            Assert.Equal("{\"ok\":true,\"result\":{\"status\":\"started\"}}", ServerHost.Run("evlatia.update check"));
            Assert.Equal(EvlatiaJson.Error("busy", "an update is already running"), ServerHost.Run("evlatia.update"));

            // The fetch fails (at the latest after the request's 30 s timeout) and the failure arrives in the log.
            string[] failed = null;
            server.Until(() => (failed = server.LogLines().Skip(before).Where(l => l.Contains("[BelroRa] update failed: ")).ToArray()).Length > 0, 40);
            Assert.StartsWith("Warning [BelroRa] update failed: ", Assert.Single(failed));
        }
    }
}
