using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;
using Oxide.Plugins.BelroRaCore;
using Oxide.Plugins.BelroRaHarmony;
using RustServer;
using Xunit;

namespace BelroRa.Tests
{
    // The core's console commands, each family run on data made earlier in the same test by sim.* commands.
    [Collection("server")]
    public class AdminCommandTests
    {
        /// <summary>
        /// Every test in the "server" collection shares this one fixture, and xUnit runs them one
        /// after another. Each test therefore uses its own Steam ids (…41x, …42x and so on) and
        /// compares against values it read before acting, never against absolute totals.
        /// </summary>
        readonly ServerFixture server;
        public AdminCommandTests(ServerFixture server) { this.server = server; }

        static string B64(string text) => B64Url.EncodeText(text);
        JToken Run(string line) => JToken.Parse(server.Run(line));
        // The core as the console reaches it; for hidden names the console cannot tell apart (see StaffAndWorld).
        static JToken Core(string command, params string[] args) => JToken.Parse(BelroRaHost.Game.Core.ExecuteAs(command, args, "server", "server"));
        static void Error(JToken reply, string code, string detail) { Assert.Equal(code, (string)reply["error"]); Assert.Equal(detail, (string)reply["detail"]); }
        /// <summary>
        /// Looks among active players first, then sleepers, so a player who has disconnected is
        /// still found; null only when neither list has the id.
        /// </summary>
        static BasePlayer Player(string id) => BasePlayer.FindByID(ulong.Parse(id)) ?? BasePlayer.FindSleeping(ulong.Parse(id));

        [Fact]
        public void StatusDiagAndEventsAnswerFromTheRun()
        {
            long seq0 = (long)Run("evlatia.status")["lastSeq"];
            server.Run("sim.connect 76561198000000411 Ione4");
            server.Run("sim.chat 76561198000000411 status check four");
            server.Run("sim.disconnect 76561198000000411");
            // Connect, chat and disconnect log at least three events. It is >= rather than ==
            // because other events may be logged in between.
            Assert.True((long)Run("evlatia.status")["lastSeq"] >= seq0 + 3);

            var page = (JArray)Run("evlatia.events " + seq0 + " 50");
            Assert.Contains(page, e => (string)e["t"] == "player.connect" && (string)e["d"]["userId"] == "76561198000000411");
            Assert.Contains(page, e => (string)e["t"] == "chat" && (string)e["d"]["message"] == "status check four");
            var one = (JArray)Run("evlatia.events " + seq0 + " 1");
            // A limit of 1 must give exactly the first event after seq0, the same one that heads
            // the larger page.
            Assert.Equal((long)page[0]["seq"], (long)Assert.Single(one)["seq"]);
            // An event larger than the byte cap still comes out alone, so paging gets past it.
            var log = new EvlatiaEventLog(0, 0, null, ceiling => { });
            log.Append("chat", 1, new { message = new string('x', 100) });
            log.Append("chat", 2, null);
            // Only seq 1 comes back although the count of 10 would allow both; seq 2 waits for the
            // next call starting after 1.
            Assert.Equal(1L, (long)Assert.Single(JArray.Parse(log.Since(0, 10, 50)))["seq"]);
            Error(Run("evlatia.events abc"), qa.vg.Bi(), "since" + qa.vg.hC());

            Assert.NotNull(Run("evlatia.diag")["perArea"]);
            Assert.True((bool)Run("evlatia.diag reset")["success"]);
            Error(Run("evlatia.diag foo"), CoreReplies.BadArgs, CoreReplies.DiagArgs);
        }

