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
        private void Expire(long now)
        {
            if (retries.Count == 0) return;
            // ToList takes a copy of the due entries before removal, so the loop never changes the
            // collection it is walking.
            foreach (var due in retries.Where(r => r.Key <= now).ToList())
            {
                retries.Remove(due);
                // A due retry is queued again only while its endpoint is still subscribed; retries
                // for removed endpoints are just dropped.
                if (push.subs.Any(s => s.endpoint == due.Value.Endpoint)) pushWorker.Enqueue(due.Value);
            }
        }

        private int SendToOne(PushPayload payload, string endpoint, int attempt)
        {
            return Send(payload, endpoint, false, null, attempt);
        }

        private static void ValidateIosFields(JObject o, out string backendBase, out string serverId)
        {
            backendBase = Optional(o, F.backendBase, null);
            // A missing backendBase is allowed; when one is given it is replaced by its normalized
            // form, or rejected with the reason from normalization.
            if (backendBase != null)
            {
                string reason;
                if ((backendBase = IosPushPayload.NormalizeBase(backendBase, out reason)) == null)
                    throw new CommandError(E.BadArgs, reason);
            }
            serverId = Optional(o, F.serverId, null);
            if (serverId != null && !IosPushPayload.IsValidServerId(serverId))
                throw new CommandError(E.BadArgs, E.BadServerId);
        }

        public string Execute(string command, string[] args)
        {
            return ExecuteAs(command, args, K.Null, K.Null);
        }

        public string ExecuteAs(string command, string[] args, string who, string source)
        {
            // Caller identity lives in instance fields for the length of one command, so commands
            // must run one at a time; the finally block resets them even when dispatch throws, so
            // one caller's name never carries over to the next command.
            callerWho = string.IsNullOrEmpty(who) ? K.Null : EvlatiaText.Clip(who, 64);
            callerSource = string.IsNullOrEmpty(source) ? K.Null : EvlatiaText.Clip(source, 32);
            try
            {
                return ExecuteSafe(command, args);
            }
            finally
            {
                callerWho = K.Null;
                callerSource = K.Null;
            }
        }

        private string ExecuteSafe(string command, string[] args)
        {
            string result;
            try
            {
                // Once the plugin is inactive or unloaded, every command, pings included, fails
                // with ShuttingDown before any state is touched.
                if (!Active || unloaded) throw new CommandError(E.ShuttingDown, E.NotLoaded);
                // Null command and args become empty values here, so the dispatch code below never
                // has to check for null.
                result = DispatchAndWrite(command ?? string.Empty, args ?? new string[0]);
            }
            catch (CommandError e)
            {
                result = EvlatiaJson.Error(e.Code, e.Message);
            }
            catch (Exception e)
            {
                host.Warn(K.DispatchFailed + command + K.DispatchFailedSep + e);
                // Unexpected exceptions are logged in full but reach the caller only as type name
                // and message clipped to 200 chars, under the ShuttingDown code.
                result = EvlatiaJson.Error(E.ShuttingDown, EvlatiaText.Clip(e.GetType().Name + K.NameMessageSep + e.Message, 200));
            }
            // Replies over 256 KiB (262144 bytes, counted as UTF-8 and not as chars) are swapped
            // for a TooLarge error, so no caller ever gets a body past that cap, whether the
            // command succeeded or failed.
            if (Encoding.UTF8.GetByteCount(result) > 262144)
                result = EvlatiaJson.Error(E.TooLarge, E.ResponseTooLarge);
            return result;
        }

        private string DispatchAndWrite(string command, string[] args)
        {
            long now = host.Now;
            string result;
            // Commands with the namespace prefix go straight to the V2 handler and skip all groups
            // below, so a prefixed name can never reach a core command.
            if (command.StartsWith(Vocab.NamespacePrefix, StringComparison.Ordinal))
            {
                return ExecuteRustV2(command, args, now);
            }
            else if ((result = TryCore(command, args, now)) != null) { }
            else if ((result = TryPlayers(command, args, now)) != null) { }
            else if ((result = TryMap(command, args, now)) != null) { }
            else if ((result = TryReports(command, args, now)) != null) { }
            else if ((result = TrySteam(command, args, now)) != null) { }
            else if ((result = TryReadModel(command, args, now)) != null) { }
            else if ((result = TryPush(command, args, now)) != null) { }
            else if (Array.IndexOf(DeviceCommands, command) >= 0) return relay.Execute(command, args, callerWho, callerSource);
            else switch (command)
            {
            case C.Ping:
                return EvlatiaJson.Write(new { pong = R.BelroRa, protocol = 1, framework = host.Framework ?? K.Unknown, seq = events.LastSeq, epoch = state.epoch });
            case C.Status:
                return EvlatiaJson.Write(new
                {
                    version = R.BelroRa,
                    lastSeq = events.LastSeq,
                    unread = reports.Unread,
                    watched = players.WatchedCount,
                    subscriptions = push.subs.Count,
                    pending = PendingCount(now),
                    started = startedAt,
                    vapidConfigured = push.subs.Count(s => s.vapidConfigured)
                });
            case C.Diag:
                if (args.Length == 1 && args[0] == C.Reset)
                {
                    EvlatiaPerf.Reset();
                    return EvlatiaJson.Write(new { success = true });
                }
                if (args.Length != 0) throw new CommandError(E.BadArgs, E.DiagArgs);
                return EvlatiaJson.Write(EvlatiaPerf.Snapshot());
            case C.Events:
                {
                    long since = Long(Optional(args, 0), F.since);
                    int limit = Int(Optional(args, 1), F.limit, 200, 1, 2000);
                    // The 261120 byte budget is 1 KiB under the 262144 reply cap in ExecuteSafe,
                    // leaving room for the wrapper so a full event page is not swapped for a
                    // TooLarge error.
                    return events.Since(since, limit, 261120);
                }
            case C.Reports:
                {
                    int limit = Int(Optional(args, 0), F.limit, HistoryPerPlayer, 1, 500);
                    // The before cursor is exclusive: paging with the smallest id of the last page
                    // gives the next older page with no overlap.
                    int before = Int(Optional(args, 1), F.before, int.MaxValue, 1, int.MaxValue);
                    var list = reports.reports.Where(r => r.id < before).OrderByDescending(r => r.id).Take(limit).Select(r => r).ToList();
                    return EvlatiaJson.Write(new { reports = list, unread = reports.Unread });
                }
            case C.ReportsWhere:
                {
                    int limit = Int(Optional(args, 0), F.limit, 100, 1, 500);
                    var points = new List<ReportWhereDto>(Math.Min(limit, reports.reports.Count));
                    // Walks newest first and skips reports with no position, so up to limit
                    // located reports come back even when recent ones have none.
                    for (int i = reports.reports.Count - 1; i >= 0 && points.Count < limit; i--)
                    {
                        ReportRecord r = reports.reports[i];
                        if (r.at != null) points.Add(new ReportWhereDto { id = r.id, x = r.at.x, z = r.at.z, g = r.at.g ?? string.Empty });
                    }
                    return EvlatiaJson.Write(new { points });
                }
            case C.PlayerInfo:
                {
                    string id = PlayerId(Optional(args, 0));
                    PlayerInfoReply info = players.Info(id, now);
                    if (info == null) throw new CommandError(E.NotFound, E.NoPlayer + id);
                    return EvlatiaJson.Write(info);
                }
            case C.PlayerSearch:
                {
                    string query = Clip(Required(args, 0, F.query), F.query).Trim();
                    if (query.Length == 0) throw new CommandError(E.BadArgs, E.EmptyQuery);
                    return EvlatiaJson.Write(new { players = players.Search(EvlatiaText.Clip(query, 64), 25) });
                }
            case C.PlayersRecent:
                {
                    int limit = Int(Optional(args, 0), F.limit, 100, 1, 500);
                    return EvlatiaJson.Write(new { players = players.Recent(limit) });
                }
            case C.SteamIntel:
                {
                    string steamId = Optional(args, 0);
                    if (!EvlatiaText.IsSteamId64(steamId)) throw new CommandError(E.BadArgs, E.BadSteamId);
                    return SteamLookup(steamId, now);
                }
            case C.SteamAvatars:
                return SteamAvatars(ParseSteamIdList(Required(args, 0, Vocab.AnyPlayerId)), now);
            case C.WatchList:
                return EvlatiaJson.Write(new { watchList = players.WatchList() });
            case C.Audit:
                {
                    int limit = Int(Optional(args, 0), F.limit, 100, 1, 1000);
                    // Returns the newest limit entries in stored order; with fewer entries than
                    // limit, skip is 0 and all are returned.
                    int skip = Math.Max(0, audit.entries.Count - limit);
                    return EvlatiaJson.Write(new { entries = audit.entries.Skip(skip).ToList() });
                }
            case C.Cfg:
                return config.ToWire().ToString(Formatting.None);
            case C.VapidPub:
                return EvlatiaJson.Write(new { publicKey = vapid.PublicKeyB64 });
            case C.ReportDismiss:
                // The count argument is checked against 0..100000 before ReportDismiss runs.
                return ReportDismiss(Int(Required(args, 0, F.count), F.count, 0, 0, 100000), Optional(args, 1), now);
            case C.ReportMarkRead:
                {
                    string target = Required(args, 0, Vocab.AnyReportId);
                    // The All keyword marks every report read; any other value must parse as an id
                    // of 1 or more.
                    if (target == E.All)
                    {
                        foreach (var r in reports.reports) r.read = true;
                    }
                    else
                    {
                        var r = reports.Find(Int(target, Vocab.AnyReportId, 0, 1, int.MaxValue));
                        if (r == null) throw new CommandError(E.NotFound, E.NoReport + target);
                        r.read = true;
                    }
                    Persist(DataFile.Reports);
                    return EvlatiaJson.Write(new { success = true, unread = reports.Unread });
                }
            case C.ReportSetKind:
                {
                    int id = Int(Required(args, 0, Vocab.AnyReportId), Vocab.AnyReportId, 0, 1, int.MaxValue);
                    string kind = Required(args, 1, Vocab.Other);
                    if (Array.IndexOf(ReportKinds, kind) < 0) throw new CommandError(E.BadArgs, E.BadKind + string.Join(K.ListSep, ReportKinds));
                    ReportRecord r = reports.Find(id);
                    if (r == null) throw new CommandError(E.NotFound, E.NoReport + id);
                    if (r.kind != kind)
                    {
                        // filedKind keeps the kind first filed and is set only on the first
                        // change, so later changes never overwrite it; the reply falls back to
                        // kind when nothing has changed yet.
                        if (r.filedKind == null) r.filedKind = r.kind;
                        r.kind = kind;
                        Persist(DataFile.Reports);
                    }
                    return EvlatiaJson.Write(new { success = true, id = r.id, kind = r.kind, filedKind = r.filedKind ?? r.kind });
                }
            case C.ReportReply:
                {
                    int id = Int(Required(args, 0, Vocab.AnyReportId), Vocab.AnyReportId, 0, 1, int.MaxValue);
                    string text = Clip(Required(args, 1, E.Text), E.Text).Trim();
                    if (text.Length == 0) throw new CommandError(E.BadArgs, E.EmptyReply);
                    if (text.Length > 500) throw new CommandError(E.TooLarge, E.ReplyTooLong);
                    ReportRecord r = reports.Find(id);
                    if (r == null) throw new CommandError(E.NotFound, E.NoReport + id);
                    // The reply is stored and saved before delivery is tried, so it is kept even
                    // if the player is offline.
                    r.replies.Add(new ReplyRecord { ts = now, text = text });
                    r.read = true;
                    Persist(DataFile.Reports);
                    bool delivered = host.SendChat(r.reporterId, FormatReply(text));
                    if (!delivered)
                    {
                        // An undelivered reply is queued on the reporter; once the queue passes
                        // RaidsLogPerPlayer the oldest message is dropped first.
                        PlayerRecord reporter = players.GetOrCreate(r.reporterId);
                        reporter.pending.Add(new PendingMessage { ts = now, reportId = id, text = text });
                        if (reporter.pending.Count > RaidsLogPerPlayer) reporter.pending.RemoveAt(0);
                        Persist(DataFile.Players);
                    }
                    return EvlatiaJson.Write(new { success = true, reportId = id, delivered });
                }
            case C.Note:
                {
                    string steamId = PlayerId(Optional(args, 0));
                    string author = Clip(Required(args, 1, E.Author), E.Author).Trim();
                    string text = Clip(Required(args, 2, E.Body), E.Body).Trim();
                    if (author.Length == 0 || text.Length == 0) throw new CommandError(E.BadArgs, E.EmptyNote);
                    if (author.Length > 64) throw new CommandError(E.TooLarge, E.AuthorTooLong);
                    if (text.Length > 2000) throw new CommandError(E.TooLarge, E.NoteTooLong);
                    PlayerRecord p = players.GetOrCreate(steamId);
                    // At 100 notes any new note is refused instead of evicting the oldest one.
                    if (p.notes.Count >= 100) throw new CommandError(E.TooLarge, E.LimitPrefix + 100 + E.NotesSuffix);
                    // Note ids come from a per-player counter that only grows, so an id freed by a
                    // delete is never handed out again.
                    var note = new NoteRecord { id = p.nextNoteId++, ts = now, author = author, text = text };
                    p.notes.Add(note);
                    Persist(DataFile.Players);
                    return EvlatiaJson.Write(new { success = true, note });
                }
            case C.NoteDel:
                {
                    string steamId = PlayerId(Optional(args, 0));
                    int noteId = Int(Required(args, 1, E.Note), E.Note, 0, 1, int.MaxValue);
                    PlayerRecord p = players.Get(steamId);
                    if (p == null || p.notes.RemoveAll(n => n.id == noteId) == 0)
                        throw new CommandError(E.NotFound, E.NoNote + noteId + K.ForPlayer + steamId);
                    players.Changed(steamId);
                    Persist(DataFile.Players);
                    return EvlatiaJson.Write(new { success = true });
                }
            case C.Flag:
                {
                    string steamId = PlayerId(Optional(args, 0));
                    string flag = Required(args, 1, E.Flag).ToLowerInvariant();
                    if (!FlagPattern.IsMatch(flag)) throw new CommandError(E.BadArgs, E.BadFlag);
                    bool enabled = Bool(Required(args, 2, K.True));
                    PlayerRecord p = players.GetOrCreate(steamId);
                    // The flag cap applies only when a new flag is added; enabling a flag already
                    // present, or disabling one, always succeeds, and the record is saved either
                    // way.
                    if (enabled && !p.flags.Contains(flag))
                    {
                        if (p.flags.Count >= RaidsLogPerPlayer) throw new CommandError(E.TooLarge, E.LimitPrefix + RaidsLogPerPlayer + E.FlagsSuffix);
                        p.flags.Add(flag);
                    }
                    if (!enabled) p.flags.Remove(flag);
                    Persist(DataFile.Players);
                    return EvlatiaJson.Write(new { success = true, flags = p.flags });
                }
            case C.Tag:
                {
                    string steamId = PlayerId(Optional(args, 0));
                    bool watched = Bool(Required(args, 1, K.True));
                    players.GetOrCreate(steamId).watched = watched;
                    Persist(DataFile.Players);
                    return EvlatiaJson.Write(new { success = true, watched });
                }
            case C.CfgApply:
                {
                    JObject o = Obj(Required(args, 0, F.payload));
                    string name = Optional(o, F.name, null), bundleId = Optional(o, F.bundleId, null), deviceName = Optional(o, F.deviceName, string.Empty);
                    string model = Optional(o, F.model, K.UnknownModel);
                    RelayCommandWork relayWork = relay.Current;
                    // A command coming through the relay takes its name and model from the relay
                    // device, overriding the values in the payload, before the checks below run.
                    if (relayWork != null)
                    {
                        name = relayWork.DeviceName;
                        model = K.RemoteRelayPrefix + relayWork.DeviceId;
                    }
                    if (string.IsNullOrEmpty(name) || name.Length > 64) throw new CommandError(E.BadArgs, E.BadName);
                    if (string.IsNullOrEmpty(bundleId) || bundleId.Length > 512) throw new CommandError(E.BadArgs, E.BadBundleId);
                    if (deviceName.Length > 512) throw new CommandError(E.BadArgs, E.BadDeviceName);
                    if (model.Length > 32) throw new CommandError(E.BadArgs, E.BadModel);
                    var record = Audit(name, RedactBugsConfigSet(RedactConfigSet(bundleId)), deviceName, model, null);
                    return EvlatiaJson.Write(new { success = true, config = record });
                }
            case C.CfgPush:
                return ConfigPush(Obj(Required(args, 0, F.payload)));
            case C.PlayerNearby:
                return PlayersNearby(Obj(Required(args, 0, F.payload)), now);
            case C.PushUnsub:
                {
                    var endpoint = Clip(Required(args, 0, F.endpoint), F.endpoint);
                    var removed = push.subs.FirstOrDefault(s => s.endpoint == endpoint);
                    if (removed != null)
                    {
                        push.subs.Remove(removed);
                        Persist(DataFile.Push);
                        Audit(EvlatiaText.Clip(removed.label, 64), K.SubscriptionUnsubscribed + Hostname(endpoint), string.Empty, K.PushSource, null);
                    }
                    return EvlatiaJson.Write(new { success = true, removed = removed != null });
                }
            case C.PushTest:
                {
                    var endpoint = args.Length != 0 ? Clip(args[0], F.endpoint) : null;
                    // With no endpoint the test goes to every subscription; a named endpoint must
                    // already be subscribed.
                    if (endpoint != null && !push.subs.Any(s => s.endpoint == endpoint))
                        throw new CommandError(E.NotFound, E.SubNotFound);
                    var serverName = host.ServerName;
                    var testPayload = new PushPayload
                    {
                        v = 1,
                        seq = events.LastSeq,
                        kind = E.PayloadKindPush,
                        title = K.PushTitle,
                        body = K.PushBodyPrefix + (string.IsNullOrEmpty(serverName) ? K.Unnamed : EvlatiaText.Clip(serverName, 64)) + K.PushBodySuffix,
                        url = C.WebPath,
                        server = EvlatiaText.Clip(serverName, 64)
                    };
                    return EvlatiaJson.Write(new { success = true, sent = Send(testPayload, endpoint, true, null, 1) });
                }
            case C.Debug:
                // Debug commands break out of the switch when debugging is off, then fall through
                // to the map check and finally to UnknownCommand, so a disabled debug command
                // looks the same as an unknown one.
                if (!debugEnabled) break;
                {
                    string reporter = PlayerId(Optional(args, 0)), target = PlayerId(Optional(args, 1)), category = Clip(Required(args, 2, E.Text), E.Text);
                    var rp = players.Get(reporter);
                    var tp = players.Get(target);
                    string reporterName = rp != null && rp.LastName().Length > 0 ? rp.LastName() : K.DefaultPlayerName;
                    string targetName = tp != null && tp.LastName().Length > 0 ? tp.LastName() : target;
                    int debugReportId = HandleReport(reporter, reporterName, target, targetName, K.Reported, category, K.DebugSourceSuffix, null);
                    return EvlatiaJson.Write(new { success = true, reportId = debugReportId });
                }
            case C.DebugBug:
                if (!debugEnabled) break;
                {
                    string reporter = ReporterId(Optional(args, 0)), text = Clip(Required(args, 1, E.Body), E.Body);
                    var rp = players.Get(reporter);
                    string reporterName = rp != null && rp.LastName().Length > 0 ? rp.LastName() : K.DebugBugFallbackName;
                    BugSettings settings = bugs.settings;
                    int bugId;
                    // Debug bugs are always filed under the last configured category, so this
                    // assumes the category list is not empty.
                    string error = BugSubmit(reporter, reporterName, settings.categories[settings.categories.Count - 1], text, true, false, 0, 0, out bugId);
                    if (error != null) throw new CommandError(E.BadArgs, error);
                    return EvlatiaJson.Write(new { success = true, reportId = bugId });
                }
            case C.DebugChat:
                if (!debugEnabled) break;
                {
                    var steam = PlayerId(Optional(args, 0));
                    string text = Clip(Required(args, 1, Vocab.AnyChatMessage), Vocab.AnyChatMessage);
                    string name = Clip(Required(args, 2, E.Text), E.Text);
                    return EvlatiaJson.Write(new { success = true, ts = HandleChat(steam, name, 0, text, null) });
                }
            }
            // This line is reached only when the switch hit no case or a debug case broke out;
            // result is still null by then, since any non-null Try* reply ended the chain above.
            if (result != null) return result;
            if (EvlatiaMap.IsCommand(command)) return Map.Execute(command, args, now);
            throw new CommandError(E.BadArgs, E.UnknownCommand + command);
        }

        private string SteamLookup(string steamId, long now)
        {
            var key = config.steamApiKey;
            // With no API key the lookup returns this error at once, caches nothing, starts no
            // fetch, and uses up no rate-limit budget.
            if (string.IsNullOrEmpty(key)) return E.NoSteamApiKey;
            SteamCacheEntry e;
            // Cached failures are served until they expire too, so a failing id is not fetched
            // again during its backoff window.
            if (steam.entries.TryGetValue(steamId, out e) && e.expiresAt > now)
            {
                if (e.status == E.Ok) return EvlatiaJson.Write(new { cached = E.Ok, at = e.fetchedAt, intel = e.intel });
                return EvlatiaJson.Write(new { cached = E.Error, error = e.detail ?? E.SteamLookupFailed });
            }
            long inF;
            // A lookup already in flight for under 120 s returns Pending without queueing a
            // duplicate; after 120 s it is taken as lost and may start again.
            if (steamInFlight.TryGetValue(steamId, out inF) && now - inF < 120) return E.Pending;
            while (steamStarts.Count > 0 && now - steamStarts.Peek() >= 3600) steamStarts.Dequeue();
            if (steamStarts.Count >= 200) return E.RateLimited;
            steamStarts.Enqueue(now);
            steamInFlight[steamId] = now;
            steamWorker.Enqueue(new SteamJob
            {
                SteamId = steamId,
                ApiKey = key,
                Done = r => steamDone.Enqueue(() => ReceiveSteam(r, key))
            });
            return E.Pending;
        }

        private void ReceiveSteam(SteamResult r, string apiKey)
        {
            if (r == null || r.SteamId == null) return;
            // The in-flight mark is cleared before caching, so whatever the outcome the id can be
            // looked up again later.
            steamInFlight.Remove(r.SteamId);
            long at = host.Now;
            if (r.Intel != null)
            {
                steam.entries[r.SteamId] = new SteamCacheEntry { status = E.Ok, fetchedAt = at, expiresAt = at + EvlatiaCore.SteamOkTtlSec, intel = r.Intel };
                avatars.Learn(r.SteamId, r.Intel.avatar, at); // a whole profile is also a fresh avatar
            }
            else
            {
                string detail = EvlatiaText.Clip(SteamApi.Redact(r.Error ?? E.SteamLookupFailed, apiKey), 200);
                steam.entries[r.SteamId] = new SteamCacheEntry { status = E.Error, fetchedAt = at, expiresAt = at + 600, detail = detail }; // failure backoff
                host.Warn(K.SteamLookupFailed + r.SteamId + K.DispatchFailedSep + detail);
            }
            // Pruning runs only past 5000 entries, so the cache may briefly go above that size.
            if (steam.entries.Count > 5000) steam.Prune(at);
            Persist(DataFile.Steam);
        }

        private string SteamAvatars(List<string> ids, long now)
        {
            var avatarMap = new Dictionary<string, AvatarDto>();
            var pending = new List<string>();
            foreach (string id in ids)
            {
                AvatarEntry a = avatars.Get(id, now);
                // An id with no fresh avatar is reported as pending only when Request accepts it;
                // ids it turns down are left out of both lists.
                if (a != null) avatarMap[id] = new AvatarDto { url = a.url, fetchedAt = a.fetchedAt };
                else if (a == null && avatars.Request(id, now)) pending.Add(id);
            }
            return EvlatiaJson.Write(new { avatars = avatarMap, pending = pending });
        }

        private static List<string> ParseSteamIdList(string json)
        {
            // Raw length is checked before parsing, capping the parse cost; the array itself is
            // then limited to 1..100 ids.
            if (json.Length > 8192) throw new CommandError(E.TooLarge, E.TooManySteamIds);
            var text = Clip(json, Vocab.AnyPlayerId);
            JToken token;
            try { token = EvlatiaJson.Parse(text); }
            catch (JsonException) { throw new CommandError(E.BadArgs, E.ExpectedSteamIdArray); }
            var array = token as JArray;
            if (array == null || array.Count == 0 || array.Count > 100) throw new CommandError(E.BadArgs, E.ExpectedSteamIdArray);
            var ids = new List<string>();
            foreach (var item in array)
            {
                var id = item.Type == JTokenType.String ? (string)item : null;
                if (!EvlatiaText.IsSteamId64(id)) throw new CommandError(E.BadArgs, E.ExpectedSteamIdArray);
                // Duplicates are dropped in order of first appearance, so the list is never longer
                // than 100 and each id is requested once.
                if (!ids.Contains(id)) ids.Add(id);
            }
            return ids;
        }
    }
}
