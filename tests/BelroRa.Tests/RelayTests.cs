using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Oxide.Plugins.BelroRaCore;
using Oxide.Plugins.BelroRaHarmony;
using RelayStandIn;
using RustServer;
using Xunit;

namespace BelroRa.Tests
{
    // The relay link and the companion app, against stubs/RelayStandIn (relay backend and app) on 127.0.0.1.
    [Collection("server")]
    public class RelayTests
    {
        readonly ServerFixture server;
        public RelayTests(ServerFixture server) { this.server = server; }

        string ConfigPath => Path.Combine(server.Root, "harmony", "mod_config", "BelroRaStatusCommand.json");
        string DataDir => Path.Combine(server.Root, "harmony", "BelroRa");

        // The mod restarts with these relay settings in its config file, and with no paired devices.
        void Restart(JObject relay)
        {
            ServerHost.Quit();
            JObject config = JObject.Parse(File.ReadAllText(ConfigPath));
            config["relay"] = relay;
            File.WriteAllText(ConfigPath, config.ToString());
            File.Delete(Path.Combine(DataDir, RelayIds.DevicesFile));
            server.Load();
        }

        StandInRelay StartRelay(string transport = null)
        {
            var relay = new StandInRelay(RelayIds.NewId(), B64Url.Encode(Bytes.Random(32)));
            Restart(new JObject { ["enabled"] = true, ["url"] = relay.Url, ["serverId"] = relay.ServerId, ["token"] = relay.Token, ["transport"] = transport });
            server.Until(() => relay.HashFrames > 0);
            return relay;
        }

        void StopRelay(StandInRelay relay)
        {
            Restart(new JObject { ["enabled"] = false });
            relay.Dispose();
        }

        T Wait<T>(Task<T> task)
        {
            server.Until(() => task.IsCompleted, 30);
            return task.GetAwaiter().GetResult();
        }

        JObject Answer(AppSession session, long id)
        {
            server.Until(() => session.Answer(id) != null);
            return session.Answer(id);
        }

        string PairCode(string role = "")
        {
            return (string)JObject.Parse(server.Run(("evlatia.relay.pair " + role).Trim()))["code"];
        }

        [Fact]
        public void PairsRunsCommandsAndStreamsOverTheWebSocket()
        {
            StandInRelay relay = StartRelay();
            try
            {
                Assert.Equal(qa.vg.lz(), relay.Mode); // the connector's WebSocket mode
                byte[] key = CompanionApp.ServerKeyIn(DataDir);
                var owner = new CompanionApp(relay, key, "owner6");
                string code = PairCode();
                server.Until(() => relay.Slots.Length == 1);
                // A wrong code derives a pair id with no slot: the mod closes the connection with its own 4410.
                string wrong = code.Substring(0, code.Length - 1) + (code.EndsWith("0") ? "1" : "0");
                Assert.Equal(4410, Assert.Throws<RefusedException>(() => Wait(new CompanionApp(relay, key, "x").PairAsync(wrong))).Code);
                JObject paired = Wait(owner.PairAsync(code));
                Assert.Equal("owner", (string)paired["role"]);
                Assert.False((bool)paired["pending"]);

                var mod = new CompanionApp(relay, key, "mod6");
                Wait(mod.PairAsync(PairCode("admin")));
                JObject listed = (JObject)JObject.Parse(server.Run("evlatia.relay.device.list"))["devices"].Single(d => (string)d["id"] == mod.DeviceId);
                Assert.True((bool)listed["pending"]);
                server.Run("evlatia.relay.device.approve " + mod.DeviceId);
                Assert.Equal("moderator", (string)JObject.Parse(server.Run("evlatia.relay.device.setRole " + mod.DeviceId + " moderator"))["device"]["role"]);
                server.Until(() => relay.Devices.Length == 2);

                AppSession o = Wait(owner.ConnectAsync()), m = Wait(mod.ConnectAsync());
                Assert.Equal("moderator", (string)m.Hello["role"]);
                Assert.Equal("res", (string)Answer(m, m.Run("version"))["t"]);
                Assert.Equal("res", (string)Answer(m, m.Run("Kits.KitShowList"))["t"]); // a listed name with capitals
                Assert.Equal("private", (string)Answer(m, m.Run("MyTrade.j"))["code"]); // owner only
                Assert.Equal("private", (string)Answer(m, m.Run("kill.all"))["code"]);
                string kick = "kick 76561198000060001";
                Assert.Equal("sig required", (string)Answer(m, m.Run(kick))["detail"]);
                long old = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 600000;
                Assert.Equal("timestamp outside the window", (string)Answer(m, m.Run(kick, true, old))["detail"]);
                Assert.Equal("res", (string)Answer(m, m.Run(kick, true))["t"]);
                Assert.Contains("\"version\"", (string)Answer(o, o.Run("evlatia.status", true))["output"]);

                // Events and chat reach every session, console lines only the owner's.
                server.Run("sim.connect 76561198000060001 Relay6");
                server.Run("sim.chat 76561198000060001 hello relay");
                server.Until(() => m.Received("chat").Length > 0 && o.Received("auth").Any(a => ((string)a["window"]).Contains("hello relay")));
                Assert.Contains(m.Received("push"), p => (string)p["ev"]["t"] == "player.connect");
                Assert.Empty(m.Received("auth"));

                server.Run("evlatia.relay.device.revoke " + mod.DeviceId);
                server.Until(() => m.Closed);
                Assert.Equal("device removed", (string)m.Received("bye").Single()["reason"]);
                Assert.Equal(4410, m.Conn.CloseCode);

                // Dropped by the relay, the mod dials again and says hello; the owner reconnects.
                int frames = relay.HashFrames;
                relay.DropPlugin();
                server.Until(() => relay.Hellos == 2 && relay.HashFrames > frames);
                AppSession again = Wait(owner.ConnectAsync());
                Assert.Equal("pong", (string)Answer(again, again.Ping())["t"]);
            }
            finally { StopRelay(relay); }
        }

        [Fact]
        public void PairsAndRunsACommandOverLongPoll()
        {
            // The config file's transport, written in upper case, selects long-poll.
            StandInRelay relay = StartRelay(RelayConfig.RelayProxy.ToUpperInvariant());
            try
            {
                Assert.Equal(qa.vg.MA(), relay.Mode);

                var app = new CompanionApp(relay, CompanionApp.ServerKeyIn(DataDir), "poll6");
                Assert.Equal("owner", (string)Wait(app.PairAsync(PairCode()))["role"]);
                AppSession s = Wait(app.ConnectAsync());
                Assert.Equal("res", (string)Answer(s, s.Run("version"))["t"]);
                Assert.Contains("\"version\"", (string)Answer(s, s.Run("evlatia.status", true))["output"]);
                server.Run("sim.connect 76561198000060002 Poll6");
                server.Run("sim.chat 76561198000060002 over long-poll");
                server.Until(() => s.Received("chat").Length > 0);

                // The relay ends the session: the mod says bye and dials a new one at once.
                relay.DropPlugin();
                server.Until(() => relay.Hellos == 2 && relay.Byes == 1);
                AppSession again = Wait(app.ConnectAsync());
                Assert.Equal("pong", (string)Answer(again, again.Ping())["t"]);
            }
            finally { StopRelay(relay); }
        }
    }
}