        [Fact]
        public void ReportsAreListedLocatedReadKindedRepliedAndDismissed()
        {
            const string R = "76561198000000421", T = "76561198000000422";
            server.Run("sim.connect " + R + " Rhea4");
            server.Run("sim.connect " + T + " Tarn4");
            // The target id also rides in the Type field, so the report is located whichever way the patch reads it.
            server.Run("sim.report " + R + " " + T + " Tarn4 Aimbot " + T + " aiming through walls");
            // 500 is large enough to reach the report just made; matching on reporterId picks it
            // out from reports left by other tests.
            int id = (int)((JArray)Run("evlatia.report.list 500")["reports"]).Last(r => (string)r["reporterId"] == R)["id"];

            Assert.Single((JArray)Run("evlatia.report.list 1")["reports"]);
            // The second argument is a cursor: only reports with a lower id than it come back.
            Assert.All((JArray)Run("evlatia.report.list 500 " + id)["reports"], r => Assert.True((int)r["id"] < id));
            Assert.Contains((JArray)Run("evlatia.report.where")["points"], p => (int)p["id"] == id && ((string)p["g"]).Length > 0);

            Assert.True((bool)Run("evlatia.report.read " + id)["success"]);
            // "all" clears every report, including ones from other tests, so unread is exactly 0.
            Assert.Equal(0, (int)Run("evlatia.report.read all")["unread"]);
            Error(Run("evlatia.report.read"), qa.vg.Bi(), qa.vg.hb() + Vocab.AnyReportId);
            Assert.Equal("unban_appeal", (string)Run("evlatia.report.kind " + id + " unban_appeal")["kind"]);
            Assert.StartsWith(CoreReplies.BadKind, (string)Run("evlatia.report.kind " + id + " nonsense")["detail"]);

            Assert.True((bool)Run("evlatia.report.reply " + id + " " + B64("We are on it"))["delivered"]);
            Assert.Contains(Player(R).ChatReceived, m => m.Contains("We are on it"));
            Error(Run("evlatia.report.reply " + id), qa.vg.Bi(), qa.vg.hb() + CoreReplies.Text);
            Error(Run("evlatia.report.reply " + id + " " + B64("  ")), CoreReplies.BadArgs, CoreReplies.EmptyReply);
            // With the reporter offline, the reply is not delivered. It still reaches them after
            // they reconnect.
            server.Run("sim.disconnect " + R);
            Assert.False((bool)Run("evlatia.report.reply " + id + " " + B64("Second look done"))["delivered"]);
            server.Run("sim.connect " + R + " Rhea4");
            // Moving the server clock on by 11 lets the held reply go out; Until then polls for it
            // in chat.
            ServerHost.AdvanceTime(11);
            server.Until(() => Player(R).ChatReceived.Any(m => m.Contains("Second look done")));

            // Dismisses by count and kind. This report was given kind unban_appeal above, so it is
            // the one removed.
            Assert.Equal(1, (int)Run("evlatia.report.dismiss 1 unban_appeal")["removed"]);
            Assert.DoesNotContain((JArray)Run("evlatia.report.list 500")["reports"], r => (int)r["id"] == id);
            Error(Run("evlatia.report.dismiss"), qa.vg.Bi(), qa.vg.hb() + FieldNames.count);
        }

