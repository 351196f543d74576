/*
 * Keeps each player's join/leave spans. A left of 0 marks a session still open. Lists are capped
 * at PerPlayer spans per player. When the total passes MaxTotal, the oldest joins across all
 * players are dropped down to TrimTo. Every edit puts the player in a changed set. FileParts
 * rebuilds cached JSON fragments only for those players, and FileJson wraps the fragments into one
 * document. Parse reads that document back. MergeLoaded then folds it in under spans already
 * recorded, so loading can come after players have joined.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oxide.Plugins.BelroRaCore
{
    public sealed class SessionLog
    {
        public const int PerPlayer = 50;
        public const int MaxTotal = 20000;
        public const int TrimTo = 19000;

        public struct Span
        {
            public long join, left;
            public Span(long join, long left) { this.join = join; this.left = left; }
        }

        /// <summary>
        /// Per player, spans are in append order with the newest last. Join, Leave and Add rely on
        /// this.
        /// </summary>
        private readonly Dictionary<string, List<Span>> byPlayer = new Dictionary<string, List<Span>>();
        /// <summary>
        /// Cached JSON fragment per player. It stays valid until the player appears in changed.
        /// </summary>
        private readonly Dictionary<string, string> fragments = new Dictionary<string, string>();
        private readonly HashSet<string> changed = new HashSet<string>();
        /// <summary>
        /// Must equal the span count over all lists. Trim sizes its buffer from it.
        /// </summary>
        private int total;

        public int Total { get { return total; } }
        public int Players { get { return byPlayer.Count; } }
        public bool HasChanges { get { return changed.Count > 0; } }

        public List<Span> Of(string id)
        {
            List<Span> list;
            return id != null && byPlayer.TryGetValue(id, out list) ? list : null;
        }

        public void Join(string id, long now, bool continuing = false)
        {
            List<Span> list;
            if (!byPlayer.TryGetValue(id, out list)) byPlayer[id] = list = new List<Span>(4);
            // With continuing set, an open last span is resumed instead of adding a second one.
            if (continuing && list.Count > 0 && list[list.Count - 1].left == 0) return;
            Add(id, list, new Span(now, 0));
            if (total > MaxTotal) Trim(TrimTo);
        }

        public void Leave(string id, long now)
        {
            List<Span> list;
            if (!byPlayer.TryGetValue(id, out list) || list.Count == 0) return;
            var last = list[list.Count - 1];
            if (last.left != 0) return;
            // Closes only the newest span if it is open. left is never below join, so clock skew
            // can't make a negative length.
            list[list.Count - 1] = new Span(last.join, Math.Max(last.join, now));
            changed.Add(id);
        }

        private void Add(string id, List<Span> list, Span s)
        {
            list.Add(s);
            total++;
            // The 51st span drops the oldest, so total ends unchanged.
            if (list.Count > PerPlayer)
            {
                int drop = list.Count - PerPlayer;
                list.RemoveRange(0, drop);
                total -= drop;
            }
            changed.Add(id);
        }

        public void Trim(int keep)
        {
            if (total <= keep) return;
            var all = new long[total];
            int n = 0;
            foreach (var list in byPlayer.Values)
                foreach (var s in list) all[n++] = s.join;
            Array.Sort(all, 0, n);
            int drop = n - keep;
            // cutoff is the drop-th smallest join. atCutoff counts how many of the dropped ones
            // equal it, so ties are removed only that many times. Joins 1,2,2,3 with keep 2 give
            // cutoff 2 and atCutoff 1: 1 and one 2 go.
            long cutoff = all[drop - 1];
            int atCutoff = 0;
            for (int i = 0; i < drop; i++) if (all[i] == cutoff) atCutoff++;

            var empty = new List<string>();
            foreach (var kv in byPlayer)
            {
                var list = kv.Value;
                int before = list.Count;
                list.RemoveAll(s =>
                {
                    if (s.join < cutoff) return true;
                    // Which tied span goes depends on dictionary order, since the count is shared
                    // across all players.
                    if (s.join == cutoff && atCutoff > 0) { atCutoff--; return true; }
                    return false;
                });
                if (list.Count != before) changed.Add(kv.Key);
                if (list.Count == 0) empty.Add(kv.Key);
            }
            // Players left with no spans are removed, and total is then recounted from what
            // remains.
            foreach (var id in empty) byPlayer.Remove(id);
            total = 0;
            foreach (var list in byPlayer.Values) total += list.Count;
        }

        public string[] FileParts()
        {
            foreach (var id in changed)
            {
                List<Span> list;
                // A player with no spans left loses their cached fragment, so they drop out of the
                // file.
                if (!byPlayer.TryGetValue(id, out list) || list.Count == 0) { fragments.Remove(id); continue; }
                var sb = new System.Text.StringBuilder(id.Length + 4 + list.Count * 26);
                // The id goes in unquoted-escaped, so it must be a plain digit string. The 26
                // chars per span only presizes the buffer.
                sb.Append('"').Append(id).Append("\":[");
                for (int i = 0; i < list.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append('[').Append(list[i].join.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                      .Append(list[i].left.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(']');
                }
                fragments[id] = sb.Append(']').ToString();
            }
            changed.Clear();
            return System.Linq.Enumerable.ToArray(fragments.Values);
        }

        public static string FileJson(string[] parts)
        {
            // Parts "\"1\":[[5,0]]" give {"Players":{"1":[[5,0]]}}.
            return "{\"Players\":{" + string.Join(",", parts) + "}}";
        }

        public static Dictionary<string, List<Span>> Parse(string json)
        {
            var result = new Dictionary<string, List<Span>>();
            var data = EvlatiaJson.Parse(json) as JObject;
            var players = data?["Players"] as JObject;
            // A document without a Players object throws instead of returning empty, so the caller
            // can tell a broken file from an empty one.
            if (players == null) throw new JsonSerializationException("missing Players");
            foreach (var kv in players.Properties())
            {
                var arr = kv.Value as JArray;
                if (arr == null || !EvlatiaText.IsDigits(kv.Name, 20)) continue;
                var list = new List<Span>(arr.Count);
                foreach (var pair in arr)
                {
                    var pairArray = pair as JArray;
                    // Only pairs of exactly two integers count, with join above 0 and left 0 or
                    // more. Other entries are dropped one by one.
                    if (pairArray == null || pairArray.Count != 2 || pairArray[0].Type != JTokenType.Integer || pairArray[1].Type != JTokenType.Integer) continue;
                    long join = (long)pairArray[0], left = (long)pairArray[1];
                    if (join > 0 && left >= 0) list.Add(new Span(join, left));
                }
                if (list.Count > 0) result[kv.Name] = list;
            }
            return result;
        }

        public void MergeLoaded(Dictionary<string, List<Span>> loaded)
        {
            foreach (var kv in loaded)
            {
                var list = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(kv.Value, s => s.join));
                List<Span> live;
                if (byPlayer.TryGetValue(kv.Key, out live))
                {
                    // Loaded spans at or after the first live join are replaced by live ones.
                    // Loaded joins 10,20,30 with a live first join of 25 keep 10 and 20, then the
                    // live spans.
                    long firstNew = live.Count > 0 ? live[0].join : long.MaxValue;
                    list.RemoveAll(s => s.join >= firstNew);
                    list.AddRange(live);
                }
                // After merging, each player keeps only the newest PerPlayer spans. Players not in
                // the loaded data are left as they are.
                if (list.Count > PerPlayer) list.RemoveRange(0, list.Count - PerPlayer);
                byPlayer[kv.Key] = list;
                changed.Add(kv.Key);
            }
            total = 0;
            foreach (var list in byPlayer.Values) total += list.Count;
            if (total > MaxTotal) Trim(TrimTo);
        }
    }
}
