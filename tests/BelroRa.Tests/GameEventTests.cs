using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using Oxide.Plugins.BelroRaGame;
using Oxide.Plugins.BelroRaHarmony;
using RustServer;
using Xunit;

namespace BelroRa.Tests
{
    // Game events driven through the sim.* commands (the patched game methods) reach the core.
    [Collection("server")]
    public class GameEventTests
    {
        readonly ServerFixture server;
        public GameEventTests(ServerFixture server) { this.server = server; }

        long LastSeq() => (long)JObject.Parse(server.Run("evlatia.status"))["lastSeq"];

        JObject[] Events(long since, string type) =>
            JArray.Parse(server.Run("evlatia.events " + since + " 2000")).Cast<JObject>().Where(e => (string)e["t"] == type).ToArray();

        JObject Event(long since, string type, string key, string value) =>
            Events(since, type).Select(e => (JObject)e["d"]).Single(d => (string)d[key] == value);

        /// <summary>
        /// Base64url without padding.
        /// </summary>
        static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        static BasePlayer Player(ulong id) => BasePlayer.FindByID(id) ?? BasePlayer.FindSleeping(id);

        // The running core, which the game side keeps in the mod's host.
        static EvlatiaGame Game =>
            (EvlatiaGame)typeof(BelroRaMod).Assembly.GetType("Oxide.Plugins.BelroRaHarmony.BelroRaHost").GetField("Game").GetValue(null);

        [Fact]
        public void ConnectAndDisconnectFillThePlayerBookAndTheEventLog()
        {
            long since = LastSeq();
            server.Run("sim.connect 76561198000005001 Quinn5 10.5.0.1");
            JObject joined = Event(since, "player.connect", "userId", "76561198000005001");
            Assert.Equal("Quinn5", (string)joined["name"]);
            string hash = (string)joined["ipHash"];
            // Only a 16-hex-digit hash of the IP appears in the event.
            Assert.Matches("^[0-9a-f]{16}$", hash);
            JObject info = JObject.Parse(server.Run("evlatia.player.info 76561198000005001"));
            Assert.True((bool)info["online"]);
            Assert.Equal(hash, (string)info["ipHashes"].Last);
            Assert.Equal("Quinn5", (string)info["names"][0]["name"]);
            int sessions = (int)info["sessions"];

            server.Run("sim.disconnect 76561198000005001 Timed out");
            Assert.Equal("Timed out", (string)Event(since, "player.disconnect", "userId", "76561198000005001")["reason"]);
            info = JObject.Parse(server.Run("evlatia.player.info 76561198000005001"));
            Assert.False((bool)info["online"]);
            // A disconnect does not change the session count.
            Assert.Equal(sessions, (int)info["sessions"]);
        }

        [Fact]
        public void ReportReplyToAnOfflineReporterIsDeliveredTenSecondsAfterJoin()
        {
            long since = LastSeq();
            server.Run("sim.connect 76561198000005011 Rita5");
            // The arguments are reporter, target, target name, subject, kind, then the message.
            server.Run("sim.report 76561198000005011 76561198000005099 Ghost5 Spam chat spams");
            int id = (int)Event(since, "report", "reporterId", "76561198000005011")["id"];
            server.Run("sim.disconnect 76561198000005011");
            Assert.Contains("\"delivered\":false", server.Run("evlatia.report.reply " + id + " " + B64("We banned Ghost5")));

            server.Run("sim.connect 76561198000005011 Rita5");
            ServerHost.Frames(3);
            // Three frames after joining, the reply has not been delivered yet.
            Assert.DoesNotContain("[Staff] We banned Ghost5", Player(76561198000005011).ChatReceived);
            // 10.5 s passes the ten-second delay after joining.
            ServerHost.AdvanceTime(10.5f);
            server.Until(() => Player(76561198000005011).ChatReceived.Contains("[Staff] We banned Ghost5"));
        }

        [Fact]
        public void ChatIsEmittedWithItsKeywordWhileMutedPlayersAndCommandsPassUntouched()
        {
            long since = LastSeq();
            server.Run("sim.connect 76561198000005021 Sam5");
            server.Run("sim.chat 76561198000005021 hello there");
            server.Run("sim.chat 76561198000005021 that guy is a cheater");
            // Lines starting with "/" or "!" are broadcast unchanged and never appear as chat
            // events.
            Assert.Equal("chat broadcast", server.Run("sim.chat 76561198000005021 /home"));
            Assert.Equal("chat broadcast", server.Run("sim.chat 76561198000005021 !kit"));
            Player(76561198000005021).SetPlayerFlag(BasePlayer.PlayerFlags.ChatMute, true);
            Assert.Equal("chat not broadcast", server.Run("sim.chat 76561198000005021 muted words")); // the game drops it

            JObject[] chat = Events(since, "chat").Select(e => (JObject)e["d"]).Where(d => (string)d["userId"] == "76561198000005021").ToArray();
            Assert.Equal(new[] { "hello there", "that guy is a cheater" }, chat.Select(d => (string)d["message"]));
            Assert.Null(chat[0]["keyword"]);
            // The keyword must come from the configured list.
            Assert.Contains((string)chat[1]["keyword"], Game.Core.Config.keywords);
        }

