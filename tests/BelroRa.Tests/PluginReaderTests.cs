using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Oxide.Plugins.BelroRaCore;
using RustServer;
using Xunit;

namespace BelroRa.Tests
{
    // The readers of the shop, raids and economy plugins' output, through the mod's commands.
    // The plugins are not here: each test writes their files (under the server root, hidden paths and keys
    // with the project's own qa.vg values) or prints their console lines itself.
    [Collection("server")]
    public class PluginReaderTests
    {
        const string Alice = "76561198000001101", Bob = "76561198000001102", Carol = "76561198000001103", Finn = "76561198000001104", Gus = "76561198000001105";
        readonly ServerFixture server;
        public PluginReaderTests(ServerFixture server) { this.server = server; }

        // The core ticks once a second of Time.realtimeSinceStartup: move that clock on instead of sleeping.
        void Ticks(Func<bool> condition) { server.Until(() => { ServerHost.AdvanceTime(1); return condition(); }); }

        // The raids and economy files are checked at the core's first tick, then every 30-120 s of host.Now, which is
        // Unix time (AdvanceTime does not move it): a reload makes the mod read what the test wrote.
        void Reload() { ServerHost.Quit(); server.Load(); }

        JObject Json(string line) { return JObject.Parse(server.Run(line)); }

