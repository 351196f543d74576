using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Oxide.Plugins.BelroRaCore
{
    // Construction, loading and the shared state of the core: the data files, the players, reports,
    // audit and push state, the relay, the hooks the game sets, and the tick steps that have no area
    // of their own.
    public sealed partial class EvlatiaCore
    {
        // ---- Construction ------------------------------------------------------------------------------------------

        private readonly IEvlatiaHost host;
        private readonly string dataDir;
        private readonly IAvatarHttp avatarHttp;
        private readonly RelayOptions relayOptions;
        // Replaced whole by ApplyConfigSet.
        private EvlatiaConfig config;
        private readonly FileWriter writer;
        private readonly EvlatiaDataStore store;

        /// <summary>
        /// Runs work off the game thread: inline when the core is synchronous, otherwise on the
        /// thread pool. Several callers run bodies without a try/catch, and an exception escaping a
        /// pool thread ends the process, so every failure on the pool is caught here and warned
        /// about on the game thread.
        /// </summary>
        private readonly Action<Action> RunInBackground;

        /// <summary>
        /// Nothing is read from disk here: the game sets its hooks (ItemName, ServerRoot, ...)
        /// between the constructor and Load, and the loaders need them.
        /// </summary>
        public EvlatiaCore(IEvlatiaHost host, string dataDir, EvlatiaConfig config, IPushWorker pushWorker, bool synchronous,
            ISteamWorker steamWorker, IAvatarHttp avatarHttp, RelayOptions relayOptions)
        {
            this.host = host;
            this.dataDir = dataDir;
            this.config = config;
            this.pushWorker = pushWorker;
            this.steamWorker = steamWorker;
            // May be null: AvatarBook then uses its default http client.
            this.avatarHttp = avatarHttp;
            this.relayOptions = relayOptions;
            writer = new FileWriter { Synchronous = synchronous };
            store = new EvlatiaDataStore(dataDir, writer, host.Warn);
            if (synchronous)
            {
                RunInBackground = work => work();
            }
            else
            {
                RunInBackground = work => ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { work(); }
                    catch (Exception e)
                    {
                        string message = e.Message;
                        mainQueue.Enqueue(() => host.Warn("background work failed: " + message));
                    }
                });
            }
        }

        // ---- Lifecycle state ---------------------------------------------------------------------------------------

        /// <summary>False until Load has finished; gates every hook.</summary>
        public bool Active { get; private set; }
        // Set by Unload; once true nothing ticks or writes any more.
        private bool unloaded;
        private long startedAt;
        private bool debugEnabled;

        public EvlatiaConfig Config { get { return config; } }

        // ---- Hooks set by the game ---------------------------------------------------------------------------------

        public IBugsUi BugsUi;
        public IStaffGame StaffGame;
        public IWorldGame WorldGame;
        public Func<string> ServerTags;
        /// <summary>The server's install folder, where the other plugins keep their files.</summary>
        public string ServerRoot;
        public Func<string, string> ItemName;
        /// <summary>Posts a bug webhook (url, body); null means PostBugWebhook. Set only by tests.</summary>
        public Action<string, string> BugWebhookHttp;
        // Backing field of SignGame.
        private ISignGame signGame;

        // ---- Events / state ----------------------------------------------------------------------------------------

        private StateFile state;
        private EvlatiaEventLog events;
        // Bytes under the data directory, measured off-thread by MeasureDataBytes().
        private long dataBytes, dataBytesAt;
        private int dataBytesBusy;
        // Zero, so the first tick samples, checks held digests and prunes at once.
        private long nextSampleAt, nextHeartbeatAt, nextHeldCheckAt, nextPruneAt, nextPlayerPruneAt;
        private readonly AlertMonitor alerts = new AlertMonitor();
        private readonly PluginErrorDetector errors = new PluginErrorDetector();
        // Fed from the log threads by EnqueueLog (at most 200), drained on the tick.
        private readonly ConcurrentQueue<KeyValuePair<string, string>> logQueue = new ConcurrentQueue<KeyValuePair<string, string>>();
        private int logQueueCount;
        /// <summary>
        /// Work handed back to the game thread; Tick runs up to 200 a tick. Created here, not in
        /// Load, because worker threads may enqueue before anything else is set up.
        /// </summary>
        private readonly ConcurrentQueue<Action> mainQueue = new ConcurrentQueue<Action>();

        // ---- Players -----------------------------------------------------------------------------------------------

        private PlayerBook players;
        // Salt of the address hashes; from the state file, created on the first start.
        private byte[] ipSalt;
        private readonly Dictionary<string, long> lastAutoReply = new Dictionary<string, long>();
        private readonly Dictionary<string, long> lastKeywordPush = new Dictionary<string, long>();
        private readonly Dictionary<string, long> lastReportPush = new Dictionary<string, long>();
        private readonly Dictionary<string, long> lastWatchedPush = new Dictionary<string, long>();

        // ---- Reports and audit -------------------------------------------------------------------------------------

        private ReportsFile reports;
        private AuditFile audit;
        // The export being built or served in chunks (evlatia.export).
        private ReadTask export;
        /// <summary>
        /// Reports one player may file in an hour. Twelve is one report every 300 seconds, the
        /// per-reporter push window HandleReport uses, so a reporter within the limit never files
        /// faster on average than staff are notified about them.
        /// </summary>
        private const int ReportsPerReporterPerHour = 12;
        private readonly Dictionary<string, Queue<long>> reportsByReporter = new Dictionary<string, Queue<long>>();

        // ---- Push --------------------------------------------------------------------------------------------------

        private PushFile push;
        private readonly IPushWorker pushWorker;
        // From the state file, created on the first start.
        private VapidKeys vapid;
        private readonly PushCollapser collapser = new PushCollapser();
        // Failed pushes waiting for their one retry, keyed by the time it is due.
        private readonly List<KeyValuePair<long, PushJob>> retries = new List<KeyValuePair<long, PushJob>>();

        // The collapser's dispatch: a window's summary goes to every subscriber that takes its kind.
        private void PushJobs(PushPayload payload, string collapseKey, int count)
        {
            SendToSubscribers(payload, null, false, collapseKey, count);
        }

        // ---- Relay -------------------------------------------------------------------------------------------------

        private RelayService relay;
        // Who runs the current command and from where; set by ExecuteAs for the length of one command.
        private string callerWho = CoreTexts.Null, callerSource = CoreTexts.Null;

        public bool RelayRunning { get { return relay != null && relay.Running; } }

        /// <summary>The relay's game-thread work, called by the game on every fast tick.</summary>
        public void RelayPump()
        {
            if (!Active || unloaded) return;
            relay.Pump();
        }

        /// <summary>True while a paired phone watches the console. May be read off the game thread.</summary>
        public bool ConsoleWanted { get { return relay != null && relay.ConsoleWanted; } }

        public void OnConsoleLine(string text, string type)
        {
            if (relay != null) relay.OnConsoleLine(text, type);
        }

        // ---- Load --------------------------------------------------------------------------------------------------

        public void Load()
        {
            long now = host.Now;

            // The epoch, the address salt and the VAPID key are made once and kept in the state file:
            // a new salt would split every address grouping and a new key would orphan every push
            // subscription.
            state = store.Load(DataFile.State, EvlatiaJson.Read<StateFile>, () => new StateFile());
            bool created = false;
            if (string.IsNullOrEmpty(state.epoch))
            {
                state.epoch = B64Url.Encode(Bytes.Random(16));
                created = true;
            }
            if (string.IsNullOrEmpty(state.ipSalt))
            {
                state.ipSalt = B64Url.Encode(Bytes.Random(32));
                created = true;
            }
            ipSalt = B64Url.Decode(state.ipSalt);
            if (string.IsNullOrEmpty(state.vapidPrivate))
            {
                state.vapidPrivate = B64Url.Encode(P256.NewPrivateKey());
                created = true;
            }
            vapid = VapidKeys.FromPrivate(B64Url.Decode(state.vapidPrivate));
            state.vapidPublic = vapid.PublicKeyB64;

            // Each new block of sequence numbers is written to the state file before it is used.
            events = new EvlatiaEventLog(state.seq, state.seqCeiling,
                store.Load(DataFile.Events, EvlatiaEventLog.ParseFile, () => new List<StoredEvent>()),
                ceiling => store.WriteNow(DataFile.State, BuildStateJson(ceiling), host.Now));
            if (created) MarkDirty(DataFile.State);

            players = new PlayerBook(store.Load(DataFile.Players, EvlatiaJson.Read<PlayersFile>, () => new PlayersFile()));
            reports = store.Load(DataFile.Reports, EvlatiaJson.Read<ReportsFile>, () => new ReportsFile());
            reports.Repair();
            audit = store.Load(DataFile.Audit, EvlatiaJson.Read<AuditFile>, () => new AuditFile());
            audit.Repair();
            push = store.Load(DataFile.Push, EvlatiaJson.Read<PushFile>, () => new PushFile());
            push.Repair();
            push.vapidPrivateRaw = vapid.PrivateKey;
            steam = store.Load(DataFile.Steam, EvlatiaJson.Read<SteamFile>, () => new SteamFile());
            steam.Repair();
            // AvatarBook repairs its file itself; MarkAvatarsDirty() marks the avatars file dirty on each change.
            avatars = new AvatarBook(store.Load(DataFile.Avatars, EvlatiaJson.Read<AvatarFile>, () => new AvatarFile()), avatarHttp, MarkAvatarsDirty);

            // A missing session file is a clean start. An unreadable one is left alone: sessionsLoaded
            // stays false, and the session writers keep off it for this run.
            try
            {
                string path = SessionsPath;
                if (File.Exists(path)) sessions.MergeLoaded(SessionLog.Parse(File.ReadAllText(path)));
                sessionsLoaded = true;
            }
            catch (Exception e)
            {
                host.Warn("Sessions: session file unreadable (" + e.Message + "); sessions are not saved this run");
            }

            LoadChatMod();
            LoadShop();
            BugsLoad();
            LoadSigns(now);

            // The relay comes last among the parts: HandleChat and EmitEvent use it without a null
            // check, and nothing reaches them before Active is set.
            relay = new RelayService(host, dataDir, writer, relayOptions, (who, command, reason, source) => AddAudit(who, command, reason, source, null));
            relay.Load();
            relay.Start(config.relay);

            debugEnabled = config.debugCommands;
            startedAt = host.Now;
            Active = true;
        }

        // ---- Persistence -------------------------------------------------------------------------------------------

        // The state file as it stands, with the given sequence ceiling.
        private string BuildStateJson(long ceiling)
        {
            return EvlatiaJson.Write(new StateFile
            {
                seq = events.LastSeq,
                seqCeiling = ceiling,
                ipSalt = state.ipSalt,
                vapidPrivate = state.vapidPrivate,
                vapidPublic = state.vapidPublic,
                world = state.world,
                epoch = state.epoch
            });
        }

        /// <summary>
        /// The store's serializer: the inputs are taken now, on the game thread, and the returned
        /// function builds the text on the writer's thread.
        /// </summary>
        private Func<string> SnapshotOf(DataFile file)
        {
            switch (file)
            {
                case DataFile.Players:
                    // The records go under "players", the shape PlayersFile reads back.
                    string[] parts = players.FileParts();
                    return () => "{\"v\":1,\"players\":" + PlayerBook.FileJson(parts) + "}";
                case DataFile.Events:
                    string[] eventJsons = events.EventJsons();
                    return () => EvlatiaEventLog.FileJson(eventJsons);
                case DataFile.Bugs:
                    return BugFeed();
                default:
                    string json = Snapshot(file);
                    return () => json;
            }
        }

        // Unload: the queues other threads feed are closed off, so nothing caught after this point is
        // held for a tick that will not come.
        private void StopWatchers()
        {
            string line;
            while (shopConsole.TryDequeue(out line)) Interlocked.Decrement(ref shopConsoleCount);
            KeyValuePair<string, string> entry;
            while (logQueue.TryDequeue(out entry)) Interlocked.Decrement(ref logQueueCount);
            signsToValidate.Clear();
        }

        // Unload: the files kept outside the store are written now.
        private void FlushPending()
        {
            FlushSigns();
            FlushSessions();
        }

        // Server save: the sign index and the session log.
        private void SaveSignsAndSessions(long now)
        {
            SaveSigns(now);
            if (sessionsLoaded) SaveSessions();
        }

        // ---- Players -----------------------------------------------------------------------------------------------

        // The country shown in the player lists: taken from the cached Steam profile, when the lookup
        // is on and the stored country is missing or stale.
        private void UpdateCountryFromSteam(string id, string ip, long now)
        {
            if (config.relay != null && !config.relay.countryLookup) return;
            if (!players.CountryStale(id, now)) return;
            SteamCacheEntry cached;
            if (!steam.entries.TryGetValue(id, out cached) || cached.intel == null || string.IsNullOrEmpty(cached.intel.country)) return;
            players.SetCountry(id, cached.intel.country, now);
            players.Changed(id);
            MarkDirty(DataFile.Players);
        }

        // ---- Tick --------------------------------------------------------------------------------------------------

        // The auto-reply guard matters for 60 seconds (HandleReport); older entries go.
        private void PruneReplyGuards(long now)
        {
            PruneTimestamps(lastAutoReply, now, 60);
        }
    }
}
