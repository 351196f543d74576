using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace Oxide.Plugins.BelroRaCore
{
    // One-way hash of an IP, keyed by a per-install salt. We group "IP X has connected" events without
    // ever keeping the address itself (an IP is personal data under UK GDPR/DPA 2018). The truncated hex
    // is what crosses the wire. Same IP -> same hash, always, under the same salt.
    public static class IpHasher
    {
        public static string Hash(byte[] salt, string ip)
        {
            // A null or empty address gives null, which NoteIp treats as no address.
            if (string.IsNullOrEmpty(ip)) return null;
            byte[] addr = Encoding.UTF8.GetBytes(ip);
            // Salt comes first, then the UTF-8 address bytes; changing the order or encoding
            // changes every hash and splits old groupings.
            var buf = new byte[salt.Length + addr.Length];
            Buffer.BlockCopy(salt, 0, buf, 0, salt.Length);
            Buffer.BlockCopy(addr, 0, buf, salt.Length, addr.Length);
            byte[] sum;
            using (var sha = SHA256.Create()) sum = sha.ComputeHash(buf);
            var hex = new StringBuilder(16);
            // Keeps 64 bits of the 256-bit digest, for example 16 hex characters like
            // "3fa0c19e...".
            for (int k = 0; k < 8; k++) hex.Append(sum[k].ToString("x2")); // first 8 bytes = 16 hex chars
            return hex.ToString();
        }
    }

    // Admin reports filed by players: the persisted reports and the replies to them.
    public sealed class ReplyRecord
    {
        public long ts;
        public string text;
    }

    // Position-when-filed, passed down from the overlay rather than looked up server-side.
    public sealed class ReportPosition
    {
        public double x, z;
        public string g; // grid reference (e.g. "F4"); empty on a non-standard map
    }

    public sealed class ReportRecord
    {
        public int id;
        public long ts;
        public string reporterId, reporterName;
        public string targetId, targetName; // null for a general report
        public string subject;              // reason (general) or report type/kind
        public string message;              // description
        public string kind;                 // "player" | "general"
        public string filedKind;            // who the player picked this into: "cheating"|"ga"|"mod"
        public bool read;
        public ReportPosition at;           // null on a non-standard map, or on an old record
        public List<ReplyRecord> replies = new List<ReplyRecord>();

        // A shallow copy with its own replies list.
        public ReportRecord Copy()
        {
            ReportRecord copy = (ReportRecord)MemberwiseClone();
            // Replies are not cloned; both copies share the same reply objects.
            copy.replies = replies != null ? new List<ReplyRecord>(replies) : null;
            return copy;
        }

        // The record without its filing position; the record itself when it has none.
        public ReportRecord WithoutPosition()
        {
            // No copy is made when there is nothing to remove, so callers may get the original
            // instance.
            if (at == null) return this;
            ReportRecord copy = (ReportRecord)MemberwiseClone();
            copy.at = null;
            return copy;
        }
    }

    public sealed class ReportWhereDto
    {
        public int id;
        public double x, z;
        public string g;
    }

    public sealed class ReportsFile
    {
        public const int MaxReports = 5000; // oldest are dropped above this
        public int v = 1;
        public int nextId = 1;
        public List<ReportRecord> reports = new List<ReportRecord>();

        public void Repair()
        {
            if (reports == null) reports = new List<ReportRecord>();
            reports.RemoveAll(report => report == null);
            foreach (ReportRecord report in reports)
            {
                if (report.replies == null) report.replies = new List<ReplyRecord>();
                // nextId is raised past the highest stored id so new reports never reuse one.
                if (report.id >= nextId) nextId = report.id + 1;
            }
        }

        public ReportRecord Find(int id) { return reports.FirstOrDefault(report => report.id == id); }
        public int Unread { get { return reports.Count(report => !report.read); } }
    }

    // Admin audit: who ran which command, why, and what the server said back. Capped like the others.
    public sealed class AuditRecord
    {
        public int id;
        public long ts;
        public string who;     // a Discord user or a player name
        public string command; // what was run, verbatim
        public string reason;  // why, if one was given
        public string source;  // "discord" | "console" | "player"
        public string result;  // what the server said back
    }
    public sealed class AuditFile
    {
        public const int MaxEntries = 10000;
        public int v = 1;
        public int nextId = 1;
        public List<AuditRecord> entries = new List<AuditRecord>();
        public void Repair()
        {
            if (entries == null) entries = new List<AuditRecord>();
            entries.RemoveAll(entry => entry == null);
            // Ids stay unique after load even when the stored nextId is behind the entries.
            foreach (AuditRecord entry in entries) if (entry.id >= nextId) nextId = entry.id + 1;
        }
    }

    // Edge-triggers performance alerts: a metric must breach continuously for the configured window before
    // the alert fires, and re-crossing the threshold after recovery re-arms it.
    public sealed class AlertMonitor
    {
        class Track { public long Since = -1; public bool Fired; }

        readonly Dictionary<string, Track> tracks = new Dictionary<string, Track>();

        public List<AlertData> Evaluate(long now, ServerSample sample, ThresholdConfig thresholds)
        {
            var fired = new List<AlertData>();
            // One window applies to all four metrics; a negative setting is read as zero, firing
            // on the first breached sample.
            long window = Math.Max(0, thresholds.fpsForSec);
            Consider(fired, Performance.AlertFps, thresholds.fpsBelow > 0 && sample.fps < thresholds.fpsBelow, sample.fps, thresholds.fpsBelow, now, window);
            Consider(fired, Performance.AlertEntities, thresholds.entitiesAbove > 0 && sample.ent > thresholds.entitiesAbove, sample.ent, thresholds.entitiesAbove, now, window);
            Consider(fired, Performance.AlertMemory, thresholds.memoryAboveMb > 0 && sample.memMb > thresholds.memoryAboveMb, sample.memMb, thresholds.memoryAboveMb, now, window);
            // The queue alert is armed at a threshold of 0, unlike the others, which need a
            // positive threshold; only a negative value turns it off.
            Consider(fired, Performance.AlertQueue, thresholds.queueAbove >= 0 && sample.queued > thresholds.queueAbove, sample.queued, thresholds.queueAbove, now, window);
            return fired;
        }

        void Consider(List<AlertData> fired, string kind, bool breached, double value, double threshold, long now, long window)
        {
            Track track;
            if (!tracks.TryGetValue(kind, out track)) tracks[kind] = track = new Track();
            // Any sample not in breach resets the start and re-arms the alert.
            if (!breached) { track.Since = -1; track.Fired = false; return; }
            if (track.Since < 0) track.Since = now;
            // Fires once per breach: after it fires, nothing more is reported until the metric
            // recovers.
            if (track.Fired || now - track.Since < window) return;
            track.Fired = true;
            // forSec is the time since the breach began, at least the window.
            fired.Add(new AlertData { kind = kind, value = value, threshold = threshold, forSec = now - track.Since });
        }
    }

    // Watched-term matcher for chat moderation. Matches a term where a word starts, case-insensitively;
    // a term that itself starts with a non-letter matches anywhere. The returned term is on logged events.
    public static class KeywordMatcher
    {
        public static string Match(string message, IList<string> keywords)
        {
            if (string.IsNullOrEmpty(message) || keywords == null) return null;
            string low = message.ToLowerInvariant();
            foreach (string kw in keywords)
            {
                if (string.IsNullOrEmpty(kw)) continue;
                string term = kw.ToLowerInvariant();
                int i = 0;
                // Every occurrence is tried, so a match inside a word does not hide a later one at
                // a word start.
                while ((i = low.IndexOf(term, i, StringComparison.Ordinal)) >= 0)
                {
                    // A digit before the match also counts as inside a word; only a
                    // non-letter-or-digit or the message start is a boundary.
                    bool boundary = (i == 0 || !char.IsLetterOrDigit(low[i - 1])) || !char.IsLetterOrDigit(term[0]);
                    // Returns the term as configured, not lowercased, and only the first matching
                    // term in list order.
                    if (boundary) return kw;
                    i++;
                }
            }
            return null;
        }

    }

    // A display timezone: a system zone, the UK rule, or a UTC fallback.
    public sealed class EvlatiaZone
    {
        public readonly string Id;
        public readonly ZoneSource Source;
        public readonly TimeZoneInfo Zone;
        public EvlatiaZone(string id, ZoneSource source, TimeZoneInfo zone) { Id = id; Source = source; Zone = zone; }
        public bool Resolved { get { return Source != ZoneSource.Fallback; } }
        public TimeSpan OffsetAt(DateTime utc)
        {
            // The kind is forced to UTC, so a local or unspecified time is read as UTC without
            // conversion.
            utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            if (Zone != null) return Zone.GetUtcOffset(utc);
            if (Source == ZoneSource.UkRule) return TimeSpan.FromHours(EvlatiaTimeZones.LondonOffsetHours(utc));
            // The fallback has no offset, which shows times as UTC.
            return TimeSpan.Zero;
        }
    }
}
