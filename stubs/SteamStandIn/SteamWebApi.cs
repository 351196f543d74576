// A stand-in for the Steam Web API (api.steampowered.com), not Steam. It listens on 127.0.0.1 only and answers
// the three GET methods BelroRa's SteamWorker and avatar cache call (ISteamUser/GetPlayerSummaries/v0002,
// ISteamUser/GetPlayerBans/v1, IPlayerService/GetOwnedGames/v1) from the profiles it holds per Steam id, in the
// reply shapes of the real service. Like the real service it refuses a request without a key (401) or with a key
// it does not know (403) with its HTML "Access is denied" page, answers 400 for a missing required parameter and
// 404 for an unknown method; ids it holds no profile for are left out of the lists. Tests reach it over plain HTTP
// (SteamApi.BaseUrl); the program (Program.cs) gives it a certificate for the real host name instead, and a run reaches
// it by a hosts entry or through its HTTPS proxy (CONNECT api.steampowered.com:443), as the update host stand-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UpdateHostStandIn;

namespace SteamStandIn
{
    /// <summary>What the stand-in knows of one Steam account.</summary>
    public sealed class SteamProfile
    {
        public string SteamId, PersonaName;
        /// <summary>Custom profile name (steamcommunity.com/id/…); null: the numeric profile url.</summary>
        public string Vanity;
        /// <summary>Avatar hash; null: Steam's default picture.</summary>
        public string AvatarHash;
        /// <summary>communityvisibilitystate: 3 public, 1 private (then only the public summary fields are given).</summary>
        public int Visibility = 3;
        public long TimeCreated;
        /// <summary>loccountrycode; null when the owner set none.</summary>
        public string Country;
        public bool VacBanned, CommunityBanned;
        public int VacBans, GameBans, DaysSinceLastBan;
        public string EconomyBan = "none";
        /// <summary>Rust play time in minutes; null: the account does not own Rust.</summary>
        public long? RustMinutes;
        public long RustMinutes2Weeks;
        /// <summary>Whether the game details are public (GetOwnedGames answers an empty response when not).</summary>
        public bool GamesPublic = true;
    }

    public sealed class SteamWebApi : IDisposable
    {
        public const string DefaultAvatarHash = "fef49e7fa7e1997310d705b2a6158ff8dc1cdfeb";
        public const string HostName = "api.steampowered.com";
        private const string RustAppId = "252490";

        private readonly TcpListener listener;
        private readonly HashSet<string> keys;
        private readonly Dictionary<string, SteamProfile> profiles = new Dictionary<string, SteamProfile>();
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly X509Certificate2 certificate;
        private int requests;

        /// <summary>Each answered request as "GET /path?key=*** -> status".</summary>
        public event Action<string> Served;

        /// <summary>Starts listening on 127.0.0.1 on a free port; the given keys are the ones it accepts.</summary>
        public SteamWebApi(params string[] acceptedKeys) : this(0, null, acceptedKeys) { }

        /// <summary>With a certificate for api.steampowered.com it speaks TLS only, straight or after CONNECT; without, plain HTTP.</summary>
        public SteamWebApi(int port, X509Certificate2 certificate, params string[] acceptedKeys)
        {
            keys = new HashSet<string>(acceptedKeys ?? new string[0], StringComparer.OrdinalIgnoreCase);
            this.certificate = certificate;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(() => UpdateHost.AcceptLoop(listener, stop.Token, Serve));
        }

        /// <summary>The address to use as the Web API's base, e.g. http://127.0.0.1:40123/.</summary>
        public string BaseUrl { get { return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/"; } }

        /// <summary>Requests answered so far (any status).</summary>
        public int Requests { get { return Volatile.Read(ref requests); } }

        public void Add(SteamProfile profile)
        {
            lock (profiles) profiles[profile.SteamId] = profile;
        }

        public void Dispose()
        {
            stop.Cancel();
            listener.Stop();
        }

        private async Task Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    using (Stream stream = certificate == null ? client.GetStream() : await UpdateHost.OpenTls(client, HostName, certificate).ConfigureAwait(false))
                    {
                        string head = stream == null ? null : await UpdateHost.ReadHead(stream).ConfigureAwait(false);
                        if (head == null) return;
                        string[] requestLine = head.Substring(0, head.IndexOf("\r\n", StringComparison.Ordinal)).Split(' ');
                        int status;
                        string type, body;
                        Answer(requestLine.Length == 3 ? requestLine[0] : null, requestLine.Length == 3 ? requestLine[1] : "/", out status, out type, out body);
                        Interlocked.Increment(ref requests);
                        byte[] payload = Encoding.UTF8.GetBytes(body);
                        await UpdateHost.WriteAscii(stream, "HTTP/1.1 " + status + " " + Reason(status) + "\r\nContent-Type: " + type
                            + "\r\nContent-Length: " + payload.Length + "\r\nConnection: close\r\n\r\n").ConfigureAwait(false);
                        await stream.WriteAsync(payload, 0, payload.Length).ConfigureAwait(false);
                        await stream.FlushAsync().ConfigureAwait(false);
                        Served?.Invoke(Regex.Replace(string.Join(" ", requestLine.Take(2)), "([?&]key=)[^&]*", "$1***") + " -> " + status);
                    }
                }
                catch (Exception e) { Served?.Invoke("connection failed: " + e.Message); }
            }
        }

