using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Oxide.Plugins.BelroRaCore
{
    /// <summary>
    /// The Steam Web API as the plugin uses it: the operator's key format, redaction of that key,
    /// the request URLs and the reading of the replies. Requests carry the key in the query
    /// string, so every error text that may hold a URL goes through Redact before it is shown.
    /// </summary>
    public static class SteamApi
    {
        /// <summary>The real Steam Web API host.</summary>
        public const string DefaultBaseUrl = "https://api.steampowered.com/";
        /// <summary>Rust's Steam app id, for the play-time figures.</summary>
        public const string RustAppId = "252490";
        /// <summary>GetPlayerSummaries takes at most 100 ids per call.</summary>
        public const int MaxIdsPerCall = 100;
        public const int TimeoutMs = 15000;
        public const string Redacted = "***";

        /// <summary>A Web API key is 32 hex characters.</summary>
        public static readonly Regex KeyPattern = new Regex("^[0-9A-Fa-f]{32}$", RegexOptions.CultureInvariant);

        private static string baseUrl = DefaultBaseUrl;

        /// <summary>
        /// Base address every Steam request goes to unless a SteamWorker or AvatarBook is given its
        /// own. Setting null or an empty string restores the real host; a run or test points it at
        /// a stand-in, e.g. "http://127.0.0.1:5080/".
        /// </summary>
        public static string BaseUrl
        {
            get { return Volatile.Read(ref baseUrl); }
            set { Volatile.Write(ref baseUrl, string.IsNullOrEmpty(value) ? DefaultBaseUrl : value); }
        }

        /// <summary>One client for every Steam call, so connections are pooled.</summary>
        internal static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(TimeoutMs) };

        /// <summary>
        /// Removes every occurrence of the key from the text, in any letter case. A null or empty
        /// key leaves the text as it is.
        /// </summary>
        public static string Redact(string text, string key)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(key)) return text;
            var sb = new StringBuilder(text.Length);
            int from = 0, at;
            while ((at = text.IndexOf(key, from, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                sb.Append(text, from, at - from).Append(Redacted);
                from = at + key.Length;
            }
            // Nothing found: the original string is returned, not a copy.
            if (from == 0) return text;
            return sb.Append(text, from, text.Length - from).ToString();
        }

        private static string Url(string baseUrl, string path, string key, string query)
        {
            string root = string.IsNullOrEmpty(baseUrl) ? BaseUrl : baseUrl;
            return root.TrimEnd('/') + "/" + path + "?key=" + Uri.EscapeDataString(key ?? string.Empty) + "&" + query;
        }

        /// <summary>GetPlayerSummaries for up to 100 ids (profile, avatar, visibility, country, creation time).</summary>
        public static string SummariesUrl(string baseUrl, string key, IEnumerable<string> steamIds)
        {
            return Url(baseUrl, "ISteamUser/GetPlayerSummaries/v0002/", key, "steamids=" + Uri.EscapeDataString(string.Join(",", steamIds)));
        }

        /// <summary>GetPlayerBans for one id (VAC, game, community and economy bans).</summary>
        public static string BansUrl(string baseUrl, string key, string steamId)
        {
            return Url(baseUrl, "ISteamUser/GetPlayerBans/v1/", key, "steamids=" + Uri.EscapeDataString(steamId));
        }

        /// <summary>GetOwnedGames for one id, filtered to Rust (play time in total and over two weeks).</summary>
        public static string OwnedGamesUrl(string baseUrl, string key, string steamId)
        {
            return Url(baseUrl, "IPlayerService/GetOwnedGames/v1/", key, "steamid=" + Uri.EscapeDataString(steamId)
                + "&include_played_free_games=1&appids_filter%5B0%5D=" + RustAppId);
        }

        /// <summary>
        /// GET returning the parsed JSON object. A non-2xx status throws SteamApiException; a body
        /// that is not a JSON object throws SteamDataException.
        /// </summary>
        public static async Task<JObject> GetJson(string url)
        {
            using (HttpResponseMessage response = await Http.GetAsync(url).ConfigureAwait(false))
            {
                int status = (int)response.StatusCode;
                if (status < 200 || status > 299) throw new SteamApiException(status);
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return ParseObject(body);
            }
        }

        public static JObject ParseObject(string body)
        {
            JObject reply;
            try { reply = EvlatiaJson.Parse(body ?? string.Empty) as JObject; }
            catch (Exception ex) when (ex is Newtonsoft.Json.JsonException || ex is ArgumentException)
            {
                throw new SteamDataException("Steam reply is not JSON: " + ex.Message);
            }
            if (reply == null) throw new SteamDataException("Steam reply is not a JSON object");
            return reply;
        }

        /// <summary>
        /// The players of a GetPlayerSummaries reply ({response:{players:[…]}}) by steamid. Entries
        /// without a steamid are skipped.
        /// </summary>
        public static Dictionary<string, JObject> SummaryPlayers(JObject reply)
        {
            var players = new Dictionary<string, JObject>();
            var list = (reply["response"] as JObject)?["players"] as JArray;
            if (list == null) throw new SteamDataException("Steam summaries reply has no players list");
            foreach (var item in list)
            {
                var player = item as JObject;
                string id = player == null ? null : Str(player, "steamid");
                if (id != null) players[id] = player;
            }
            return players;
        }

        /// <summary>The full-size avatar of a summary, or null when it has none.</summary>
        public static string Avatar(JObject summary)
        {
            string url = Str(summary, "avatarfull") ?? Str(summary, "avatarmedium") ?? Str(summary, "avatar");
            return string.IsNullOrEmpty(url) ? null : url;
        }

        /// <summary>
        /// Builds the intel from the three replies. Fields the profile hides (creation time,
        /// country, a private game list) stay null.
        /// </summary>
        public static SteamIntelDto Intel(string steamId, JObject summariesReply, JObject bansReply, JObject gamesReply)
        {
            JObject summary;
            if (!SummaryPlayers(summariesReply).TryGetValue(steamId, out summary)) throw new SteamDataException("no Steam profile for " + steamId);
            JObject banRecord = null;
            var bans = bansReply["players"] as JArray;
            if (bans != null)
                foreach (var item in bans)
                    if (item is JObject && Str((JObject)item, "SteamId") == steamId) banRecord = (JObject)item;
            if (banRecord == null) throw new SteamDataException("no Steam ban record for " + steamId);

            var intel = new SteamIntelDto
            {
                name = Str(summary, "personaname"),
                avatar = Avatar(summary),
                profileUrl = Str(summary, "profileurl"),
                createdAt = Long(summary, "timecreated"),
                visibility = (int)(Long(summary, "communityvisibilitystate") ?? 0),
                country = Str(summary, "loccountrycode"),
                vacBanned = Bool(banRecord, "VACBanned"),
                vacBans = (int)(Long(banRecord, "NumberOfVACBans") ?? 0),
                gameBans = (int)(Long(banRecord, "NumberOfGameBans") ?? 0),
                daysSinceLastBan = (int)(Long(banRecord, "DaysSinceLastBan") ?? 0),
                communityBanned = Bool(banRecord, "CommunityBanned"),
                economyBan = Str(banRecord, "EconomyBan")
            };

            // A private game list answers {response:{}}: the minutes stay unknown. A visible list
            // without Rust is a known zero.
            var games = gamesReply["response"] as JObject;
            if (games != null && (games["games"] != null || games["game_count"] != null))
            {
                intel.rustMinutes = 0;
                intel.rustMinutes2Weeks = 0;
                var list = games["games"] as JArray;
                if (list != null)
                    foreach (var item in list)
                    {
                        var game = item as JObject;
                        if (game == null || Str(game, "appid") != RustAppId) continue;
                        intel.rustMinutes = Long(game, "playtime_forever") ?? 0;
                        intel.rustMinutes2Weeks = Long(game, "playtime_2weeks") ?? 0;
                    }
            }
            return intel;
        }

        private static string Str(JObject o, string name)
        {
            var t = o[name];
            if (t == null || t.Type == JTokenType.Null) return null;
            return t.Type == JTokenType.String ? (string)t : t.ToString(Newtonsoft.Json.Formatting.None);
        }

        private static long? Long(JObject o, string name)
        {
            long v;
            string text = Str(o, name);
            return text != null && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : (long?)null;
        }

        private static bool Bool(JObject o, string name)
        {
            var t = o[name];
            return t != null && t.Type == JTokenType.Boolean && (bool)t;
        }
    }

    /// <summary>
    /// Runs Steam look-ups on background threads, at most four at a time, and hands each result to
    /// the job's Done callback exactly once, on the worker's thread. The key never appears in a
    /// result's Error.
    /// </summary>
    public sealed class SteamWorker : ISteamWorker
    {
        public const int MaxParallel = 4;
        private readonly SemaphoreSlim slots = new SemaphoreSlim(MaxParallel);

        public void Enqueue(SteamJob job)
        {
            if (job == null) return;
            Task.Run(() => Run(job));
        }

        private async Task Run(SteamJob job)
        {
            var result = new SteamResult { SteamId = job.SteamId };
            await slots.WaitAsync().ConfigureAwait(false);
            try
            {
                result.Intel = await Lookup(job.SteamId, job.ApiKey).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                string text = ex is SteamApiException || ex is SteamDataException ? ex.Message : ex.GetType().Name + ": " + ex.Message;
                result.Error = SteamApi.Redact(text, job.ApiKey);
            }
            finally
            {
                slots.Release();
            }
            // A failing callback is the caller's bug; it must not end the worker thread.
            try { job.Done?.Invoke(result); } catch { }
        }

        private async Task<SteamIntelDto> Lookup(string steamId, string key)
        {
            string root = SteamApi.BaseUrl;
            JObject summaries = await SteamApi.GetJson(SteamApi.SummariesUrl(root, key, new[] { steamId })).ConfigureAwait(false);
            JObject bans = await SteamApi.GetJson(SteamApi.BansUrl(root, key, steamId)).ConfigureAwait(false);
            JObject games = await SteamApi.GetJson(SteamApi.OwnedGamesUrl(root, key, steamId)).ConfigureAwait(false);
            return SteamApi.Intel(steamId, summaries, bans, games);
        }
    }
}
