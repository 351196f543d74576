/*
 * Builds size-capped JSON push bodies for iOS clients, merges bursts of push events into per-kind
 * summaries, and sends push jobs through a bounded, fair, parallel worker. IosPushPayload checks
 * server ids and base URLs, then renders a payload and its subscription into JSON, trimming text
 * until the UTF-8 size fits MaxBytes. PushCollapser sits in front of dispatch: Offer forwards the
 * first event of a kind and key at once and counts later ones, and a later Offer or Tick flushes a
 * summary whose count is the window total. FairPushWorker queues jobs per endpoint, rotates
 * endpoints through a ready queue under one lock, and reports results, drops included, through
 * each job's Done callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oxide.Plugins.BelroRaCore
{
    /// <summary>Validation and iOS push payload helpers.</summary>
    public static class IosPushPayload
    {
        // byte cap -> entire APNs body; leave headroom under 4 KB.
        public const int MaxBytes = 3000;

        /// <summary>
        /// Built once and shared by IsValidServerId, which UrlFor uses to decide whether a server
        /// id is appended.
        /// </summary>
        static readonly Regex ServerIdPattern = new Regex(ks.yC, RegexOptions.CultureInvariant);

        /// <summary>
        /// A null id fails before reaching the regex; IsMatch accepts a match anywhere, so any
        /// anchoring has to come from the pattern itself.
        /// </summary>
        public static bool IsValidServerId(string id) => id != null && ServerIdPattern.IsMatch(id);

        /// <summary>Trims one trailing slash; rejects queries, fragments and userinfo; accepts
        ///   https on a DNS host or plain http on the allowed local hosts. Null on failure + reason.</summary>
        public static string NormalizeBase(string value, out string reason)
        {
            reason = null;
            // Cheap string checks run first, so the Uri parse only sees short values with no query
            // or fragment markers.
            if (string.IsNullOrEmpty(value) || value.Length > 512) { reason = ks.Em; return null; }
            if (value.IndexOf('?') >= 0 || value.IndexOf('#') >= 0) { reason = ks.En; return null; }

            // Relative strings fail TryCreate, and any userinfo part is rejected with the same
            // reason.
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || !string.IsNullOrEmpty(uri.UserInfo)) { reason = ks.Eo; return null; }
            // HostNameType Dns excludes IP literals, so an https base must use a host name; plain
            // http is limited to the hosts ks.yG and ks.yH.
            bool externalHttps = uri.Scheme == ks.yE && uri.HostNameType == UriHostNameType.Dns;
            bool localHttp = uri.Scheme == ks.yF && (uri.Host == ks.yG || uri.Host == ks.yH);
            if (!(externalHttps || localHttp)) { reason = ks.Ep; return null; }

            // Only a single character is cut, and the result is the caller's own text, not the
            // Uri's normalised form.
            return value.EndsWith(ks.CF, StringComparison.Ordinal)
                ? value.Substring(0, value.Length - 1) : value;
        }

        public static string UrlFor(string url, string serverId)
        {
            // A null or empty url is replaced by ks.CF before anything is appended.
            url = string.IsNullOrEmpty(url) ? ks.CF : url;
            // A null or invalid server id leaves the url unchanged rather than failing.
            if (!IsValidServerId(serverId)) return url;
            // ks.yI is used when the url already holds a '?' and ks.yJ otherwise; the id is
            // percent-escaped so it cannot alter the query structure.
            return url + (url.IndexOf('?') >= 0 ? ks.yI : ks.yJ) + ks.yK
                + Uri.EscapeDataString(serverId);
        }

        /// <summary>
        /// A null collapse key contributes nothing, leaving the kind followed by ks.CC; the joined
        /// text goes through EvlatiaText.Clip with a limit of 64.
        /// </summary>
        public static string Tag(string kind, string collapseKey) =>
            EvlatiaText.Clip(kind + ks.CC + (collapseKey ?? string.Empty), 64);

        /// <summary>Kind plus a short hash of the collapse key; the event kind and an empty
        ///   key keep the bare kind.</summary>
        public static string Topic(string kind, string collapseKey)
        {
            // ks.Bx is never hashed, matching PushCollapser, which dispatches that kind without
            // windowing.
            if (kind == ks.Bx || string.IsNullOrEmpty(collapseKey)) return kind;
            using (var sha = SHA256.Create())
            {
                // Hashing the UTF-8 bytes gives the same topic for the same key on every run; only
                // 8 characters of the encoded digest are kept, so distinct keys can still share a
                // topic.
                var digest = sha.ComputeHash(Encoding.UTF8.GetBytes(collapseKey));
                return kind + ks.yM + B64Url.Encode(digest).Substring(0, 8);
            }
        }

        /// <summary>Returns the iOS JSON, trimming body then title to fit MaxBytes.</summary>
        public static string Build(PushPayload payload, PushSubscriptionRecord sub, int count, int badge, string collapseKey = null)
        {
            // Null title and body become empty so the trimming loop can measure and cut them.
            string body = payload.body ?? string.Empty, title = payload.title ?? string.Empty;
            string json = Render(payload, sub, count, badge, collapseKey, title, body);
            // The loop ends when the JSON fits or when nothing more can be cut (empty body and a
            // one-character title); in that case the larger JSON is returned as is.
            while (Encoding.UTF8.GetByteCount(json) > MaxBytes && (body.Length > 0 || title.Length > 1))
            {
                // The body loses 40 characters per pass until empty, and only then the title loses
                // 10 down to one. For example, a 100-character body goes 60, 20, 0 before the
                // title is touched. Each pass re-renders because the body can appear twice in the
                // JSON.
                if (body.Length > 0) body = body.Substring(0, body.Length > 40 ? body.Length - 40 : 0);
                else title = title.Substring(0, Math.Max(1, title.Length - 10));
                json = Render(payload, sub, count, badge, collapseKey, title, body);
            }
            return json;
        }

        /// <summary>
        /// Top-level fields are written in every case; the nested object under ks.yV, with an
        /// absolute link and a copy of the event data, is added only when the subscription has a
        /// base URL.
        /// </summary>
        static string Render(PushPayload payload, PushSubscriptionRecord sub, int count, int badge, string collapseKey, string title, string body)
        {
            // A null subscription leaves server and base null, which keeps the server id out of
            // the url and skips the nested object.
            string server = sub != null ? sub.server : null, baseUrl = sub != null ? sub.@base : null;
            string full = UrlFor(payload.url, server);
            // Without a collapse key the payload url forms the tag, so events of one kind and url
            // share a tag.
            string tag = Tag(payload.kind, collapseKey ?? payload.url);

            var root = new JObject();
            if (!string.IsNullOrEmpty(baseUrl))
            {
                var evlatia = new JObject { [ks.yN] = payload.v, [ks.yO] = payload.seq, [ks.yP] = payload.kind, [ks.yQ] = full };
                if (payload.server != null) evlatia[ks.yR] = payload.server;
                // The count is floored at 1 here and at top level, so a zero count still reports
                // one event.
                evlatia[ks.yS] = Math.Max(1, count);
                root[ks.yT] = 8030;
                // An empty title becomes ks.yX only inside this nested object; the top-level title
                // stays as given, even if empty.
                root[ks.yV] = new JObject { [ks.yW] = title.Length > 0 ? title : ks.yX, [ks.yY] = body, [ks.yZ] = ks.za,
                    [ks.zb] = baseUrl + full, [ks.zc] = tag, [ks.zd] = false, [ks.ze] = evlatia };
            }
            // The badge is floored at 0, so a negative counter is sent as 0.
            root[ks.zf] = Math.Max(0, badge);
            root[ks.yN] = payload.v;
            root[ks.yO] = payload.seq;
            // Kind and server are left out when null, while title, body and url are always
            // written.
            if (payload.kind != null) root[ks.yP] = payload.kind;
            root[ks.yW] = title;
            root[ks.yY] = body;
            root[ks.yQ] = full;
            if (payload.server != null) root[ks.yR] = payload.server;
            root[ks.yS] = Math.Max(1, count);
            root[ks.zc] = tag;
            // Compact output matters because Build measures this exact string against MaxBytes.
            return root.ToString(Formatting.None);
        }
    }

    /// <summary>60 s per-kind/key summarising window, at most 200 open windows (the oldest
    ///   is flushed first), with replays deduped by kind and sequence number.</summary>
    public sealed class PushCollapser
    {
        /// <summary>
        /// WindowSec is added to the caller's now, so callers must pass seconds; MaxSeen bounds
        /// replay memory to the most recent 256 ids.
        /// </summary>
        public const int WindowSec = 60, MaxWindows = 200, MaxSeen = 256;
        /// <summary>
        /// pending counts events since the last dispatch, total counts all events the window has
        /// taken, and latest supplies the summary text.
        /// </summary>
        sealed class Window { public string kind, key; public long opened, end; public int pending, total; public PushPayload latest; }
        readonly Dictionary<string, Window> windows = new Dictionary<string, Window>();
        readonly HashSet<string> seen = new HashSet<string>();
        /// <summary>
        /// Keeps insertion order alongside the set, so the oldest ids are evicted first.
        /// </summary>
        readonly Queue<string> seenOrder = new Queue<string>();

        public int OpenWindows => windows.Count;

        /// <summary>
        /// Offer and Tick must get the same clock; dispatch receives a payload, its key and the
        /// number of events it stands for.
        /// </summary>
        public void Offer(PushPayload payload, string key, long now, Action<PushPayload, string, int> dispatch)
        {
            if (payload == null) return;
            // Key falls back to the url and then to empty, so keyless events of one kind without a
            // url share one window.
            key = key ?? payload.url ?? string.Empty;
            if (payload.seq > 0) // dedupe replayed sequence numbers
            {
                // Only positive sequence numbers are deduped, and ids pair kind with seq. Example:
                // once 256 ids are held, a 257th evicts the oldest, and a replay of that oldest id
                // is accepted again.
                var id = payload.kind + ks.zj + payload.seq.ToString(CultureInfo.InvariantCulture);
                if (seen.Contains(id)) return;
                seen.Add(id); seenOrder.Enqueue(id);
                while (seenOrder.Count > MaxSeen) seen.Remove(seenOrder.Dequeue());
            }

            // ks.Bx events skip windowing and go out at once with count 1, though dedupe still
            // applies.
            if (payload.kind == ks.Bx) { dispatch(payload, key, 1); return; }
            var winKey = payload.kind + ks.zk + key;

            // An expired window is flushed first. If it had pending events, a fresh window opened
            // now replaces it, and the second lookup picks that up so this event joins it as
            // pending. Otherwise the window was removed and the event opens a new one below.
            if (windows.TryGetValue(winKey, out var window) && window.end <= now) { Flush(winKey, window, now, dispatch); windows.TryGetValue(winKey, out window); }
            // Inside an open window nothing is dispatched; only the counts and the latest payload
            // change until a flush.
            if (window != null) { window.pending++; window.total++; window.latest = payload; return; }

            // At the cap, a linear scan finds the window with the smallest opened time; it is
            // summarised and removed.
            if (windows.Count >= MaxWindows)
            {   // flush-oldest: send the evicted window's pending count first
                var oldest = windows.OrderBy(kv => kv.Value.opened).First();
                SendSummary(oldest.Value, dispatch); windows.Remove(oldest.Key);
            }
            // A new window starts with total 1 and pending 0 because its first event is dispatched
            // right away.
            windows[winKey] = new Window { kind = payload.kind, key = key, opened = now, end = now + WindowSec, total = 1, latest = payload };
            dispatch(payload, key, 1);
        }

        /// <summary>
        /// Without periodic calls, a window expires only when a later Offer arrives for the same
        /// kind and key.
        /// </summary>
        public void Tick(long now, Action<PushPayload, string, int> dispatch)
        {
            if (windows.Count == 0) return;
            // ToList snapshots the expired entries because Flush replaces or removes them during
            // the loop.
            foreach (var kv in windows.Where(kv => kv.Value.end <= now).ToList())
                Flush(kv.Key, kv.Value, now, dispatch);
        }

        /// <summary>
        /// Example: events at 0, 10 and 20 send the first at once and leave pending 2 and total 3;
        /// a Tick at 60 sends a summary with count 3 and opens a successor ending at 120 with total
        /// 0, which a quiet Tick at 120 removes.
        /// </summary>
        void Flush(string winKey, Window window, long now, Action<PushPayload, string, int> dispatch)
        {
            if (window.pending > 0)
            {
                SendSummary(window, dispatch);
                windows[winKey] = new Window { kind = window.kind, key = window.key, opened = now, end = now + WindowSec, total = 0, latest = window.latest };
            }
            else windows.Remove(winKey);
        }

        static void SendSummary(Window window, Action<PushPayload, string, int> dispatch)
        {
            // Nothing is sent when no event arrived after the one dispatched at open.
            if (window.pending <= 0) return;
            var latest = window.latest;
            // Seq, kind, url and server come from the latest payload with v fixed at 1; the body
            // joins the latest title and body with ks.Ea, and the two texts go through
            // EvlatiaText.Clip with limits 80 and 240.
            var summary = new PushPayload
            {
                v = 1, seq = latest.seq, kind = latest.kind, url = latest.url, server = latest.server,
                title = EvlatiaText.Clip(SummaryTitle(latest, window.total), 80),
                body = EvlatiaText.Clip(latest.title + ks.Ea + latest.body, 240),
            };
            // The summary reports the window total, not just the pending events. For example, 1
            // sent at open plus 4 later gives n = 5.
            // pending is cleared before dispatch, so a throwing dispatch cannot cause the same
            // summary to be sent again.
            window.pending = 0;
            try { dispatch(summary, window.key, window.total); } catch { /* one channel failure never stops the others */ }
        }

        static string Suffix(string text, string prefix)
        {
            // Null text or a missing ordinal prefix yields null; an exact match yields the
            // remainder, which may be empty.
            if (text == null || !text.StartsWith(prefix, StringComparison.Ordinal)) return null;
            return text.Substring(prefix.Length);
        }

        static string Before(string text, string needle)
        {
            int i = text == null ? -1 : text.IndexOf(needle, StringComparison.Ordinal);
            // The test is i > 0, so a needle at the very start yields null, the same as a missing
            // one.
            return i > 0 ? text.Substring(0, i) : null;
        }

        /// <summary>Summary title for N coalesced events of one kind. Pure.</summary>
        public static string SummaryTitle(PushPayload latest, int n)
        {
            // Most kinds put the count first, add an optional target taken from the latest title
            // or body, and end with dash; for kind ks.bL and n = 5 the result is "5" plus ks.Eh
            // plus ks.EB.
            string dash = ks.EB, countText = n.ToString(CultureInfo.InvariantCulture), target;
            switch (latest.kind)
            {
                case ks.bk:
                    target = Suffix(latest.title, ks.Eb);
                    return countText + ks.EC + (target != null ? ks.Ec + target : string.Empty) + dash;
                case ks.bS:
                    target = Before(latest.body, ks.Cn);
                    return countText + ks.ED + (target != null ? ks.Ed + target : string.Empty) + dash;
                case ks.bs:
                    // ks.EE is tried first, and ks.Ee only when the title lacks it.
                    target = Before(latest.title, ks.EE) ?? Before(latest.title, ks.Ee);
                    return countText + ks.EF + (target != null ? ks.Ef + target : string.Empty) + dash;
                case ks.bT:
                    // This kind keeps the latest title first and places the count after ks.Cn.
                    return latest.title + ks.Cn + countText + ks.EG + dash;
                case ks.bU:
                    target = Suffix(latest.title, ks.Eg);
                    return countText + ks.EH + (target != null ? ks.Ed + target : string.Empty) + dash;
                case ks.bL:
                    return countText + ks.Eh + dash;
                case ks.bu:
                    return countText + ks.EI + dash;
                case ks.bt:
                    return countText + ks.Ei + dash;
                // Unlisted kinds get the same ks.EG text used for ks.bT.
                default:
                    return countText + ks.EG + dash;
            }
        }
    }

    /// <summary>Push sender: bounded per-endpoint queues (16), at most 64 distinct endpoints,
    ///   4 sends in parallel, 15 s timeout, drops counted. Fair per endpoint.</summary>
    public sealed class FairPushWorker : IPushWorker
    {
        public const int QueueCap = 16, MaxEndpoints = 64, MaxParallel = 4;
        /// <summary>
        /// gate guards queues, inFlight and ready; sends and Done callbacks run outside it.
        /// </summary>
        readonly object gate = new object();
        readonly Dictionary<string, Queue<PushJob>> queues = new Dictionary<string, Queue<PushJob>>();
        /// <summary>
        /// An endpoint is in flight at most once, so sends to one endpoint stay in order while up
        /// to MaxParallel endpoints run at once.
        /// </summary>
        readonly HashSet<string> inFlight = new HashSet<string>();
        /// <summary>
        /// Each endpoint with waiting work appears here at most once and returns to the back after
        /// each send, which rotates fairly between endpoints.
        /// </summary>
        readonly Queue<string> ready = new Queue<string>();
        readonly Func<PushJob, PushResult> sender;
        /// <summary>
        /// Enqueue may run on several threads, so the counter changes only through Interlocked.
        /// </summary>
        long dropped;
        /// <summary>
        /// The default sender reads this on each send, so a change applies to later sends; a custom
        /// sender ignores it.
        /// </summary>
        public int TimeoutMs = 15000;

        public FairPushWorker(Func<PushJob, PushResult> sender = null)
        {
            // The request is stamped with Unix seconds at send time, not at enqueue time.
            this.sender = sender ?? (job => WebPush.Post(WebPush.BuildRequest(job, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), null, null), TimeoutMs));
        }
        public long Dropped => Interlocked.Read(ref dropped);

        public void Enqueue(PushJob job)
        {
            if (job == null) return;
            // A null endpoint shares the empty-string queue.
            var ep = job.Endpoint ?? string.Empty;
            PushJob evicted = null;
            bool rejected = false;
            lock (gate)
            {
                if (!queues.TryGetValue(ep, out var queue))
                {
                    // A new endpoint past MaxEndpoints is refused, while known endpoints keep
                    // accepting work.
                    if (queues.Count >= MaxEndpoints) rejected = true;
                    else queues[ep] = queue = new Queue<PushJob>();
                }
                if (!rejected)
                {
                    // At 16 queued jobs the oldest is evicted so the newest is kept; rejection and
                    // eviction both count toward Dropped.
                    if (queue.Count >= QueueCap) { evicted = queue.Dequeue(); Interlocked.Increment(ref dropped); } // bounded: newest wins
                    queue.Enqueue(job);
                    // An endpoint in flight is requeued by Send when it finishes, so it is not
                    // added here.
                    if (!inFlight.Contains(ep) && !ready.Contains(ep)) ready.Enqueue(ep);
                }
            }
            // Done callbacks for refused or evicted jobs run after the lock is released, so a slow
            // handler does not block other threads.
            if (rejected)
            {
                Interlocked.Increment(ref dropped);
                Finish(job, new PushResult { Endpoint = job.Endpoint, Status = 0, Error = ks.Ov });
                return;
            }
            if (evicted != null) Finish(evicted, new PushResult { Endpoint = evicted.Endpoint, Status = 0, Error = ks.OW });
            Pump();
        }

        void Pump()
        {
            while (true)
            {
                string ep; PushJob work;
                lock (gate)
                {
                    // Stops at MaxParallel; each Send that finishes calls Pump again to start the
                    // remaining work.
                    if (inFlight.Count >= MaxParallel || ready.Count == 0) break;
                    ep = ready.Dequeue();
                    // A ready endpoint with a missing or empty queue is dropped from the map and
                    // skipped.
                    if (!queues.TryGetValue(ep, out var queue) || queue.Count == 0) { queues.Remove(ep); continue; }
                    work = queue.Dequeue(); inFlight.Add(ep);
                }
                // ep and work are declared inside the loop, so each closure captures its own pair.
                try { ThreadPool.QueueUserWorkItem(_ => Send(ep, work)); }
                catch (Exception ex)
                {
                    // If queuing the work item throws, the endpoint is released and the job fails
                    // through Done.
                    lock (gate) { inFlight.Remove(ep); }
                    Finish(work, new PushResult { Endpoint = work.Endpoint, Status = 0, Error = ex.GetType().Name + ks.Cn + ex.Message });
                }
            }
        }

        void Send(string ep, PushJob job)
        {
            PushResult result;
            // A null result and a thrown exception both become a status-0 result, so Done always
            // gets a result for a sent job.
            try { result = sender(job) ?? new PushResult { Endpoint = job.Endpoint, Status = 0, Error = ks.Ow }; }
            catch (Exception ex) { result = new PushResult { Endpoint = job.Endpoint, Status = 0, Error = ex.GetType().Name + ks.Cn + ex.Message }; }
            // Done runs before the endpoint is released, so that endpoint's next job waits for the
            // callback to return.
            Finish(job, result);
            lock (gate)
            {
                inFlight.Remove(ep);
                // An endpoint with more work goes behind the others in ready; an emptied one is
                // removed, which frees room under MaxEndpoints.
                if (queues.TryGetValue(ep, out var queue)) { if (queue.Count > 0) ready.Enqueue(ep); else queues.Remove(ep); }
            }
            // Runs on this pool thread to fill the slot just freed.
            Pump();
        }

        /// <summary>
        /// Exceptions from Done are swallowed so they cannot break Send's cleanup or Enqueue.
        /// </summary>
        static void Finish(PushJob job, PushResult result) { try { job.Done?.Invoke(result); } catch { /* caller bug */ } }

        /// <summary>Drain: true when nothing is in flight or queued.</summary>
        public bool WaitIdle(int timeoutMs)
        {
            // Idle is checked before the deadline, so a timeout of zero still checks once;
            // dequeueing and marking in flight share one locked block, so a running job is never
            // missed.
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                lock (gate) { if (inFlight.Count == 0 && queues.Values.All(queue => queue.Count == 0)) return true; }
                if (DateTime.UtcNow >= until) return false;
                Thread.Sleep(20);
            }
        }
    }
}