        [Fact]
        public void PlayersAnswerInfoSearchRecentWatchNotesAndFlags()
        {
            const string P = "76561198000000431";
            server.Run("sim.connect " + P + " Quillon4");
            server.Run("sim.disconnect " + P);
            JToken info = Run("evlatia.player.info " + P);
            Assert.Equal("Quillon4", (string)info["names"][0]["name"]);
            Assert.False((bool)info["online"]);
            Error(Run("evlatia.player.info abc"), qa.vg.Bi(), qa.vg.hD());
            Assert.Contains((JArray)Run("evlatia.player.search " + B64("quillon4"))["players"], p => (string)p["steamId"] == P);
            Assert.Contains((JArray)Run("evlatia.player.recent 500")["players"], p => (string)p["steamId"] == P);

            // The toggle words are hidden strings (ParseToggle): "on" is refused, the stand-in's qa.vg.hd() is "true".
            Error(Run("evlatia.player.tag " + P + " on"), qa.vg.Bi(), qa.vg.hf());
            // Read first because other tests may leave players watched; the check below is
            // relative to it.
            int watched = (int)Run("evlatia.status")["watched"];
            Assert.True((bool)Run("evlatia.player.tag " + P + " " + qa.vg.hd())["watched"]);
            Assert.Contains((JArray)Run("evlatia.player.watchlist")["watchList"], p => (string)p["steamId"] == P);
            Assert.Equal(watched + 1, (int)Run("evlatia.status")["watched"]);
            Run("evlatia.player.tag " + P + " " + qa.vg.he());
            Assert.DoesNotContain((JArray)Run("evlatia.player.watchlist")["watchList"], p => (string)p["steamId"] == P);

            int noteId = (int)Run("evlatia.player.note " + P + " " + B64("Admin4") + " " + B64("seen near outpost"))["note"]["id"];
            Assert.True((bool)Run("evlatia.player.note.delete " + P + " " + noteId)["success"]);
            Error(Run("evlatia.player.note.delete " + P + " " + noteId), CoreReplies.NotFound, CoreReplies.NoNote + noteId + CoreTexts.ForPlayer + P);
            Error(Run("evlatia.player.note x765 " + B64("a") + " " + B64("b")), qa.vg.Bi(), qa.vg.hD());
            Error(Run("evlatia.player.note " + P + " " + B64("Admin4")), qa.vg.Bi(), qa.vg.hb() + CoreReplies.Body);
            // The first note was deleted above, so these 100 fill the cap exactly and the next one
            // is refused.
            for (int i = 0; i < 100; i++) server.Run("evlatia.player.note " + P + " " + B64("Admin4") + " " + B64("note " + i));
            Error(Run("evlatia.player.note " + P + " " + B64("Admin4") + " " + B64("one too many")), CoreReplies.TooLarge, CoreReplies.LimitPrefix + 100 + CoreReplies.NotesSuffix);

            Error(Run("evlatia.player.flag " + P + " cheater " + qa.vg.hd()), CoreReplies.BadArgs, CoreReplies.BadFlag);
            // Twenty flags fill the cap of 20, so a 21st is refused, and removing -f0 leaves 19.
            for (int i = 0; i < 20; i++) server.Run("evlatia.player.flag " + P + " -f" + i + "=x " + qa.vg.hd());
            Error(Run("evlatia.player.flag " + P + " -more " + qa.vg.hd()), CoreReplies.TooLarge, CoreReplies.LimitPrefix + 20 + CoreReplies.FlagsSuffix);
            Assert.Equal(19, ((JArray)Run("evlatia.player.flag " + P + " -f0=x " + qa.vg.he())["flags"]).Count);
            // Notes were refused only past the cap, so all 100 are kept.
            Assert.Equal(100, ((JArray)Run("evlatia.player.info " + P)["notes"]).Count);
        }

        [Fact]
        public void ConfigShowApplyAndDeviceRecordReachTheAudit()
        {
            JToken shown = Run("evlatia.cfg");
            // The key is never shown, whether or not one is set.
            Assert.Null(shown["steamApiKey"]);
            string path = BelroRaHost.Game.Host.ConfigPath;
            JObject file = JObject.Parse(File.ReadAllText(path));
            // Built before the patch so the finally block can put both fields back as they were
            // and later tests see the original config.
            string restore = B64(new JObject { ["replyToReporter"] = file["replyToReporter"], ["steamApiKey"] = file["steamApiKey"] }.ToString());
            try
            {
                // The config patch is reached through its hidden command name, qa.vg.GS().
                string key = "0123456789ABCDEF0123456789ABCDEF";
                string reply = server.Run(qa.vg.GS() + " " + B64("{\"replyToReporter\":{\"enabled\":true,\"text\":\"Admin thanks\"},\"steamApiKey\":\"" + key + "\"}"));
                Assert.True((bool)JObject.Parse(reply)["steamApiConfigured"]);
                // The key is written to the file but must not be echoed by the patch reply or by
                // evlatia.cfg.
                Assert.DoesNotContain(key, reply + server.Run("evlatia.cfg"));
                Assert.Contains("Admin thanks", File.ReadAllText(path));
                Assert.Contains(key, File.ReadAllText(path));
                server.Run("sim.connect 76561198000000441 Cora4");
                // A new report from Cora4 gets the configured reporter reply in chat.
                server.Run("sim.report 76561198000000441 76561198000000442 Nobody4 Abuse cheat rude words");
                Assert.Contains(Player("76561198000000441").ChatReceived, m => m.Contains("Admin thanks"));

                Error(Run(qa.vg.GS() + " " + B64("{\"bogus\":1}")), qa.vg.Bi(), qa.vg.HF() + "bogus");
                Error(Run(qa.vg.GS()), qa.vg.Bi(), qa.vg.hb() + qa.vg.gN());
            }
            finally { server.Run(qa.vg.GS() + " " + restore); }

            JToken applied = Run("evlatia.cfg.apply " + B64("{\"name\":\"Admin tablet\",\"bundleId\":\"org.example.admin\",\"deviceName\":\"Tab\",\"model\":\"tab4\"}"));
            // The newest audit entry must be the apply just made, with "who" taken from the
            // device's name.
            JToken last = ((JArray)Run("evlatia.audit 5")["entries"]).Last;
            Assert.Equal((int)applied["config"]["id"], (int)last["id"]);
            Assert.Equal("Admin tablet", (string)last["who"]);
            Error(Run("evlatia.cfg.apply " + B64("{\"bundleId\":\"x\"}")), CoreReplies.BadArgs, CoreReplies.BadName);
            // A limit of 0 is outside the accepted range; its bounds, 1 and 1000, appear in the
            // detail.
            Error(Run("evlatia.audit 0"), qa.vg.Bi(), FieldNames.limit + qa.vg.hc() + 1 + qa.vg.aM() + 1000);
        }

