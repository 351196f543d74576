/*
 * Holds the plugin's data shapes, text and protocol constants, and the pure helpers around them:
 * text checks and clipping, base64url, JSON settings, configuration repair and an atomic file
 * write. Configuration moves from EvlatiaConfigFile.Load through EvlatiaJson.Parse into
 * EvlatiaConfig.FromJson. Normalize then repairs it in place, and Save writes it back through
 * AtomicFile. Serialisation and object reading here go through EvlatiaJson.Settings, so null
 * members are left out of output unless a field opts in with JsonProperty, and unknown input keys
 * are ignored.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace Oxide.Plugins.BelroRaCore
{
    // DTO shapes and protocol constants plus the pure helpers the plugin needs. No Rust type crosses this boundary.
    public sealed class ServerSample
    {
        public double fps;
        public long ent;
        public long memMb;
        public int players;
        public int queued;
        public int joining;
        public long uptimeSec;
    }

    public sealed class DeathInput
    {
        public string victimId;
        public string victimName;
        public string killerId;
        public string killerName;
        public string weapon;
        public double? distance;
        public string bodyPart;
    }

    public sealed class WorldInfo
    {
        public long seed;
        public long size;
        public string map;
        public string wipeId;

        /// <summary>
        /// Reports a wipe when seed, size or map differ, comparing map ordinally with null treated
        /// as empty. wipeId only decides when both sides have a non-empty one, and a null snapshot
        /// on either side never counts. Example: same seed, size and map with wipeIds "a" and "b"
        /// gives true, but "a" against null gives false.
        /// </summary>
        public static bool IsWipe(WorldInfo previous, WorldInfo current)
        {
            if (previous == null || current == null) return false;
            if (previous.seed != current.seed || previous.size != current.size) return true;
            if (!string.Equals(previous.map ?? string.Empty, current.map ?? string.Empty, StringComparison.Ordinal)) return true;
            return !string.IsNullOrEmpty(previous.wipeId) && !string.IsNullOrEmpty(current.wipeId) && previous.wipeId != current.wipeId;
        }
    }

    public sealed class EmptyData { }

    public static class EvlatiaText
    {
        // Digit run of 1..maxLength characters.
        public static bool IsDigits(string s, int maxLength = 20)
        {
            // Only ASCII 0-9 pass, unlike char.IsDigit, which also accepts other Unicode digits. A
            // null, empty or over-long string fails before the loop.
            if (string.IsNullOrEmpty(s) || s.Length > maxLength) return false;
            foreach (char c in s) if (c < '0' || c > '9') return false;
            return true;
        }

        public static bool IsSteamId64(string s)
        {
            // The limit passed to IsDigits only caps the length, so shorter digit runs would still
            // pass without the separate Length == 17 check.
            return IsDigits(s, 17) && s.Length == 17 && s.StartsWith("7656", StringComparison.Ordinal);
        }

        // Clip at most `max` UTF-16 units without splitting a surrogate pair.
        public static string Clip(string s, int max)
        {
            if (s == null) return string.Empty;
            if (s.Length <= max) return s;
            int cut = max;
            // When the last kept unit is the high half of a pair, the cut moves back one, so the
            // result can be max-1 long. Example: max 5 with a high surrogate at index 4 returns
            // the first 4 units.
            if (cut > 0 && char.IsHighSurrogate(s[cut - 1])) cut--;
            return s.Substring(0, cut);
        }

        public static string FirstLine(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Stops at the first CR or LF, so "a\r\nb" yields "a". Surrounding whitespace is then
            // trimmed.
            int end = s.IndexOfAny(new char[] { '\r', '\n' });
            return (end >= 0 ? s.Substring(0, end) : s).Trim();
        }

        // Strips the port from "host:port" and the brackets from "[v6]:port"; a bare IPv6 address is left as it is.
        public static string NormalizeIp(string address)
        {
            // Empty or null input gives null, not an empty string.
            if (string.IsNullOrEmpty(address)) return null;
            string trimmed = address.Trim();
            if (trimmed.StartsWith("[", StringComparison.Ordinal))
            {
                int close = trimmed.IndexOf(']');
                // An unclosed bracket (close is -1) or "[]" (close is 1) returns the trimmed text
                // unchanged. Otherwise "[::1]:28015" gives "::1".
                if (close <= 1) return trimmed;
                return trimmed.Substring(1, close - 1);
            }
            int colon = trimmed.IndexOf(':');
            if (colon > 0 && colon == trimmed.LastIndexOf(':')) return trimmed.Substring(0, colon);
            return trimmed;
        }

        public static string Duration(long seconds)
        {
            // Negative input counts as zero. Below 60 the result is seconds, below an hour it is
            // whole truncated minutes, and above that hours plus leftover minutes: 3725 gives 62
            // minutes, so "1h2m". Seconds are dropped past the first minute.
            if (seconds < 0) seconds = 0;
            if (seconds < 60) return seconds + "s";
            long minutes = seconds / 60;
            if (minutes < 60) return minutes + "m";
            return (minutes / 60) + "h" + (minutes % 60) + "m";
        }

        // Relay settings and identity (RelayConfig, RelayIdentity).
        public const string RelayUrlProblem = "relay url ";
        public const string RelayNeedsServerId = "relay serverId must be a 22-character base64url id";
        public const string RelayNeedsToken = "relay token is missing or malformed";
        public static readonly string RelayTransportUnknown = "relay transport must be " + RelayConfig.ServerDirect + ", " + RelayConfig.RelayTunnel + " or " + RelayConfig.RelayProxy;
        public const string RelayBadUrl = "is not an absolute URL of at most 256 characters";
        public const string RelayNeedsWss = "must use wss:// (ws:// only for 127.0.0.1, localhost or relay)";
        public const string RelayUrlPlain = "must be host, port and path only, with no user info, query or fragment";
        public const string RelayUrlNoHost = "has no host";
        public const string RelayIdentityMalformed = "the private key is missing or not 32 bytes";
        public const string RelayIdentityMismatch = "relay identity: the stored public key does not match the private key; the private key is used";
        public const string RelayIdentityUnreadable = "relay identity unreadable (";
        public const string RelayIdentityFresh = "); a new one was made and the old file moved to ";
        public const string RelayIdentityReset = ". Paired phones must pair again.";

        // Devices and pairing slots (RelayCore): two error codes, then messages.
        public const string CodeNotFound = "not_found";
        public const string CodeSlotBusy = "slot_busy";
        public const string DevicesListMissing = "the devices file has no devices list";
        public const string DeviceBadName = "device name is empty, too long or not printable";
        public const string DeviceBadRole = "unknown device role";
        public const string DeviceUnknownRole = "unknown role; the roles are owner, moderator and admin";
        public const string DeviceNotFound = "no device ";
        public const string DeviceLastOwner = "the last approved owner cannot be demoted";
        public const string DeviceLastOwnerRevoke = "the last approved owner cannot be revoked";
        public const string PairingSlotsFull = "too many pairing codes are open; wait for one to expire";

        // Game hooks: what failed (Host.Fail's where, or the prefix of a platform error).
        public const string StartupFailedPrefix = "start failed: ";
        public const string UnloadFailedPrefix = "unload failed: ";
        public const string ServerInitializedFailed = "server initialized";
        public const string ReportSubmitted = "report submitted";
        public const string ListenerFailed = "chat listener";
        public const string CommandFailed = "chat command";
        public const string OfflineChatFailed = "offline chat";
        public const string PlayerJoined = "player joined";
        public const string PlayerLeft = "player left";
        public const string PlayerDied = "player died";
        public const string PlayerBanned = "player banned";
        public const string ServerSaved = "server saved";
        public const string ServerShuttingDown = "server shutting down";
        public const string SignSubmitFailed = "sign submit";
        public const string PluginLoaded = "plugin loaded";
        public const string PluginUnloaded = "plugin unloaded";
        public const string PluginErrorReport = "plugin error report";
    }

    // base64url without padding.
    public static class B64Url
    {
        public static string Encode(byte[] data)
        {
            // Standard base64 with the '=' stripped and + and / mapped to - and _, so a 1-byte
            // input yields 2 characters.
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// throwOnInvalidBytes is true, so bad sequences raise an exception instead of becoming
        /// U+FFFD.
        /// </summary>
        private static readonly System.Text.UTF8Encoding StrictUtf8 = new System.Text.UTF8Encoding(false, true);

        public static string EncodeText(string text)
        {
            // null encodes like the empty string, giving an empty result.
            return Encode(System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty));
        }

        public static byte[] Decode(string s)
        {
            if (s == null) throw new FormatException("null base64 payload");
            // Trailing '=' is accepted and dropped, so padded and unpadded forms decode alike.
            // Every other character must be in the URL-safe alphabet.
            string trimmed = s.TrimEnd('=');
            foreach (char c in trimmed)
                if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_'))
                    throw new FormatException("character outside the base64url alphabet");
            // A length remainder of 1 can't come from any byte count (1, 2 or 3 bytes give 2, 3 or
            // 4 characters), so it is rejected before Convert sees it.
            if (trimmed.Length % 4 == 1) throw new FormatException("truncated base64 payload");
            string padded = trimmed.Replace('-', '+').Replace('_', '/');
            // Restores padding to a multiple of four: 6 characters get two '=', 7 get one, 8 get
            // none.
            padded += new string('=', (4 - padded.Length % 4) % 4);
            return Convert.FromBase64String(padded);
        }

        // Invalid UTF-8 fails like Decode's other guards instead of being substituted.
        public static string DecodeText(string s)
        {
            byte[] bytes = Decode(s);
            // The strict decoder throws DecoderFallbackException, an ArgumentException. It is
            // rethrown as FormatException so callers catch one type for all bad payloads.
            try { return StrictUtf8.GetString(bytes); }
            catch (ArgumentException) { throw new FormatException("payload is not valid UTF-8"); }
        }
    }

    public static class EvlatiaJson
    {
        /// <summary>
        /// Nulls are omitted on output, date-looking strings stay strings, non-integer numbers read
        /// as double, and unknown keys are ignored. Replace means existing objects and lists on the
        /// target are overwritten by the JSON value rather than merged into.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None,
            DateParseHandling = DateParseHandling.None,
            FloatParseHandling = FloatParseHandling.Double,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            MissingMemberHandling = MissingMemberHandling.Ignore
        };

        /// <summary>
        /// Built from the same Settings for the JToken conversions in FromJson, ToWire and Clone.
        /// </summary>
        public static readonly JsonSerializer Serializer = JsonSerializer.Create(Settings);

        public static string Write(object value)
        {
            return JsonConvert.SerializeObject(value, Settings);
        }

        public static T Read<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, Settings);
        }

        // Returns the top-level value only if nothing but comments follows it; dates stay text and floats parse as double.
        public static Newtonsoft.Json.Linq.JToken Parse(string json)
        {
            using (JsonTextReader reader = new JsonTextReader(new System.IO.StringReader(json)))
            {
                reader.DateParseHandling = DateParseHandling.None;
                reader.FloatParseHandling = FloatParseHandling.Double;
                Newtonsoft.Json.Linq.JToken token = Newtonsoft.Json.Linq.JToken.ReadFrom(reader);
                // Reading the reader to its end is what makes trailing data fail. A second value,
                // as in "{}{}", throws, while trailing comments are skipped.
                while (reader.Read())
                    if (reader.TokenType != JsonToken.Comment)
                        throw new JsonReaderException("unexpected data after the JSON value");
                return token;
            }
        }

        /// <summary>
        /// A null detail is left out of the output by the shared NullValueHandling.Ignore.
        /// </summary>
        public static string Error(string code, string detail)
        {
            return Write(new ErrorReply { error = code, detail = detail });
        }
    }

    public sealed class ErrorReply
    {
        public string error;
        public string detail;
    }

    public sealed class EventEnvelope
    {
        public int v;
        public long seq;
        public string t;
        public long ts;
        public object d;
    }

    public sealed class HelloData
    {
        public string version;
        public int protocol;
        public string framework;
        public string epoch;
    }

    public sealed class ReportData
    {
        public int id;
        public string reporterId;
        public string reporterName;
        public string targetId;
        public string targetName;
        public string subject;
        public string message;
        public string kind;
    }

    public sealed class ChatData
    {
        public string userId;
        public string name;
        public int channel;
        public string message;
        public string keyword;
    }

    public sealed class ConnectData
    {
        public string userId;
        public string name;
        public string ipHash;
        public bool watched;
        public bool firstTime;
    }

    public sealed class DisconnectData
    {
        public string userId;
        public string name;
        public string reason;
        public bool watched;
        public long sessionSec;
    }

    public sealed class DeathData
    {
        public string victimId;
        public string victimName;
        public string killerId;
        public string killerName;
        public string weapon;
        public double? distance;
        public string bodyPart;
    }

    public sealed class BanData
    {
        public string userId;
        public string name;
        public string reason;
        /// <summary>
        /// A null expires is written as an explicit null instead of being omitted like other null
        /// members.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Include)]
        public long? expires;
    }

    public sealed class HeartbeatData
    {
        public double fps;
        public long ent;
        public long memMb;
        public int players;
        public int queued;
        public int joining;
        public long uptimeSec;
        public string version;
    }

    public sealed class AlertData
    {
        public string kind;
        public double value;
        public double threshold;
        public long forSec;
    }

    public sealed class PluginErrorData
    {
        public string plugin;
        public string message;
    }

    public sealed class PluginStateData
    {
        public string plugin;
        public string version;
    }

    public sealed class WipeData
    {
        public long? seed;
        public long? size;
        public string map;
    }

    public sealed class AuditData
    {
        public int id;
        public string who;
        public string command;
        public string reason;
        public string source;
    }

    public sealed class PushPayload
    {
        public int v = 1;
        public long seq;
        public string kind;
        public string title;
        public string body;
        public string url;
        public string server;
    }

    // url is written as null (not left out) when no avatar is known.
    public sealed class AvatarDto
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Include)]
        public string url;
        public long fetchedAt;
    }

    public sealed class PlayerInfoReply
    {
        public string steamId;
        public System.Collections.Generic.List<NameEntry> names;
        public long firstSeen;
        public long lastSeen;
        public long playtimeSec;
        public int sessions;
        public System.Collections.Generic.List<string> ipHashes;
        public System.Collections.Generic.List<string> sharedIpWith;
        public System.Collections.Generic.List<NoteRecord> notes;
        public System.Collections.Generic.List<string> flags;
        public bool watched;
        public int reportsAgainst;
        public int reportsFiled;
        public int kills;
        public int deaths;
        public bool online;
        /// <summary>
        /// As with BanData.expires, a null country stays in the output as null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Include)]
        public string country;
    }

    public static class PushKinds
    {
        public const string Report = "report";
        public const string Keyword = "keyword";
        public const string Watched = "watched";
        public const string Health = "health";
        public const string Down = "down";
        public const string PluginError = "plugin_error";
        public const string Ban = "ban";
        public const string Wipe = "wipe";
        public const string Bug = "bug";
        public const string Test = "test";

        /// <summary>
        /// Configurable lacks Test, so Normalize keeps a push switch for every kind except test.
        /// All is the set IsValid accepts.
        /// </summary>
        public static readonly string[] Configurable = new string[]
            { Report, Keyword, Watched, Health, Down, PluginError, Ban, Wipe, Bug };
        public static readonly string[] All = new string[]
            { Report, Keyword, Watched, Health, Down, PluginError, Ban, Wipe, Bug, Test };

        public static bool IsValid(string kind)
        {
            // Array.IndexOf uses ordinal, case-sensitive string equality, so "Report" is not
            // valid.
            return kind != null && Array.IndexOf(All, kind) >= 0;
        }
    }

    public sealed class QuietHoursConfig
    {
        public const string DefaultTz = "Europe/London";
        public bool enabled;
        public string from = "23:00";
        public string to = "07:00";
        public string tz = DefaultTz;

        /// <summary>
        /// Checks shape only: a letter first, then letters, digits, +, -, _ or /. IsZoneName adds a
        /// 64-character cap, and neither confirms that the zone exists.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex TzPattern =
            new System.Text.RegularExpressions.Regex(@"^[A-Za-z][A-Za-z0-9+\-_/]*$");

        public static bool IsZoneName(string tz)
        {
            return !string.IsNullOrEmpty(tz) && tz.Length <= 64 && TzPattern.IsMatch(tz);
        }
    }

    public sealed class ThresholdConfig
    {
        public long queueAbove;
        public double fpsBelow = 25;
        public int fpsForSec = 60;
        public long entitiesAbove = 250000;
        public long memoryAboveMb = 14000;
    }

    public sealed class ReplyConfig
    {
        public bool enabled = true;
        public string text = "Report received.";
    }

    public sealed class EvlatiaConfig
    {
        public const string DefaultSubject = "mailto:admin@localhost";

        /// <summary>
        /// After Normalize this holds exactly one entry per Configurable kind.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, bool> push;
        public QuietHoursConfig quietHours;
        public System.Collections.Generic.List<string> keywords;
        public ThresholdConfig thresholds;
        public ReplyConfig replyToReporter;
        public string vapidSubject;

        // Repairs every value the contract rejects and reports what it changed. Empty on every valid config.
        public System.Collections.Generic.List<string> Normalize()
        {
            var notes = new System.Collections.Generic.List<string>();
            var validPush = new System.Collections.Generic.Dictionary<string, bool>();
            if (push != null)
            {
                // Unknown keys are only reported here. They disappear because push is rebuilt from
                // Configurable below, and a "test" key is valid, so it is dropped without a note.
                foreach (string key in push.Keys)
                    if (!PushKinds.IsValid(key)) notes.Add("unknown push kind '" + key + "' removed");
            }
            foreach (string kind in PushKinds.Configurable)
            {
                bool enabled;
                // A kind missing from the file gets its default: on for every kind except ban,
                // which is off. Example: push {"ban":true} keeps ban on and turns the other eight
                // kinds on.
                validPush[kind] = push != null && push.TryGetValue(kind, out enabled) ? enabled : kind != PushKinds.Ban;
            }
            push = validPush;

            if (quietHours == null) quietHours = new QuietHoursConfig();
            int ignored;
            // Each time field is reset on its own, so a bad from keeps a good to. A missing
            // quietHours section gets defaults first and is then checked the same way.
            if (!QuietClock.TryParseHm(quietHours.from, out ignored)) { notes.Add("quietHours.from is not HH:MM; reset"); quietHours.from = "23:00"; }
            if (!QuietClock.TryParseHm(quietHours.to, out ignored)) { notes.Add("quietHours.to is not HH:MM; reset"); quietHours.to = "07:00"; }
            if (!QuietHoursConfig.IsZoneName(quietHours.tz)) { notes.Add("quietHours.tz is not a valid timezone id; reset"); quietHours.tz = QuietHoursConfig.DefaultTz; }

            if (keywords == null)
            {
                keywords = new System.Collections.Generic.List<string>(DefaultKeywords);
            }
            else
            {
                var cleaned = new System.Collections.Generic.List<string>();
                foreach (string raw in keywords)
                {
                    // null entries become empty and are dropped. Whitespace is trimmed before the
                    // length and duplicate checks.
                    string keyword = (raw ?? string.Empty).Trim();
                    if (keyword.Length == 0) { notes.Add("empty keyword removed"); continue; }
                    if (keyword.Length > 64) { notes.Add("keyword longer than 64 bytes dropped"); continue; }
                    // Duplicates are matched ignoring case and the first spelling wins, so
                    // ["Hack","hack"] keeps "Hack" and adds no note.
                    if (!cleaned.Exists(delegate(string existing) { return string.Equals(existing, keyword, StringComparison.OrdinalIgnoreCase); })) cleaned.Add(keyword);
                }
                // The cap applies after trimming and de-duplication and keeps the first 50 in file
                // order.
                if (cleaned.Count > 50) { notes.Add("keyword list capped at 50"); cleaned = cleaned.Take(50).ToList(); }
                keywords = cleaned;
            }

            if (thresholds == null) thresholds = new ThresholdConfig();
            // NaN fails every comparison, so it needs its own check to be caught by the range
            // test.
            if (double.IsNaN(thresholds.fpsBelow) || thresholds.fpsBelow < 0 || thresholds.fpsBelow > 1000) { notes.Add("thresholds.fpsBelow out of range; reset"); thresholds.fpsBelow = 25; }
            // The allowed range is 0 to 86400, one day in seconds.
            if (thresholds.fpsForSec < 0 || thresholds.fpsForSec > 86400) { notes.Add("thresholds.fpsForSec out of range; reset"); thresholds.fpsForSec = 60; }
            if (thresholds.entitiesAbove < 0) { notes.Add("thresholds.entitiesAbove negative; zeroed"); thresholds.entitiesAbove = 250000; }
            if (thresholds.memoryAboveMb < 0) { notes.Add("thresholds.memoryAboveMb negative; zeroed"); thresholds.memoryAboveMb = 14000; }
            // -1 is allowed here. Only values below it are replaced with 0.
            if (thresholds.queueAbove < -1) { notes.Add("thresholds.queueAbove below -1; set to 0"); thresholds.queueAbove = 0; }

            if (replyToReporter == null) replyToReporter = new ReplyConfig();
            // A null text takes the default from a fresh ReplyConfig's initialiser.
            if (replyToReporter.text == null) replyToReporter.text = new ReplyConfig().text;
            // Clip keeps surrogate pairs whole, so the clipped text can end at 255 units.
            if (replyToReporter.text.Length > 256) { notes.Add("reply text longer than 256 bytes clipped"); replyToReporter.text = EvlatiaText.Clip(replyToReporter.text, 256); }

            if (string.IsNullOrWhiteSpace(vapidSubject)) { vapidSubject = DefaultSubject; }
            else if (vapidSubject.Length > 256 || (!vapidSubject.StartsWith("mailto:", StringComparison.Ordinal) && !vapidSubject.StartsWith("https://", StringComparison.Ordinal))) { notes.Add("vapidSubject must be mailto: or https:; reset"); vapidSubject = DefaultSubject; }

            // Trimmed first so a key padded with spaces can still match. SteamApi.KeyPattern
            // decides validity, and an empty key is allowed.
            steamApiKey = (steamApiKey ?? string.Empty).Trim();
            if (steamApiKey.Length > 0 && !SteamApi.KeyPattern.IsMatch(steamApiKey)) { notes.Add("steamApiKey is not 32 hex characters; cleared"); steamApiKey = string.Empty; }
            // relay and dev are created when missing, and relay then runs its own Normalize.
            if (relay == null) relay = new RelayConfig();
            if (dev == null) dev = new DevConfig();
            relay.Normalize();
            return notes;
        }
        public bool debugCommands;
        public string steamApiKey = string.Empty;
        public RelayConfig relay;
        public DevConfig dev;

        // Used only when the keywords list is missing; an empty list stays empty.
        public static readonly string[] DefaultKeywords = new string[]
            { "hack", "hacker", "cheat", "cheater", "cheating" };

        /// <summary>
        /// Normalize fills every section, so a fresh config gets the push defaults,
        /// DefaultKeywords, default thresholds, reply text, subject and a relay section.
        /// </summary>
        public static EvlatiaConfig CreateDefault()
        {
            EvlatiaConfig config = new EvlatiaConfig();
            config.Normalize();
            return config;
        }

        public static EvlatiaConfig FromJson(string json)
        {
            // A non-object top level is rejected rather than read as an empty config.
            Newtonsoft.Json.Linq.JToken token = EvlatiaJson.Parse(json);
            if (!(token is Newtonsoft.Json.Linq.JObject)) throw new JsonSerializationException("configuration must be one JSON object");
            // Values are not checked here. Load runs Normalize on the result.
            return token.ToObject<EvlatiaConfig>(EvlatiaJson.Serializer);
        }

        public string ToFileJson()
        {
            // Indented for hand editing. The shared settings still omit null members.
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented, EvlatiaJson.Settings);
        }

        // Wire form. Never returns the key.
        public Newtonsoft.Json.Linq.JObject ToWire()
        {
            // Serialised with the shared settings, then file-only members are removed. The key is
            // reduced to the steamApiConfigured flag, and relay is replaced by its own wire form.
            Newtonsoft.Json.Linq.JObject wire = Newtonsoft.Json.Linq.JObject.FromObject(this, EvlatiaJson.Serializer);
            wire.Remove("steamApiKey");
            wire.Remove("debugCommands");
            wire.Remove("dev");
            wire["steamApiConfigured"] = !string.IsNullOrEmpty(steamApiKey);
            wire["relay"] = (relay ?? new RelayConfig()).ToWire();

            return wire;
        }

        public EvlatiaConfig Clone()
        {
            // A JSON round trip builds a new object graph, so edits to the clone's serialised
            // sections and lists do not reach this instance.
            return Newtonsoft.Json.Linq.JObject.FromObject(this, EvlatiaJson.Serializer).ToObject<EvlatiaConfig>(EvlatiaJson.Serializer);
        }
    }

    public static class EvlatiaConfigFile
    {
        /// <summary>
        /// Overload for callers that do not need the invalid flag.
        /// </summary>
        public static EvlatiaConfig Load(string path, out string warning)
        {
            bool invalid;
            return Load(path, out warning, out invalid);
        }

        // `invalid` is set when the file exists but cannot be parsed; the defaults are returned and the file is left as it is.
        public static EvlatiaConfig Load(string path, out string warning, out bool invalid)
        {
            warning = null;
            invalid = false;
            // A missing file is created with defaults. A failed write only sets the warning, and
            // the defaults are still returned.
            if (!System.IO.File.Exists(path))
            {
                EvlatiaConfig fresh = EvlatiaConfig.CreateDefault();
                try { Save(path, fresh); }
                catch (Exception ex) { warning = "cannot create " + path + ": " + ex.Message; }
                return fresh;
            }
            EvlatiaConfig loaded;
            try { loaded = EvlatiaConfig.FromJson(System.IO.File.ReadAllText(path)); }
            catch (Exception ex)
            {
                // The unreadable file is kept as it is. invalid marks it so that
                // SaveReplacingInvalid moves it aside before overwriting.
                warning = "invalid JSON: " + ex.Message + "; running defaults (file unchanged)";
                invalid = true;
                return EvlatiaConfig.CreateDefault();
            }
            // A readable file is always rewritten after Normalize, even with no notes, so repaired
            // values and newly added members reach disk.
            System.Collections.Generic.List<string> notes = loaded.Normalize();
            if (notes.Count > 0) warning = "normalised " + string.Join("; ", notes.ToArray()) + " (file updated)";
            try { Save(path, loaded); }
            catch (Exception ex) { warning = (warning == null ? string.Empty : warning + "; ") + "cannot create " + path + ": " + ex.Message; }
            return loaded;
        }

        public static void SaveReplacingInvalid(string path, EvlatiaConfig config, ref bool invalid)
        {
            // A file that failed to parse is renamed with a UTC yyyyMMddHHmmss suffix before the
            // new config is written, so its content survives. If the move throws, invalid stays
            // true.
            if (invalid && !string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
                System.IO.File.Move(path, path + ".invalid-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture));
            invalid = false;
            Save(path, config);
        }

        public static void Save(string path, EvlatiaConfig config)
        {
            // An empty path makes saving a silent no-op.
            if (string.IsNullOrEmpty(path)) return;
            string directory = System.IO.Path.GetDirectoryName(path);
            // Missing parent directories are created so the temp file can be opened.
            if (!string.IsNullOrEmpty(directory)) System.IO.Directory.CreateDirectory(directory);
            AtomicFile.Write(path, config.ToFileJson());
        }
    }

    // Writes a temp file next to the target, then replaces or moves it into place.
    public static class AtomicFile
    {
        public static void Write(string path, string content)
        {
            // The temp name is fixed as path + ".tmp", and FileShare.None makes a concurrent open
            // of that same temp file fail.
            string tempPath = path + ".tmp";
            byte[] bytes = Utf8.GetBytes(content);
            using (System.IO.FileStream stream = new System.IO.FileStream(tempPath, System.IO.FileMode.Create,
                System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);   // flush to disk, not just the stream's buffer
            }
            // File.Replace swaps the temp file over an existing target in one step, with no backup
            // copy. Move handles the first write, since Replace needs the target to exist.
            if (System.IO.File.Exists(path)) System.IO.File.Replace(tempPath, path, null);
            else System.IO.File.Move(tempPath, path);
        }

        /// <summary>
        /// false means no byte-order mark is written.
        /// </summary>
        private static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false);
    }
}
