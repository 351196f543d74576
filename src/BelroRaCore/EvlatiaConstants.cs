namespace Oxide.Plugins.BelroRaCore
{
    // Plain constants of the core: error codes, argument names and reply texts (CoreReplies), fixed texts (CoreTexts),
    // argument and JSON field names (FieldNames), command names (CoreCommands) and the small vocabularies other files share.

    /// <summary>Error codes, argument names, message texts and whole replies of the core commands.</summary>
    public static class CoreReplies
    {
        // Error codes (CommandError.Code, the "error" field of an error reply).
        public const string BadArgs = "bad_request";
        public const string NotFound = "not_found";
        public const string TooLarge = "too_large";
        public const string ShuttingDown = "shutting_down";

        // Argument names, shown in the "missing argument" and parse messages.
        public const string Author = "author";
        public const string Body = "body";
        public const string Text = "text";
        public const string Note = "note";
        public const string Flag = "flag";

        /// <summary>The report id that marks every report read.</summary>
        public const string All = "all";

        // Steam cache entry statuses: the ones SteamFile.Repair keeps.
        public const string Ok = ks.EJ;
        public const string Error = ks.Ej;

        // Whole replies, returned as they are.
        public static readonly string Pending = EvlatiaJson.Write(new { pending = true });
        public static readonly string RateLimited = EvlatiaJson.Error("rate_limited", "Too many Steam lookups this hour; try again later.");
        public static readonly string NoSteamApiKey = EvlatiaJson.Error("no_steam_api_key", "No Steam Web API key is configured (steamApiKey).");

        // Messages, and prefixes and suffixes of messages.
        public const string AuthorTooLong = "author is longer than 64 characters";
        public const string BadBundleId = "bundleId is missing or longer than 512 characters";
        public const string BadDeviceName = "deviceName is longer than 512 characters";
        public const string BadFlag = "flag must look like -name or -name=value";
        public const string BadKind = "kind must be one of: ";
        public const string BadModel = "model is longer than 32 characters";
        public const string BadName = "name is missing or longer than 64 characters";
        public const string BadServerId = "serverId is not a valid server id";
        public const string BadSteamId = "expected a SteamID64 (17 digits starting with 7656)";
        public const string DiagArgs = "diag takes no argument, or reset";
        public const string EmptyNote = "author and text must not be empty";
        public const string EmptyQuery = "query must not be empty";
        public const string EmptyReply = "reply text must not be empty";
        public const string ExpectedSteamIdArray = "expected a JSON array of 1 to 100 SteamID64 strings";
        public const string FlagsSuffix = " flags per player";
        public const string LimitPrefix = "limit reached: at most ";
        public const string NoNote = "no note ";
        public const string NoPlayer = "no player ";
        public const string NoReport = "no report ";
        public const string NotLoaded = "the plugin is not loaded";
        public const string NoteTooLong = "text is longer than 2000 characters";
        public const string NotesSuffix = " notes per player";
        public const string ReplyTooLong = "reply is longer than 500 characters";
        public const string ResponseTooLarge = "the reply is larger than 256 KiB";
        public const string SteamLookupFailed = "Steam lookup failed";
        public const string SubNotFound = "no push subscription with that endpoint";
        public const string TooManySteamIds = "the id list is longer than 8192 characters";
        public const string UnknownCommand = "unknown command ";

        /// <summary>The kind of the test push.</summary>
        public const string PayloadKindPush = PushKinds.Test;
    }

    /// <summary>Fixed texts of the core commands: separators, fallbacks and log pieces.</summary>
    public static class CoreTexts
    {
        /// <summary>No caller: the value of callerWho and callerSource outside a command.</summary>
        public const string Null = null;
        public const string Unknown = "unknown";
        public const string UnknownModel = "unknown";
        public const string Unnamed = "your server";
        /// <summary>The name of a true/false argument.</summary>
        public const string TrueOrFalse = "true|false";
        public const string ListSep = ", ";
        public const string NameMessageSep = ": ";
        public const string DispatchFailed = "command ";
        public const string DispatchFailedSep = " failed: ";
        public const string ForPlayer = " for player ";
        public const string DefaultPlayerName = "Unknown player";
        public const string DebugBugFallbackName = "Debug tester";
        public const string DebugReportKind = "debug";
        public const string DebugReportSubject = "Debug report";
        public const string PushTitle = "Test notification";
        public const string PushBodyPrefix = "Push notifications from ";
        public const string PushBodySuffix = " are working.";
        public const string PushSource = "push";
        public const string RemoteRelayPrefix = "relay:";
        public const string SteamLookupFailed = "Steam lookup for ";
        public const string SubscriptionUnsubscribed = "push unsubscribe ";
    }

    /// <summary>Argument names and JSON field names; each is its own name.</summary>
    public static class FieldNames
    {
        public const string backendBase = "backendBase";
        public const string serverId = "serverId";
        public const string name = "name";
        public const string bundleId = "bundleId";
        public const string deviceName = "deviceName";
        public const string model = "model";
        public const string payload = "payload";
        public const string endpoint = "endpoint";
        public const string limit = "limit";
        public const string before = "before";
        public const string since = "since";
        public const string count = "count";
        public const string query = "query";
    }

    /// <summary>Command names answered by the core's own switch.</summary>
    public static class CoreCommands
    {
        public const string Ping = "evlatia.ping";
        public const string Status = "evlatia.status";
        public const string Diag = "evlatia.diag";
        public const string Events = "evlatia.events";
        public const string Reports = "evlatia.report.list";
        public const string ReportsWhere = "evlatia.report.where";
        public const string ReportDismiss = "evlatia.report.dismiss";
        public const string ReportMarkRead = "evlatia.report.read";
        public const string ReportSetKind = "evlatia.report.kind";
        public const string ReportReply = "evlatia.report.reply";
        public const string PlayerInfo = "evlatia.player.info";
        public const string PlayerSearch = "evlatia.player.search";
        public const string PlayersRecent = "evlatia.player.recent";
        public const string PlayerNearby = "evlatia.player.nearby";
        public const string WatchList = "evlatia.player.watchlist";
        public const string Note = "evlatia.player.note";
        public const string NoteDel = "evlatia.player.note.delete";
        public const string Flag = "evlatia.player.flag";
        public const string Tag = "evlatia.player.tag";
        public const string SteamIntel = "evlatia.steam.intel";
        public const string SteamAvatars = "evlatia.steam.avatars";
        public const string Audit = "evlatia.audit";
        public const string Cfg = "evlatia.cfg";
        public const string CfgApply = "evlatia.cfg.apply";
        public const string CfgPush = "evlatia.cfg.push";
        public const string VapidPub = "evlatia.push.vapid";
        public const string PushUnsub = "evlatia.push.unsub";
        public const string PushTest = "evlatia.push.test";
        public const string Debug = "evlatia.debug.report";
        public const string DebugBug = "evlatia.debug.bug";
        public const string DebugChat = "evlatia.debug.chat";

        /// <summary>The argument of the diag command that resets the counters.</summary>
        public const string Reset = "reset";
        /// <summary>The page a test push opens.</summary>
        public const string WebPath = "/settings";
    }

    /// <summary>Release values.</summary>
    public static class ReleaseInfo
    {
        /// <summary>The plugin version shown by ping and status.</summary>
        public const string BelroRa = EvlatiaInfo.Version;
    }

    /// <summary>Shared words: the V2 command namespace and generic argument names.</summary>
    public static class Vocab
    {
        /// <summary>Commands starting with this go to the V2 handler.</summary>
        public const string NamespacePrefix = "evlatia.v2.";
        public const string AnyPlayerId = "steamIds";
        public const string AnyReportId = "reportId";
        public const string AnyChatMessage = "message";
        public const string Kind = "kind";
    }

    /// <summary>JSON keys of the relay settings' wire form.</summary>
    public static class EvlatiaProto
    {
        public const string Enabled = "enabled";
        public const string Url = "url";
        public const string ServerId = "serverId";
        public const string Transport = "transport";
        public const string TokenSet = "tokenSet";
    }

    public static class EvlatiaData
    {
        /// <summary>The version sent in hello and heartbeat events.</summary>
        public const string ProtocolVersion = EvlatiaInfo.Version;
    }

    public static class EvlatiaCommands
    {
        /// <summary>The prefix the game platform puts on the plugin's own log lines.</summary>
        public const string Prefix = "[BelroRa] ";
    }

    /// <summary>Server health alert kinds (AlertData.kind).</summary>
    public static class Performance
    {
        public const string AlertFps = "fps";
        public const string AlertEntities = "entities";
        public const string AlertMemory = "memory";
        public const string AlertQueue = "queue";
    }

    /// <summary>Painted-sign record states and image states, as persisted and sent.</summary>
    public static class Sign
    {
        public const string StateAlive = "active";
        public const string StateDestroyed = "destroyed";
        /// <summary>The face shows other content now.</summary>
        public const string StateReplaced = "replaced";
        /// <summary>The face was cleared from the panel and the record kept.</summary>
        public const string StateOrphaned = "cleared";

        public const string ImageReading = "reading";
        public const string ImageStored = "shown";
        /// <summary>The game served no image; it is read again when next seen.</summary>
        public const string ImageFailed = "missing";
        public const string ImageTooLarge = "too_large";
        public const string ImageNotAnImage = "not_an_image";
        public const string ImageEvicted = "evicted";
    }

    /// <summary>Notes returned by BugSettings.Normalize for each value it replaced.</summary>
    public static class BugNotes
    {
        public const string BadCategory = "a category that was empty or longer than 40 characters was removed";
        public const string TooManyCategories = "more than 12 categories; the rest were removed";
        public const string NoCategories = "no usable category; the default categories were restored";
        public const string BadCooldown = "cooldownSec is not 0-86400; reset to 120";
        public const string BadMinLength = "minLength is not 1-500; reset to 10";
        public const string BadMaxLength = "maxLength is not 20-900; reset to ";
        public const string MinAboveMax = "minLength is above maxLength; reset";
        public const string HintTooLong = "hint is longer than 200 characters; clipped";
        public const string BadRewardCommand = "rewardCommand removed: ";
        public const string BadRewardAmount = "rewardAmount is not 0-1000000; reset to 500";
        public const string RewardNoticeTooLong = "rewardNotice is longer than 120 characters; clipped";
        public const string BadWebhook = "webhook is not a Discord webhook URL; cleared";
    }

    /// <summary>Senders of a bug-report message (BugMessage.from).</summary>
    public static class BugMessageKind
    {
        public const string Player = "player";
        /// <summary>A staff reply (the sender the staff bug commands write); the only kind whose delivery to the player is tracked.</summary>
        public static readonly string Admin = qa.vg.JB();
        /// <summary>Automatic and system lines, and any unknown sender.</summary>
        public const string Evlatia = "evlatia";
    }
}
