/*
 * Data shapes and upkeep for cached Steam profile lookups. SteamFile holds entries keyed by
 * SteamID64; Repair removes malformed entries and Prune removes expired ones, then the oldest
 * fetched above 5 000. SteamJob and SteamResult carry one lookup request and its outcome, and two
 * exception types carry a failing status code or a data error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Oxide.Plugins.BelroRaCore
{
    public sealed class SteamIntelDto
    {
        public string name, avatar, profileUrl;
        /// <summary>
        /// Include makes these nullable fields serialise as explicit nulls even when serializer
        /// settings omit nulls.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Include)] public long? createdAt;
        public int visibility;
        [JsonProperty(NullValueHandling = NullValueHandling.Include)] public string country;
        public bool vacBanned;
        public int vacBans, gameBans;
        public int daysSinceLastBan;
        public bool communityBanned;
        public string economyBan;
        [JsonProperty(NullValueHandling = NullValueHandling.Include)] public long? rustMinutes;
        [JsonProperty(NullValueHandling = NullValueHandling.Include)] public long? rustMinutes2Weeks;
    }

    public sealed class SteamCacheEntry
    {
        public string status;
        /// <summary>
        /// expiresAt decides expiry in Prune, and fetchedAt decides which entries go first when
        /// over the cap.
        /// </summary>
        public long fetchedAt, expiresAt;
        public SteamIntelDto intel;
        public string detail;
    }

    /// <summary>{entries: {steamId64: entry}} bounded to 5 000 (expired first, then oldest).</summary>
    public sealed class SteamFile
    {
        public const int MaxEntries = 5000;
        public int v = 1;
        public Dictionary<string, SteamCacheEntry> entries = new Dictionary<string, SteamCacheEntry>();

        /// <summary>Drops only invalid records, never the whole file.</summary>
        public void Repair()
        {
            if (entries == null) entries = new Dictionary<string, SteamCacheEntry>();
            // Keys are copied to a list so entries can be removed during the loop.
            foreach (var steamId in new List<string>(entries.Keys))
            {
                var entry = entries[steamId];
                // An entry stays only with a valid SteamID64 key and either status ks.EJ with
                // intel or status ks.Ej with a detail; any other status is removed.
                if (entry == null || !EvlatiaText.IsSteamId64(steamId)
                    || !(entry.status == ks.EJ && entry.intel != null || entry.status == ks.Ej && entry.detail != null)) entries.Remove(steamId);
            }
        }

        public int Prune(long now)
        {
            int before = entries.Count;
            // Values must be non-null here, which Repair ensures.
            foreach (var steamId in new List<string>(entries.Keys))
                if (entries[steamId].expiresAt <= now) entries.Remove(steamId);
            // Example: 5 003 entries left after the expiry pass gives Take(3), removing the three
            // with the smallest fetchedAt.
            if (entries.Count > MaxEntries)
                foreach (var steamId in entries.OrderBy(kv => kv.Value.fetchedAt).Take(entries.Count - MaxEntries).Select(kv => kv.Key).ToList())
                    entries.Remove(steamId);
            // The count covers both passes.
            return before - entries.Count;
        }
    }

    /// <summary>One lookup: Steam id, API key and completion callback.</summary>
    public sealed class SteamJob
    {
        public string SteamId;
        public string ApiKey;
        public Action<SteamResult> Done;
    }

    public sealed class SteamResult
    {
        public string SteamId;
        public SteamIntelDto Intel;
        public string Error;
    }

    /// <summary>Carries the failing status code of a Steam API call.</summary>
    public sealed class SteamApiException : Exception
    {
        public readonly int Status;
        /// <summary>
        /// The message is ks.Gr followed by the status, and Status keeps the number for callers.
        /// </summary>
        public SteamApiException(int status) : base(ks.Gr + status.ToString()) { Status = status; }
    }

    public sealed class SteamDataException : Exception { public SteamDataException(string message) : base(message) { } }
}
