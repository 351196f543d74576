using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oxide.Plugins.BelroRaCore
{
    // One ring entry: the event is serialized once, at Append, into Json; Since and the
    // daily file reuse that string.
    public sealed class StoredEvent
    {
        public long Seq;
        public string Type;
        public long Ts;
        public string Json;
    }

    // ---- EvlatiaEventLog: the ring, sequence math, and .events.json encode/decode ----------------
    public sealed class EvlatiaEventLog
    {
        public const int Capacity = 2000;
        // Age limit for short-lived rows removed by Prune; the capacity cap stays the
        // hard backstop.
        public const long ShortLivedSec = 3600;
        public const int SeqBlock = 10000;

        public long LastSeq { get; private set; }
        public long Ceiling { get { return ceiling; } }
        public int Count { get { return ring.Count; } }
        public IList<StoredEvent> Events { get { return ring; } }

        private readonly List<StoredEvent> ring = new List<StoredEvent>();
        private readonly Action<long> persistCeiling;
        private long ceiling;
        private long lastSweep = long.MinValue / 2;

        public EvlatiaEventLog(long lastSeq, long savedCeiling, IEnumerable<StoredEvent> loaded, Action<long> persistCeiling)
        {
            this.persistCeiling = persistCeiling;
            var sorted = loaded == null
                ? new List<StoredEvent>()
                : loaded.Where(e => e != null && e.Json != null).OrderBy(e => e.Seq).ToList();
            long fileMax = sorted.Count > 0 ? sorted[sorted.Count - 1].Seq : 0;
            // Entries of the unstored type never come back into memory through a reload.
            ring.AddRange(sorted.Where(e => e.Type != "presence.stale"));
            // Starting from the saved ceiling skips any sequences that may have been handed out
            // before a crash.
            LastSeq = Math.Max(Math.Max(lastSeq, savedCeiling), fileMax);
            // Let the first handed-out event extend the reservation into a fresh block.
            ceiling = LastSeq;
            // Keeps only the newest Capacity entries, because the list is sorted by Seq.
            if (ring.Count > Capacity) ring.RemoveRange(0, ring.Count - Capacity);
        }

        /// <summary>Stores one event (wrapping its object through the v1 envelope) and returns it.</summary>
        public StoredEvent Append(string type, long ts, object data)
        {
            long seq = LastSeq + 1;
            // For example, with LastSeq 0 and ceiling 0, the first event persists ceiling 10000
            // and takes seq 1.
            if (seq > ceiling)
            {
                // Reserve the next block BEFORE handing out a sequence so a crash anywhere in
                // it never reuses one.
                long target = seq + SeqBlock - 1;
                // If persisting throws, neither ceiling nor LastSeq has moved, so no sequence is
                // handed out.
                persistCeiling(target);
                ceiling = target;
            }
            LastSeq = seq;
            var env = new EventEnvelope { v = 1, seq = seq, t = type, ts = ts, d = data ?? new EmptyData() };
            var stored = new StoredEvent { Seq = seq, Type = type, Ts = ts, Json = EvlatiaJson.Write(env) };
            // Events of this type take a sequence number but are not kept in the ring.
            if (type == "presence.stale") return stored;
            ring.Add(stored);
            if (ring.Count > Capacity)
            {
                // On overflow, sweep at most once a minute; otherwise trim to capacity.
                if (ts - lastSweep >= 60) { lastSweep = ts; Prune(ts); }
                else ring.RemoveRange(0, ring.Count - Capacity);
            }
            return stored;
        }

        /// <summary>
        /// Nothing was handed out from the current block (the ceiling write failed): release it
        /// so the next event re-tries the reservation instead of walking past it in memory.
        /// </summary>
        public void ReleaseReservation()
        {
            // Safe only while nothing has been appended since the reservation; otherwise the next
            // block will overlap sequences already persisted as reserved.
            ceiling = LastSeq;
        }

        /// <summary>
        /// Drops presence.stale rows and presence.kept rows older than the short-lived
        /// window, then trims to capacity. Returns the number of rows removed.
        /// </summary>
        public int Prune(long now)
        {
            int before = ring.Count;
            ring.RemoveAll(entry => entry.Type == "presence.stale"
                || (entry.Type == "presence.kept" && entry.Ts < now - ShortLivedSec));
            if (ring.Count > Capacity) ring.RemoveRange(0, ring.Count - Capacity);
            return before - ring.Count;
        }

        /// <summary>
        /// /events?since&amp;limit, byte-capped: includes events with seq > afterSeq in
        /// ascending order until limit entries OR maxBytes of output.
        /// </summary>
        public string Since(long afterSeq, int limit, int maxBytes)
        {
            var sb = new StringBuilder("[");
            // Starts at 2 to count the brackets; each entry counts one comma, even the first, so
            // the total slightly overestimates.
            int count = 0, bytes = 2;
            foreach (var entry in ring)
            {
                if (entry.Seq <= afterSeq) continue;
                // Entries are in ascending Seq order, so stopping here returns a contiguous page.
                if (count >= limit) break;
                int entryBytes = Encoding.UTF8.GetByteCount(entry.Json) + 1; // + comma separator
                // The first event is always included, so a client paging from afterSeq gets past
                // an event larger than maxBytes.
                if (count > 0 && bytes + entryBytes > maxBytes) break;
                if (count > 0) sb.Append(',');
                sb.Append(entry.Json);
                bytes += entryBytes;
                count++;
            }
            return sb.Append(']').ToString();
        }

        /// <summary>The daily .events.json wrapper.</summary>
        public string ToFileJson()
        {
            return FileJson(EventJsons());
        }

        /// <summary>One string per ring entry.</summary>
        public string[] EventJsons()
        {
            return ring.Select(entry => entry.Json).ToArray();
        }

        /// <summary>Joins event strings into the daily file wrapper.</summary>
        public static string FileJson(string[] eventJsons)
        {
            return "{\"v\":1,\"events\":[" + string.Join(",", eventJsons) + "]}";
        }

        /// <summary>
        /// Daily-file decode: each event object is kept as its compact JSON text. Requires
        /// seq and type; ts optional. Throws when there is no events array.
        /// </summary>
        public static List<StoredEvent> ParseFile(string json)
        {
            var list = new List<StoredEvent>();
            var root = EvlatiaJson.Parse(json) as JObject;
            var arr = root != null ? root["events"] as JArray : null;
            if (arr == null) throw new JsonSerializationException("events file has no events array");
            foreach (var token in arr)
            {
                var eventObject = token as JObject;
                // Rows without seq or t are skipped silently rather than failing the whole file.
                if (eventObject == null || eventObject["seq"] == null || eventObject["t"] == null) continue;
                list.Add(new StoredEvent
                {
                    Seq = eventObject.Value<long>("seq"),
                    Type = eventObject.Value<string>("t"),
                    Ts = eventObject["ts"] != null ? eventObject.Value<long>("ts") : 0,
                    Json = eventObject.ToString(Formatting.None)
                });
            }
            return list;
        }
    }
}
