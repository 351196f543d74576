using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Oxide.Plugins.BelroRaCore;
using RustServer;
using SteamStandIn;
using Xunit;

namespace BelroRa.Tests
{
    // Steam look-ups and avatars against the Steam Web API stand-in on 127.0.0.1.
    [Collection("server")]
    public class SteamTests
    {
        const string Key = "0123456789abcdef0123456789ABCDEF";
        readonly ServerFixture server;
        public SteamTests(ServerFixture server) { this.server = server; }

        // Sets steamApiKey in the mod's config file and reloads the mod, which reads it at start.
        void ReloadWithKey(string key)
        {
            // The first matching config file anywhere under Root.
            string path = Directory.GetFiles(server.Root, "BelroRaStatusCommand.json", SearchOption.AllDirectories)[0];
            JObject config = JObject.Parse(File.ReadAllText(path));
            config["steamApiKey"] = key;
            File.WriteAllText(path, config.ToString());
            ServerHost.Quit();
            server.Load();
        }

        /// <summary>
        /// Ids as a JSON array, UTF-8, base64url without padding.
        /// </summary>
        static string IdList(params string[] ids) =>
            Convert.ToBase64String(Encoding.UTF8.GetBytes(new JArray(ids).ToString())).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        // Runs the test with the key set and SteamApi.BaseUrl on the stand-in; restores both after.
        void WithSteam(SteamWebApi steam, Action body)
        {
            string old = SteamApi.BaseUrl;
            // BaseUrl is static and read by the mod, so it is swapped before the reload and
            // restored in finally, even if the body throws.
            SteamApi.BaseUrl = steam.BaseUrl;
            // The finally block reloads with an empty key, so later tests run with no key set.
            try { ReloadWithKey(Key); body(); }
            finally { ReloadWithKey(""); SteamApi.BaseUrl = old; }
        }

        [Fact]
        public void IntelLookupRoundTripAndAvatars()
        {
            const string id = "76561198000008001", joiner = "76561198000008002";
            using (var steam = new SteamWebApi(Key))
            {
                steam.Add(new SteamProfile { SteamId = id, PersonaName = "Eight", AvatarHash = "8888888888888888888888888888888888888888", TimeCreated = 1300000000,
                    Country = "DE", VacBanned = true, VacBans = 1, GameBans = 2, DaysSinceLastBan = 40, EconomyBan = "probation", RustMinutes = 5000, RustMinutes2Weeks = 120 });
                steam.Add(new SteamProfile { SteamId = joiner, PersonaName = "Joiner", TimeCreated = 1500000000 });
                WithSteam(steam, () =>
                {
                    // The first look-up only starts the request and answers pending.
                    Assert.Equal("{\"pending\":true}", server.Run("evlatia.steam.intel " + id));
                    JObject reply = null;
                    // The assignment inside the condition keeps the last reply for the checks
                    // below.
                    server.Until(() => (reply = JObject.Parse(server.Run("evlatia.steam.intel " + id)))["cached"] != null);
                    Assert.Equal(CoreReplies.Ok, (string)reply["cached"]);
                    // The cached look-up survives a reload: the answer comes from it, with no new request.
                    int requests = steam.Requests;
                    // Same key, so the reload keeps the cached look-up instead of dropping it.
                    ReloadWithKey(Key);
                    Assert.Equal(reply.ToString(), JObject.Parse(server.Run("evlatia.steam.intel " + id)).ToString());
                    // An unchanged request count shows the reply came from the cache.
                    Assert.Equal(requests, steam.Requests);
                    JObject intel = (JObject)reply["intel"];
                    string avatar = "https://avatars.steamstatic.com/8888888888888888888888888888888888888888_full.jpg";
                    Assert.Equal(new JObject
                    {
                        ["name"] = "Eight", ["avatar"] = avatar, ["profileUrl"] = "https://steamcommunity.com/profiles/" + id + "/",
                        ["createdAt"] = 1300000000, ["visibility"] = 3, ["country"] = "DE", ["vacBanned"] = true, ["vacBans"] = 1, ["gameBans"] = 2,
                        ["daysSinceLastBan"] = 40, ["communityBanned"] = false, ["economyBan"] = "probation", ["rustMinutes"] = 5000, ["rustMinutes2Weeks"] = 120
                    }.ToString(), intel.ToString());

                    // The look-up's avatar is fresh; a joining player's is pending until its batch is applied.
                    server.Run("sim.connect " + joiner + " Joiner");
                    JObject avatars = JObject.Parse(server.Run("evlatia.steam.avatars " + IdList(id, joiner)));
                    Assert.Equal(avatar, (string)avatars["avatars"][id]["url"]);
                    // Only the joiner is pending; the looked-up id's avatar is already known.
                    Assert.Equal(new[] { joiner }, avatars["pending"].Select(t => (string)t));
                    server.Until(() => JObject.Parse(server.Run("evlatia.steam.avatars " + IdList(joiner)))["avatars"][joiner] != null);
                });
            }
        }

        [Fact]
        public void RefusedKeyIsCachedAsFailureWithoutTheKey()
        {
            const string id = "76561198000008003";
            using (var steam = new SteamWebApi("FEDCBA9876543210FEDCBA9876543210"))
            {
                steam.Add(new SteamProfile { SteamId = id, PersonaName = "Refused" });
                WithSteam(steam, () =>
                {
                    Assert.Equal("{\"pending\":true}", server.Run("evlatia.steam.intel " + id));
                    JObject reply = null;
                    server.Until(() => (reply = JObject.Parse(server.Run("evlatia.steam.intel " + id)))["cached"] != null);
                    Assert.Equal(CoreReplies.Error, (string)reply["cached"]);
                    int requests = steam.Requests;
                    Assert.Equal(reply.ToString(), JObject.Parse(server.Run("evlatia.steam.intel " + id)).ToString());
                    Assert.Equal(requests, steam.Requests); // the failure is served from the cache, not fetched again
                    Assert.Contains(server.LogLines(), l => l.Contains("Steam lookup for " + id + " failed"));
                    // Case-insensitive, so the key in any casing counts as leaked.
                    Assert.DoesNotContain(server.LogLines(), l => l.IndexOf(Key, StringComparison.OrdinalIgnoreCase) >= 0);
                    Assert.DoesNotContain(Key, reply.ToString(), StringComparison.OrdinalIgnoreCase);
                    // One non-numeric id fails the whole list.
                    Assert.Contains(CoreReplies.ExpectedSteamIdArray, server.Run("evlatia.steam.avatars " + IdList(id, "7656119800000800x")));
                    // A new key drops the cached failure, so the next look-up goes out again.
                    server.Run(qa.vg.GS() + " " + B64Url.EncodeText("{\"steamApiKey\":\"FEDCBA9876543210FEDCBA9876543210\"}"));
                    // Pending again shows the cached failure was dropped and a new request went
                    // out.
                    Assert.Equal("{\"pending\":true}", server.Run("evlatia.steam.intel " + id));
                });
                // After WithSteam reloads with an empty key.
                Assert.Equal(CoreReplies.NoSteamApiKey, server.Run("evlatia.steam.intel " + id));
            }
        }
    }
}