        [Fact]
        public void F7ReportIsStoredWithTargetAndPositionAndTheReporterGetsTheAutoReply()
        {
            long since = LastSeq();
            server.Run("sim.connect 76561198000005031 Tara5");
            server.Run("sim.connect 76561198000005032 Ugo5");
            server.Run("sim.report 76561198000005031 76561198000005032 Ugo5 Aimbot cheat he never misses");
            JObject report = Event(since, "report", "reporterId", "76561198000005031");
            Assert.Equal(new[] { "76561198000005032", "Ugo5", "Aimbot", "he never misses", "cheat" },
                new[] { "targetId", "targetName", "subject", "message", "kind" }.Select(k => (string)report[k]));
            JObject stored = JObject.Parse(server.Run("evlatia.report.list")).Value<JArray>("reports").Cast<JObject>().Single(r => (int)r["id"] == (int)report["id"]);
            UnityEngine.Vector3 at = Player(76561198000005032).transform.position;
            // Compared to one decimal place.
            Assert.Equal(at.x, (double)stored["at"]["x"], 1);
            Assert.Equal(at.z, (double)stored["at"]["z"], 1);
            Assert.Matches("^[A-Z]+[0-9]+$", (string)stored["at"]["g"]);
            Assert.Contains(Game.Core.Config.replyToReporter.text, Player(76561198000005031).ChatReceived);
        }

        [Fact]
        public void ReportsPerReporterAreCappedPerHour()
        {
            long since = LastSeq();
            server.Run("sim.connect 76561198000005041 Vic5");
            // 14 reports with distinct subjects; only 12 are kept within the hour.
            for (int i = 0; i < 14; i++) server.Run("sim.report 76561198000005041 76561198000005042 Wes5 Spam" + i + " other text");
            Assert.Equal(12, Events(since, "report").Count(e => (string)e["d"]["reporterId"] == "76561198000005041"));
        }

        [Fact]
        public void DeathByPlayerOrNpcNamesKillerWeaponDistanceAndBodyPart()
        {
            long since = LastSeq();
            server.Run("sim.connect 76561198000005051 Xena5");
            server.Run("sim.connect 76561198000005052 Yuri5");
            server.Run("sim.connect 76561198000005053 Zed5");
            // A hit that is not fatal is no death: only the fatal one below is an event (Single).
            Assert.Equal("Xena5 is alive", server.Run("sim.hurt 76561198000005051 76561198000005052 - 5 leg 30"));
            Assert.Equal("Xena5 is dead", server.Run("sim.hurt 76561198000005051 76561198000005052 rifle.ak 42 head"));
            server.Run("sim.hurt 76561198000005053 npc:scientistnpc_heavy");

            JObject byPlayer = Event(since, "player.death", "victimId", "76561198000005051");
            Assert.Equal(new[] { "76561198000005052", "Yuri5", "rifle.ak", "42", "head" },
                new[] { "killerId", "killerName", "weapon", "distance", "bodyPart" }.Select(k => (string)byPlayer[k]));
            JObject byNpc = Event(since, "player.death", "victimId", "76561198000005053");
            Assert.Null(byNpc["killerId"]);
            Assert.Equal("scientistnpc_heavy", (string)byNpc["killerName"]);
            // With no distance argument, the NPC kill carries 10.
            Assert.Equal(10.0, (double)byNpc["distance"]);
        }

        [Fact]
        public void BanThroughServerUsersSetIsAnEvent()
        {
            long since = LastSeq();
            server.Run("sim.ban 76561198000005061 Abe5 wallhack 1900000000");
            server.Run("sim.ban 76561198000005062 Bea5 racism");
            JObject ban = Event(since, "ban", "userId", "76561198000005061");
            Assert.Equal(new[] { "Abe5", "wallhack", "1900000000" }, new[] { "name", "reason", "expires" }.Select(k => (string)ban[k]));
            // A ban without an expiry stores JSON null.
            Assert.Equal(JTokenType.Null, Event(since, "ban", "userId", "76561198000005062")["expires"].Type);
        }

