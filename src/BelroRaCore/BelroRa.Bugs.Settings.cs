/*
 * Holds the bug-report settings and the saved report file, and repairs both after a load.
 * BugsFile.Repair first normalizes the settings. It then drops reports that lack a positive id or
 * a digit-only steamId, removes duplicate ids, fills null fields and coerces message kinds and
 * delivery flags. It also moves the per-report and file-wide id counters past every id it sees.
 * Last, it sorts reports by id and trims from the front to BugLimits.MaxReports, so the lowest ids
 * are the ones lost.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oxide.Plugins.BelroRaCore
{
    /// <summary>Runtime settings. Every field has a default.</summary>
    public sealed class BugSettings
    {
        public const string DefaultHint = "Only in-game bugs here. Cheater reports and lost items: open a ticket on Discord.";
        /// <summary>
        /// Fallback vocabulary, used when the list is null or empty, or when every entry is
        /// rejected.
        /// </summary>
        public static readonly string[] DefaultCategories =
        {
            "Client Bug", "Server Lag / FPS", "UI / Menu broken", "Item missing or wrong",
            "Chat / Staff / Player report", "Other",
        };

        public bool enabled = true;

        /// <summary>The operator's category vocabulary. 1-40 chars after sanitising,
        /// unique ignoring case, at most 12; an empty list falls back to <see cref="DefaultCategories"/>.</summary>
        public List<string> categories;
        public int cooldownSec = 120;                 // 0..86400
        public int minLength = 10;                    // 1..500
        public int maxLength = 900;                   // 20..900
        public string hint = BugSettings.DefaultHint; // <= 200
        public string rewardCommand = string.Empty;
        public int rewardAmount = 500;                // 0..1000000
        public string rewardNotice = string.Empty;    // <= 120
        public string webhook = string.Empty;

        /// <summary>Fills defaults, bounds every number and every vocabulary list, and returns
        /// a note for each value that was replaced.</summary>
        public List<string> Normalize()
        {
            // Collects one note per rejected or replaced value; some notes carry an appended
            // reason or bound.
            List<string> dropped = new List<string>();

            // Defaults are put in before the loop, so they also go through sanitising and
            // de-duplication.
            if (categories == null || categories.Count == 0) categories = new List<string>(DefaultCategories);
            List<string> kept = new List<string>();
            foreach (string raw in categories)
            {
                string category = EvlatiaBugs.Sanitize(raw, 1000);
                // Length is checked after sanitising, and a bad name is dropped with a note rather
                // than clipped.
                if (category.Length == 0 || category.Length > 40)
                {
                    dropped.Add(BugNotes.BadCategory);   continue;
                }
                // Duplicates are skipped without a note, and the first spelling wins: "Other" then
                // "OTHER" keeps "Other".
                if (kept.Any(existing => string.Equals(existing, category, StringComparison.OrdinalIgnoreCase))) continue; // first spelling wins
                kept.Add(category);
            }
            // The cap applies after de-duplication and keeps list order: 15 unique names keep the
            // first 12 and add one note.
            if (kept.Count > 12) { dropped.Add(BugNotes.TooManyCategories); kept = kept.Take(12).ToList(); }
            // If every entry was rejected, the defaults come back with a note.
            if (kept.Count == 0) { dropped.Add(BugNotes.NoCategories); kept = new List<string>(DefaultCategories); }
            categories = kept;

            if (cooldownSec < 0 || cooldownSec > 86400)
            {
                dropped.Add(BugNotes.BadCooldown); cooldownSec = 120;
            }
            if (minLength < 1 || minLength > 500)
            {
                dropped.Add(BugNotes.BadMinLength); minLength = 10;
            }
            if (maxLength < 20 || maxLength > 900)
            {
                dropped.Add(BugNotes.BadMaxLength + 900.ToString()); maxLength = 900;
            }
            // Runs after both bounds are repaired, so it compares the corrected values: minLength
            // 300 with maxLength 25 gives Math.Min(10, 25) = 10.
            if (minLength > maxLength)
            {
                dropped.Add(BugNotes.MinAboveMax); minLength = Math.Min(10, maxLength);
            }
            // A null hint restores the default; any other hint is sanitised, then clipped to 200
            // with a note.
            hint = hint == null ? BugSettings.DefaultHint : EvlatiaBugs.Sanitize(hint, 1000);
            if (hint.Length > 200) { dropped.Add(BugNotes.HintTooLong); hint = EvlatiaText.Clip(hint, 200); }

            // Trimmed before validation; a rejected command is cleared, and the note includes the
            // reason returned by IsRewardCommand.
            rewardCommand = (rewardCommand ?? string.Empty).Trim();
            string reason;
            if (!EvlatiaBugs.IsRewardCommand(rewardCommand, out reason))
            {
                dropped.Add(BugNotes.BadRewardCommand + reason); rewardCommand = string.Empty;
            }
            if (rewardAmount < 0 || rewardAmount > 1000000)
            {
                dropped.Add(BugNotes.BadRewardAmount); rewardAmount = 500;
            }
            // Sanitised, then clipped to 120 characters with a note when longer.
            rewardNotice = EvlatiaBugs.Sanitize(rewardNotice, 1000);
            if (rewardNotice.Length > 120)
            {
                dropped.Add(BugNotes.RewardNoticeTooLong); rewardNotice = EvlatiaText.Clip(rewardNotice, 120);
            }

            // Trimmed, then cleared with a note when IsWebhook rejects it.
            webhook = (webhook ?? string.Empty).Trim();
            if (!EvlatiaBugs.IsWebhook(webhook)) { dropped.Add(BugNotes.BadWebhook); webhook = string.Empty; }
            return dropped;
        }
    }

    /// <summary>The bug-report file.</summary>
public sealed class BugsFile
    {
        public int v = 1;
        /// <summary>Lifetime high-water-mark id. Never decreases.</summary>
        public int nextId = 1;
        public List<BugRecord> reports = new List<BugRecord>();

        public bool reportBugImported;

        public BugSettings settings;

        /// <summary>Schema repair: a record without an id, a message without a
        /// sender, a status outside the vocabulary.</summary>
        public void Repair()
        {
            // Settings are created when absent and normalized on every repair.
            if (settings == null) settings = new BugSettings();
            settings.Normalize();
            if (reports == null) reports = new List<BugRecord>();

            // A report goes when it is null, has an id below 1, or its steamId fails IsDigits with
            // limit 20.
            reports.RemoveAll(report => report == null || report.id < 1 || !EvlatiaText.IsDigits(report.steamId, 20));
            HashSet<int> seen = new HashSet<int>();
            // HashSet.Add fails on a repeat, so the first report in file order keeps each id; this
            // runs before the sort.
            reports.RemoveAll(report => !seen.Add(report.id));

            foreach (BugRecord r in reports)
            {
                if (r.thread == null) r.thread = new List<BugMessage>();
                // Messages with null text are dropped before the per-message fixes below.
                r.thread.RemoveAll(m => m == null || m.text == null);
                if (r.notices == null) r.notices = new List<string>();
                // An unknown status is reset to Open, so the report counts as active again.
                if (!BugStatuses.IsValid(r.status)) r.status = BugStatuses.Open;
                if (r.name == null) r.name = string.Empty;
                if (r.category == null) r.category = string.Empty;
                if (r.unread < 0) r.unread = 0;
                foreach (BugMessage m in r.thread)
                {
                    if (m.who == null) m.who = string.Empty;
                    // Any unknown sender kind becomes Evlatia.
                    if (m.from != BugMessageKind.Player && m.from != BugMessageKind.Admin && m.from != BugMessageKind.Evlatia) m.from = BugMessageKind.Evlatia;
                    // delivered only means something on admin messages; an admin message with no
                    // value becomes false, so HasNews treats it as undelivered.
                    if (m.from != BugMessageKind.Admin) m.delivered = null;
                    else if (!m.delivered.HasValue) m.delivered = false;
                    // nextMsg is only raised, never lowered: message ids 1, 2, 7 give at least 8.
                    if (m.id >= r.nextMsg) r.nextMsg = m.id + 1;
                }
                // The file counter goes past the highest report id in the same way, keeping its
                // high-water mark.
                if (r.id >= nextId) nextId = r.id + 1;
            }
            // Sorting by id first means the trim drops the lowest ids.
            reports.Sort((a, b) => a.id.CompareTo(b.id));
            if (reports.Count > BugLimits.MaxReports) reports.RemoveRange(0, reports.Count - BugLimits.MaxReports);
        }

    }

    // ── Data transfer shapes ─────────────────────────────────────────────────────

    /// <summary>A report list row.</summary>
    public class BugSummaryDto
    {
        public int id;
        public string steamId;
        public string name;
        public string category;
        public string preview;
        public string status;
        public long createdAt;
        public long updatedAt;
        public int unread;
        public int messages;
        public string grid;
        public bool rewarded;
    }
}
