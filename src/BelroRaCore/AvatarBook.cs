using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Oxide.Plugins.BelroRaCore
{
    /// <summary>One cached avatar. A null url means Steam has no picture for the id.</summary>
    public sealed class AvatarEntry
    {
        public string url;
        public long fetchedAt, expiresAt;
    }

    /// <summary>{entries: {steamId64: entry}} bounded to 5 000 (expired first, then oldest).</summary>
    public sealed class AvatarFile
    {
        public const int MaxEntries = 5000;
        public int v = 1;
        public Dictionary<string, AvatarEntry> entries = new Dictionary<string, AvatarEntry>();

        /// <summary>Drops only invalid records, never the whole file.</summary>
        public void Repair()
        {
            if (entries == null) entries = new Dictionary<string, AvatarEntry>();
            foreach (var steamId in new List<string>(entries.Keys))
                if (entries[steamId] == null || !EvlatiaText.IsSteamId64(steamId)) entries.Remove(steamId);
        }

        /// <summary>Removes expired entries, then the oldest fetched beyond MaxEntries; returns how many went.</summary>
        public int Prune(long now)
        {
            int before = entries.Count;
            foreach (var steamId in new List<string>(entries.Keys))
                if (entries[steamId].expiresAt <= now) entries.Remove(steamId);
            if (entries.Count > MaxEntries)
                foreach (var steamId in entries.OrderBy(kv => kv.Value.fetchedAt).Take(entries.Count - MaxEntries).Select(kv => kv.Key).ToList())
                    entries.Remove(steamId);
            return before - entries.Count;
        }
    }

    /// <summary>
    /// Avatar cache. Ids are requested on the game thread, fetched in batches of up to 100 through
    /// GetPlayerSummaries, and the replies, which arrive on another thread, are queued and applied
    /// by Tick on the game thread. Every method except the http callback runs on the game thread.
    /// </summary>
    public sealed class AvatarBook
    {
        /// <summary>An avatar url changes with the picture, so a day old entry is refreshed.</summary>
        public const long OkTtlSec = 86400;
        /// <summary>An id with no picture (or no profile) is asked again after six hours.</summary>
        public const long NoPictureTtlSec = 21600;
        /// <summary>After a failed batch its ids are turned down for five minutes.</summary>
        public const long RetrySec = 300;
        /// <summary>A batch with no answer after a minute is taken as lost.</summary>
        public const long FlightTimeoutSec = 60;
        /// <summary>Seconds between two batches, keeping a busy server far under Steam's daily call limit.</summary>
        public const long BatchGapSec = 2;
        public const int MaxPending = 1000;

        private sealed class Reply
        {
            public int Token;
            public List<string> Ids;
            public int Status;
            public string Body;
        }

        private readonly IAvatarHttp http;
        private readonly Action onChange;
        private readonly List<string> pending = new List<string>();
        private readonly HashSet<string> pendingSet = new HashSet<string>();
        private readonly Dictionary<string, long> retryAt = new Dictionary<string, long>();
        private readonly ConcurrentQueue<Reply> replies = new ConcurrentQueue<Reply>();
        private List<string> flight;
        private long flightAt, nextBatchAt;
        private int flightToken;

        public AvatarFile File { get; private set; }

        /// <summary>
        /// A null file starts empty and a null http uses the default AvatarHttp. The file is
        /// repaired here; onChange is called whenever an entry is added or replaced.
        /// </summary>
        public AvatarBook(AvatarFile file, IAvatarHttp http, Action onChange)
        {
            File = file ?? new AvatarFile();
            File.Repair();
            this.http = http ?? new AvatarHttp();
            this.onChange = onChange;
        }

        /// <summary>Ids waiting for a batch or in the batch in flight.</summary>
        public int PendingCount { get { return pending.Count + (flight == null ? 0 : flight.Count); } }

        /// <summary>The entry while it is fresh (its url may be null: no picture), else null.</summary>
        public AvatarEntry Get(string id, long now)
        {
            AvatarEntry entry;
            if (id != null && File.entries.TryGetValue(id, out entry) && entry.expiresAt > now) return entry;
            return null;
        }

        /// <summary>
        /// Asks for the id's avatar. True when it is queued or already being fetched; false when a
        /// fresh entry exists, the id failed less than RetrySec ago, or the queue is full.
        /// </summary>
        public bool Request(string id, long now)
        {
            if (!EvlatiaText.IsSteamId64(id) || Get(id, now) != null) return false;
            if (pendingSet.Contains(id) || flight != null && flight.Contains(id)) return true;
            long until;
            if (retryAt.TryGetValue(id, out until) && until > now) return false;
            if (pending.Count >= MaxPending) return false;
            pending.Add(id);
            pendingSet.Add(id);
            return true;
        }

        /// <summary>Stores an avatar learned elsewhere (a full profile look-up) and drops the id from the queue.</summary>
        public void Learn(string id, string url, long at)
        {
            if (!EvlatiaText.IsSteamId64(id)) return;
            Put(id, string.IsNullOrEmpty(url) ? null : url, at);
            if (pendingSet.Remove(id)) pending.Remove(id);
            retryAt.Remove(id);
            onChange?.Invoke();
        }

        /// <summary>
        /// Applies the replies that arrived since the last tick, then starts the next batch when
        /// none is in flight, the gap has passed and there is a key. Without a key the queue waits.
        /// </summary>
        public void Tick(long now, string apiKey)
        {
            Reply reply;
            while (replies.TryDequeue(out reply)) Apply(reply, now);

            if (flight != null && now - flightAt >= FlightTimeoutSec)
            {
                foreach (var id in flight) retryAt[id] = now + RetrySec;
                flight = null;
            }
            if (retryAt.Count > 0)
                foreach (var id in retryAt.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList()) retryAt.Remove(id);

            if (flight != null || pending.Count == 0 || string.IsNullOrEmpty(apiKey) || now < nextBatchAt) return;
            var ids = pending.Take(SteamApi.MaxIdsPerCall).ToList();
            pending.RemoveRange(0, ids.Count);
            foreach (var id in ids) pendingSet.Remove(id);
            flight = ids;
            flightAt = now;
            nextBatchAt = now + BatchGapSec;
            int token = ++flightToken;
            try
            {
                http.Get(SteamApi.SummariesUrl(SteamApi.BaseUrl, apiKey, ids), (status, body) => replies.Enqueue(new Reply { Token = token, Ids = ids, Status = status, Body = body }));
            }
            catch (Exception)
            {
                replies.Enqueue(new Reply { Token = token, Ids = ids, Status = 0 });
            }
        }

        private void Apply(Reply reply, long now)
        {
            if (reply.Token == flightToken) flight = null;
            Dictionary<string, JObject> players = null;
            if (reply.Status >= 200 && reply.Status <= 299)
            {
                try { players = SteamApi.SummaryPlayers(SteamApi.ParseObject(reply.Body)); }
                catch (SteamDataException) { players = null; }
            }
            bool changed = false;
            foreach (var id in reply.Ids)
            {
                JObject summary = null;
                string url = null;
                AvatarOutcome outcome = players == null ? AvatarOutcome.Retry
                    : players.TryGetValue(id, out summary) && (url = SteamApi.Avatar(summary)) != null ? AvatarOutcome.Ok
                    : AvatarOutcome.NoPicture;
                switch (outcome)
                {
                    case AvatarOutcome.Ok:
                    case AvatarOutcome.NoPicture:
                        // url is null for NoPicture, which Put keeps for the shorter time.
                        Put(id, url, now);
                        changed = true;
                        break;
                    default:
                        retryAt[id] = now + RetrySec;
                        break;
                }
            }
            if (changed) onChange?.Invoke();
        }

        private void Put(string id, string url, long at)
        {
            File.entries[id] = new AvatarEntry { url = url, fetchedAt = at, expiresAt = at + (url == null ? NoPictureTtlSec : OkTtlSec) };
        }
    }

    /// <summary>
    /// The default IAvatarHttp: a plain GET on the shared Steam client. done gets the status and
    /// the body, or status 0 and a null body when no reply came; it runs on a pool thread.
    /// </summary>
    public sealed class AvatarHttp : IAvatarHttp
    {
        public void Get(string url, Action<int, string> done)
        {
            Task.Run(async () =>
            {
                int status = 0;
                string body = null;
                try
                {
                    using (HttpResponseMessage response = await SteamApi.Http.GetAsync(url).ConfigureAwait(false))
                    {
                        status = (int)response.StatusCode;
                        body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }
                catch (Exception)
                {
                    status = 0;
                    body = null;
                }
                try { done(status, body); } catch { }
            });
        }
    }
}