        private void Answer(string method, string target, out int status, out string type, out string body)
        {
            type = "application/json; charset=UTF-8";
            int q = target.IndexOf('?');
            string path = (q < 0 ? target : target.Substring(0, q)).TrimEnd('/');
            Dictionary<string, string> query = ParseQuery(q < 0 ? string.Empty : target.Substring(q + 1));

            string[] methods = { "/ISteamUser/GetPlayerSummaries/v0002", "/ISteamUser/GetPlayerBans/v1", "/IPlayerService/GetOwnedGames/v1" };
            if (Array.IndexOf(methods, path) < 0) { Html(404, null, out status, out type, out body); return; }
            if (method != "GET") { Html(405, null, out status, out type, out body); return; }
            string key;
            query.TryGetValue("key", out key);
            if (string.IsNullOrEmpty(key)) { Html(401, Denied, out status, out type, out body); return; }
            if (!keys.Contains(key)) { Html(403, Denied, out status, out type, out body); return; }

            string idParam = path == methods[2] ? "steamid" : "steamids";
            string ids;
            if (!query.TryGetValue(idParam, out ids) || ids.Length == 0)
            {
                Html(400, "Required parameter '" + idParam + "' is missing", out status, out type, out body);
                return;
            }
            status = 200;
            if (path == methods[0]) body = Summaries(ids.Split(','));
            else if (path == methods[1]) body = Bans(ids.Split(','));
            else body = OwnedGames(ids, query);
        }

        private const string Denied = "Access is denied. Retrying will not help. Please verify your <pre>key=</pre> parameter.";

        private static void Html(int code, string text, out int status, out string type, out string body)
        {
            status = code;
            type = "text/html; charset=UTF-8";
            body = "<html><head><title>" + Reason(code) + "</title></head><body><h1>" + Reason(code) + "</h1>" + (text ?? string.Empty) + "</body></html>";
        }

        private static string Reason(int status)
        {
            switch (status)
            {
                case 200: return "OK";
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                default: return "Error";
            }
        }

        private List<SteamProfile> Known(IEnumerable<string> ids)
        {
            lock (profiles)
            {
                var found = new List<SteamProfile>();
                foreach (string id in ids.Select(i => i.Trim()).Distinct())
                {
                    SteamProfile p;
                    if (profiles.TryGetValue(id, out p)) found.Add(p);
                }
                return found;
            }
        }

        private string Summaries(string[] ids)
        {
            var players = new JArray();
            foreach (SteamProfile p in Known(ids))
            {
                string hash = p.AvatarHash ?? DefaultAvatarHash;
                string avatarRoot = "https://avatars.steamstatic.com/" + hash;
                var o = new JObject
                {
                    ["steamid"] = p.SteamId,
                    ["communityvisibilitystate"] = p.Visibility,
                    ["profilestate"] = 1,
                    ["personaname"] = p.PersonaName,
                    ["profileurl"] = p.Vanity != null ? "https://steamcommunity.com/id/" + p.Vanity + "/" : "https://steamcommunity.com/profiles/" + p.SteamId + "/",
                    ["avatar"] = avatarRoot + ".jpg",
                    ["avatarmedium"] = avatarRoot + "_medium.jpg",
                    ["avatarfull"] = avatarRoot + "_full.jpg",
                    ["avatarhash"] = hash,
                    ["personastate"] = 0,
                    ["personastateflags"] = 0
                };
                // A private profile shows only the fields above.
                if (p.Visibility == 3)
                {
                    o["primaryclanid"] = "103582791429521408";
                    o["timecreated"] = p.TimeCreated;
                    if (p.Country != null) o["loccountrycode"] = p.Country;
                }
                players.Add(o);
            }
            return new JObject { ["response"] = new JObject { ["players"] = players } }.ToString(Formatting.None);
        }

        private string Bans(string[] ids)
        {
            var players = new JArray();
            foreach (SteamProfile p in Known(ids))
                players.Add(new JObject
                {
                    ["SteamId"] = p.SteamId,
                    ["CommunityBanned"] = p.CommunityBanned,
                    ["VACBanned"] = p.VacBanned,
                    ["NumberOfVACBans"] = p.VacBans,
                    ["DaysSinceLastBan"] = p.DaysSinceLastBan,
                    ["NumberOfGameBans"] = p.GameBans,
                    ["EconomyBan"] = p.EconomyBan
                });
            return new JObject { ["players"] = players }.ToString(Formatting.None);
        }

        private string OwnedGames(string id, Dictionary<string, string> query)
        {
            var response = new JObject();
            SteamProfile p = Known(new[] { id }).FirstOrDefault();
            // An unknown id or private game details answer an empty response.
            if (p != null && p.Visibility == 3 && p.GamesPublic)
            {
                var filter = query.Where(kv => kv.Key.StartsWith("appids_filter[", StringComparison.Ordinal)).Select(kv => kv.Value).ToList();
                var games = new JArray();
                if (p.RustMinutes != null && (filter.Count == 0 || filter.Contains(RustAppId)))
                {
                    var g = new JObject { ["appid"] = int.Parse(RustAppId, CultureInfo.InvariantCulture) };
                    if (p.RustMinutes2Weeks > 0) g["playtime_2weeks"] = p.RustMinutes2Weeks;
                    g["playtime_forever"] = p.RustMinutes.Value;
                    games.Add(g);
                }
                response["game_count"] = games.Count;
                if (games.Count > 0) response["games"] = games;
            }
            return new JObject { ["response"] = response }.ToString(Formatting.None);
        }

        private static Dictionary<string, string> ParseQuery(string text)
        {
            var query = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string part in text.Split('&'))
            {
                if (part.Length == 0) continue;
                int eq = part.IndexOf('=');
                string name = Uri.UnescapeDataString((eq < 0 ? part : part.Substring(0, eq)).Replace('+', ' '));
                string value = eq < 0 ? string.Empty : Uri.UnescapeDataString(part.Substring(eq + 1).Replace('+', ' '));
                query[name] = value;
            }
            return query;
        }
    }
}