        void Write(string text, params string[] path)
        {
            string file = Path.Combine(new[] { server.Root }.Concat(path).ToArray());
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        [Fact]
        public void ShopConsoleLinesAppearInHistoryAndPlayerView()
        {
            server.Run("sim.connect " + Alice + " Alice");
            string tag = qa.vg.hz() + "[" + qa.vg.bN() + "] ";
            UnityEngine.Debug.Log(tag + "Bob (" + Bob + ") purchased 2x Rifle (7) from Carol (" + Carol + ") for 300 RP");
            UnityEngine.Debug.Log(tag + "Dave waved at the shop");
            Ticks(() => Json("Iq " + Carol)["list"].Any());

            JToken transfer = Json("Iq " + Carol)["list"].Single();
            Assert.Equal(Bob, (string)transfer["steamId"]);
            Assert.Equal("Carol", (string)transfer["otherName"]);
            Assert.Equal("300", (string)transfer["price"]);

            JArray all = (JArray)Json("IQ 200")["list"];
            Assert.Contains(all, e => (string)e["steamId"] == Bob);
            Assert.DoesNotContain(all, e => ((string)e["text"]).Contains("waved"));
            Assert.True((bool)Json("Ip")["installed"]);
            Assert.Contains("error", server.Run("Iq"));
            Assert.Contains("error", server.Run("IQ 0"));
        }

        [Fact]
        public void ShopLogFileLinesAppearAndAFileIsReadOnFromWhereItStopped()
        {
            Write("info-3-1-2", qa.vg.IA(), qa.vg.IB(), qa.vg.Ib());
            string log = Path.Combine(server.Root, qa.vg.IA(), qa.vg.IC(), qa.vg.Ic(), "shop-trades.log");
            Write("[" + qa.vg.bN() + "] Finn (" + Finn + ") purchased 2x Lamp (9) from Gus (" + Gus + ") for 40 RP\n"
                + "[" + qa.vg.bN() + "] Dave bought x3 Lantern from Shop for 25 RP\n[" + qa.vg.bN() + "] Dave sneezed\n", qa.vg.IA(), qa.vg.IC(), qa.vg.Ic(), "shop-trades.log");
            Write("not a shop log\n", qa.vg.IA(), qa.vg.IC(), qa.vg.Ic(), "notes.log");
            Reload();
            Ticks(() => Json("Iq " + Finn)["list"].Any());

            Assert.Equal("40", (string)Json("Iq " + Finn)["list"].Single()["price"]);
            JToken lantern = Json("IQ 200")["list"].Single(e => ((string)e["text"]).Contains("Lantern"));
            Assert.Equal(new[] { "Lantern", "3" }, new[] { (string)lantern["item"]["title"], (string)lantern["item"]["count"] });
            Assert.DoesNotContain(Json("IQ 200")["list"], e => ((string)e["text"]).Contains("sneezed"));

            // A second scan reads only what was written after the first one stopped.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            EvlatiaCore.ShopScan first = EvlatiaCore.ScanShop(server.Root, new System.Collections.Generic.Dictionary<string, long>(), now);
            Assert.Equal(3, first.lines.Count);
            File.AppendAllText(log, "[" + qa.vg.bN() + "] Eve bought Torch from Shop for 5 RP\n");
            EvlatiaCore.ShopScan next = EvlatiaCore.ScanShop(server.Root, first.offsets, now);
            Assert.Contains("Torch", next.lines.Single().Value);
        }

        [Fact]
        public void RaidsDataPlayersShowLimitBonusUsedAndRemaining()
        {
            Write("Raids limit 0/3", qa.vg.IA(), qa.vg.IB(), qa.vg.Ir());
            Write("{\"" + qa.vg.Iu() + "\":2,\"" + qa.vg.IV() + "\":[\"06:00\",\"18:30\"]}", qa.vg.IA(), qa.vg.It(), qa.vg.IU());
            Write("{\"" + qa.vg.IW() + "\":{\"r1\":{\"" + qa.vg.Ix() + "\":\"2026-12-10T10:00:00Z\"},\"r2\":{}},"
                + "\"" + qa.vg.Iw() + "\":{\"" + Alice + "\":[\"r1\",\"r2\",\"r3\"],\"" + Bob + "\":[\"r1\"]},"
                + "\"" + qa.vg.IY() + "\":{\"" + Alice + "\":1,\"" + Carol + "\":2}}", qa.vg.IA(), qa.vg.dZ(), qa.vg.IS(), qa.vg.Is());
            Reload();
            Ticks(() => (bool)Json("evlatia.raids status")["imported"]);

            JObject status = Json("evlatia.raids status");
            Assert.Equal(2, (int)status["limit"]);
            Assert.Equal(3, (int)status["players"]);
            Assert.True((long)status["nextResetAt"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            JObject alice = Json("evlatia.raids player " + Alice);
            Assert.Equal(new[] { 3, 1, 0 }, new[] { (int)alice["used"], (int)alice["bonus"], (int)alice["remaining"] });
            Assert.Equal(2, alice["log"].Count());
            Assert.Equal(4, (int)Json("evlatia.raids player " + Carol)["remaining"]);
            Assert.Equal(new[] { Alice, Bob }, Json("evlatia.raids all")["all"].Select(p => (string)p["steamId"]));
            Assert.Contains("error", server.Run("evlatia.raids player"));
            Assert.Contains("error", server.Run("evlatia.raids all x"));

            // An unchanged set of files is not read again: the same stamp gives "unchanged" and no snapshot.
            string stamp;
            bool unchanged;
            Assert.NotNull(EvlatiaCore.ReadRaids(server.Root, null, out stamp, out unchanged));
            Assert.Null(EvlatiaCore.ReadRaids(server.Root, stamp, out stamp, out unchanged));
            Assert.True(unchanged);
        }

        [Fact]
        public void EconomyBalancesAppearPerPlayerAndMalformedOnesAreSkipped()
        {
            Write("12", "oxide", "config", "Carbon-Economics.json");
            Write("{\"StartingBalance\":500}", "oxide", "config", "Economics.json");
            Write("{\"Balances\":{\"" + Alice + "\":250.456,\"" + Bob + "\":\"lots\",\"" + Carol + "\":75}}", "oxide", "data", "Economics.json");
            Reload();
            Ticks(() => (bool)Json("evlatia.economy status")["imported"]);

            Assert.Equal(2, (int)Json("evlatia.economy status")["accounts"]);
            Assert.Equal(new[] { Alice, Carol }, Json("evlatia.economy top")["top"].Select(p => (string)p["steamId"]));
            JObject alice = Json("evlatia.economy balance " + Alice);
            Assert.Equal(250.46, (double)alice["balance"]);
            Assert.True((bool)alice["exists"]);
            Assert.Equal(1, (int)alice["place"]);
            JObject bob = Json("evlatia.economy balance " + Bob);
            Assert.Equal(500, (double)bob["balance"]);
            Assert.False((bool)bob["exists"]);
            Assert.Contains("error", server.Run("evlatia.economy balance"));
            Assert.Contains("error", server.Run("evlatia.economy top 0"));
        }
    }
}