        [Fact]
        public void ExportIsReadBackChunkByChunk()
        {
            server.Run("sim.connect 76561198000000451 Exa4");
            server.Run("sim.disconnect 76561198000000451");
            JToken chunk = Run("evlatia.export");
            // The first call may answer before the export is ready. Until repeats it until a reply
            // carries data, and that reply is chunk 0.
            server.Until(() => (chunk = Run("evlatia.export"))["data"] != null);
            string id = (string)chunk["id"];
            int chunks = (int)chunk["chunks"];
            var blob = new MemoryStream();
            for (int i = 0; i < chunks; i++)
            {
                // Chunk 0 is already held from the polling call; later chunks are asked for by
                // index and export id.
                if (i > 0) chunk = Run("evlatia.export " + i + " " + id);
                byte[] part = B64Url.Decode((string)chunk["data"]);
                blob.Write(part, 0, part.Length);
            }
            using (var zip = new ZipArchive(new MemoryStream(blob.ToArray())))
            using (var players = new StreamReader(zip.GetEntry(ExportContainer.PlayersEntry).Open()))
                Assert.Contains("76561198000000451", players.ReadToEnd());
            // Indices run from 0 to chunks - 1, so an index equal to the count is past the end.
            Error(Run("evlatia.export " + chunks + " " + id), qa.vg.GZ(), qa.vg.Hy() + chunks + qa.vg.HZ() + chunks);
            Error(Run("evlatia.export 1 nope"), qa.vg.GZ(), qa.vg.HX());
        }

        [Fact]
        public void DebugCommandsAnswerOnlyWhenDebugCommandsIsOn()
        {
            string chat = "evlatia.debug.chat 76561198000000461 " + B64("hello from debug four") + " " + B64("Dora4");
            // With debugCommands off, the debug commands are unknown, not merely refused.
            Error(Run(chat), CoreReplies.BadArgs, CoreReplies.UnknownCommand + "evlatia.debug.chat");
            SetDebug(true);
            try
            {
                server.Run("sim.connect 76561198000000461 Dora4");
                server.Run("sim.connect 76561198000000462 Dex4");
                int reportId = (int)Run("evlatia.debug.report 76561198000000461 76561198000000462 " + B64("debug category"))["reportId"];
                Assert.Contains((JArray)Run("evlatia.report.list 500")["reports"], r => (int)r["id"] == reportId && (string)r["targetName"] == "Dex4");
                Assert.True((bool)Run("evlatia.debug.bug 76561198000000461 " + B64("The gate door does not open at all"))["success"]);
                long seq = (long)Run("evlatia.status")["lastSeq"];
                Assert.True((bool)Run(chat)["success"]);
                Assert.Contains((JArray)Run("evlatia.events " + seq), e => (string)e["t"] == "chat" && (string)e["d"]["message"] == "hello from debug four");
                Error(Run("evlatia.debug.report 76561198000000461"), qa.vg.Bi(), qa.vg.hD());
            }
            finally { SetDebug(false); }
            Error(Run("evlatia.debug.report"), CoreReplies.BadArgs, CoreReplies.UnknownCommand + "evlatia.debug.report");
        }