        [Fact]
        public void ServerSaveWritesTheDataFiles()
        {
            server.Run("sim.connect 76561198000005071 Cid5");
            long since = LastSeq();
            Assert.Equal("saved", server.Run("sim.save"));
            long seq = (long)Events(since, "server.save").Single()["seq"];
            string events = Path.Combine(server.DataDir, "events.json"), players = Path.Combine(server.DataDir, "players.json");
            // The files are written after the command returns, so they are polled. The match
            // relies on compact JSON with no spaces.
            server.Until(() => File.ReadAllText(events).Contains("\"seq\":" + seq + ",\"t\":\"server.save\"")
                               && File.ReadAllText(players).Contains("76561198000005071"));
        }

        [Fact]
        public void ServerStopAnnouncesTheShutdownAndUnloadsWithItsData()
        {
            server.Run("sim.connect 76561198000005081 Dot5");
            Assert.Equal("server stopping", server.Run("sim.stop"));
            Assert.Contains("\"t\":\"server.shutdown\"", File.ReadAllText(Path.Combine(server.DataDir, "events.json")));
            Assert.Contains("76561198000005081", File.ReadAllText(Path.Combine(server.DataDir, "players.json")));
            // After stopping, the core is unloaded, so its commands answer with an error.
            Assert.Contains("\"error\"", server.Run("evlatia.events"));
            // Back up for the other tests.
            ServerHost.Quit();
            SingletonComponent<ServerMgr>.Instance.Stopped = false;
            server.Load();
        }

        [Fact]
        public void PluginErrorLinesInTheConsoleBecomePluginErrorEvents()
        {
            long since = LastSeq();
            // Only the error line naming a plugin load failure becomes an event. The second line
            // names no plugin, and the third is a plain log, not an error.
            UnityEngine.Debug.LogError("Could not load plugin 'KitsFive.cs' (no class found)");
            UnityEngine.Debug.LogError("Disk quota low, NullReferenceException somewhere");
            UnityEngine.Debug.Log("Could not load plugin 'InfoFive.cs' (a plain log line)");
            server.Until(() => Events(since, "plugin.error").Length > 0);
            JObject error = (JObject)Events(since, "plugin.error").Single()["d"];
            Assert.Equal("KitsFive", (string)error["plugin"]);
            Assert.Equal("Could not load plugin 'KitsFive.cs' (no class found)", (string)error["message"]);

            // An exception whose only hint is a plugin frame in its stack.
            since = LastSeq();
            try { Oxide.Plugins.KitsSix.Fail(); } catch (InvalidOperationException e) { UnityEngine.Debug.LogException(e); }
            server.Until(() => Events(since, "plugin.error").Length > 0);
            Assert.Equal("KitsSix", (string)Events(since, "plugin.error").Single()["d"]["plugin"]);
        }

        [Fact]
        public void PerformanceSampleRaisesThresholdAlerts()
        {
            long since = LastSeq();
            var thresholds = Game.Core.Config.thresholds;
            int window = thresholds.fpsForSec;
            ConnectionQueue queue = SingletonComponent<ServerMgr>.Instance.connectionQueue;
            try
            {
                thresholds.fpsForSec = 0;
                queue.Queued = 7;
                server.Until(() => Events(since, "server.alert").Any(e => (string)e["d"]["kind"] == "queue"));
                JObject alert = (JObject)Events(since, "server.alert").First(e => (string)e["d"]["kind"] == "queue")["d"];
                Assert.Equal(7.0, (double)alert["value"]);
                // The alert reports the configured threshold, so 7 queued players must exceed
                // queueAbove for it to fire.
                Assert.Equal((double)thresholds.queueAbove, (double)alert["threshold"]);
            }
            finally { thresholds.fpsForSec = window; queue.Queued = 0; }
        }

        [Fact]
        public void HeartbeatComesEveryThirtySeconds()
        {
            server.Until(() => Events(0, "server.heartbeat").Length > 0);
            JObject[] log = JArray.Parse(server.Run("evlatia.events 0 2000")).Cast<JObject>().ToArray();
            JObject beat = log.Last(e => (string)e["t"] == "server.heartbeat");
            Assert.True((long)beat["d"]["memMb"] > 0 && beat["d"]["fps"] != null && beat["d"]["ent"] != null);
            // Each load starts with server.hello and heartbeats at once; within a load they are 30 s apart.
            long last = long.MinValue / 2;
            foreach (JObject e in log)
            {
                if ((string)e["t"] == "server.hello") last = long.MinValue / 2;
                if ((string)e["t"] != "server.heartbeat") continue;
                Assert.True((long)e["ts"] - last >= 30);
                last = (long)e["ts"];
            }
        }
    }
}

namespace Oxide.Plugins
{
    /// <summary>
    /// Placed in Oxide.Plugins so the exception's stack has a frame that looks like a plugin's.
    /// </summary>
    static class KitsSix { public static void Fail() => throw new System.InvalidOperationException("Kit menu is empty"); }
}
