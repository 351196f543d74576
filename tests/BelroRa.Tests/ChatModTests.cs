using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Oxide.Plugins.BelroRaCore;
using RustServer;
using Xunit;

namespace BelroRa.Tests
{
    // Chat moderation through the console commands (qa.vg hP list, hp history, hQ mute, hq unmute) and sim.chat.
    [Collection("server")]
    public class ChatModTests
    {
        readonly ServerFixture server;
        public ChatModTests(ServerFixture server) { this.server = server; }

        /// <summary>
        /// UTF-8 text encoded as base64url, the form the moderation commands take.
        /// </summary>
        static string B64(string text) { return B64Url.Encode(System.Text.Encoding.UTF8.GetBytes(text)); }

        string Mute(string id, JToken duration)
        {
            // The duration is a JToken so a test can pass a number or a string.
            JObject body = new JObject { [qa.vg.hV()] = id, [qa.vg.gO()] = "spam", [qa.vg.hr()] = "admin", [qa.vg.hw()] = duration };
            return server.Run(qa.vg.hQ() + " " + B64(body.ToString()));
        }

        /// <summary>
        /// Falls back to the sleeping player for one who is not currently connected.
        /// </summary>
        static BasePlayer Player(string id) { return BasePlayer.FindByID(ulong.Parse(id)) ?? BasePlayer.FindSleeping(ulong.Parse(id)); }
        static bool Flagged(string id) { return Player(id).HasPlayerFlag(BasePlayer.PlayerFlags.ChatMute); }
        string Chat(string id, string text) { return server.Run("sim.chat " + id + " " + text); }

        [Fact]
        public void MuteHoldsChatBackSurvivesReloadAndExpires()
        {
            const string id = "76561198000001011";
            server.Run("sim.connect " + id + " Tenny");
            Assert.Equal("chat broadcast", Chat(id, "hello"));
            // The player is online, so the game's own ChatMute flag is set at once.
            Assert.True((bool)JObject.Parse(Mute(id, 60))["mute"]["native"]);
            Assert.True(Flagged(id));
            Assert.Equal("chat not broadcast", Chat(id, "still talking"));

            // Saved on unload; the saved expiry is moved to 5 s from now for the reload, so it runs out while the test waits.
            ServerHost.Quit();
            // The data file is found by its content, and exactly one file may hold a "mutes" list.
            string file = Directory.GetFiles(server.DataDir, "*.json").Single(f => File.ReadAllText(f).Contains("\"mutes\":["));
            JObject saved = JObject.Parse(File.ReadAllText(file));
            // expiresAt is Unix seconds.
            saved["mutes"].Single(m => (string)m["steamId"] == id)["expiresAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 5;
            File.WriteAllText(file, saved.ToString());
            server.Load();
            Assert.Contains(id, server.Run(qa.vg.hP()));
            Assert.Equal("chat not broadcast", Chat(id, "after reload"));

            // Expiry is polled; once the mute runs out the flag is cleared and the player leaves
            // the mute list.
            server.Until(() => !Flagged(id));
            Assert.DoesNotContain(id, server.Run(qa.vg.hP()));
            Assert.Equal("chat broadcast", Chat(id, "free"));
        }

        [Fact]
        public void HistoryAnswersNewestFirstUpToTheLimit()
        {
            const string id = "76561198000001012";
            server.Run("sim.connect " + id + " Histo");
            foreach (string line in new[] { "one", "two", "three" }) Chat(id, line);
            // The limit is 2, so of three lines only the two newest come back.
            JObject reply = JObject.Parse(server.Run(qa.vg.hp() + " " + id + " 2"));
            Assert.Equal(new[] { "three", "two" }, reply["lines"].Select(l => (string)l["message"]));
            Assert.Equal(qa.vg.eC(), (string)reply["lines"][0]["action"]);
            // A player with no history gets an empty list, not an error.
            Assert.Empty(JObject.Parse(server.Run(qa.vg.hp() + " 76561198000001019"))["lines"]);
        }

        [Fact]
        public void OfflineMuteAppliesOnJoinNoticeIsThrottledAndUnmuteEndsIt()
        {
            const string id = "76561198000001013";
            // The player is offline, so there is no flag yet; it is set when they join.
            Assert.False((bool)JObject.Parse(Mute(id, 600))["mute"]["native"]);
            server.Run("sim.connect " + id + " Latecomer");
            Assert.True(Flagged(id));

            // Without the game's flag (as after the game's own unmute) the patch holds the line back and the mod sends its notice, once per 30 s.
            Player(id).SetPlayerFlag(BasePlayer.PlayerFlags.ChatMute, false);
            Assert.Equal("chat not broadcast", Chat(id, "let me talk"));
            Assert.Equal("chat not broadcast", Chat(id, "please"));
            // Two held lines produce only one notice. For the 600-second mute it carries 10.
            Assert.Equal(new[] { qa.vg.hn() + "10" + qa.vg.hO() }, Player(id).ChatReceived);
            Assert.Equal(qa.vg.hi(), (string)JObject.Parse(server.Run(qa.vg.hp() + " " + id + " 1"))["lines"][0]["action"]);

            Assert.True((bool)JObject.Parse(server.Run(qa.vg.hq() + " " + id + " " + B64("admin")))["removed"]);
            Assert.Equal("chat broadcast", Chat(id, "thanks"));
        }

        [Fact]
        public void MuteOfABadIdOrDurationGetsTheCodesError()
        {
            Assert.Equal(qa.vg.hu(), (string)JObject.Parse(Mute("1234", 600))["detail"]);
            Assert.Equal(qa.vg.hw() + qa.vg.hC(), (string)JObject.Parse(Mute("76561198000001014", "ten"))["detail"]);
            // A numeric duration of 5 is still refused.
            Assert.StartsWith(qa.vg.hx(), (string)JObject.Parse(Mute("76561198000001014", 5))["detail"]);
        }
    }
}
