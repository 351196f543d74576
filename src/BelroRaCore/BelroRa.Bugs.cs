using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Oxide.Plugins.BelroRaCore
{
    /// <summary>The five report statuses. Every other site reads these constants rather than the strings.</summary>
    public static class BugStatuses
    {
        /// <summary>
        /// These are the values persisted in the file, so changing a string breaks records already
        /// saved.
        /// </summary>
        public const string Open = "open", Working = "working", Fixed = "fixed", WontFix = "wontfix", Closed = "closed";
        public static readonly string[] All = { Open, Working, Fixed, WontFix, Closed };
        public static bool IsValid(string status) { return status != null && Array.IndexOf(All, status) >= 0; }
        public static bool IsActive(string status) { return status == Open || status == Working; }
        /// <summary>List filters: Any is every active report, New the new ones.</summary>
        public const string Any = "any", New = Open;
        public static bool HasStatus(string status, string wanted) { return status == wanted; }

        // Operator vocabulary — the word they read off the list.
        public static string Label(string status)
        {
            switch (status)
            {
                case Working: return "In progress";
                case Fixed: return "Fixed";
                case WontFix: return "Won't fix";
                case Closed: return "Closed";
                // Open, and any unknown value, show as New.
                default: return "New";
            }
        }

        // Player vocabulary.
        public static string PlayerLine(string status)
        {
            switch (status)
            {
                case Working: return "being worked on";
                case Fixed: return "fixed";
                case WontFix: return "won't be fixed";
                case Closed: return "closed";
                default: return "received";
            }
        }
    }

    /// <summary>One turn in a report's conversation, from the player, an admin or the automatic reply.</summary>
public sealed class BugMessage
    {
        public int id;
        public long at;
        public string from;
        public string who;
        public string text;
        /// <summary>Whether an admin message reached the player. null on everything that is not an admin
        /// message, false while it is not handed over, true after.</summary>
        public bool? delivered;
    }

    /// <summary>One in-game report. thread[0] is the original report.</summary>
    public sealed class BugRecord
    {
        public int id;
        public string steamId;
        public string name;
        public string category;
        public string status = BugStatuses.Open;
        public long createdAt;
        public long updatedAt;
        public string grid;
        public bool rewarded;
        public int nextMsg = 1;
        public int unread;
        public List<string> notices = new List<string>();
        public List<BugMessage> thread = new List<BugMessage>();

        /// <summary>Thread[0].text or "" — the ticket's description.</summary>
        public string FirstText() { return thread.Count > 0 ? thread[0].text ?? string.Empty : string.Empty; }
        public bool IsOpen() { return BugStatuses.IsActive(status); }

        /// <summary>Whether this ticket has a notice or an undelivered admin reply.</summary>
        public bool HasNews()
        {
            if (notices.Count > 0) return true;
            foreach (BugMessage m in thread)
            {
                bool? delivered = m.delivered;
                // Only an admin message explicitly marked undelivered counts. A null delivered
                // flag does not.
                if (m.from == BugMessageKind.Admin && delivered.HasValue && delivered.Value == false) return true;
            }
            return false;
        }

        /// <summary>Cached serialised form, or null when the record must be re-serialised. Never persisted.</summary>
        [JsonIgnore] public string Cached;
    }
}
