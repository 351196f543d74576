/*
 * Handles player bug reports end to end: chat commands are parsed into a detail view, a reply or a
 * new report, with per-player, server-wide and reply rate limits kept in memory. Reports live in
 * the loaded bugs file and in the per-player bugIndex; every change clears the record's Cached
 * value where needed and marks the bugs file dirty. Admin answers and notices that cannot go out
 * by chat wait on the record until TrySendNotices or BugSeen clears them. Webhook posts and the
 * one-time report import run through RunInBackground. The import hands its result back through
 * EnqueueForGameThread, while webhook failures come back only as text in bugWebhookErrors, which
 * PruneBugState drains on its periodic call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Oxide.Plugins.BelroRaCore
{
    public sealed partial class EvlatiaCore
    {
        /// <summary>
        /// Copies the listed record fields into target when one is passed, or into a new DTO
        /// otherwise, so a caller can reuse one object. messages is the thread length and preview
        /// is built from the record's first text.
        /// </summary>
        private BugSummaryDto Summary(BugRecord r, BugSummaryDto target = null)
        {
            BugSummaryDto dto = target ?? new BugSummaryDto();
            dto.id = r.id; dto.steamId = r.steamId; dto.name = r.name; dto.category = r.category;
            dto.preview = Preview(r.FirstText()); dto.status = r.status; dto.createdAt = r.createdAt;
            dto.updatedAt = r.updatedAt; dto.unread = r.unread; dto.messages = r.thread.Count;
            dto.grid = r.grid; dto.rewarded = r.rewarded;
            return dto;
        }

        private void Push(BugRecord r, string change, string text)
        {
            // Every change is published and its sequence number kept. Only a new report or a
            // player reply also raises a notification, keyed per report and throttled per player
            // through lastBugPush with a 60-second window.
            long seq = Publish("bug", new BugEventData { id = r.id, steamId = r.steamId, name = r.name, change = change, status = r.status, category = r.category, preview = Preview(text) });
            if (change != "New bug report" && change != "Player reply") return;
            string title = change == "New bug report"
                ? "New bug report: " + r.category
                : "Reply on bug #" + r.id.ToString() + ": " + EvlatiaText.Clip(r.name, 40) + " wrote";
            Notify("bug", title, EvlatiaText.Clip(r.name, 64) + ": " + text, "bug " + r.id.ToString(), seq, "bug:" + r.id.ToString(), Throttle(lastBugPush, r.steamId, host.Now, 60L));
        }

        private void NotifyBugUi(BugRecord r)
        {
            // BugsUi is read once, so the null check and the call use the same view. Exceptions
            // are logged and swallowed, so a failing admin view cannot break the change that
            // triggered it.
            IBugsUi ui = BugsUi;
            if (ui == null) return;
            try { ui.BugChanged(r.steamId, r.id); }
            catch (Exception ex) { host.Warn("Evlatia Bugs: admin view notify failed: " + ex.Message); }
        }

        private static string BugTag(int id)
        {
            return "<color=#9ec5ff>[Evlatia Bug " + id.ToString(CultureInfo.InvariantCulture) + "]</color> ";
        }

        private void SendBug(BugRecord r, string rest)
        {
            // If chat delivery succeeds nothing is stored. Otherwise the untagged text joins the
            // record's notices, and the oldest entries are dropped past NoticesPerReport.
            // TrySendNotices adds the tag again when it resends them.
            if (host.SendChat(r.steamId, BugTag(r.id) + rest)) return;
            r.notices.Add(rest);
            while (r.notices.Count > BugLimits.NoticesPerReport) r.notices.RemoveAt(0);
            r.Cached = null;
            MarkDirty(DataFile.Bugs);
        }

        private void PruneBugState(long now)
        {
            // The error queue is always drained and only the newest message is kept. A warning
            // goes out only when at least 3600 seconds have passed since the last one, so errors
            // in between are discarded.
            BugsFile file = bugs;
            if (file == null) return;
            string lastError;
            if (bugWebhookErrors.TryDequeue(out lastError))
            {
                string next;
                while (bugWebhookErrors.TryDequeue(out next)) lastError = next;
                if (now - bugWebhookWarnAt >= 3600L)
                {
                    bugWebhookWarnAt = now;
                    host.Warn("Evlatia Bugs: team notification failed: " + EvlatiaText.Clip(lastError, 160)
                        + " - the report is still in evlatia_bugs.json; by default it is delivered again at the next restart");
                }
            }
            // The import starts only while the imported flag is unset and ServerRoot is known.
            // CompareExchange flips bugImportBusy from 0 to 1, so a second call cannot start a
            // parallel import before FinishReportImport resets it.
            if (!file.reportBugImported && !string.IsNullOrEmpty(ServerRoot) && Interlocked.CompareExchange(ref bugImportBusy, 1, 0) == 0)
            {
                ImportReports(now);
            }
            if (now >= bugNextPruneAt)
            {
                // Rate-limit maps are pruned at most every 300 seconds. Each window matches the
                // limit that fills the map: one day for submits, the reply gap for replies, and 60
                // seconds for push throttling.
                bugNextPruneAt = now + 300L;
                Prune(bugLastSubmit, now, 86400L);
                Prune(bugLastReply, now, BugLimits.ReplyGapSec);
                Prune(lastBugPush, now, 60L);
                // Entries for which PruneWindow returns true are collected with ToList first,
                // because removing keys while enumerating the dictionary would throw.
                foreach (KeyValuePair<string, Queue<long>> pair in bugPlayerMessages.Where(delegate(KeyValuePair<string, Queue<long>> p) { return PruneWindow(p.Value, now, 86400L); }).ToList())
                {
                    bugPlayerMessages.Remove(pair.Key);
                }
            }
        }

        private void ImportReports(long started)
        {
            string root = ServerRoot;
            // The root is captured on the calling thread and read on the worker. Any exception
            // becomes a message. The result is handed back through EnqueueForGameThread, so bugs
            // is only changed in FinishReportImport.
            RunInBackground(delegate
            {
                List<BugRecord> found = null;
                string error = null;
                try { found = EvlatiaBugs.ImportReportBug(root); }
                catch (Exception ex) { error = ex.Message; }
                EnqueueForGameThread(delegate { FinishReportImport(found, root, error); });
            });
        }

        private void FinishReportImport(List<BugRecord> found, string root, string error)
        {
            // The busy flag is cleared before any early return, so an unloaded or already-imported
            // state still frees it. The imported flag is set and saved before the error check, so
            // a failing import is not attempted again.
            Interlocked.Exchange(ref bugImportBusy, 0);
			// If the plugin was unloaded meanwhile, do not persist - would overwrite the global state
            if (unloaded || bugs.reportBugImported) return;
            bugs.reportBugImported = true;
            MarkDirty(DataFile.Bugs);
            if (error != null)
            {
                host.Warn("Evlatia Bugs: ReportBug import failed: " + EvlatiaText.Clip(error, 200) + " - it will not be retried."); return;
            }
            if (found == null || found.Count == 0) return;
            ImportBugs(found);
            host.Log("Evlatia Bugs: imported " + found.Count + " report(s) from " + root + "/savedreports/.");
        }

        /// Save the imported reports onto the store; returns how many were added
        public int ImportBugs(List<BugRecord> found)
        {
            // Imported ids are replaced from nextId in list order. For example, with nextId 10 and
            // three records, they get 10, 11 and 12, and nextId ends at 13. The count returned is
            // the input size, even if EnforceCaps then evicts some.
            foreach (BugRecord record in found)
            {
                record.id = bugs.nextId++;
                bugs.reports.Add(record);
                AddToBugIndex(record);
            }
            EnforceCaps();
            MarkDirty(DataFile.Bugs);
            return found.Count;
        }

        private void EnforceCaps()
        {
            // Keeps at most 2000 reports. The earliest Fixed report in list order goes first; if
            // there is none, the report at index 0 goes. IndexRemove keeps the per-player index in
            // step with the list.
            while (bugs.reports.Count > BugLimits.MaxReports)
            {
                int i = bugs.reports.FindIndex(delegate(BugRecord r) { return BugStatuses.HasStatus(r.status, BugStatuses.Fixed); });
                if (i < 0) i = 0;
                BugRecord gone = bugs.reports[i];
                bugs.reports.RemoveAt(i);
                IndexRemove(gone);
            }
        }

        /// <summary>
        /// True only when the data file is loaded, the bugs setting is enabled and the plugin is
        /// Active.
        /// </summary>
        public bool BugsEnabled { get { return bugs != null && bugs.settings.enabled && Active; } }

        public bool BugWindowActive
        {
            get
            {
                // A missing ServerTags delegate and one that throws are both treated as no tags,
                // and HasModdedTag then decides.
                if (bugs == null) return false;
                string tags;
                try { tags = ServerTags != null ? ServerTags() : null; }
                catch (Exception) { tags = null; }
                return EvlatiaBugs.HasModdedTag(tags);
            }
        }
		// Server went vanilla later: the submission windows close instead of leaving an orphan ID behind
        private string ChatClosed(int id)
        {
            if (!BugWindowActive) return "Bug reports are off right now; this one did not go through. Contact the admin to turn them on. (ID " + id.ToString(CultureInfo.InvariantCulture) + ")";
            return "Bug reports are currently closed. Please check the Discord or contact the admin for separate arrangements.";
        }

        public List<string> BugChat(string steamId, string name, string rest, bool privileged, bool hasPos, double x, double z)
        {
            // Returns the chat lines to show rather than sending them. An empty argument lists
            // usage and recent active reports, a leading id opens or replies to that report, and
            // anything else files a new report.
            List<string> lines = new List<string>();
            if (!BugsEnabled) { lines.Add("Bug reports are turned off."); return lines; }
            rest = (rest ?? string.Empty).Trim();
            if (rest.Length == 0)
            {
                lines.Add("Usage: /bug <text> to report, /bug <id> <text> to reply, /bug <id> for details.");
                // The newest DefaultBatchSize reports are taken first and only then filtered to
                // active ones, keeping up to five.
                List<BugRecord> recent = BugsOfPlayer(steamId, DefaultBatchSize).Where(delegate(BugRecord r) { return BugStatuses.IsActive(r.status); }).Take(5).ToList();
                if (recent.Count == 0) lines.Add("No active bugs.");
                foreach (BugRecord r in recent) lines.Add(BugSummaryLine(r));
                return lines;
            }
			// Only a short run of bare digits is read as an ID; anything else is report text
            int cut = rest.IndexOf(' ');
            // The head is the text before the first space. At most 9 digits keeps int.TryParse
            // clear of overflow, since 999999999 is below int.MaxValue. If the id does not belong
            // to this player, the whole text, digits included, is filed as a new report. For
            // example, "/bug 12 crash" becomes a report with the text "12 crash".
            string head = cut < 0 ? rest : rest.Substring(0, cut);
            BugRecord existing = head.Length <= 9 && EvlatiaText.IsDigits(head, PerPlayerListLimit) && int.TryParse(head, NumberStyles.None, CultureInfo.InvariantCulture, out int intended)
                ? BugOfPlayer(steamId, intended) : null;
            if (existing != null)
            {
                // The text after the id is trimmed. When nothing is left, the report's details are
                // shown instead of a reply.
                string line = cut < 0 ? string.Empty : rest.Substring(cut + 1).Trim();
                if (line.Length == 0)
                {
                    lines.Add(BugSummaryLine(existing));
                    // Shows the last three thread messages. Viewing the report then counts as
                    // seeing it: BugSeen clears its notices and marks admin messages as delivered.
                    foreach (BugMessage m in existing.thread.Skip(Math.Max(0, existing.thread.Count - 3)))
                    {
                        string who = m.from == BugFromPlayer ? "You" : (m.from == BugFromServer ? "Admin" : "System");
                        lines.Add(who + ": " + EvlatiaBugs.Escape(EvlatiaText.Clip(m.text, 200)));
                    }
                    if (existing.status != BugStatuses.Fixed) lines.Add(ReplyHint(existing.id));
                    BugSeen(steamId, existing.id);
                    return lines;
                }
                string err = BugPlayerReply(steamId, name, existing.id, line);
                // A null result from BugPlayerReply means the reply was stored.
                lines.Add(err ?? "Reply sent to bug #" + existing.id.ToString(CultureInfo.InvariantCulture) + ". You will get answers in chat if you are online, otherwise after /bugs pickup.");
                return lines;
            }
			// The numeric form is still shown in the hint, but plain /bug cannot hit a wrong ID.
            BugSettings settings = bugs.settings;
            int newId;
            // Chat submissions always use the last configured category.
            string error = BugSubmit(steamId, name, settings.categories[settings.categories.Count - 1], rest, privileged, hasPos, x, z, out newId);
            lines.Add(error ?? "Bug report #" + newId.ToString(CultureInfo.InvariantCulture) + " submitted. Please include the required details; files can be sent to the admin. To add more, use /bug " + newId.ToString(CultureInfo.InvariantCulture) + " <details>.");
            return lines;
        }

        private static string BugSummaryLine(BugRecord r)
        {
            // Counts admin messages. When there are none, a marker shows that notices are pending
            // instead.
            int team = r.thread.Count(delegate(BugMessage m) { return m.from == BugFromServer; });
            string tail = team > 0 ? " · " + team.ToString() + (team == 1 ? " team reply" : " team replies") : (r.notices.Count > 0 ? " · note" : string.Empty);
            return "#" + r.id.ToString(CultureInfo.InvariantCulture) + " " + EvlatiaBugs.Escape(EvlatiaText.Clip(r.category, 40)) + " · " + BugStatuses.Label(r.status) + tail;
        }

        public List<BugRecord> BugsOfPlayer(string steamId, int max)
        {
            List<BugRecord> bag;
            if (bugs == null || steamId == null || !bugIndex.TryGetValue(steamId, out bag)) return new List<BugRecord>();
            // Returns a copy; the caller may sort it, the index stays intact
            return bag.OrderByDescending(delegate(BugRecord r) { return r.updatedAt; }).ThenByDescending(delegate(BugRecord r) { return r.id; }).Take(max).ToList();
        }

        public BugRecord BugOfPlayer(string steamId, int id)
        {
            if (bugs == null) return null;
            // The owner check hides other players' reports behind the same null as a missing id.
            BugRecord record = BugById(id);
            if (record == null || record.steamId != steamId) return null;
            return record;
        }

        public int BugNewsCount(string steamId)
        {
            List<BugRecord> bag;
            if (bugs == null || steamId == null || !bugIndex.TryGetValue(steamId, out bag)) return 0;
            // Counts reports that have pending notices or any admin message whose delivered value
            // is not true, so a report counts once no matter how many messages wait.
            return bag.Count(delegate(BugRecord r) { return r.notices.Count > 0 || r.thread.Any(delegate(BugMessage m) { return m.from == BugFromServer && m.delivered != true; }); });
        }

        public void BugSeen(string steamId, int id)
        {
            BugRecord record = BugOfPlayer(steamId, id);
            if (record == null) return;
            // Saves only when something was actually cleared, so repeated views of a seen report
            // do not mark the file dirty.
            bool changed = record.notices.Count > 0;
            record.notices.Clear();
            foreach (BugMessage m in record.thread)
            {
                if (m.from == BugFromServer && m.delivered != true) { m.delivered = true; changed = true; }
            }
            if (changed) { record.Cached = null; MarkDirty(DataFile.Bugs); }
        }

        public string BugSubmit(string steamId, string name, string category, string rawText, bool privileged, bool hasPos, double x, double z, out int id)
        {
            // Returns null on success with the new id, or a message for the player with id left at
            // 0.
            id = 0;
            if (!BugsEnabled) return "Bug reports are turned off.";
            if (!EvlatiaText.IsSteamId64(steamId)) return "Reports are tied to a SteamID64 identity; request again from the game client.";
            BugSettings settings = bugs.settings;
            long now = host.Now;
            // Categories match without regard to case, and the configured spelling is what gets
            // stored.
            string matchedCategory = settings.categories.FirstOrDefault(delegate(string c) { return string.Equals(c, category, StringComparison.OrdinalIgnoreCase); });
            if (matchedCategory == null) return "Choose one of the listed report types.";
            // The length limits apply to the sanitized text, so characters removed by Sanitize do
            // not count toward minLength.
            string text = EvlatiaBugs.Sanitize(rawText, settings.maxLength);
            if (text.Length < settings.minLength) return "Details are too short (at least " + settings.minLength.ToString() + " characters).";
            // Privileged callers skip the cooldown, the open-report cap and the server-wide
            // window. The window keeps submit times from the last 3600 seconds. An entry 3600
            // seconds old or older is dropped before counting.
            if (!privileged)
            {
                long last;
                if (settings.cooldownSec > 0 && bugLastSubmit.TryGetValue(steamId, out last) && now - last < settings.cooldownSec)
                    return "Please wait " + EvlatiaText.Duration(settings.cooldownSec - (now - last)) + " before sending another report.";
                List<BugRecord> bag;
                int open = bugIndex.TryGetValue(steamId, out bag) ? bag.Count(delegate(BugRecord r) { return BugStatuses.IsActive(r.status); }) : 0;
                if (open >= BugLimits.OpenPerPlayer) return "You already have " + open.ToString() + " open reports - reply to one or wait for the admin.";
                while (bugRecent.Count > 0 && now - bugRecent.Peek() >= 3600L) bugRecent.Dequeue();
                if (bugRecent.Count >= BugLimits.ReportsPerHour) return "Server-wide report limit for today has been reached; the admin may still file reports in this chat.";
            }
            // These are recorded for privileged callers too, so their reports fill the shared
            // window that limits others.
            bugRecent.Enqueue(now);
            bugLastSubmit[steamId] = now;
            string grid = null;
            // The grid label uses the live map size and falls back to the saved world size. A NaN
            // coordinate or no positive size leaves grid null.
            if (hasPos && !double.IsNaN(x) && !double.IsNaN(z))
            {
                double size = map != null ? map.WorldSize() : 0;
                if (size <= 0 && state != null && state.world != null) size = state.world.size;
                if (size > 0) grid = MapGrid.Label(x, z, size);
            }
            string who = EvlatiaBugs.Sanitize(name, BugLimits.NameMax);
            // unread starts at 1 because the opening message is unread by the admin. Message ids
            // come from the record's own nextMsg counter.
            BugRecord record = new BugRecord { id = bugs.nextId++, steamId = steamId, name = who, category = matchedCategory, createdAt = now, updatedAt = now, grid = grid, unread = 1 };
            record.thread.Add(new BugMessage { id = record.nextMsg++, at = now, from = BugFromPlayer, who = who, text = text });
            bugs.reports.Add(record);
            AddToBugIndex(record);
            EnforceCaps();
            MarkDirty(DataFile.Bugs);
            id = record.id;
            // The event and notification go out before the webhook, which only queues background
            // work and never changes the result.
            Push(record, "New bug report", text);
            PostBugTeamNews(record, text, now);
            return null;
        }

        public string BugPlayerReply(string steamId, string name, int id, string rawText)
        {
            if (!BugsEnabled) return "Bug reports are turned off.";
            BugRecord record = BugOfPlayer(steamId, id);
            // Another player's id gets the same answer as a missing one
            if (record == null) return "No such bug report for this player.";
            if (record.status == BugStatuses.Fixed) return "This report is closed and no longer accepts replies.";
            string text = EvlatiaBugs.Sanitize(rawText, BugLimits.MessageMax);
            if (text.Length == 0) return "Reply is empty after cleaning.";
            long now = host.Now;
            long last;
            // The reply gap is checked first, then a per-player queue of reply times from the last
            // 86400 seconds. The queue is created on first use.
            if (bugLastReply.TryGetValue(steamId, out last) && now - last < BugLimits.ReplyGapSec) return "Only one reply every 10 seconds.";
            Queue<long> sent;
            if (!bugPlayerMessages.TryGetValue(steamId, out sent)) bugPlayerMessages[steamId] = sent = new Queue<long>();
            while (sent.Count > 0 && now - sent.Peek() >= 86400L) sent.Dequeue();
            if (sent.Count >= BugLimits.PlayerMessagesPerDay) return "Daily limit of 40 messages reached; the admin may still reply in this chat.";
            // The time is recorded only after every check passes, so rejected replies do not use
            // up the quota.
            sent.Enqueue(now);
            bugLastReply[steamId] = now;
            string who = EvlatiaBugs.Sanitize(name, BugLimits.NameMax);
            // The stored name is refreshed only when the cleaned current name is non-empty.
            if (who.Length > 0) record.name = who;
            ThreadAdd(record, BugFromPlayer, record.name, text, now);
			// One more message the admin has not read yet
            record.unread++;
            Push(record, "Player reply", text);
            return null;
        }

        private int TrySendNotices(string steamId)
        {
            List<BugRecord> bag;
            if (bugs == null || !bugIndex.TryGetValue(steamId, out bag)) return 0;
            int sent = 0;
			// Oldest threads first, so old reports are not starved; a copy, since the loop changes the records
            foreach (BugRecord record in bag.Where(delegate(BugRecord r) { return r.notices.Count > 0 || r.thread.Any(delegate(BugMessage m) { return m.from == BugFromServer && m.delivered != true; }); }).OrderBy(delegate(BugRecord r) { return r.updatedAt; }).ToList())
            {
                if (sent >= 5) break;
                List<BugMessage> fresh = record.thread.Where(delegate(BugMessage m) { return m.from == BugFromServer && m.delivered != true; }).ToList();
                List<string> texts = new List<string>(record.notices);
                if (fresh.Count > 0)
                {
                    BugMessage last = fresh[fresh.Count - 1];
                    texts.Add("Admin" + (fresh.Count > 1 ? " (" + fresh.Count.ToString() + " messages)" : string.Empty)
                        + ": " + EvlatiaBugs.Escape(EvlatiaText.Clip(last.text, 200)) + " · " + ReplyHint(record.id));
                }
                bool stopped = false;
                foreach (string text in texts)
                {
                    // A failed send stops the whole pass. The current record keeps its notices and
                    // undelivered flags for a later attempt, while records handled earlier in the
                    // pass are already cleared.
                    if (!host.SendChat(steamId, BugTag(record.id) + text)) { stopped = true; break; }
                }
                if (stopped) break;
                foreach (BugMessage m in fresh) m.delivered = true;
                record.notices.Clear();
                record.Cached = null;
                MarkDirty(DataFile.Bugs);
                sent++;
            }
            return sent;
        }

        private bool NoticesWaiting(string steamId)
        {
            List<BugRecord> bag;
            return bugs != null && steamId != null && bugIndex.TryGetValue(steamId, out bag) && bag.Any(delegate(BugRecord r) { return r.notices.Count > 0 || r.thread.Any(delegate(BugMessage m) { return m.from == BugFromServer && m.delivered != true; }); });
        }

        private void PostBugTeamNews(BugRecord record, string text, long now)
        {
            // Does nothing without a configured webhook URL.
            BugSettings settings = bugs.settings;
            if (string.IsNullOrEmpty(settings.webhook)) return;
			// At most 4 notifications in flight at once
            if (Interlocked.Increment(ref bugWebhooksInFlight) > BugLimits.WebhooksInFlight)
            {
                Interlocked.Decrement(ref bugWebhooksInFlight);
                bugWebhookErrors.Enqueue("too many report notifications, this one did not go out");
                return;
            }
            string url = settings.webhook;
            // The reward command is expanded for this player only when one is configured.
            string reward = string.IsNullOrEmpty(settings.rewardCommand) ? null : EvlatiaBugs.ExpandReward(settings.rewardCommand, record.steamId, settings.rewardAmount);
            string body;
            try { body = EvlatiaBugs.WebhookBody(record, text, host.ServerName, reward, now); }
            catch (Exception ex)
            {
                Interlocked.Decrement(ref bugWebhooksInFlight);
                bugWebhookErrors.Enqueue(ex.Message); return;
            }
            // A BugWebhookHttp override is read once here. When it is null, the built-in POST is
            // used.
            Action<string, string> http = BugWebhookHttp;
            RunInBackground(delegate
            {
                try { if (http != null) http(url, body); else PostBugWebhook(url, body); }
                catch (Exception ex) { bugWebhookErrors.Enqueue(ex.Message); }
                finally { Interlocked.Decrement(ref bugWebhooksInFlight); }
            });
        }

		// HttpWebRequest with explicit timeouts, so an unresponsive endpoint cannot hold a worker
		// for the 100s default.
        private static void PostBugWebhook(string url, string body)
        {
            // Redirects are not followed and both timeouts are 10000 ms. The response is disposed
            // without reading its body.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Timeout = 10000;
            request.ReadWriteTimeout = 10000;
            request.AllowAutoRedirect = false;
            request.UserAgent = "EvlatiaRelay/EvlatiaBugs";
            byte[] payload = Encoding.UTF8.GetBytes(body);
            try
            {
                using (Stream stream = request.GetRequestStream()) { stream.Write(payload, 0, payload.Length); }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) { }
            }
            catch (WebException ex)
            {
                // Failures are rethrown as IOException, carrying the HTTP status code when a
                // response exists and the transport message otherwise. The worker in
                // PostBugTeamNews queues that message for PruneBugState.
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response == null) throw new IOException(ex.Message);
                int code = (int)response.StatusCode;
                response.Dispose();
                throw new IOException("HTTP " + code.ToString());
            }
        }

        private BugConfigDto BugConfigDto()
        {
            BugSettings settings = bugs.settings;
            // The categories list is copied, so the DTO cannot alter the settings. Only whether a
            // webhook is set is exposed, never its URL.
            return new BugConfigDto { enabled = settings.enabled, categories = new List<string>(settings.categories), cooldownSec = settings.cooldownSec, minLength = settings.minLength, maxLength = settings.maxLength, hint = settings.hint, rewardCommand = settings.rewardCommand, rewardAmount = settings.rewardAmount, rewardNotice = settings.rewardNotice, webhookSet = !string.IsNullOrEmpty(settings.webhook), windowActive = BugWindowActive };
        }

        private static bool BugStatusMatch(string filter, string status)
        {
            // Any matches active reports only, Fixed also matches Closed, and any other filter
            // matches every status.
            if (filter == BugStatuses.Any) return BugStatuses.IsActive(status);
            if (filter == BugStatuses.New) return status == BugStatuses.New;
            if (filter == BugStatuses.Fixed) return status == BugStatuses.Fixed || status == BugStatuses.Closed;
            return true;
        }

        private static int BugUpdatedOrder(BugRecord a, BugRecord b)
        {
            // Orders by updatedAt, then id, both descending, so the newest comes first, as in
            // BugsOfPlayer.
            int by = b.updatedAt.CompareTo(a.updatedAt);
            return by != 0 ? by : b.id.CompareTo(a.id);
        }

        private string Identity()
        {
            // A command relayed from a device is attributed to its device name. Otherwise, or when
            // that name is empty, callerWho is used.
            RelayCommandWork dispatched = relay.Current;
            if (dispatched == null || string.IsNullOrEmpty(dispatched.DeviceName)) return callerWho;
            return dispatched.DeviceName;
        }

        private void AuditUnlessRelayed(string entry)
        {
            // Only direct calls are audited here, with the entry clipped to 512 characters.
            if (relay.Current == null) Audit(callerWho, EvlatiaText.Clip(entry, 512), string.Empty, callerSource, null);
        }
        private static int ParseNumericId(string raw)
        {
            // Empty input or more than 9 characters fails with a bad_request CommandError before
            // ParseInt sees it.
            if (string.IsNullOrEmpty(raw) || raw.Length > 9) throw new CommandError("bad_request", "Expected a numeric id.");
            return ParseInt(raw, "id", 0, 1, int.MaxValue);
        }
    }
}
