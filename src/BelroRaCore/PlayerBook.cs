using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Oxide.Plugins.BelroRaCore
{
    // The server's account: steamid -> first/last seen, playtime, names, IPs, notes, kills, deaths, watch flag.
    // Nothing here is trimmed until pruned (players idle past retention); the caps below are per field.
    public sealed class PlayerBook
    {
        public const int MaxNames = 20;
        public const int MaxIps = 20;
        public const int MaxNotes = 100;
        public const int MaxFlags = 20;
        public const int MaxPending = 20;
        public const long RetentionSec = 365L * 24 * 3600;

        readonly PlayersFile data;
        readonly Dictionary<string, HashSet<string>> ipIndex = new Dictionary<string, HashSet<string>>(); // iphash -> accounts using it
        readonly Dictionary<string, long> online = new Dictionary<string, long>(); // account -> connect time
        // Incremental save cache: each record is serialised to its JSON text only when it changes.
        readonly Dictionary<string, string> recordJson = new Dictionary<string, string>();
        readonly HashSet<string> changed = new HashSet<string>();

        public PlayerBook(PlayersFile data)
        {
            this.data = data ?? new PlayersFile();
            if (this.data.players == null) this.data.players = new Dictionary<string, PlayerRecord>();
            // Keys are copied first because records are removed from the dictionary inside the
            // loop.
            foreach (string key in this.data.players.Keys.ToList())
            {
                PlayerRecord r = this.data.players[key];
                // Records that are null, or whose key is not all digits (up to 20), are dropped on
                // load and never reach the index or the save.
                if (r == null || !EvlatiaText.IsDigits(key, 20)) { this.data.players.Remove(key); continue; }
                r.Repair();
                // The shared-address index is rebuilt from the records; it is never persisted.
                foreach (string ipHash in r.ipHashes) AddToIpIndex(ipHash, key);
                changed.Add(key); // rewrite once on load so repairs reach the disk
            }
        }

        public PlayersFile Data => data;
        public int Count => data.players.Count;

        public PlayerRecord Get(string id)
        {
            PlayerRecord r;
            return id != null && data.players.TryGetValue(id, out r) ? r : null;
        }

        public PlayerRecord GetOrCreate(string id)
        {
            // The id is marked before the lookup, so even a read through this method reserialises
            // the record on the next write.
            changed.Add(id);
            PlayerRecord r = Get(id);
            if (r != null) return r;
            r = new PlayerRecord();
            data.players[id] = r;
            return r;
        }

        // Any touch the bridge makes to a record reserialises it on the next write.
        public void Changed(string id) { if (id != null) changed.Add(id); }

        // Each record as its "id":{...} text, reserialised only when it changed since the last call.
        public string[] FileParts()
        {
            // An id marked but no longer present removes its cached text, which is how pruned
            // records leave the file.
            foreach (string id in changed)
            {
                PlayerRecord r = Get(id);
                if (r == null) recordJson.Remove(id);
                else recordJson[id] = JsonConvert.ToString(id) + ':' + EvlatiaJson.Write(r);
            }
            changed.Clear();
            // Order follows the cache dictionary, not the player dictionary; only the set of parts
            // matters for the joined object.
            return recordJson.Values.ToArray();
        }

        /// <summary>
        /// With no parts this yields "{}", an empty object.
        /// </summary>
        public static string FileJson(string[] parts) => "{" + string.Join(",", parts) + "}";

        // Drops long-idle records. Returns how many were removed; the caller persists.
        public int Prune(long now)
        {
            var drop = new List<string>();
            foreach (var kv in data.players)
            {
                PlayerRecord r = kv.Value;
                // Only records with nothing a moderator added or is waiting on are dropped: an
                // account with a note, flag, watch, report or pending entry is kept however old.
                if (!online.ContainsKey(kv.Key) && now - r.lastSeen >= RetentionSec
                    && r.notes.Count == 0 && r.flags.Count == 0 && !r.watched && r.reportsAgainst == 0 && r.pending.Count == 0)
                    drop.Add(kv.Key);
            }
            foreach (string id in drop)
            {
                // Index entries are removed before the record, and an address left with no
                // accounts loses its key entirely.
                foreach (string ipHash in data.players[id].ipHashes)
                {
                    HashSet<string> set;
                    if (ipIndex.TryGetValue(ipHash, out set) && set.Remove(id) && set.Count == 0) ipIndex.Remove(ipHash);
                }
                data.players.Remove(id);
                changed.Add(id); // the cache must drop it too
            }
            return drop.Count;
        }

        public bool IsOnline(string id) => id != null && online.ContainsKey(id);

        // A connection. The result tells whether the account is new (first ever connection).
        public ConnectResult Connect(string id, string name, string ipHash, long now)
        {
            PlayerRecord existing = Get(id);
            // A record with zero sessions counts as first-time, so an account created by a bridge
            // touch before any connect still reports new.
            bool firstTime = existing == null || existing.sessions == 0;
            // Marks the record changed before any field is written.
            PlayerRecord r = GetOrCreate(id);
            if (r.firstSeen == 0) r.firstSeen = now;
            r.lastSeen = now;
            r.sessions++;
            NoteName(r, name, now);
            NoteIp(id, r, ipHash);
            online[id] = now;
            return new ConnectResult { IpHash = ipHash, Watched = r.watched, FirstTime = firstTime };
        }

        // A player already on the server when the roster is applied, so one whose connect
        // was never witnessed still counts as online.
        public void MarkOnline(string id, string name, string ipHash, long now)
        {
            PlayerRecord r = GetOrCreate(id);
            if (r.firstSeen == 0) r.firstSeen = now;
            // Sessions start at one here, so a later Connect sees an existing session and does not
            // report the account as new.
            if (r.sessions == 0) r.sessions = 1; // counted, but no connect was witnessed
            r.lastSeen = now;
            NoteName(r, name, now);
            NoteIp(id, r, ipHash);
            online[id] = now;
        }

        // A disconnect. Returns the session length in seconds.
        public long Disconnect(string id, string name, long now, out bool watched)
        {
            // A disconnect for an unknown account creates its record with a zero session.
            PlayerRecord r = GetOrCreate(id);
            long joined;
            // Without a recorded connect time the session is 0; clamping to zero keeps a clock
            // step back from subtracting playtime.
            long session = online.TryGetValue(id, out joined) ? Math.Max(0, now - joined) : 0;
            // Removed before the playtime is added, so a repeated disconnect adds nothing.
            online.Remove(id);
            r.playtimeSec += session;
            r.lastSeen = now;
            if (r.firstSeen == 0) r.firstSeen = now;
            NoteName(r, name, now);
            watched = r.watched;
            return session;
        }

        // Names seen on the account, most recent last. One entry per distinct name.
        void NoteName(PlayerRecord r, string name, long now)
        {
            if (string.IsNullOrEmpty(name)) return;
            // Clipping comes before the comparison, so two long names sharing the same first 128
            // characters count as one entry.
            name = EvlatiaText.Clip(name, 128);
            NameEntry existing = r.names.FirstOrDefault(n => n.name == name);
            if (existing != null) { existing.lastSeen = now; return; }
            r.names.Add(new NameEntry { name = name, firstSeen = now, lastSeen = now });
            // At most one entry goes over the cap at a time, so dropping the one with the oldest
            // lastSeen restores the limit of 20.
            if (r.names.Count > MaxNames)
                r.names.Remove(r.names.OrderBy(n => n.lastSeen).First());
        }

        void NoteIp(string id, PlayerRecord r, string ipHash)
        {
            if (string.IsNullOrEmpty(ipHash)) return;
            if (r.ipHashes.Contains(ipHash))
            {
                // Moving an existing hash to the end keeps the list in recency order; the index
                // already holds it, so it is not re-added.
                r.ipHashes.Remove(ipHash);
                r.ipHashes.Add(ipHash); // most recent last
                return;
            }
            r.ipHashes.Add(ipHash);
            AddToIpIndex(ipHash, id);
            // Oldest addresses fall off the front; the index loses this account for that address,
            // but an emptied set is kept.
            while (r.ipHashes.Count > MaxIps)
            {
                string old = r.ipHashes[0];
                r.ipHashes.RemoveAt(0);
                HashSet<string> set;
                if (ipIndex.TryGetValue(old, out set)) set.Remove(id);
            }
        }

        void AddToIpIndex(string hash, string id)
        {
            HashSet<string> set;
            if (!ipIndex.TryGetValue(hash, out set)) ipIndex[hash] = set = new HashSet<string>();
            set.Add(id);
        }

        // Other accounts that have used one of this account's addresses.
        public List<string> SharedIpWith(string id)
        {
            var others = new List<string>();
            PlayerRecord r = Get(id);
            if (r == null) return others;
            foreach (string ipHash in r.ipHashes)
            {
                HashSet<string> set;
                if (!ipIndex.TryGetValue(ipHash, out set)) continue;
                // Duplicates across several addresses are skipped so each other account appears
                // once.
                foreach (string other in set)
                    if (other != id && !others.Contains(other)) others.Add(other);
            }
            // Sorted by id before the cut, so the 50 returned are the lowest ids, not the most
            // recent.
            others.Sort(StringComparer.Ordinal);
            return others.Count > 50 ? others.Take(50).ToList() : others;
        }

        public PlayerInfoReply Info(string id, long now)
        {
            PlayerRecord r = Get(id);
            if (r == null) return null;
            long joined;
            // A live session counts toward playtime, and lastSeen reads as now while online,
            // without changing the stored record.
            long liveSession = online.TryGetValue(id, out joined) ? Math.Max(0, now - joined) : 0;
            return new PlayerInfoReply
            {
                steamId = id,
                names = r.names.OrderBy(n => n.firstSeen).ToList(),
                firstSeen = r.firstSeen,
                lastSeen = IsOnline(id) ? now : r.lastSeen,
                playtimeSec = r.playtimeSec + liveSession,
                sessions = r.sessions,
                ipHashes = r.ipHashes.ToList(),
                sharedIpWith = SharedIpWith(id),
                notes = r.notes.ToList(),
                flags = r.flags.ToList(),
                watched = r.watched,
                reportsAgainst = r.reportsAgainst,
                reportsFiled = r.reportsFiled,
                kills = r.kills,
                deaths = r.deaths,
                online = IsOnline(id),
                country = r.country,
            };
        }

        // Most-recently-seen accounts matching a name fragment (case-insensitive) or a SteamID prefix.
        public List<object> Search(string query, int limit)
        {
            string q = (query ?? string.Empty).Trim();
            var hits = new List<KeyValuePair<string, PlayerRecord>>();
            // An empty or blank query returns no rows rather than every account.
            if (q.Length == 0) return new List<object>();
            // An all-digit query also matches SteamID prefixes; a name match is tried whenever the
            // prefix does not match.
            bool digits = EvlatiaText.IsDigits(q, 20);
            foreach (var kv in data.players)
            {
                bool match = digits && kv.Key.StartsWith(q, StringComparison.Ordinal);
                if (!match) match = kv.Value.names.Any(n => n.name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
                if (match) hits.Add(kv);
            }
            // Online accounts sort ahead of offline ones, then by lastSeen, newest first.
            return hits.OrderByDescending(kv => IsOnline(kv.Key)).ThenByDescending(kv => kv.Value.lastSeen)
                .Take(limit).Select(kv => Row(kv.Key, kv.Value)).ToList();
        }

        // The wire row: id, display name, online, last seen, country.
        object Row(string id, PlayerRecord r) => new { steamId = id, name = r.LastName(), online = IsOnline(id), lastSeen = r.lastSeen, country = r.country };

        // Online accounts first, then most recently seen, up to limit.
        public List<object> Recent(int limit) =>
            data.players.OrderByDescending(kv => IsOnline(kv.Key)).ThenByDescending(kv => kv.Value.lastSeen)
                .Take(limit).Select(kv => Row(kv.Key, kv.Value)).ToList();

        // Caches a 2-letter country for the account.
        public void SetCountry(string id, string country, long now)
        {
            PlayerRecord r = Get(id);
            // Unknown accounts are skipped; no record is created for them.
            if (r == null) return;
            r.country = country;
            r.countryAt = now;
        }

        public bool CountryStale(string id, long now)
        {
            PlayerRecord r = Get(id);
            // A missing account or country is stale, and so is one cached more than 30 days
            // (2,592,000 s) ago.
            return r == null || r.country == null || now - r.countryAt > 30L * 24 * 3600;
        }

        // Watched accounts, name + status only: no addresses cross the wire.
        public List<object> WatchList() =>
            data.players.Where(kv => kv.Value.watched).OrderBy(kv => kv.Value.LastName(), StringComparer.OrdinalIgnoreCase)
                .Select(kv => Row(kv.Key, kv.Value)).ToList();
        public int WatchedCount => data.players.Values.Count(r => r.watched);
    }

}
