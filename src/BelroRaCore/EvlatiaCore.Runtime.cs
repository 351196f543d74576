/*
 * Handles the bug report console commands (listing, detail, staff replies, status changes, read
 * marking, deletion, rewards and settings), the staff team and per-player history pages, and the
 * writes of the session log. BugsCommand and StaffCommand return null for a command they do not
 * handle, so the caller can try other command groups; bad input is rejected by throwing
 * CommandError. Commands that change a report combine AddMessage, a chat message to the player,
 * NotifyBug and FanOut. PlayerHistory merges sessions, names, notes, audit entries, an active
 * mute, player reports, bug reports and shop entries into one time-sorted list.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oxide.Plugins.BelroRaCore
{
    public sealed partial class EvlatiaCore
    {
        private string BugsCommand(string command, string[] args, long now)
        {
            // Returning null here, when the prefix does not match or bug data is not loaded, tells
            // the caller this group did not handle the command.
            if (!command.StartsWith(qa.vg.jF(), StringComparison.Ordinal) || bugs == null) { return null; }
            if (command == qa.vg.jf())
            {
                // With no filter argument every report matches; any value other than the four
                // accepted filters is rejected before any report is read.
                string filter = Arg(args, 0) ?? qa.vg.jD();
                if (filter != qa.vg.jD() && filter != qa.vg.gD() && filter != qa.vg.jd() && filter != qa.vg.Jo()) { throw new CommandError(qa.vg.Bi(), qa.vg.jK()); }
                // Page size defaults to DefaultBatchSize and is clamped to the range 1 to 200.
                int take = ParseInt(Arg(args, 1), qa.vg.GY(), DefaultBatchSize, 1, 200);
                string before = Arg(args, 2);
                var matched = new List<BugRecord>(); // newest first
                foreach (var rec in bugs.reports)
                {
                    bool ok = filter == qa.vg.jD()
                        || (filter == qa.vg.gD() && rec.IsOpen())
                        || (filter == qa.vg.jd() && rec.unread > 0)
                        || (filter == qa.vg.Jo() && BugStatuses.IsValid(filter) && rec.status == filter);
                    if (ok) { matched.Add(rec); }
                }
                // Sorting by id descending puts the newest report first. The before cursor below
                // then pages backwards: with ids 60, 55 and 50 and before naming 55, only 50
                // remains.
                matched.Sort((x, y) => y.id.CompareTo(x.id));
                if (!string.IsNullOrEmpty(before))
                {
                    int cursor = ParseBugId(before);
                    matched = matched.Where(r => r.id < cursor).ToList();
                }
                // The page size is applied after the cursor, while totalOpen counts every open
                // report, not only the filtered ones.
                var page = matched.Take(take).Select(this.SummaryOf).ToList();
                return EvlatiaJson.Write(new
                {
                    reports = page,
                    unreadTotal = UnreadTotal(),
                    totalOpen = bugs.reports.Count(r => r.IsOpen()),
                });
            }
            if (command == qa.vg.jg())
            {
                // An id that parses but matches no report gives a not-found error that quotes the
                // raw argument.
                BugRecord ticket = FindBug(ParseBugId(RequireArg(args, 0, qa.vg.gc())));
                if (ticket == null) { throw new CommandError(qa.vg.GZ(), qa.vg.jk() + args[0]); }
                // The cast relies on FillSummary returning the detail object it was given, filled
                // with the summary fields.
                var detail = (BugDetailDto)FillSummary(ticket, new BugDetailDto());
                detail.thread = ticket.thread;
                detail.online = players.IsOnline(ticket.steamId);
                return EvlatiaJson.Write(detail);
            }
            if (command == qa.vg.jH())
            {
                // This command takes no arguments, and any extra argument is an error.
                if (args.Length > 0) { throw new CommandError(qa.vg.Bi(), qa.vg.jL()); }
                return EvlatiaJson.Write(BugsConfigView());
            }
            if (command == qa.vg.jG())
            {
                BugRecord ticket = FindBug(ParseBugId(RequireArg(args, 0, qa.vg.gc())));
                JObject body = ParseJsonObject(RequireArg(args, 1, qa.vg.gN()));
                // Only the two known body fields are allowed; any other property name is rejected
                // by name.
                foreach (var prop in body.Properties())
                {
                    if (prop.Name != qa.vg.gn() && prop.Name != qa.vg.gH()) { throw new CommandError(qa.vg.Bi(), qa.vg.Hp() + prop.Name); }
                }
                // An author must be 1 to 64 characters after trimming. The text is sanitized
                // first, so its length checks apply to the sanitized form.
                string author = (JsonString(body, qa.vg.gn(), null) ?? string.Empty).Trim();
                string text = EvlatiaBugs.Sanitize(JsonString(body, qa.vg.gH(), null), 901);
                if (author.Length == 0 || author.Length > 64) { throw new CommandError(qa.vg.Bi(), qa.vg.gQ()); }
                if (text.Length == 0) { throw new CommandError(qa.vg.Bi(), qa.vg.jl()); }
                if (text.Length > BugLimits.MessageMax) { throw new CommandError(qa.vg.GG(), qa.vg.jM() + BugLimits.MessageMax + qa.vg.ht()); }
                // The report lookup is checked only after the body is validated, so a malformed
                // body reports its own error even for an unknown id.
                if (ticket == null) { throw new CommandError(qa.vg.GZ(), qa.vg.jk() + args[0]); }
                LogCommand(qa.vg.jm() + ticket.id + qa.vg.Cq() + args[1]);
                BugMessage message = AddMessage(ticket, qa.vg.JB(), author, text, now);
                // A staff reply marks the report as read.
                ticket.unread = 0;
                bool delivered = host.SendChat(ticket.steamId, BugTag(ticket.id) + qa.vg.jN() + EvlatiaBugs.Escape(EvlatiaText.Clip(text, 200)) + qa.vg.JT() + ReplyHint(ticket.id));
                // The message is flagged delivered only when the chat reached the player.
                if (delivered) { message.delivered = true; }
                NotifyBug(ticket, qa.vg.jn(), text);
                FanOut(ticket);
                return EvlatiaJson.Write(new { ok = true, message = message, delivered = delivered });
            }
            if (command == qa.vg.jh())
            {
                BugRecord ticket = FindBug(ParseBugId(RequireArg(args, 0, qa.vg.gc())));
                // The new status must be a valid status; the optional third argument is a reply,
                // and a fourth argument is rejected.
                string status = RequireArg(args, 1, qa.vg.jO());
                if (!BugStatuses.IsValid(status)) { throw new CommandError(qa.vg.Bi(), qa.vg.jo()); }
                string reply = args.Length > 2 && !string.IsNullOrEmpty(args[2]) ? EvlatiaBugs.Sanitize(ArgText(args[2], qa.vg.jP()), 901) : string.Empty;
                if (reply.Length > BugLimits.MessageMax) { throw new CommandError(qa.vg.GG(), qa.vg.jp() + BugLimits.MessageMax + qa.vg.ht()); }
                if (args.Length > 3) { throw new CommandError(qa.vg.Bi(), qa.vg.jQ()); }
                if (ticket == null) { throw new CommandError(qa.vg.GZ(), qa.vg.jk() + args[0]); }
                LogCommand(qa.vg.jq() + ticket.id + qa.vg.Cq() + status);
                string by = ActorName();
                // Setting the status the report already has adds no status message, and with no
                // reply nothing is sent, saved or notified.
                bool statusChanged = ticket.status != status;
                if (statusChanged)
                {
                    ticket.status = status;
                    AddMessage(ticket, qa.vg.jR(), by, qa.vg.jr() + BugStatuses.Label(status), now);
                }
                // The reply is added after the status message, so the thread shows the status
                // change first.
                BugMessage message = reply.Length > 0 ? AddMessage(ticket, qa.vg.JB(), by, reply, now) : null;
                if (statusChanged || message != null)
                {
                    // The chat line is the player text for the new status (or a fixed line when
                    // only a reply is sent), followed by the escaped reply clipped to 200
                    // characters.
                    string line = (statusChanged ? BugStatuses.PlayerLine(status) : qa.vg.jS())
                        + (message != null ? qa.vg.Cq() + EvlatiaBugs.Escape(EvlatiaText.Clip(reply, 200)) : string.Empty);
                    bool delivered = host.SendChat(ticket.steamId, BugTag(ticket.id) + line);
                    if (delivered)
                    {
                        if (message != null) { message.delivered = true; }
                    }
                    else if (statusChanged)
                    {
                        // Kept so the player can be told about the status change later.
                        ticket.notices.Add(BugStatuses.PlayerLine(status));
                        // Only the newest NoticesPerReport notices are kept; the oldest are
                        // dropped first.
                        while (ticket.notices.Count > BugLimits.NoticesPerReport) { ticket.notices.RemoveAt(0); }
                    }
                    ticket.Cached = null;
                    Save(DataFile.Bugs);
                    NotifyBug(ticket, qa.vg.jO(), message != null ? reply : ticket.FirstText());
                    FanOut(ticket);
                }
                // The summary is returned whether or not anything changed.
                return EvlatiaJson.Write(new { ok = true, report = FillSummary(ticket, null) });
            }
            if (command == qa.vg.jJ())
            {
                string target = RequireArg(args, 0, qa.vg.gc());
                // One special target clears unread counts on every report; any other value is
                // parsed as a single report id.
                if (target == qa.vg.gD())
                {
                    foreach (var rec in bugs.reports) { if (rec.unread != 0) { rec.unread = 0; rec.Cached = null; } }
                }
                else
                {
                    BugRecord ticket = FindBug(ParseBugId(target));
                    if (ticket == null) { throw new CommandError(qa.vg.GZ(), qa.vg.jk() + target); }
                    ticket.unread = 0;
                    ticket.Cached = null;
                }
                Save(DataFile.Bugs);
                return EvlatiaJson.Write(new { ok = true, unreadTotal = UnreadTotal() });
            }
            if (command == qa.vg.jI())
            {
                BugRecord ticket = FindBug(ParseBugId(RequireArg(args, 0, qa.vg.gc())));
                if (ticket == null) { throw new CommandError(qa.vg.GZ(), qa.vg.jk() + args[0]); }
                // The report is taken out of both the list and the per-player index before saving.
                // The audit entry and notification still use the removed object's fields.
                bugs.reports.Remove(ticket);
                IndexRemove(ticket);
                Save(DataFile.Bugs);
                AddAudit(ActorName(), qa.vg.js() + ticket.id, qa.vg.jT() + ticket.id + qa.vg.jt() + EvlatiaText.Clip(ticket.name, 40) + qa.vg.ge() + EvlatiaText.Clip(ticket.category, 40) + qa.vg.EP(), qa.vg.jU(), null);
                NotifyBug(ticket, qa.vg.ju(), ticket.FirstText());
                return EvlatiaJson.Write(new { ok = true, deleted = ticket.id, unreadTotal = UnreadTotal() });
            }
            if (command == qa.vg.ji())
            {
                BugRecord ticket = FindBug(ParseBugId(RequireArg(args, 0, qa.vg.gc())));
                if (ticket == null) { throw new CommandError(qa.vg.GZ(), qa.vg.jk() + args[0]); }
                BugSettings settings = bugs.settings;
                // A reward needs a configured reward command, a report not yet rewarded, and a
                // player id in SteamId64 form.
                if (string.IsNullOrEmpty(settings.rewardCommand)) { throw new CommandError(qa.vg.Bi(), qa.vg.jV()); }
                if (ticket.rewarded) { throw new CommandError(qa.vg.Bi(), qa.vg.jv() + ticket.id + qa.vg.jW()); }
                if (!EvlatiaText.IsSteamId64(ticket.steamId)) { throw new CommandError(qa.vg.Bi(), qa.vg.jw() + ticket.id + qa.vg.jX()); }
                string cmd = EvlatiaBugs.ExpandReward(settings.rewardCommand, ticket.steamId, settings.rewardAmount);
                // The report is marked rewarded before the command runs, so a second request is
                // refused even while the command is still queued.
                ticket.rewarded = true;
                int rewardedId = ticket.id;
                // The server command is queued on mainQueue rather than run during this call.
                mainQueue.Enqueue(delegate { host.RunServerCommand(cmd); });
                AddAudit(ActorName(), EvlatiaText.Clip(cmd, 512), qa.vg.jT() + ticket.id + qa.vg.jx(), qa.vg.jU(), null);
                AddMessage(ticket, qa.vg.jR(), ActorName(), qa.vg.jY(), now);
                SendBug(ticket, qa.vg.jy());
                NotifyBug(ticket, qa.vg.jZ(), ticket.FirstText());
                FanOut(ticket);
                return EvlatiaJson.Write(new { ok = true, command = cmd });
            }
            if (command == qa.vg.jj())
            {
                JObject incoming = ParseJsonObject(RequireArg(args, 0, qa.vg.gN()));
                // The raw argument is passed on as well, so the logged form can be redacted from
                // it.
                return BugsConfigSet(incoming, args[0]);
            }
            return null;
        }

        // Unread messages across all tickets.
        private int UnreadTotal()
        {
            int unread = 0;
            // Sums the unread counts of all reports; with no reports the total is 0.
            foreach (var rec in bugs.reports) { unread += rec.unread; }
            return unread;
        }

        private string BugsConfigSet(JObject patch, string raw)
        {
            foreach (var property in patch.Properties())
            {
                // Every key must be listed in BugConfigKeys; the two keys removed next pass this
                // check but never reach the merge.
                if (Array.IndexOf(BugConfigKeys, property.Name) < 0) { throw new CommandError(qa.vg.Bi(), qa.vg.Hp() + property.Name); }
            }
            patch.Remove(qa.vg.jz());
            patch.Remove(qa.vg.KA());
            var uploadToken = patch[qa.vg.Ka()];
            if (uploadToken != null && uploadToken.Type != JTokenType.String) { throw new CommandError(qa.vg.Bi(), qa.vg.KB()); }
            if (patch[qa.vg.Kb()] != null && patch[qa.vg.Kb()].Type != JTokenType.Array) { throw new CommandError(qa.vg.Bi(), qa.vg.KC()); }
            // The branches array may not contain a status name.
            if (patch[qa.vg.Kb()] is JArray branches && System.Linq.Enumerable.Any(branches, t => System.Linq.Enumerable.Contains(BugStatuses.All, (string)t))) { throw new CommandError(qa.vg.Bi(), qa.vg.Kc()); }
            BugSettings before = bugs.settings;
            // The patch is merged onto the current settings: arrays in the patch replace whole
            // arrays, and null values leave the current value unchanged.
            JObject merged = JObject.FromObject(before, EvlatiaJson.Serializer);
            merged.Merge(patch, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace, MergeNullValueHandling = MergeNullValueHandling.Ignore });
            BugSettings settings;
            // A merged object that cannot be read back as BugSettings is reported with its message
            // clipped to 160 characters.
            try { settings = merged.ToObject<BugSettings>(EvlatiaJson.Serializer); }
            catch (Exception e) { throw new CommandError(qa.vg.Bi(), qa.vg.KD() + EvlatiaText.Clip(e.Message, 160)); }
            // An explicitly empty categories list is rejected; Normalize then returns any
            // remaining problems, which are joined into one error.
            if (settings.categories != null && settings.categories.Count == 0) { throw new CommandError(qa.vg.Bi(), qa.vg.Kd()); }
            List<string> problems = settings.Normalize();
            if (problems.Count > 0) { throw new CommandError(qa.vg.Bi(), string.Join(qa.vg.Cp(), problems.ToArray())); }
            RelayCommandWork work = relay.Current;
            // Changing the reward command is refused while a relay work item is active whose role
            // is not the one accepted here.
            if (settings.rewardCommand != before.rewardCommand && work != null && work.Role != qa.vg.KE())
            {
                throw new CommandError(qa.vg.Ke(), qa.vg.KF());
            }
            // The command is logged with its upload token redacted.
            LogCommand(RedactBugsConfigSet(qa.vg.Kf() + raw));
            // Settings are replaced and saved only after every check has passed.
            bugs.settings = settings;
            Save(DataFile.Bugs);
            return EvlatiaJson.Write(BugsConfigView());
        }


        // Hides the upload token inside a bug config-set command line for logging;
        // a payload that cannot be read hides the whole command.
        public static string RedactBugsConfigSet(string command)
        {
            // Text that lacks the command prefix, has no whitespace after it, or has an empty
            // payload is returned unchanged.
            if (command == null) { return null; }
            string trimmed = command.Trim();
            if (!trimmed.StartsWith(qa.vg.jj(), StringComparison.OrdinalIgnoreCase)) { return command; }
            string rest = trimmed.Substring(qa.vg.jj().Length);
            if (rest.Length > 0 && !char.IsWhiteSpace(rest[0])) { return command; }
            rest = rest.Trim();
            if (rest.Length == 0) { return command; }
            try
            {
                // The payload is base64url text holding a JSON object. A payload that is not an
                // object is replaced by a fixed text, as is any payload that fails to decode or
                // parse.
                var payload = EvlatiaJson.Parse(B64Url.DecodeText(rest)) as JObject;
                if (payload == null) { return qa.vg.KG(); }
                var token = payload[qa.vg.Ka()];
                // A missing or empty token leaves the command as it was. Otherwise the token is
                // replaced and the payload is re-encoded compactly behind a fixed prefix.
                if (token == null || (token.Type == JTokenType.String && ((string)token).Length == 0)) { return command; }
                payload[qa.vg.Ka()] = qa.vg.EO();
                return qa.vg.Kf() + B64Url.EncodeText(payload.ToString(Formatting.None));
            }
            catch (Exception) { return qa.vg.KG(); } // unparseable payload → whole command hidden
        }

        public SessionLog Sessions { get { return sessions; } }
        public bool SessionsLoaded { get { return sessionsLoaded; } }
        /// <summary>
        /// The session log lives in the same directory as the state data file.
        /// </summary>
        private string SessionsPath { get { return Path.Combine(Path.GetDirectoryName(store.PathOf(DataFile.State)), qa.vg.Kg()); } }

        // Writes the session log in the background, or inline when the writer is
        // synchronous. The parts are taken here, on the game thread.
        private void SaveSessions()
        {
            // Path and parts are captured before the write is handed off, so the background write
            // uses this moment's data.
            string path = SessionsPath;
            string[] parts = sessions.FileParts();
            (writer.Synchronous ? (Action<Action>)(w => w()) : RunInBackground)(delegate { WriteFile(path, () => SessionLog.FileJson(parts)); });
        }

        private void TrackSession(string steamId, long now, bool continuing)
        {
            // A failure in the session log only logs a warning, so it never stops the caller that
            // tracks a join or leave.
            try { sessions.Join(steamId, now, continuing); }
            catch (Exception e) { host.Warn(qa.vg.KH() + e.Message); }
        }

        private void EndSession(string steamId, long now)
        {
            try { sessions.Leave(steamId, now); }
            catch (Exception e) { host.Warn(qa.vg.KH() + e.Message); }
        }

        // Writes the session log at most once a minute while it has changes.
        private void WriteSessionsIfDue(long now)
        {
            // The time of the write is recorded before writing, so a failed write also waits a
            // full minute before the next attempt.
            if (!sessionsLoaded || !sessions.HasChanges || now - sessionsWrittenAt < 60L) { return; }
            sessionsWrittenAt = now;
            try { var parts = sessions.FileParts(); writer.Write(SessionsPath, delegate { return SessionLog.FileJson(parts); }); }
            catch (Exception e) { host.Warn(qa.vg.Kh() + e.Message); }
        }

        // Writes pending session changes right away.
        private void FlushSessions()
        {
            if (!sessionsLoaded || !sessions.HasChanges) { return; }
            // WriteNow writes at once instead of scheduling a write.
            try { writer.WriteNow(SessionsPath, SessionLog.FileJson(sessions.FileParts())); }
            catch (Exception e) { host.Warn(qa.vg.Kh() + e.Message); }
        }

        private string StaffCommand(string command, string[] args, long now)
        {
            if (command == qa.vg.KI())
            {
                // The team command takes no arguments. The history command's page size defaults to
                // 100 and is clamped to 1 to 200.
                if (args.Length > 0) { throw new CommandError(qa.vg.Bi(), qa.vg.KJ()); }
                return StaffTeam(now);
            }
            if (command == qa.vg.Ki())
            {
                string id = NormalizeSteamId(Arg(args, 0));
                int take = ParseInt(Arg(args, 1), qa.vg.GY(), 100, 1, 200);
                return PlayerHistory(id, take, now);
            }
            return null;
        }

        // The SteamId an audit entry is about: the player named in its source when
        // there is one, otherwise the actor.
        private static string SubjectOf(AuditRecord entry)
        {
            // The text after the fifth character of a matching source must be digits to count as
            // the subject; otherwise the actor is used, but only if it is a SteamId64.
            if (entry.source != null && entry.source.StartsWith(qa.vg.Kj(), StringComparison.Ordinal))
            {
                string sid = entry.source.Substring(5);
                if (EvlatiaText.IsDigits(sid, EvlatiaCore.PerPlayerListLimit)) { return sid; }
            }
            if (!EvlatiaText.IsSteamId64(entry.who)) { return null; }
            return entry.who;
        }


        // Team page: staff members and other actors with what they did in the window.
        private string StaffTeam(long now)
        {
            // Only audit entries from the last StaffWindowSec seconds are counted.
            long since = now - StaffWindowSec;

            var members = new List<StaffMemberDto>();
            var byId = new Dictionary<string, StaffMemberDto>();
            List<StaffUser> staff = null;
            if (StaffGame != null)
            {
                // A failure reading staff is logged and treated as an empty staff list.
                try { staff = StaffGame.ReadStaff(200); }
                catch (Exception e) { host.Warn(qa.vg.KK() + e.Message); }
            }
            foreach (var staffUser in staff ?? new List<StaffUser>())
            {
                // Null entries, ids that are not digits, duplicate ids, and anything beyond 200
                // members are skipped.
                if (staffUser == null || !EvlatiaText.IsDigits(staffUser.steamId, EvlatiaCore.PerPlayerListLimit) || byId.ContainsKey(staffUser.steamId) || members.Count >= 200) { continue; }
                var rec = players.Get(staffUser.steamId);
                var name = rec != null ? rec.LastName() : string.Empty;
                bool online = players.IsOnline(staffUser.steamId);
                // The known player name is preferred over the staff record's name. The role
                // becomes one of two values, and lastSeen is now for online members, else the
                // stored time if positive, else null.
                var entry = new StaffMemberDto
                {
                    steamId = staffUser.steamId,
                    name = EvlatiaText.Clip(name.Length > 0 ? name : (staffUser.name ?? string.Empty), 128),
                    role = staffUser.role == qa.vg.KE() ? qa.vg.KE() : qa.vg.Kk(),
                    online = online,
                    lastSeen = online ? now : (rec != null && rec.lastSeen > 0 ? rec.lastSeen : (long?)null),
                };
                members.Add(entry);
                byId[staffUser.steamId] = entry;
            }

            var actors = new Dictionary<string, StaffActorDto>();
            var log = audit.entries;
            // The audit log is walked from its end and stops at the first entry older than the
            // window, which relies on entries being stored in time order.
            for (int i = log.Count - 1; i >= 0; i--)
            {
                var e = log[i];
                if (e == null) { continue; }
                if (e.ts < since) { break; }
                string id = SubjectOf(e);
                StaffMemberDto member;
                if (id != null && byId.TryGetValue(id, out member))
                {
                    member.actions++;
                    if (!member.lastActionAt.HasValue || e.ts > member.lastActionAt.Value) { member.lastActionAt = e.ts; }
                }
                else
                {
                    string who = e.who ?? string.Empty;
                    string src = e.source ?? string.Empty;
                    // Actions not tied to a member are grouped by source and actor together, so
                    // one actor acting from two sources gives two rows.
                    string key = src + qa.vg.BS() + who;
                    StaffActorDto actor;
                    if (!actors.TryGetValue(key, out actor))
                    {
                        actor = new StaffActorDto { who = EvlatiaText.Clip(who, 64), source = EvlatiaText.Clip(src, 64), lastActionAt = e.ts };
                        if (src.StartsWith(qa.vg.gp(), StringComparison.Ordinal)) { actor.device = EvlatiaText.Clip(src.Substring(6), 64); }
                        actors[key] = actor;
                    }
                    actor.actions++;
                    if (e.ts > actor.lastActionAt) { actor.lastActionAt = e.ts; }
                }
            }
            // Online members come first; List.Sort is not stable, so order among members with the
            // same online state is not fixed.
            members.Sort((x, y) => y.online.CompareTo(x.online));
            // At most 100 actors are returned, ordered by action count and then by their latest
            // action.
            var topActors = actors.Values.OrderByDescending(a => a.actions).ThenByDescending(a => a.lastActionAt).Take(100).ToList();
            return EvlatiaJson.Write(new { since = since, members = members, actors = topActors });
        }

        // True when the command names the player: as a standalone number, or as the
        // target inside an encoded payload.
        private static bool Mentions(string text, string steamId)
        {
            if (string.IsNullOrEmpty(text)) { return false; }
            // Only the first occurrence is checked, and it must not touch digits on either side.
            // For id 123, the text x1234 fails on the right, and a later occurrence is not
            // searched.
            int at = text.IndexOf(steamId, StringComparison.Ordinal);
            if (at >= 0)
            {
                int after = at + steamId.Length;
                bool borderLeft = at == 0 || !char.IsDigit(text[at - 1]);
                bool borderRight = after >= text.Length || !char.IsDigit(text[after]);
                if (borderLeft && borderRight) { return true; }
            }
            if (text.StartsWith(qa.vg.KL(), StringComparison.Ordinal))
            {
                try
                {
                    // Decoding or parsing errors are swallowed, so an unreadable payload simply
                    // does not count as a mention.
                    var payload = EvlatiaJson.Parse(B64Url.DecodeText(text.Substring(qa.vg.KL().Length).Trim())) as JObject;
                    return payload != null && (string)payload[qa.vg.hV()] == steamId;
                }
                catch (Exception) { }
            }
            return false;
        }

        private string PlayerHistory(string steamId, int take, long now)
        {
            var items = new List<HistoryItemDto>();
            var spans = sessions.Of(steamId);
            bool onlineNow = players.IsOnline(steamId);
            if (spans != null)
            {
                // Only the newest span that has no leave time is marked online, and only while the
                // player is online now.
                for (int i = 0; i < spans.Count; i++)
                {
                    var s = spans[i];
                    var item = new HistoryItemDto { k = qa.vg.Kl(), at = s.join };
                    if (s.left > 0) { item.left = s.left; }
                    else if (onlineNow && i == spans.Count - 1) { item.online = true; }
                    items.Add(item);
                }
            }
            var rec = players.Get(steamId);
            if (rec != null)
            {
                foreach (var knownName in rec.names) { items.Add(new HistoryItemDto { k = qa.vg.Fd(), at = knownName.firstSeen, name = knownName.name }); }
                foreach (var note in rec.notes) { items.Add(new HistoryItemDto { k = qa.vg.jP(), at = note.ts, author = note.author ?? string.Empty, text = note.text ?? string.Empty }); }
            }
            // Newest encoded command naming the player; a mute recorded with it is
            // not listed a second time.
            long latestSelf = long.MinValue;
            foreach (var e in audit.entries)
            {
                // Entries starting with one particular prefix are skipped. For the encoded kind,
                // the newest timestamp is kept to match against the mute.
                if (e == null || !Mentions(e.command, steamId) || e.command.StartsWith(qa.vg.KM(), StringComparison.Ordinal)) { continue; }
                if (e.command.StartsWith(qa.vg.KL(), StringComparison.Ordinal)) { latestSelf = Math.Max(latestSelf, e.ts); }
                items.Add(new HistoryItemDto { k = qa.vg.Km(), at = e.ts, who = e.who ?? string.Empty, command = e.command, reason = e.reason ?? string.Empty, source = e.source ?? string.Empty });
            }
            var mute = chatMod != null ? chatMod.mutes.FirstOrDefault(x => string.Equals(x.steamId, steamId, StringComparison.OrdinalIgnoreCase)) : null;
            // A mute is shown only while active, meaning no expiry or an expiry after now. It is
            // hidden when within 5 of the newest encoded command: a mute at 1000 and a command at
            // 1003 differ by 3, so only the command is listed.
            if (mute != null && (!mute.expiresAt.HasValue || mute.expiresAt.Value > now))
            {
                if (Math.Abs(mute.ts - latestSelf) > 5) { items.Add(new HistoryItemDto { k = qa.vg.KN(), at = mute.ts, @by = mute.by ?? string.Empty, reason = mute.reason ?? string.Empty, expiresAt = mute.expiresAt }); }
            }
            foreach (var r in reports.reports)
            {
                // A report appears when the player is its target or its reporter; dir and the
                // other party follow that role, and the subject falls back to the message, clipped
                // to 200 characters.
                bool asTarget = r.targetId == steamId;
                bool asReporter = r.reporterId == steamId;
                if (!asTarget && !asReporter) { continue; }
                items.Add(new HistoryItemDto { k = qa.vg.bk(), at = r.ts, id = r.id, dir = asTarget ? qa.vg.Kn() : qa.vg.hr(), other = (asTarget ? r.reporterId : r.targetId) ?? string.Empty, otherName = (asTarget ? r.reporterName : r.targetName) ?? string.Empty, kind = r.kind ?? string.Empty, subject = EvlatiaText.Clip(!string.IsNullOrEmpty(r.subject) ? r.subject : (r.message ?? string.Empty), 200) });
            }
            List<BugRecord> reportsByPlayer;
            // Bug reports come from the per-player index kept by IndexRemove and related code, not
            // from a scan of all reports.
            if (bugIndex.TryGetValue(steamId, out reportsByPlayer))
            {
                foreach (var ticket in reportsByPlayer)
                {
                    var view = FillSummary(ticket, null);
                    items.Add(new HistoryItemDto { k = qa.vg.bV(), at = ticket.createdAt, id = ticket.id, category = view.category ?? string.Empty, status = view.status ?? string.Empty, preview = view.preview ?? string.Empty });
                }
            }
            foreach (var shopEntry in ShopHistory(steamId, 200))
            {
                items.Add(new HistoryItemDto { k = qa.vg.Ic(), at = shopEntry.at, entry = shopEntry });
            }
            // Newest first; items with the same time keep the order they were added in.
            var page = items.Select((item, n) => new { n, item })
                .OrderByDescending(x => x.item.at).ThenBy(x => x.n)
                .Select(x => x.item).ToList();
            // Every item is built and sorted before trimming. With 130 items and a take of 100,
            // the first 100 are returned and more is true.
            bool more = page.Count > take;
            if (more) { page.RemoveRange(take, page.Count - take); }
            return EvlatiaJson.Write(new { steamId = steamId, items = page, more = more });
        }
    }
}