        // debugCommands is read from the config file at load (a config patch keeps it), so the mod is reloaded.
        void SetDebug(bool on)
        {
            string path = BelroRaHost.Game.Host.ConfigPath;
            JObject file = JObject.Parse(File.ReadAllText(path));
            file["debugCommands"] = on;
            File.WriteAllText(path, file.ToString());
            // Stops the running server so Load reads the edited file afresh.
            ServerHost.Quit();
            server.Load();
        }

        [Fact]
        public void StaffTeamHistoryAndWorldAnswerFromTheGame()
        {
            const string S = "76561198000000471", P = "76561198000000472";
            // S is made an owner so it appears among the team members; the finally block sets the
            // group back to None.
            ServerUsers.Set(ulong.Parse(S), ServerUsers.UserGroup.Owner, "Sten4", "", -1);
            var marker = new MapMarker { appType = ProtoBuf.AppMarkerType.CargoShip };
            // The world events below are matched on x == 500, which is this marker's position.
            marker.transform.position = new UnityEngine.Vector3(500f, 0f, -300f);
            marker.Spawn();
            MapMarker.serverMapMarkers.Add(marker);
            try
            {
                server.Run("sim.connect " + S + " Sten4");
                server.Run("sim.connect " + P + " Pell4");
                Run("evlatia.cfg.apply " + B64("{\"name\":\"Staff tablet\",\"bundleId\":\"org.example.admin\"}"));
                // Team and world are reached through their hidden names, qa.vg.KI() and qa.vg.KO().
                JToken team = Run(qa.vg.KI());
                Assert.Contains((JArray)team["members"], m => (string)m["steamId"] == S && (bool)m["online"]);
                Assert.Contains((JArray)team["actors"], a => (string)a["who"] == "Staff tablet" && (int)a["actions"] >= 1);
                Error(Run(qa.vg.KI() + " x"), qa.vg.Bi(), qa.vg.KJ());

                server.Run("sim.report " + S + " " + P + " Pell4 Griefing " + P + " broke my door");
                Run("evlatia.player.note " + P + " " + B64("Sten4") + " " + B64("warned"));
                Run(qa.vg.hQ() + " " + B64("{\"" + qa.vg.hV() + "\":\"" + P + "\",\"" + qa.vg.hr() + "\":\"Sten4\",\"" + qa.vg.hw() + "\":600}"));
                server.Run("sim.disconnect " + P);
                // History (qa.vg.Ki()) differs from the team's name only by case, which the console registration folds.
                var kinds = ((JArray)Core(qa.vg.Ki(), P)["items"]).Select(i => (string)i["k"]).ToList();
                foreach (string k in new[] { qa.vg.Kl(), qa.vg.Fd(), qa.vg.jP(), qa.vg.KN(), qa.vg.bk() }) Assert.Contains(k, kinds);
                // "123" is not a Steam id, so history refuses it.
                Error(Core(qa.vg.Ki(), "123"), qa.vg.Bi(), qa.vg.hu());

                JToken world = Run(qa.vg.KO());
                Assert.Equal(World.Size, (uint)world["size"]);
                Assert.Equal(World.Seed, (uint)world["seed"]);
                Assert.NotNull(world["clock"]["hour"]);
                Error(Run(qa.vg.KO() + " x"), qa.vg.Bi(), qa.vg.KP());
                Assert.Contains((JArray)Core(qa.vg.Ko())["events"], e => (string)e["k"] == qa.vg.QB() && (double)e["x"] == 500);
            }
            finally
            {
                marker.Kill();
                ServerUsers.Set(ulong.Parse(S), ServerUsers.UserGroup.None, "Sten4", "", -1);
            }
        }
    }
}
