using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Oxide.Plugins.BelroRaCore
{
    public sealed partial class EvlatiaCore
    {
        // Default page and batch size for history-style lists.
        private const int DefaultBatchSize = 50;
        // Cap on per-player lists: raid log lines, flags, queued messages; also the SteamID digit limit.
        private const int PerPlayerListLimit = 20;

        // Plain names answered by the routers below. Raids, economy and signs take their sub-command as args[0].
        private const string ExportCommand = "evlatia.export";
        private const string DataSizeCommand = "evlatia.data.size";
        private const string RaidsCommandName = "evlatia.raids";
        private const string EconomyCommandName = "evlatia.economy";
        private const string SignsCommandName = "evlatia.signs";
        private const string PushSendCommand = "evlatia.push.send";
        private static readonly string[] RoutedCommands =
        {
            ExportCommand, DataSizeCommand, RaidsCommandName, EconomyCommandName, SignsCommandName, PushSendCommand
        };

        /// <summary>
        /// Every name a handler answers, for console registration: the Commands table as it is, the core switch,
        /// the relay device commands, the map commands and the router names.
        /// </summary>
        public IList<string> CommandNames
        {
            get
            {
                var names = new List<string>(Commands);
                names.AddRange(new[]
                {
                    CoreCommands.Ping, CoreCommands.Status, CoreCommands.Diag, CoreCommands.Events, CoreCommands.Reports, CoreCommands.ReportsWhere, CoreCommands.PlayerInfo, CoreCommands.PlayerSearch,
                    CoreCommands.PlayersRecent, CoreCommands.SteamIntel, CoreCommands.SteamAvatars, CoreCommands.WatchList, CoreCommands.Audit, CoreCommands.Cfg, CoreCommands.VapidPub,
                    CoreCommands.ReportDismiss, CoreCommands.ReportMarkRead, CoreCommands.ReportSetKind, CoreCommands.ReportReply, CoreCommands.Note, CoreCommands.NoteDel, CoreCommands.Flag,
                    CoreCommands.Tag, CoreCommands.CfgApply, CoreCommands.CfgPush, CoreCommands.PlayerNearby, CoreCommands.PushUnsub, CoreCommands.PushTest, CoreCommands.Debug, CoreCommands.DebugBug,
                    CoreCommands.DebugChat
                });
                names.AddRange(DeviceCommands);
                names.AddRange(EvlatiaMap.Commands);
                names.AddRange(RoutedCommands);
                return names;
            }
        }

        // ---- Routers: each returns null for a name that is not its own --------------------------------------------

        // Namespaced names reach only the routed handlers, never the core switch, the device commands or the map.
        private string ExecuteRustV2(string command, string[] args, long now)
        {
            string result = TryCore(command, args, now) ?? TryChatMod(command, args, now) ?? TryWorld(command, args, now)
                ?? TryBugs(command, args, now) ?? TryStaff(command, args, now) ?? TryReadModel(command, args, now)
                ?? TryPush(command, args, now);
            if (result == null) throw new CommandError(CoreReplies.BadArgs, CoreReplies.UnknownCommand + command);
            return result;
        }

        private string TryCore(string command, string[] args, long now)
        {
            // The config patch is one base64 JSON argument, the form RedactConfigSet expects in the audit line.
            if (command == qa.vg.GS()) return ApplyConfigSet(DecodeJsonArg(RequireArg(args, 0, qa.vg.gN())));
            // Index 0 starts (or joins) a build; while it runs the reply carries only the export id to poll with,
            // then each index returns one chunk of the finished blob.
            if (command == ExportCommand)
                return ExportChunk(ParseInt(Arg(args, 0), "index", 0, 0, int.MaxValue), Arg(args, 1), now);
            if (command == DataSizeCommand) return EvlatiaJson.Write(new { bytes = DataDirectoryBytes(now) });
            return null;
        }

        private string TryChatMod(string command, string[] args, long now)
        {
            return ChatModCommand(command, args, now);
        }

        private string TryWorld(string command, string[] args, long now)
        {
            return WorldCommand(command, args, now);
        }

        private string TryBugs(string command, string[] args, long now)
        {
            return BugsCommand(command, args, now);
        }

        // Staff team and per-account history, both keyed by SteamID64.
        private string TryStaff(string command, string[] args, long now)
        {
            return StaffCommand(command, args, now);
        }

        private string TryReadModel(string command, string[] args, long now)
        {
            string[] rest = args.Skip(1).ToArray();
            if (command == RaidsCommandName) return RaidsCommand(Arg(args, 0), rest, now);
            if (command == EconomyCommandName) return EconomyCommand(Arg(args, 0), rest, now);
            if (command == SignsCommandName) return SignCommand(Arg(args, 0), rest, now);
            return ShopQuery(command, args, now);
        }

        // push.send <endpoint> <payload> [count]: one payload to one subscribed endpoint, kind filter and backoff applying.
        private string TryPush(string command, string[] args, long now)
        {
            if (command != PushSendCommand) return null;
            string endpoint = DecodeBase64Arg(Required(args, 0, FieldNames.endpoint), FieldNames.endpoint);
            if (!push.subs.Any(s => s.endpoint == endpoint)) throw new CommandError(CoreReplies.NotFound, CoreReplies.SubNotFound);
            PushPayload payload = JsonObjectArg(Required(args, 1, FieldNames.payload)).ToObject<PushPayload>(EvlatiaJson.Serializer);
            int count = Int(Optional(args, 2), FieldNames.count, 1, 1, 100000);
            return EvlatiaJson.Write(new { success = true, sent = SendToOne(payload, endpoint, count) });
        }

        // ---- Command bodies ---------------------------------------------------------------------------------------

        // Drops up to count reports, oldest first; with a filter only reports of that kind.
        private string ReportDismiss(int count, string filter, long now)
        {
            var drop = new HashSet<ReportRecord>(reports.reports.Where(r => filter == null || r.kind == filter).Take(count));
            reports.reports.RemoveAll(drop.Contains);
            if (drop.Count > 0) Persist(DataFile.Reports);
            return EvlatiaJson.Write(new { success = true, removed = drop.Count, unread = reports.Unread });
        }

        /// <summary>
        /// Players within radius metres (default one grid cell) of a player ("steamId") or of a point ("x", "z"),
        /// nearest first, from the map's live position read.
        /// </summary>
        private string PlayersNearby(JObject body, long now)
        {
            List<MapPositionDto> positions = EvlatiaJson.Parse(Map.Execute("evlatia.map.players", new string[0], now))["ps"].ToObject<List<MapPositionDto>>();
            string center = ReadString(body, "steamId", null);
            double x, z;
            if (center != null)
            {
                MapPositionDto self = positions.FirstOrDefault(p => p.s == center);
                if (self == null) throw new CommandError(CoreReplies.NotFound, CoreReplies.NoPlayer + center);
                x = self.x;
                z = self.z;
            }
            else
            {
                x = Coordinate(body, "x");
                z = Coordinate(body, "z");
            }
            double radius = body["radius"] == null ? MapGrid.CellM : Coordinate(body, "radius");
            var near = positions.Where(p => p.s != center)
                .Select(p => new { p, distance = Math.Sqrt((p.x - x) * (p.x - x) + (p.z - z) * (p.z - z)) })
                .Where(e => e.distance <= radius).OrderBy(e => e.distance)
                .Select(e => new { steamId = e.p.s, name = e.p.n, x = e.p.x, z = e.p.z, grid = e.p.g, state = e.p.st, distance = Math.Round(e.distance, 1) })
                .ToList();
            return EvlatiaJson.Write(new { t = now, x, z, radius, players = near });
        }

        private static double Coordinate(JObject body, string key)
        {
            JToken token = body[key];
            if (token == null || (token.Type != JTokenType.Integer && token.Type != JTokenType.Float))
                throw new CommandError(CoreReplies.BadArgs, key + " must be a number");
            return (double)token;
        }

        // Steam lookups started under 120 s ago and not yet answered; older ones count as lost (see SteamLookup).
        private int PendingCount(long now)
        {
            return steamInFlight.Count(e => now - e.Value < 120);
        }

        // ---- Argument, persistence and audit forwarders ----------------------------------------------------------

        private static string Optional(string[] args, int index) { return Arg(args, index); }
        private static string Optional(JObject json, string key, string fallback) { return ReadString(json, key, fallback); }
        private static string Required(string[] args, int index, string name) { return RequireArg(args, index, name); }
        private static string RequiredArg(string[] args, int index, string name) { return RequireArg(args, index, name); }
        // An omitted value reads as 0, so events with no "since" start from the beginning of the log.
        private static long Long(string text, string name) { return string.IsNullOrEmpty(text) ? 0 : ParseLong(text, name); }
        private static int Int(string text, string name, int fallback, int min, int max) { return ParseInt(text, name, fallback, min, max); }
        private static int IntArg(string text, string name, int fallback, int min, int max) { return ParseInt(text, name, fallback, min, max); }
        private static string DecodeBase64Arg(string text, string name) { return DecodeArg(text, name); }
        private static string ArgText(string text, string name) { return DecodeArg(text, name); }
        private static bool Bool(string text) { return ParseToggle(text); }
        private static JObject JsonObjectArg(string text) { return DecodeJsonArg(text); }
        private static JObject ParseJsonObject(string text) { return DecodeJsonArg(text); }
        private static string JsonString(JObject json, string key, string fallback) { return ReadString(json, key, fallback); }
        private static string PlayerId(string text) { return RequireDigits(text); }
        private static string SteamIdArg(string text) { return RequireSteamId(text); }
        private static string ReporterId(string text) { return RequireSteamId(text); }
        private static string NormalizeSteamId(string text) { return RequireSteamId(text); }
        private static string Hostname(string endpoint) { return EndpointHost(endpoint); }
        private static bool Throttle(Dictionary<string, long> guard, string key, long now, long window) { return Allow(guard, key, now, window); }
        private void Persist(DataFile file) { MarkDirty(file); }
        private void Save(DataFile file) { MarkDirty(file); }
        private AuditRecord Audit(string who, string command, string reason, string source, string result) { return AddAudit(who, command, reason, source, result); }
        private void LogAudit(string who, string command, string reason, string source, string result) { AddAudit(who, command, reason, source, result); }
        private long Publish(string type, object data) { return EmitEvent(type, data); }
        private int Send(PushPayload payload, string endpoint, bool force, string collapseKey, int count) { return SendToSubscribers(payload, endpoint, force, collapseKey, count); }
        private string ConfigPush(JObject body) { return SubscribePush(body, host.Now); }
    }
}
