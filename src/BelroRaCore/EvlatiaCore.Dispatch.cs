/*
 * Routes text commands with string arguments to handlers and returns every answer as a JSON reply
 * string. It also holds the Steam profile and avatar lookups and the push-retry expiry that some
 * commands feed. ExecuteAs stores the caller identity in shared fields for one call. ExecuteSafe
 * turns thrown errors into JSON error replies and caps the reply size. DispatchAndWrite tries, in
 * order, the namespaced handler, the Try* handler groups, device relay commands, its own switch,
 * and finally map commands, before rejecting the name. Steam lookups run in the background:
 * SteamLookup queues a job and answers pending, and the job's completion is queued on steamDone so
 * ReceiveSteam can fill the cache later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oxide.Plugins.BelroRaCore
{
    public sealed partial class EvlatiaCore
    {
        /// <summary>
        /// Takes out every retry whose key is at or before now. It re-enqueues the retry on
        /// pushWorker only if a subscription with that endpoint still exists, so retries for
        /// endpoints that were unsubscribed meanwhile are dropped. The ToList snapshot lets the
        /// loop remove from retries while it walks the due entries.
        /// </summary>
        private void Expire(long now)
        {
            // Returns early so an empty retry set builds no query.
            if (retries.Count == 0) return;
            foreach (var due in retries.Where(r => r.Key <= now).ToList())
            {
                retries.Remove(due);
                if (push.subs.Any(s => s.endpoint == due.Value.Endpoint)) pushWorker.Enqueue(due.Value);
            }
        }

        /// <summary>
        /// Thin wrapper over Send that fixes the third and fourth arguments to false and null and
        /// passes count through. PushTest calls Send directly with true instead.
        /// </summary>
        private int SendToOne(PushPayload payload, string endpoint, int count)
        {
            return Send(payload, endpoint, false, null, count);
        }

        /// <summary>
        /// Both fields are optional: a missing field comes back null and is accepted. A present
        /// backendBase is replaced by its normalized form, and a present serverId must pass
        /// IsValidServerId. Any rejection throws a BadArgs CommandError, which ExecuteSafe turns
        /// into a JSON error.
        /// </summary>
        private static void ValidateIosFields(JObject body, out string backendBase, out string serverId)
        {
            backendBase = Optional(body, FieldNames.backendBase, null);
            if (backendBase != null)
            {
                string reason;
                // NormalizeBase signals rejection by returning null and explains why through
                // reason, which becomes the error message.
                if ((backendBase = IosPushPayload.NormalizeBase(backendBase, out reason)) == null)
                    throw new CommandError(CoreReplies.BadArgs, reason);
            }
            serverId = Optional(body, FieldNames.serverId, null);
            if (serverId != null && !IosPushPayload.IsValidServerId(serverId))
                throw new CommandError(CoreReplies.BadArgs, CoreReplies.BadServerId);
        }

        /// <summary>
        /// Runs a command with no caller identity, so both caller fields hold CoreTexts.Null during
        /// dispatch.
        /// </summary>
        public string Execute(string command, string[] args)
        {
            return ExecuteAs(command, args, CoreTexts.Null, CoreTexts.Null);
        }

        public string ExecuteAs(string command, string[] args, string who, string source)
        {
            // Null or empty values become CoreTexts.Null. Others are clipped to 64 characters for
            // who and 32 for source, and dispatch reads these fields, for example when it forwards
            // them to relay.Execute.
            callerWho = string.IsNullOrEmpty(who) ? CoreTexts.Null : EvlatiaText.Clip(who, 64);
            callerSource = string.IsNullOrEmpty(source) ? CoreTexts.Null : EvlatiaText.Clip(source, 32);
            // The finally block resets both fields even if ExecuteSafe throws, so one call's
            // identity never carries over to the next call.
            try
            {
                return ExecuteSafe(command, args);
            }
            finally
            {
                callerWho = CoreTexts.Null;
                callerSource = CoreTexts.Null;
            }
        }

        /// <summary>
        /// Every outcome becomes a string. A CommandError becomes a JSON error with its own code.
        /// Any other exception is logged and reported under the ShuttingDown code. Any reply,
        /// success or error, that exceeds the byte limit is swapped for a TooLarge error.
        /// </summary>
        private string ExecuteSafe(string command, string[] args)
        {
            string result;
            try
            {
                // Refuses all commands, including ping, once the core is inactive or unloaded.
                if (!Active || unloaded) throw new CommandError(CoreReplies.ShuttingDown, CoreReplies.NotLoaded);
                // A null command becomes an empty string and null args become an empty array, so
                // handlers can read args.Length and compare command without null checks.
                result = DispatchAndWrite(command ?? string.Empty, args ?? new string[0]);
            }
            catch (CommandError e)
            {
                // CommandError is the expected failure path. Its Code and Message go straight into
                // the reply and nothing is logged.
                result = EvlatiaJson.Error(e.Code, e.Message);
            }
            catch (Exception e)
            {
                // The log gets the full exception text, but the reply carries only the type name
                // and message, clipped to 200 characters.
                host.Warn(CoreTexts.DispatchFailed + command + CoreTexts.DispatchFailedSep + e);
                result = EvlatiaJson.Error(CoreReplies.ShuttingDown, EvlatiaText.Clip(e.GetType().Name + CoreTexts.NameMessageSep + e.Message, 200));
            }
            // The limit is counted in UTF-8 bytes, not characters. For example, a reply of 1000
            // characters that each take 3 bytes counts as 3000 bytes.
            if (Encoding.UTF8.GetByteCount(result) > EvlatiaInfo.MaxReplyBytes)
                result = EvlatiaJson.Error(CoreReplies.TooLarge, CoreReplies.ResponseTooLarge);
            return result;
        }

        /// <summary>
        /// host.Now is read once, so every handler in one call sees the same time. The first
        /// handler group that returns non-null wins, so a command name claimed by an earlier group
        /// hides any later handler with that name.
        /// </summary>
        private string DispatchAndWrite(string command, string[] args)
        {
            long now = host.Now;
            string result;
            // The ordinal, case-sensitive prefix match sends namespaced commands straight to
            // ExecuteRustV2, past every other group and past the map fallback.
            if (command.StartsWith(Vocab.NamespacePrefix, StringComparison.Ordinal))
            {
                // The empty bodies in the else-if chain are deliberate. When a Try group returns a
                // reply, control skips the switch and reaches the result check after it. A command
                // listed in DeviceCommands is handed to the relay together with the stored caller
                // identity.
                return ExecuteRustV2(command, args, now);
            }
            else if ((result = TryCore(command, args, now)) != null) { }
            else if ((result = TryChatMod(command, args, now)) != null) { }
            else if ((result = TryWorld(command, args, now)) != null) { }
            else if ((result = TryBugs(command, args, now)) != null) { }
            else if ((result = TryStaff(command, args, now)) != null) { }
            else if ((result = TryReadModel(command, args, now)) != null) { }
            else if ((result = TryPush(command, args, now)) != null) { }
            else if (Array.IndexOf(DeviceCommands, command) >= 0) return relay.Execute(command, args, callerWho, callerSource);
            else switch (command)
            {
            // The switch runs only when every Try group returned null and the command is not a
            // device command, so result is still null here. A case that breaks, or a name with no
            // case, falls through to the map check.
            case CoreCommands.Ping:
                // Framework falls back to CoreTexts.Unknown when the host reports null. seq is the
                // last event sequence and epoch comes from state.
                return EvlatiaJson.Write(new { pong = ReleaseInfo.BelroRa, protocol = EvlatiaInfo.Protocol, framework = host.Framework ?? CoreTexts.Unknown, seq = events.LastSeq, epoch = state.epoch });
            case CoreCommands.Status:
                // vapidConfigured is a count of subscriptions with the flag set, not a boolean.
                // pending is computed against this call's now.
                return EvlatiaJson.Write(new
                {
                    version = ReleaseInfo.BelroRa,
                    lastSeq = events.LastSeq,
                    unread = reports.Unread,
                    watched = players.WatchedCount,
                    subscriptions = push.subs.Count,
                    pending = PendingCount(now),
                    started = startedAt,
                    vapidConfigured = push.subs.Count(s => s.vapidConfigured)
                });
            case CoreCommands.Diag:
                // Exactly one argument equal to Reset clears the counters. Any other non-empty
                // argument list is rejected, and no arguments returns the snapshot.
                if (args.Length == 1 && args[0] == CoreCommands.Reset)
                {
                    EvlatiaPerf.Reset();
                    return EvlatiaJson.Write(new { success = true });
                }
                if (args.Length != 0) throw new CommandError(CoreReplies.BadArgs, CoreReplies.DiagArgs);
                return EvlatiaJson.Write(EvlatiaPerf.Snapshot());
            case CoreCommands.Events:
                {
                    long since = Long(Optional(args, 0), FieldNames.since);
                    // limit defaults to 200 and must lie within 1 to 2000. The fixed third
                    // argument is passed through to events.Since unchanged.
                    int limit = Int(Optional(args, 1), FieldNames.limit, 200, 1, 2000);
                    return events.Since(since, limit, 261120);
                }
            case CoreCommands.Reports:
                {
                    int limit = Int(Optional(args, 0), FieldNames.limit, DefaultBatchSize, 1, 500);
                    // before defaults to int.MaxValue, so the first page includes every id. Paging
                    // works by sending the smallest id of the last page: with ids 1 to 10 and
                    // limit 3, the first page is 10, 9, 8, and before=8 then gives 7, 6, 5.
                    int before = Int(Optional(args, 1), FieldNames.before, int.MaxValue, 1, int.MaxValue);
                    var page = reports.reports.Where(r => r.id < before).OrderByDescending(r => r.id).Take(limit).Select(r => r).ToList();
                    return EvlatiaJson.Write(new { reports = page, unread = reports.Unread });
                }
            case CoreCommands.ReportsWhere:
                {
                    // Walks the list backwards from its last element and skips reports with no
                    // location. It stops once limit points are collected, and the initial capacity
                    // never exceeds the number of reports.
                    int limit = Int(Optional(args, 0), FieldNames.limit, 100, 1, 500);
                    var points = new List<ReportWhereDto>(Math.Min(limit, reports.reports.Count));
                    for (int i = reports.reports.Count - 1; i >= 0 && points.Count < limit; i--)
                    {
                        ReportRecord report = reports.reports[i];
                        // A null g is written as an empty string, so clients always receive a
                        // string field.
                        if (report.at != null) points.Add(new ReportWhereDto { id = report.id, x = report.at.x, z = report.at.z, g = report.at.g ?? string.Empty });
                    }
                    return EvlatiaJson.Write(new { points });
                }
            case CoreCommands.PlayerInfo:
                {
                    string id = PlayerId(Optional(args, 0));
                    PlayerInfoReply info = players.Info(id, now);
                    // Info returns null for an unknown player, which becomes NotFound with the id
                    // appended.
                    if (info == null) throw new CommandError(CoreReplies.NotFound, CoreReplies.NoPlayer + id);
                    return EvlatiaJson.Write(info);
                }
            case CoreCommands.PlayerSearch:
                {
                    // The query arrives base64-encoded and is trimmed after decoding. An
                    // all-whitespace query is rejected, and the search term is clipped to 64
                    // characters with 25 passed as the result cap.
                    string query = DecodeBase64Arg(Required(args, 0, FieldNames.query), FieldNames.query).Trim();
                    if (query.Length == 0) throw new CommandError(CoreReplies.BadArgs, CoreReplies.EmptyQuery);
                    return EvlatiaJson.Write(new { players = players.Search(EvlatiaText.Clip(query, 64), 25) });
                }
            case CoreCommands.PlayersRecent:
                {
                    int limit = Int(Optional(args, 0), FieldNames.limit, 100, 1, 500);
                    return EvlatiaJson.Write(new { players = players.Recent(limit) });
                }
            case CoreCommands.SteamIntel:
                {
                    string steamId = Optional(args, 0);
                    // The id is validated before any cache or rate-limit work. SteamLookup may
                    // return a bare reply constant instead of JSON.
                    if (!EvlatiaText.IsSteamId64(steamId)) throw new CommandError(CoreReplies.BadArgs, CoreReplies.BadSteamId);
                    return SteamLookup(steamId, now);
                }
            case CoreCommands.SteamAvatars:
                // The single argument is a base64 JSON array of ids, checked and de-duplicated by
                // ParseSteamIdList.
                return SteamAvatars(ParseSteamIdList(Required(args, 0, Vocab.AnyPlayerId)), now);
            case CoreCommands.WatchList:
                return EvlatiaJson.Write(new { watchList = players.WatchList() });
            case CoreCommands.Audit:
                {
                    int limit = Int(Optional(args, 0), FieldNames.limit, 100, 1, 1000);
                    // Keeps the last limit entries. With 250 entries and limit 100, skip is 150
                    // and entries 150 to 249 are returned; with 40 entries skip is 0 and all 40
                    // are returned.
                    int skip = Math.Max(0, audit.entries.Count - limit);
                    return EvlatiaJson.Write(new { entries = audit.entries.Skip(skip).ToList() });
                }
            case CoreCommands.Cfg:
                // Config is serialized unindented and returned directly, not through
                // EvlatiaJson.Write.
                return config.ToWire().ToString(Formatting.None);
            case CoreCommands.VapidPub:
                return EvlatiaJson.Write(new { publicKey = vapid.PublicKeyB64 });
            case CoreCommands.ReportDismiss:
                // count is required and must lie within 0 to 100000, so the default of 0 only
                // fills the parameter.
                return ReportDismiss(Int(Required(args, 0, FieldNames.count), FieldNames.count, 0, 0, 100000), Optional(args, 1), now);
            case CoreCommands.ReportMarkRead:
                {
                    string target = Required(args, 0, Vocab.AnyReportId);
                    // The literal All marks every report read. Any other value must parse as an id
                    // of at least 1, and the Reports file is persisted even when nothing changed.
                    if (target == CoreReplies.All)
                    {
                        foreach (var report in reports.reports) report.read = true;
                    }
                    else
                    {
                        var report = reports.Find(Int(target, Vocab.AnyReportId, 0, 1, int.MaxValue));
                        if (report == null) throw new CommandError(CoreReplies.NotFound, CoreReplies.NoReport + target);
                        report.read = true;
                    }
                    Persist(DataFile.Reports);
                    return EvlatiaJson.Write(new { success = true, unread = reports.Unread });
                }
            case CoreCommands.ReportSetKind:
                {
                    // The new kind must appear in ReportKinds, and the error lists the allowed
                    // values.
                    int id = Int(Required(args, 0, Vocab.AnyReportId), Vocab.AnyReportId, 0, 1, int.MaxValue);
                    string kind = Required(args, 1, Vocab.Kind);
                    if (Array.IndexOf(ReportKinds, kind) < 0) throw new CommandError(CoreReplies.BadArgs, CoreReplies.BadKind + string.Join(CoreTexts.ListSep, ReportKinds));
                    ReportRecord report = reports.Find(id);
                    if (report == null) throw new CommandError(CoreReplies.NotFound, CoreReplies.NoReport + id);
                    // filedKind keeps the kind the report was filed with and is set only on the
                    // first real change. Changing A to B and then to C leaves filedKind at A.
                    // Setting the same kind again skips the persist.
                    if (report.kind != kind)
                    {
                        if (report.filedKind == null) report.filedKind = report.kind;
                        report.kind = kind;
                        Persist(DataFile.Reports);
                    }
                    // When the kind was never changed, filedKind is reported as the current kind
                    // rather than null.
                    return EvlatiaJson.Write(new { success = true, id = report.id, kind = report.kind, filedKind = report.filedKind ?? report.kind });
                }
            case CoreCommands.ReportReply:
                {
                    int id = Int(Required(args, 0, Vocab.AnyReportId), Vocab.AnyReportId, 0, 1, int.MaxValue);
                    // After base64 decoding and trimming, the text must be 1 to 500 characters
                    // long.
                    string text = DecodeBase64Arg(Required(args, 1, CoreReplies.Text), CoreReplies.Text).Trim();
                    if (text.Length == 0) throw new CommandError(CoreReplies.BadArgs, CoreReplies.EmptyReply);
                    if (text.Length > 500) throw new CommandError(CoreReplies.TooLarge, CoreReplies.ReplyTooLong);
                    ReportRecord report = reports.Find(id);
                    if (report == null) throw new CommandError(CoreReplies.NotFound, CoreReplies.NoReport + id);
                    // The reply is stored, the report marked read, and the file persisted before
                    // chat delivery is tried, so the reply is kept whether or not delivery
                    // succeeds.
                    report.replies.Add(new ReplyRecord { ts = now, text = text });
                    report.read = true;
                    Persist(DataFile.Reports);
                    // delivered in the response tells the caller whether the reply reached the
                    // reporter now or was queued as a pending message.
                    bool delivered = host.SendChat(report.reporterId, FormatReply(text));
                    if (!delivered)
                    {
                        // An undelivered reply is queued on the reporter; once the queue passes
                        // PerPlayerListLimit the oldest message is dropped first.
                        PlayerRecord reporter = players.GetOrCreate(report.reporterId);
                        // GetOrCreate ensures a reporter with no player record still gets the
                        // queued message.
                        reporter.pending.Add(new PendingMessage { ts = now, reportId = id, text = text });
                        if (reporter.pending.Count > PerPlayerListLimit) reporter.pending.RemoveAt(0);
                        Persist(DataFile.Players);
                    }
                    return EvlatiaJson.Write(new { success = true, reportId = id, delivered });
                }
            case CoreCommands.Note:
                {
                    string steamId = PlayerId(Optional(args, 0));
                    // After trimming, author must be 1 to 64 characters and text 1 to 2000.
                    string author = DecodeBase64Arg(Required(args, 1, CoreReplies.Author), CoreReplies.Author).Trim();
                    string text = DecodeBase64Arg(Required(args, 2, CoreReplies.Body), CoreReplies.Body).Trim();
                    if (author.Length == 0 || text.Length == 0) throw new CommandError(CoreReplies.BadArgs, CoreReplies.EmptyNote);
                    if (author.Length > 64) throw new CommandError(CoreReplies.TooLarge, CoreReplies.AuthorTooLong);
                    if (text.Length > 2000) throw new CommandError(CoreReplies.TooLarge, CoreReplies.NoteTooLong);
                    PlayerRecord player = players.GetOrCreate(steamId);
                    // Adding stops at PlayerBook.MaxNotes. Reaching the limit is reported as
                    // TooLarge with the limit in the message.
                    if (player.notes.Count >= PlayerBook.MaxNotes) throw new CommandError(CoreReplies.TooLarge, CoreReplies.LimitPrefix + PlayerBook.MaxNotes + CoreReplies.NotesSuffix);
                    // The id comes from the player's counter, which is then incremented, so this
                    // path does not hand out a deleted note's id again.
                    var note = new NoteRecord { id = player.nextNoteId++, ts = now, author = author, text = text };
                    player.notes.Add(note);
                    Persist(DataFile.Players);
                    return EvlatiaJson.Write(new { success = true, note });
                }
            case CoreCommands.NoteDel:
                {
                    string steamId = PlayerId(Optional(args, 0));
                    int noteId = Int(Required(args, 1, CoreReplies.Note), CoreReplies.Note, 0, 1, int.MaxValue);
                    // Get is used instead of GetOrCreate, so deleting on an unknown player creates
                    // no record. An unknown player and a missing note both end in NotFound.
                    PlayerRecord player = players.Get(steamId);
                    if (player == null || player.notes.RemoveAll(n => n.id == noteId) == 0)
                        throw new CommandError(CoreReplies.NotFound, CoreReplies.NoNote + noteId + CoreTexts.ForPlayer + steamId);
                    // The player book is told the record changed before the Players file is
                    // persisted.
                    players.Changed(steamId);
                    Persist(DataFile.Players);
                    return EvlatiaJson.Write(new { success = true });
                }
            case CoreCommands.Flag:
                {
                    string steamId = PlayerId(Optional(args, 0));
                    // Flags are lowercased before the pattern check, so Foo and foo name the same
                    // flag.
                    string flag = Required(args, 1, CoreReplies.Flag).ToLowerInvariant();
                    if (!FlagPattern.IsMatch(flag)) throw new CommandError(CoreReplies.BadArgs, CoreReplies.BadFlag);
                    bool enabled = Bool(Required(args, 2, CoreTexts.TrueOrFalse));
                    PlayerRecord player = players.GetOrCreate(steamId);
                    // The size limit is checked only when a new flag would actually be added.
                    // Adding a flag that exists or removing one that doesn't changes nothing but
                    // still persists and returns the full list.
                    if (enabled && !player.flags.Contains(flag))
                    {
                        if (player.flags.Count >= PerPlayerListLimit) throw new CommandError(CoreReplies.TooLarge, CoreReplies.LimitPrefix + PerPlayerListLimit + CoreReplies.FlagsSuffix);
                        player.flags.Add(flag);
                    }
                    if (!enabled) player.flags.Remove(flag);
                    Persist(DataFile.Players);
                    return EvlatiaJson.Write(new { success = true, flags = player.flags });
                }
            case CoreCommands.Tag:
                {
                    string steamId = PlayerId(Optional(args, 0));
                    bool watched = Bool(Required(args, 1, CoreTexts.TrueOrFalse));
                    // Creates the player record if needed, so an unknown id can be tagged.
                    players.GetOrCreate(steamId).watched = watched;
                    Persist(DataFile.Players);
                    return EvlatiaJson.Write(new { success = true, watched });
                }
            case CoreCommands.CfgApply:
                {
                    JObject payload = JsonObjectArg(Required(args, 0, FieldNames.payload));
                    string name = Optional(payload, FieldNames.name, null), bundleId = Optional(payload, FieldNames.bundleId, null), deviceName = Optional(payload, FieldNames.deviceName, string.Empty);
                    string model = Optional(payload, FieldNames.model, CoreTexts.UnknownModel);
                    // Inside a relay command, the relay's device name and device id replace the
                    // payload's name and model. The prefixed model must still fit the 32-character
                    // limit below.
                    RelayCommandWork relayWork = relay.Current;
                    if (relayWork != null)
                    {
                        name = relayWork.DeviceName;
                        model = CoreTexts.RemoteRelayPrefix + relayWork.DeviceId;
                    }
                    if (string.IsNullOrEmpty(name) || name.Length > 64) throw new CommandError(CoreReplies.BadArgs, CoreReplies.BadName);
                    if (string.IsNullOrEmpty(bundleId) || bundleId.Length > 512) throw new CommandError(CoreReplies.BadArgs, CoreReplies.BadBundleId);
                    if (deviceName.Length > 512) throw new CommandError(CoreReplies.BadArgs, CoreReplies.BadDeviceName);
                    if (model.Length > 32) throw new CommandError(CoreReplies.BadArgs, CoreReplies.BadModel);
                    // bundleId passes through RedactConfigSet and then RedactBugsConfigSet before
                    // Audit stores it. The stored record is echoed back.
                    var record = Audit(name, RedactBugsConfigSet(RedactConfigSet(bundleId)), deviceName, model, null);
                    return EvlatiaJson.Write(new { success = true, config = record });
                }
            case CoreCommands.CfgPush:
                return ConfigPush(JsonObjectArg(Required(args, 0, FieldNames.payload)));
            case CoreCommands.PlayerNearby:
                return PlayersNearby(JsonObjectArg(Required(args, 0, FieldNames.payload)), now);
            case CoreCommands.PushUnsub:
                {
                    // The endpoint arrives base64-encoded and must match a subscription exactly.
                    // Only the first match is removed.
                    var endpoint = DecodeBase64Arg(Required(args, 0, FieldNames.endpoint), FieldNames.endpoint);
                    var removed = push.subs.FirstOrDefault(s => s.endpoint == endpoint);
                    if (removed != null)
                    {
                        push.subs.Remove(removed);
                        Persist(DataFile.Push);
                        // The audit entry records the clipped label and only the endpoint's
                        // hostname.
                        Audit(EvlatiaText.Clip(removed.label, 64), CoreTexts.SubscriptionUnsubscribed + Hostname(endpoint), string.Empty, CoreTexts.PushSource, null);
                    }
                    // An unknown endpoint still returns success, with removed false.
                    return EvlatiaJson.Write(new { success = true, removed = removed != null });
                }
            case CoreCommands.PushTest:
                {
                    // The endpoint argument is optional. A given endpoint must belong to an
                    // existing subscription, and with no argument Send receives a null endpoint.
                    var endpoint = args.Length != 0 ? DecodeBase64Arg(args[0], FieldNames.endpoint) : null;
                    if (endpoint != null && !push.subs.Any(s => s.endpoint == endpoint))
                        throw new CommandError(CoreReplies.NotFound, CoreReplies.SubNotFound);
                    var serverName = host.ServerName;
                    var testPayload = new PushPayload
                    {
                        v = 1,
                        seq = events.LastSeq,
                        kind = CoreReplies.PayloadKindPush,
                        title = CoreTexts.PushTitle,
                        body = CoreTexts.PushBodyPrefix + (string.IsNullOrEmpty(serverName) ? CoreTexts.Unnamed : EvlatiaText.Clip(serverName, 64)) + CoreTexts.PushBodySuffix,
                        url = CoreCommands.WebPath,
                        server = EvlatiaText.Clip(serverName, 64)
                    };
                    return EvlatiaJson.Write(new { success = true, sent = Send(testPayload, endpoint, true, null, 1) });
                }
            case CoreCommands.Debug:
                // With debugging off, the break leaves the switch with result null. The command
                // then falls through to the map check and is rejected like any unknown name.
                if (!debugEnabled) break;
                {
                    string reporter = PlayerId(Optional(args, 0)), target = PlayerId(Optional(args, 1)), text = DecodeBase64Arg(Required(args, 2, CoreReplies.Text), CoreReplies.Text);
                    var reporterRecord = players.Get(reporter);
                    var targetRecord = players.Get(target);
                    // The reporter name falls back to a default text, but the target name falls
                    // back to the target id itself.
                    string reporterName = reporterRecord != null && reporterRecord.LastName().Length > 0 ? reporterRecord.LastName() : CoreTexts.DefaultPlayerName;
                    string targetName = targetRecord != null && targetRecord.LastName().Length > 0 ? targetRecord.LastName() : target;
                    int debugReportId = HandleReport(reporter, reporterName, target, targetName, CoreTexts.DebugReportSubject, text, CoreTexts.DebugReportKind, null);
                    return EvlatiaJson.Write(new { success = true, reportId = debugReportId });
                }
            case CoreCommands.DebugBug:
                if (!debugEnabled) break;
                {
                    string reporter = ReporterId(Optional(args, 0)), text = DecodeBase64Arg(Required(args, 1, CoreReplies.Body), CoreReplies.Body);
                    var reporterRecord = players.Get(reporter);
                    string reporterName = reporterRecord != null && reporterRecord.LastName().Length > 0 ? reporterRecord.LastName() : CoreTexts.DebugBugFallbackName;
                    BugSettings settings = bugs.settings;
                    int bugId;
                    // The debug bug is filed under the last configured category. A non-null string
                    // from BugSubmit is an error message and becomes BadArgs.
                    string error = BugSubmit(reporter, reporterName, settings.categories[settings.categories.Count - 1], text, true, false, 0, 0, out bugId);
                    if (error != null) throw new CommandError(CoreReplies.BadArgs, error);
                    return EvlatiaJson.Write(new { success = true, reportId = bugId });
                }
            case CoreCommands.DebugChat:
                if (!debugEnabled) break;
                {
                    var steamId = PlayerId(Optional(args, 0));
                    string text = DecodeBase64Arg(Required(args, 1, Vocab.AnyChatMessage), Vocab.AnyChatMessage);
                    string name = DecodeBase64Arg(Required(args, 2, CoreReplies.Text), CoreReplies.Text);
                    // The value HandleChat returns is reported to the caller as ts.
                    return EvlatiaJson.Write(new { success = true, ts = HandleChat(steamId, name, 0, text, null) });
                }
            }
            // Replies from the Try groups arrive here through the empty else-if bodies.
            if (result != null) return result;
            // Map commands are the last fallback, so any earlier handler with the same name takes
            // precedence.
            if (EvlatiaMap.IsCommand(command)) return Map.Execute(command, args, now);
            throw new CommandError(CoreReplies.BadArgs, CoreReplies.UnknownCommand + command);
        }

        /// <summary>
        /// Checks run in this order: no API key gives NoSteamApiKey, and an unexpired cache entry
        /// gives a cached success or cached error. A lookup already in flight for under 120 gives
        /// Pending. Past the rate limit gives RateLimited. Otherwise a job is queued and Pending
        /// returned, and the caller polls again.
        /// </summary>
        private string SteamLookup(string steamId, long now)
        {
            var key = config.steamApiKey;
            if (string.IsNullOrEmpty(key)) return CoreReplies.NoSteamApiKey;
            SteamCacheEntry entry;
            if (steam.entries.TryGetValue(steamId, out entry) && entry.expiresAt > now)
            {
                if (entry.status == CoreReplies.Ok) return EvlatiaJson.Write(new { cached = CoreReplies.Ok, at = entry.fetchedAt, intel = entry.intel });
                return EvlatiaJson.Write(new { cached = CoreReplies.Error, error = entry.detail ?? CoreReplies.SteamLookupFailed });
            }
            long lookupStartedAt;
            // An in-flight mark older than 120 in host.Now units is treated as stale, so a new job
            // may start for that id.
            if (steamInFlight.TryGetValue(steamId, out lookupStartedAt) && now - lookupStartedAt < 120) return CoreReplies.Pending;
            while (steamStarts.Count > 0 && now - steamStarts.Peek() >= 3600) steamStarts.Dequeue();
            // Starts older than 3600 are dequeued first, so the queue holds only starts inside
            // that sliding window. After 200 starts within it, lookups return RateLimited until
            // the oldest start ages out.
            if (steamStarts.Count >= 200) return CoreReplies.RateLimited;
            steamStarts.Enqueue(now);
            steamInFlight[steamId] = now;
            // The start is recorded and the id marked in flight before queuing, so a repeat
            // request does not queue a second job. Done only enqueues a closure on steamDone, and
            // ReceiveSteam runs when that queue is processed, using the key captured at queue
            // time.
            steamWorker.Enqueue(new SteamJob
            {
                SteamId = steamId,
                ApiKey = key,
                Done = r => steamDone.Enqueue(() => ReceiveSteam(r, key))
            });
            return CoreReplies.Pending;
        }

        /// <summary>
        /// A null result or id is ignored, so that id's in-flight mark stays until the 120 window
        /// lets a new lookup start. A success is cached for SteamOkTtlSec and also refreshes the
        /// avatar cache.
        /// </summary>
        private void ReceiveSteam(SteamResult result, string apiKey)
        {
            if (result == null || result.SteamId == null) return;
            steamInFlight.Remove(result.SteamId);
            long at = host.Now;
            if (result.Intel != null)
            {
                steam.entries[result.SteamId] = new SteamCacheEntry { status = CoreReplies.Ok, fetchedAt = at, expiresAt = at + EvlatiaCore.SteamOkTtlSec, intel = result.Intel };
                avatars.Learn(result.SteamId, result.Intel.avatar, at); // a whole profile is also a fresh avatar
            }
            else
            {
                // The error text goes through SteamApi.Redact with the key and is clipped to 200
                // characters before it is stored and logged.
                string detail = EvlatiaText.Clip(SteamApi.Redact(result.Error ?? CoreReplies.SteamLookupFailed, apiKey), 200);
                // A failure is cached for 600, so repeat requests get the cached error instead of
                // a new job until then.
                steam.entries[result.SteamId] = new SteamCacheEntry { status = CoreReplies.Error, fetchedAt = at, expiresAt = at + 600, detail = detail }; // failure backoff
                host.Warn(CoreTexts.SteamLookupFailed + result.SteamId + CoreTexts.DispatchFailedSep + detail);
            }
            // Prunes only once the cache exceeds SteamFile.MaxEntries, and persists after every
            // result.
            if (steam.entries.Count > SteamFile.MaxEntries) steam.Prune(at);
            Persist(DataFile.Steam);
        }

        /// <summary>
        /// A cached avatar goes into the map. Otherwise Request is asked, and only ids for which it
        /// returns true are listed as pending, so an id where it returns false appears in neither
        /// list.
        /// </summary>
        private string SteamAvatars(List<string> ids, long now)
        {
            var avatarMap = new Dictionary<string, AvatarDto>();
            var pending = new List<string>();
            foreach (string id in ids)
            {
                AvatarEntry avatar = avatars.Get(id, now);
                if (avatar != null) avatarMap[id] = new AvatarDto { url = avatar.url, fetchedAt = avatar.fetchedAt };
                else if (avatar == null && avatars.Request(id, now)) pending.Add(id);
            }
            return EvlatiaJson.Write(new { avatars = avatarMap, pending = pending });
        }

        /// <summary>
        /// The raw argument is limited to 8192 characters before decoding. The decoded text must be
        /// a JSON array of 1 to 100 valid ids, and every failure, including a JSON parse error,
        /// gives the same ExpectedSteamIdArray reply.
        /// </summary>
        private static List<string> ParseSteamIdList(string json)
        {
            if (json.Length > 8192) throw new CommandError(CoreReplies.TooLarge, CoreReplies.TooManySteamIds);
            var text = DecodeBase64Arg(json, Vocab.AnyPlayerId);
            JToken token;
            try { token = EvlatiaJson.Parse(text); }
            catch (JsonException) { throw new CommandError(CoreReplies.BadArgs, CoreReplies.ExpectedSteamIdArray); }
            var idArray = token as JArray;
            if (idArray == null || idArray.Count == 0 || idArray.Count > 100) throw new CommandError(CoreReplies.BadArgs, CoreReplies.ExpectedSteamIdArray);
            var ids = new List<string>();
            foreach (var item in idArray)
            {
                // Only string tokens are read as ids. Any other token type becomes null before
                // validation.
                var id = item.Type == JTokenType.String ? (string)item : null;
                if (!EvlatiaText.IsSteamId64(id)) throw new CommandError(CoreReplies.BadArgs, CoreReplies.ExpectedSteamIdArray);
                // Duplicates are dropped and first-seen order is kept, so an array naming the same
                // id twice yields one entry.
                if (!ids.Contains(id)) ids.Add(id);
            }
            return ids;
        }
    }
}
