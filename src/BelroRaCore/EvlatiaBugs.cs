/*
 * Prepares bug-report text and delivery. It cleans player text, checks webhook URLs and reward
 * commands, and escapes text for Discord markdown. It builds the webhook JSON for a BugRecord. It
 * also imports an older JSON report list. Each valid entry becomes a BugRecord with the player's
 * message and a migration note, dated in a fixed time zone. Only the newest BugLimits.MaxReports
 * records are kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oxide.Plugins.BelroRaCore
{
    public static class EvlatiaBugs
    {
        /// <summary>
        /// Matches one tag-like run of up to 64 characters, with no nested brackets or line breaks.
        /// </summary>
        private static readonly Regex RichTag = new Regex(@"<[^<>\r\n]{0,64}>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex Spaces = new Regex(@"[ \t]{2,}");
        private static readonly Regex WebhookUrl = new Regex(@"^https://(?:[a-z0-9-]{1,63}\.)+(?:discord(?:app)?\.com|relay\.example)/api/webhooks/\d{1,25}/[A-Za-z0-9._-]{8,200}/?$");

        public static string Sanitize(string raw, int max)
        {
            if (string.IsNullOrEmpty(raw)) return string.Empty;

            // Input is cut to 4*max+64 characters before any work, so huge strings cost little.
            // For max 10 that is 104.
            var s = (raw.Length > 4 * max + 64 ? raw.Substring(0, 4 * max + 64) : raw);
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s)
            {
                // Control characters, line and paragraph separators, zero-width space and BOM
                // become spaces, so they can't split or hide text.
                if (char.IsControl(c) || c == '\u2028' || c == '\u2029' || c == '\u200B' || c == '\uFEFF') sb.Append(' ');
                else sb.Append(c);
            }
            s = sb.ToString();

            // Up to three passes, because removing one tag can join its neighbours into a new one.
            // "<<b>b>" leaves "<b>" after the first pass.
            for (int i = 0; i < 3; i++)
            {
                var stripped = RichTag.Replace(s, string.Empty);
                if (stripped == s) break;
                s = stripped;
            }

            // Spaces are collapsed before clipping, so max counts visible characters.
            s = Spaces.Replace(s, " ").Trim();
            return EvlatiaText.Clip(s, max).Trim();
        }

        public static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Angle brackets become look-alike single guillemets, so stored text can't form
            // rich-text tags.
            return s.Replace('<', '‹').Replace('>', '›');
        }

        public static bool HasModdedTag(string tags)
        {
            if (string.IsNullOrEmpty(tags)) return false;
            // Tags are a comma list compared trimmed and case-insensitively: "pvp, Modded"
            // matches.
            foreach (var part in tags.Split(','))
                if (string.Equals(part.Trim(), "modded", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static bool IsWebhook(string url)
        {
            // Null or empty passes. Otherwise the URL must be at most 300 characters and match the
            // whole webhook pattern, including numeric id and token.
            return string.IsNullOrEmpty(url) || (url.Length <= 300 && WebhookUrl.IsMatch(url));
        }

        public static bool IsRewardCommand(string command, out string why)
        {
            why = null;
            // An empty command is accepted with why left null.
            if (string.IsNullOrEmpty(command)) return true;
            if (command.Length > 200) { why = "too long"; return false; }
            foreach (var c in command)
            {
                // Semicolons, line breaks, backticks and other control characters are rejected, so
                // one template stays one command.
                if (c == ';' || c == '\r' || c == '\n' || c == '\0' || c == '`' || char.IsControl(c))
                { why = "control/semicolon"; return false; }
            }
            // An odd number of double quotes means an unclosed quoted argument.
            if (CountOf(command, '"') % 2 != 0) { why = "unbalanced quotes"; return false; }
            return true;
        }

        private static int CountOf(string s, char c)
        {
            int n = 0;
            foreach (var ch in s) if (ch == c) n++;
            return n;
        }

        /// <summary>
        /// Placeholders are literal and case-sensitive. The amount uses invariant digits, so 1500
        /// stays "1500" in any culture.
        /// </summary>
        public static string ExpandReward(string template, string steamId, int amount)
        {
            return template
                .Replace("{steamid}", steamId)
                .Replace("{amount}", amount.ToString(CultureInfo.InvariantCulture));
        }

        public static string DiscordEscape(string input, int max)
        {
            // Null or empty gives "-".
            if (string.IsNullOrEmpty(input)) return "-";
            var s = Regex.Replace(input, @"@(everyone|here)", "@​$1", RegexOptions.IgnoreCase);
            // Mention, channel, role, emoji and timestamp tokens are wrapped in backticks, so they
            // show as text.
            s = Regex.Replace(s, @"<(@[!&]?|@|#|a?:\w{1,32}:|t:\d{1,20}(?::[tTdDfFR])?)\d{0,20}>", "`$0`");
            s = s.Replace("-#", "\\-#");
            // Each markdown marker gets a backslash in front, so player text can't add formatting.
            foreach (var marker in new[] { "**", "__", "~~", "||", "```", "#", ">" })
                s = s.Replace(marker, "\\" + marker);
            // Past max, the text is cut to max characters plus an ellipsis, so the result can be
            // max+1 long.
            return s.Length <= max ? s : s.Substring(0, max) + "\u2026";
        }

        public static string WebhookBody(BugRecord r, string text, string server, string rewardLine, long now)
        {
            var fields = new JArray
            {
                new JObject { ["name"] = "Player", ["value"] = DiscordEscape(r.name, 200) + " (" + r.steamId + ")", ["inline"] = true },
                new JObject { ["name"] = "Category", ["value"] = DiscordEscape(r.category, 100), ["inline"] = true },
                new JObject { ["name"] = "Ticket", ["value"] = "#" + r.id.ToString(CultureInfo.InvariantCulture), ["inline"] = true },
            };
            if (!string.IsNullOrEmpty(r.grid))
                fields.Add(new JObject { ["name"] = "Grid", ["value"] = r.grid, ["inline"] = true });
            if (!string.IsNullOrEmpty(rewardLine))
                fields.Add(new JObject { ["name"] = "Reward", ["value"] = "```" + rewardLine.Replace("```", "'''") + "```", ["inline"] = false });

            var embed = new JObject
            {
                ["title"] = EvlatiaText.Clip("Bug report - " + r.category, 240),
                ["description"] = DiscordEscape(text, 1800),
                ["color"] = 0xE9E0D2,
                ["fields"] = fields,
                ["timestamp"] = DateTimeOffset.FromUnixTimeSeconds(now).UtcDateTime.ToString("o", CultureInfo.InvariantCulture),
            };
            if (!string.IsNullOrEmpty(server)) embed["footer"] = new JObject { ["text"] = EvlatiaText.Clip(server, 120) };

            return new JObject
            {
                ["username"] = "Bug Reports",
                ["allowed_mentions"] = new JObject { ["parse"] = new JArray() },
                ["embeds"] = new JArray { embed },
            }.ToString(Formatting.None);
        }

        /// <summary>
        /// Reads the old ReportBug file, savedreports/BugReports.json under the server root. A
        /// server without the file has nothing to import.
        /// </summary>
        public static List<BugRecord> ImportReportBug(string root)
        {
            var path = System.IO.Path.Combine(root, "savedreports", "BugReports.json");
            if (!System.IO.File.Exists(path)) return new List<BugRecord>();
            // The current time and the report time zone are read here, so ParseReportBug itself
            // needs neither the clock nor the host zone.
            return ParseReportBug(System.IO.File.ReadAllText(path), DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ReportBugZone());
        }

        public static List<BugRecord> ParseReportBug(string json, long now, TimeZoneInfo zone)
        {
            var result = new List<BugRecord>();
            // Anything but a JSON array yields an empty list.
            if (EvlatiaJson.Parse(json) is JArray arr)
            {
                foreach (var item in arr)
                {
                    if (!(item is JObject entry)) continue;
                    var idTok = entry["p64"];
                    // p64 may be a string or an integer. A string prints with quotes, so they are
                    // trimmed off.
                    var steamId = idTok == null ? null
                        : idTok.Type == JTokenType.String || idTok.Type == JTokenType.Integer ? idTok.ToString(Formatting.None).Trim('"')
                        : null;
                    if (!EvlatiaText.IsSteamId64(steamId)) continue;

                    var message = Sanitize(StringOrNull(entry["comment"]), BugLimits.MessageMax);
                    // Entries without a valid SteamID64 or with empty text after cleaning are
                    // skipped.
                    if (message.Length == 0) continue;

                    // A missing or unreadable date falls back to now. A future date is clamped to
                    // now, so age is never negative.
                    var created = ParseLocalTime(StringOrNull(entry["date"]), zone) ?? now;
                    if (created > now) created = now;
                    var name = Sanitize(StringOrNull(entry["nick"]), BugLimits.NameMax);
                    // The custommessage field becomes the grid, cut to 8 characters. If empty it
                    // becomes null, so WebhookBody leaves out the Grid field.
                    var grid = Sanitize(StringOrNull(entry["custommessage"]), 8);

                    var rec = new BugRecord
                    {
                        steamId = steamId,
                        name = name,
                        category = Sanitize(StringOrNull(entry["type"]), 40),
                        createdAt = created,
                        updatedAt = created,
                        grid = grid.Length > 0 ? grid : null,
                        status = now - created <= BugLimits.ImportOpenSec ? BugStatuses.Open : BugStatuses.Closed,
                    };
                    if (rec.category.Length == 0) rec.category = "Import";
                    rec.thread.Add(new BugMessage { id = rec.nextMsg++, at = created, from = BugMessageKind.Player, who = name, text = message });
                    rec.thread.Add(new BugMessage { id = rec.nextMsg++, at = created, from = BugMessageKind.Evlatia, who = "migration", text = "Imported from BugReports.json." });
                    // Open imports count one unread message, closed ones none.
                    rec.unread = rec.status == BugStatuses.Open ? 1 : 0;

                    result.Add(rec);
                }
            }

            result = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(result, x => x.createdAt));
            // After sorting by age, only the newest MaxReports are kept. With three too many, the
            // three oldest go.
            if (result.Count > BugLimits.MaxReports) result = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Skip(result, result.Count - BugLimits.MaxReports));
            return result;
        }

        private static string StringOrNull(JToken token)
        {
            return token != null && token.Type == JTokenType.String ? (string)token : null;
        }

        public static long? ParseLocalTime(string s, TimeZoneInfo zone)
        {
            if (string.IsNullOrEmpty(s)) return null;
            s = s.Trim();
            // A trailing " UTC" marks the time as UTC. Otherwise it is read in the given zone, or
            // the host zone if that is null.
            var utc = s.EndsWith(" UTC", System.StringComparison.Ordinal);
            if (utc) s = s.Substring(0, s.Length - 4);
            if (!DateTime.TryParseExact(s, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var parsed)) return null;
            try
            {
                var instant = utc
                    ? new DateTimeOffset(DateTime.SpecifyKind(parsed, DateTimeKind.Utc), TimeSpan.Zero)
                    : new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified), zone ?? TimeZoneInfo.Local), TimeSpan.Zero);
                return instant.ToUnixTimeSeconds();
            }
            catch (ArgumentException) { return null; }
        }

        public static TimeZoneInfo ReportBugZone()
        {
            // The IANA id is tried first, then the Windows id, since hosts know only one of the
            // two. If neither is known the host zone is used.
            foreach (var id in new[] { "Europe/Berlin", "Central Europe Standard Time" })
            {
                try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
                catch (Exception) { }
            }
            return TimeZoneInfo.Local;
        }
    }
}
