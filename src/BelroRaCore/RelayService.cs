using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Oxide.Plugins.BelroRaCore
{
    /// <summary>
    /// The connector's clock. Monotonic: it paces the worker's ticks, so an NTP
    /// step of the wall clock cannot skew them.
    /// </summary>
    public static class RelayClock
    {
        /// <summary>
        /// Multiplying before dividing keeps sub-millisecond precision. A tick count near
        /// long.MaxValue / 1000 would overflow, which at common frequencies is far beyond any
        /// process lifetime.
        /// </summary>
        public static long Ms { get { return Stopwatch.GetTimestamp() * 1000L / Stopwatch.Frequency; } }
    }

    /// <summary>Injection points.</summary>
    public sealed class RelayOptions
    {
        /// <summary>The command backend.</summary>
        public IRelayExecutor Executor;
        /// <summary>Replaces the default transport (tests, dry runs).</summary>
        public Func<RelayConfig, IRelayTransportSink, Action<string>, IRelayTransport> TransportFactory;
        /// <summary>Runs the worker inline instead of on a thread.</summary>
        public bool Synchronous;
        /// <summary>Overrides the wall clock.</summary>
        public Func<long> NowMs;
    }

    /// <summary>
    /// One background thread retained for the life of the relay.
    ///
    /// It owns the relay work that can block and communicates with the game thread
    /// only through bounded queues, so a slow socket or store never holds up the
    /// game's main thread.
    ///
    /// Tests construct with Synchronous and tick manually, which is deterministic.
    /// </summary>
    public sealed class RelayWorker
    {
        public const int MaxQueue = 8192;
        private readonly object gate = new object();
        private readonly Queue<Action> queue = new Queue<Action>();
        private readonly bool synchronous;
        private readonly Action tick;
        private readonly int tickMs;
        private readonly Action<string> log;
        private Thread thread;
        private bool stopping;

        public RelayWorker(bool synchronous, Action tick, int tickMs, Action<string> log)
        {
            this.synchronous = synchronous;
            this.tick = tick;
            this.tickMs = tickMs;
            this.log = log;
        }

        public void Start()
        {
            if (synchronous)
            {
                return;
            }
            thread = new Thread(Run) { IsBackground = true, Name = "BelroRa.Relay" };
            thread.Start();
        }

        /// <summary>Queues one job for the worker. False once backed up or stopping.</summary>
        public bool Post(Action action)
        {
            if (action == null)
            {
                return false;
            }
            // In synchronous mode the job runs inline on the caller's thread, so there is no queue
            // and MaxQueue never applies.
            if (synchronous)
            {
                lock (gate)
                {
                    if (stopping)
                    {
                        return false;
                    }
                }
                Invoke(action);
                return true;
            }
            lock (gate)
            {
                // Drop-newest: a full queue refuses the new job rather than evicting an older one,
                // and the caller decides what a refusal means.
                if (stopping || queue.Count >= MaxQueue)
                {
                    return false;
                }
                queue.Enqueue(action);
                Monitor.Pulse(gate);
            }
            return true;
        }

        public int Pending { get { lock (gate) { return queue.Count; } } }

        /// <summary>Runs one tick by hand.</summary>
        public void TickNow() { Invoke(tick); }

        public void Stop()
        {
            lock (gate)
            {
                stopping = true;
                // Jobs still queued are discarded, not drained. PulseAll wakes a worker blocked in
                // Wait so it sees stopping and returns.
                queue.Clear();
                Monitor.PulseAll(gate);
            }
            // Not joined: a job already in flight must never hold up plugin unload.
            // The thread ends on its own.
        }

        private void Invoke(Action action)
        {
            try { action(); }
            catch (Exception e)
            {
                // The worker must outlive a casualty: one throwing job may not end the
                // session. A failure that cannot even be logged is swallowed too.
                try { log("relay: job failed: " + e.GetType().Name + ": " + EvlatiaText.Clip(e.Message, 200)); } catch (Exception) { }
            }
        }

        private void Run()
        {
            // A failure outside a job ends the thread quietly.
            try { RunLoop(); } catch (Exception) { }
        }

        private void RunLoop()
        {
            // The first tick is due one full interval after start, not immediately.
            long next = RelayClock.Ms + tickMs;
            while (true)
            {
                Action action = null;
                lock (gate)
                {
                    // The inner wait ends on a new job, on stop, or when the tick deadline passes;
                    // each pass waits at most one second, so the deadline is re-checked at least
                    // once a second even without a pulse.
                    while (queue.Count == 0 && !stopping)
                    {
                        long wait = next - RelayClock.Ms;
                        if (wait <= 0)
                        {
                            break;
                        }
                        // The cast is safe because the wait is capped at 1000 ms before narrowing
                        // to int.
                        Monitor.Wait(gate, (int)Math.Min(wait, 1000L));
                    }
                    // Stopping wins over queued work: once set, the loop returns without running
                    // anything left in the queue, which Stop has already cleared.
                    if (stopping)
                    {
                        return;
                    }
                    if (queue.Count > 0)
                    {
                        action = queue.Dequeue();
                    }
                }
                if (action != null)
                {
                    Invoke(action);
                }
                // The tick runs whether or not a job just ran, so a steady stream of posted jobs
                // cannot starve the link's periodic work; the deadline is re-armed from now, so a
                // late tick is never followed by a burst of catch-up ticks.
                if (RelayClock.Ms - next >= 0)
                {
                    next = RelayClock.Ms + tickMs;
                    Invoke(tick);
                }
            }
        }
    }

    /// <summary>
    /// The relay lifecycle: the link, the worker and the transport of one running
    /// generation, and the bounded handoffs between the game thread and the worker.
    ///
    /// Separate from <see cref="RelayLink"/> (the protocol and stores) and from the
    /// socket (an implementation detail of the configured transport). The engine
    /// calls only this surface.
    /// </summary>
    public sealed class RelayService : IRelayLinkHost, IRelayTransportSink
    {
        /// <summary>Bounded game-thread handoff. A full queue rejects; it never blocks the main thread.</summary>
        public const int MaxQueuedCommands = 1024;

        /// <summary>Internal buffers are bounded: a burst or a silent network may not grow the heap.</summary>
        public const int MaxConsoleLines = 2000;
        public const int ConsoleFlushMs = 200;
        public const int PumpCommands = 16;
        public const int PumpBudgetMs = 8;

        /// <summary>
        /// Quiet log lines sharing a prefix are dropped when they repeat within this window.
        /// </summary>
        public const long QuietRepeatMs = 600000L;

        private readonly IEvlatiaHost host;
        private readonly Dictionary<string, long> quietLast = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly object quietGate = new object();

        /// <summary>
        /// When set, the transport logs every line; otherwise repeats are throttled
        /// through <see cref="QuietLog"/>.
        /// </summary>
        public bool Verbose { get; set; }
        private readonly string dataDir;
        private readonly FileWriter writer;
        private readonly RelayOptions options;
        private readonly Func<string, string, string, string, AuditRecord> audit;

        public DeviceBook Devices { get; private set; }
        public readonly PairingSlots Slots = new PairingSlots();

        // The bounded, drop-newest game-thread handoff.
        private readonly ConcurrentQueue<RelayCommandWork> commands = new ConcurrentQueue<RelayCommandWork>();
        private readonly ConcurrentQueue<RelayNotice> notices = new ConcurrentQueue<RelayNotice>();
        private readonly ConcurrentQueue<string> logs = new ConcurrentQueue<string>();
        private int commandCount;
        private int logCount;

        // Console lines are sampled on the game thread into a bounded buffer and
        // drained on the worker; a line pushed out of a full buffer is counted
        // rather than blocking the engine.
        private readonly object consoleGate = new object();
        private readonly Queue<KeyValuePair<string, string>> consoleLines = new Queue<KeyValuePair<string, string>>();
        private long consoleDropped;

        private long lastPersistMs;
        private long persisted = -1;
        private long lastConsoleFlush;
        private bool syncPending;
        private volatile bool running;
        private RelayConfig config;
        private RelayIdentity identity;
        private RelayLink link;
        private RelayWorker worker;
        private IRelayTransport transport;

        public RelayService(IEvlatiaHost host, string dataDir, FileWriter writer, RelayOptions options, Func<string, string, string, string, AuditRecord> audit)
        {
            this.host = host;
            this.dataDir = dataDir;
            this.writer = writer;
            this.options = options ?? new RelayOptions();
            this.audit = audit;
            Devices = new DeviceBook();
            persisted = Devices.DataVersion;
        }

        public bool Running { get { return running; } }

        /// <summary>True when the relay is running and a console viewer is connected.</summary>
        public bool ConsoleWanted { get { var currentLink = link; return running && currentLink != null && currentLink.ConsoleViewers; } }

        /// <summary>The live link.</summary>
        public RelayLink Link { get { return link; } }

        /// <summary>The retained background thread; tests pump it by hand.</summary>
        public RelayWorker Worker { get { return worker; } }

        /// <summary>The live transport.</summary>
        public IRelayTransport Transport { get { return transport; } }

        /// <summary>The live identity; a lifecycle reader has no other way to fingerprint this server.</summary>
        public RelayIdentity Identity { get { return identity; } }

        /// <summary>The loaded config; a lifecycle reader has no other way to confirm the enabled combination.</summary>
        public RelayConfig Config { get { return config; } }

        /// <summary>The current command execution, visible only on the game thread.</summary>
        public RelayCommandWork Current { get; private set; }

        private string DevicesPath { get { return Path.Combine(dataDir, RelayIds.DevicesFile); } }

        /// <summary>The connector's wall clock, UTC milliseconds; the test seam tests use to advance it.</summary>
        public long NowMs { get { return options.NowMs != null ? options.NowMs() : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); } }

        /// <summary>
        /// Logs a line unless one with the same prefix (up to the first colon) was
        /// logged within <see cref="QuietRepeatMs"/>.
        /// </summary>
        public void QuietLog(string message)
        {
            if (message == null)
            {
                return;
            }
            int colon = message.IndexOf(':');
            // A message with no colon, or with one at index 0, is keyed on the whole text.
            string key = colon > 0 ? message.Substring(0, colon) : message;
            long now = NowMs;
            lock (quietGate)
            {
                long last;
                if (quietLast.TryGetValue(key, out last) && now - last < QuietRepeatMs)
                {
                    return;
                }
                quietLast[key] = now;
                // The table is bounded by clearing it entirely once it holds more than 64
                // prefixes, which briefly lets every prefix log again.
                if (quietLast.Count > 64)
                {
                    quietLast.Clear();
                }
            }
            Log(message);
        }

        public void Load()
        {
            string path = DevicesPath;
            if (!File.Exists(path))
            {
                return;
            }
            try
            {
                Devices = new DeviceBook(DeviceBook.Parse(File.ReadAllText(path)));
                persisted = Devices.DataVersion;
            }
            catch (Exception e)
            {
                // An unreadable devices file is moved aside and the book starts empty.
                host.Warn("relay: devices file unreadable: " + e.Message + "; starting with an empty device book");
                // The file is renamed to a UTC timestamped name so the next save cannot overwrite
                // it. A failed move is ignored, and the unreadable file stays in place.
                try { File.Move(path, path + ".unreadable-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture)); }
                catch (Exception) { }
            }
        }

        public void Start(RelayConfig relayConfig)
        {
            // Start is a no-op while running, so a second call cannot create a second worker or
            // transport.
            if (running || relayConfig == null || !relayConfig.enabled)
            {
                return;
            }
            string problem = relayConfig.Problem();
            if (problem != null)
            {
                host.Warn("relay: not starting: " + problem);
                return;
            }
            string ignoredReason;
            // A private copy is kept, so later edits to the caller's config object cannot change
            // the running generation.
            config = new RelayConfig
            {
                enabled = true,
                url = RelayConfig.NormalizeUrl(relayConfig.url, out ignoredReason),
                serverId = relayConfig.serverId,
                token = relayConfig.token,
                transport = relayConfig.transport
            };
            identity = RelayIdentity.LoadOrCreate(dataDir, WarnHost);
            link = new RelayLink(this, config.serverId, identity, Devices, Slots);
            worker = new RelayWorker(options.Synchronous, WorkerTick, 100, Log);
            // Transport lines go through QuietLog unless Verbose is set when Start runs; changing
            // Verbose later does not affect the live transport.
            var sink = Verbose ? (Action<string>)Log : QuietLog;
            transport = options.TransportFactory != null
                ? options.TransportFactory(config, this, sink)
                : new RelayConnector(config, this, sink);
            // The worker arms once, and the transport starts only after both references the worker reads are in place.
            running = true;
            worker.Start();
            transport.Start();
            host.Log("relay: connecting to " + config.url + " as server " + config.serverId + " over " + transport.Mode);
        }

        public void Stop()
        {
            if (!running)
            {
                return;
            }
            // running drops first, so game-thread paths that check it stop posting to the worker
            // being torn down.
            running = false;
            // Termination is requested synchronously so a following start never observes the old generation as running.
            try { transport.Stop(); } catch (Exception) { }
            try { worker.Stop(); } catch (Exception) { }
            // Open pairing slots are cancelled so no code from this generation can pair once the
            // relay is off.
            Slots.CancelAll();
            // The book is flushed last, after every change from this generation is final.
            Flush();
        }

        public void Flush()
        {
            try
            {
                long version = Devices.DataVersion;
                // Nothing is written when the version matches what was last persisted or loaded; a
                // fresh book starts equal to its own version.
                if (version == persisted)
                {
                    return;
                }
                // WriteNow is used here, while Persist uses Write; Flush runs on Stop, after the
                // worker is gone, so the book is written before returning.
                writer.WriteNow(DevicesPath, Devices.Serialize());
                persisted = version;
            }
            catch (Exception e)
            {
                host.Warn("relay: persisting devices failed: " + e.Message);
            }
        }

        /// <summary>
        /// Writes the device book when it has changed: at once when
        /// <paramref name="immediate"/>, otherwise at most once a second.
        /// </summary>
        private void Persist(long now, bool immediate)
        {
            long version = Devices.DataVersion;
            // Without immediate, a changed book is written at most once a second. The version is
            // committed before the write, so a change made during the write keeps the book marked
            // dirty for the next pass.
            if (version == persisted || (!immediate && now - lastPersistMs < 1000))
            {
                return;
            }
            persisted = version;
            lastPersistMs = now;
            try
            {
                writer.Write(DevicesPath, Devices.Serialize());
            }
            catch (Exception e)
            {
                // One failed write must not silence every later save for the rest of
                // the process: the version stays uncommitted and the next pass retries.
                persisted = -1;
                host.Warn("relay: persisting devices failed: " + e.Message);
            }
        }

        /// <summary>
        /// Game-thread work: audits queued notices, runs a bounded slice of queued
        /// commands and hands their results to the worker, then persists the device
        /// book and flushes queued log lines.
        /// </summary>
        public void Pump()
        {
            RelayNotice notice;
            while (notices.TryDequeue(out notice))
            {
                try
                {
                    audit(notice.Who, notice.Command, notice.Reason, notice.Source);
                }
                catch (Exception e) { host.Warn("relay: audit failed: " + e.Message); }
            }

            // Read once before the slice, so a device change made by a command is noticed.
            long preList = Devices.ListVersion;
            long start = Stopwatch.GetTimestamp();
            // The budget is converted from milliseconds to Stopwatch ticks: at a 10 MHz frequency,
            // 8 ms is 80,000 ticks.
            long budget = Stopwatch.Frequency * PumpBudgetMs / 1000;
            // The slice ends after PumpCommands commands or once the budget is spent, whichever
            // comes first. The budget is checked only between commands, so one slow command can
            // overrun it.
            for (int i = 0; i < PumpCommands && Stopwatch.GetTimestamp() - start < budget; i++)
            {
                RelayCommandWork work;
                if (!commands.TryDequeue(out work))
                {
                    break;
                }
                Interlocked.Decrement(ref commandCount);

                RelayCommandResult result;
                var mark = EvlatiaPerf.Begin();
                try { result = Execute(work); }
                finally { EvlatiaPerf.End(PerfArea.RelayCommand, mark); }

                // Once the relay has stopped, the result is discarded, because the old
                // generation's worker no longer runs jobs.
                if (running)
                {
                    worker.Post(delegate { link.CommandDone(result); });
                }
            }

            if (Devices.ListVersion != preList)
            {
                syncPending = true;
            }
            // syncPending also carries requests made by device administration between pumps, and
            // is cleared only when a running relay posts the sync.
            if (syncPending && running)
            {
                syncPending = false;
                worker.Post(delegate { link.DevicesChanged(); });
            }

            // A change to the device list is persisted at once; anything else is held to the
            // one-second pace.
            Persist(NowMs, Devices.ListVersion != preList);

            FlushLogs();
        }

        /// <summary>
        /// Game-thread tick: pumps while running; otherwise still persists the
        /// device book and flushes queued log lines.
        /// </summary>
        public void Tick()
        {
            if (running)
            {
                Pump();
                return;
            }
            Persist(NowMs, true);
            FlushLogs();
        }

        private void FlushLogs()
        {
            // Worker-side Log calls land on this queue. Cap the pump's per-tick
            // take so one noisy incident cannot monopolise the pump past its
            // budget; the remainder flushes on the next tick.
            string line;
            int budgeted = 20;
            // At most 20 lines are taken per call; with 200 queued, the backlog takes ten ticks to
            // drain.
            while (budgeted-- > 0 && logs.TryDequeue(out line))
            {
                Interlocked.Decrement(ref logCount);
                host.Warn("relay: " + line);
            }
        }

        /// <summary>
        /// Runs one queued relay command on the game thread. The device and its role
        /// are checked again, the command is audited when it needs to be, and a throw
        /// is reported with its type and message.
        /// </summary>
        private RelayCommandResult Execute(RelayCommandWork work)
        {
            var result = new RelayCommandResult { Conn = work.Conn, Serial = work.Serial, DeviceId = work.DeviceId, Id = work.Id };
            var device = Devices.Find(work.DeviceId);
            // Re-read at execution time, so a revoked or re-roled device's queued
            // command is refused.
            if (device == null || device.EffectiveRole != work.Role || !RelayCommands.Authorise(device.EffectiveRole, work.Cmd).Allowed)
            {
                result.ErrorCode = "command_rejected";
                result.ErrorDetail = "device not authorised for this command";
                return result;
            }
            // The command is audited before it runs; a failed audit refuses it.
            if (NeedsAudit(work.Cmd, work.Class))
            {
                try
                {
                    audit(work.DeviceName, EvlatiaText.Clip(work.Cmd, 512), EvlatiaText.Clip(work.Reason, 512), "relay:" + work.DeviceId);
                }
                catch (Exception e)
                {
                    host.Warn("relay: audit failed: " + e.Message);
                    result.ErrorCode = "command_failed";
                    result.ErrorDetail = "audit failed; command not run";
                    return result;
                }
            }
            var executor = options.Executor;
            if (executor == null)
            {
                // The plugin always injects the game-thread backend; reaching here is a wiring fault, not an operator mistake.
                result.ErrorCode = "command_failed";
                result.ErrorDetail = "no command backend";
                return result;
            }
            // Published while the command runs, so administration it triggers knows it is inside a relay command.
            Current = work;
            try
            {
                // A null output is normalised to empty, so a result carries either output text or
                // an error code.
                result.Output = executor.Run(work.Cmd) ?? string.Empty;
            }
            catch (Exception e)
            {
                result.ErrorCode = "command_failed";
                result.ErrorDetail = EvlatiaText.Clip(e.GetType().Name + ": " + e.Message, 200);
            }
            finally
            {
                Current = null;
            }
            return result;
        }

        private static readonly string[] AuditSkip = new string[] { "evlatia.export", "evlatia.dump", "evlatia.status" };

        /// <summary>
        /// True when a relay command must be audited before it runs; false for
        /// console, reports and the skipped commands.
        /// </summary>
        public static bool NeedsAudit(string cmd, string cls)
        {
            if (cls == "console")
            {
                return false;
            }
            var head = RelayCommands.Parse(cmd).Name;
            if (Array.IndexOf(AuditSkip, head) >= 0)
            {
                return false;
            }
            return !head.StartsWith("evlatia.report.", StringComparison.Ordinal);
        }

        // =====================================================================
        // The bounded handoffs. Game thread -> worker goes through commands and
        // notices; the console samples a line into a bounded buffer and the
        // worker drains it.
        // =====================================================================

        public bool PostCommand(RelayCommandWork work)
        {
            // The count is reserved before enqueueing and released on refusal, so concurrent
            // posters can never push the queue past MaxQueuedCommands.
            if (Interlocked.Increment(ref commandCount) > MaxQueuedCommands)
            {
                Interlocked.Decrement(ref commandCount);
                return false;
            }
            commands.Enqueue(work);
            return true;
        }

        public void PostNotice(RelayNotice notice) { notices.Enqueue(notice); }

        /// <summary>
        /// Queues a relay line for the game thread to log. Bounded: lines past the
        /// cap are dropped.
        /// </summary>
        public void Log(string message)
        {
            if (Interlocked.Increment(ref logCount) > ConsoleFlushMs)
            {
                Interlocked.Decrement(ref logCount);
                return;
            }
            logs.Enqueue(message);
        }

        public void OnConnected()
        {
            // The link is captured now, so a job already queued runs against the generation that
            // produced it.
            var currentLink = link;
            if (!worker.Post(delegate { currentLink.OnConnected(); }))
            {
                RecoverExited();
            }
        }
        public void OnFrame(string frame)
        {
            var currentLink = link;
            if (!worker.Post(delegate { currentLink.OnFrame(frame); }))
            {
                RecoverExited();
            }
        }
        public void OnDisconnected()
        {
            var currentLink = link;
            // A refused disconnect is not recovered, since a disconnecting transport needs no
            // reconnect request.
            worker.Post(delegate { currentLink.OnDisconnected(); });
        }

        /// <summary>A worker that refuses a job has stopped taking work; a running transport is asked to reconnect.</summary>
        private void RecoverExited()
        {
            try
            {
                if (running)
                {
                    transport.Reconnect();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Samples one console line for the phone mirror while a viewer is connected.
        /// The line is clipped and redacted, and the buffer is bounded.
        /// </summary>
        public void OnConsoleLine(string text, string type)
        {
            if (!ConsoleWanted || string.IsNullOrEmpty(text))
            {
                return;
            }
            if (text.StartsWith(RelayCommands.EvlatiaPrefix, StringComparison.Ordinal))
            {
                // Lines carrying the plugin's own prefix are not mirrored.
                return;
            }
            // The text is clipped to 16384 characters before redaction, and a null type is stored
            // as log.
            var kv = new KeyValuePair<string, string>(PairingCode.Redact(EvlatiaText.Clip(text, 16384)), type ?? "log");
            lock (consoleGate)
            {
                // Drop the oldest line when full, and count it.
                consoleLines.Enqueue(kv);
                // Drop-oldest, unlike the command queue, so the mirror shows the most recent
                // console output.
                while (consoleLines.Count > MaxConsoleLines)
                {
                    consoleLines.Dequeue();
                    consoleDropped++;
                }
            }
        }

        /// <summary>
        /// A chat message. Its JSON is posted to the worker for broadcast.
        /// </summary>
        public void OnChat(string chatJson)
        {
            if (!running)
            {
                // A message arriving while the relay is off or restarting is dropped.
                return;
            }
            var currentLink = link;
            worker.Post(delegate { currentLink.BroadcastChat(chatJson); });
        }

        /// <summary>
        /// A connection, disconnect or death event. Same posture as
        /// <see cref="OnChat"/>: the JSON is posted to the worker, where
        /// <see cref="RelayLink.BroadcastEvent"/> broadcasts it.
        /// </summary>
        public void OnEvent(string eventJson)
        {
            if (!running)
            {
                return;
            }
            var currentLink = link;
            worker.Post(delegate { currentLink.BroadcastEvent(eventJson); });
        }

        /// <summary>
        /// The worker's periodic work: ticks the link, then broadcasts buffered
        /// console lines at most every <see cref="ConsoleFlushMs"/>.
        /// </summary>
        public void WorkerTick()
        {
            link.Tick();

            long now = NowMs;
            // Console lines are batched: at most one broadcast per ConsoleFlushMs, with the whole
            // buffer drained under the lock and broadcast outside it.
            if (now - lastConsoleFlush < ConsoleFlushMs)
            {
                return;
            }
            lastConsoleFlush = now;

            List<KeyValuePair<string, string>> drained;
            lock (consoleGate)
            {
                if (consoleLines.Count == 0)
                {
                    return;
                }
                drained = consoleLines.ToList();
                consoleLines.Clear();
            }
            link.BroadcastConsole(drained);
        }

        public bool SendFrame(string frame)
        {
            // The field is read once, so a concurrent Start or Stop cannot change it between the
            // null check and Send.
            var transport = this.transport;
            return transport != null && transport.Send(frame);
        }

        private object Health(DeviceRecord device)
        {
            // When the relay is not running, every device reports offline.
            var online = running && link != null ? link.Online : new string[0];
            return new { id = device.id, name = device.name, role = device.role, pending = device.pending, fingerprint = device.Fingerprint, createdAt = device.createdAt, lastSeen = device.lastSeen, online = Array.IndexOf(online, device.id) >= 0 };
        }

        private void WarnHost(string message)
        {
            host.Warn(message);
        }

        // Game-thread device administration. Each change marks the device list for
        // sync to the worker. Audits are skipped inside a relay command, which is
        // audited on its own.
        public string Execute(string command, string[] args, string who, string source)
        {
            // Inside a relay command, which carries its own audit record.
            bool inner = Current != null;
            switch (command)
            {
                case "evlatia.relay.pair":
                {
                    if (!running)
                    {
                        throw new CommandError("usage", "the relay is off; enable it first");
                    }
                    // A missing or empty role argument falls back to the default role.
                    string role = args.Length > 0 && !string.IsNullOrEmpty(args[0]) ? args[0] : RelayCommands.DefaultRole;
                    if (!RelayCommands.IsRole(role))
                    {
                        throw new CommandError("usage", "role is observer, mod or pair");
                    }
                    // A console pair may only request the default role, and only once
                    // an approved device exists to approve it.
                    if (source != null && source.StartsWith("console:", StringComparison.Ordinal))
                    {
                        if (role != RelayCommands.DefaultRole)
                        {
                            throw new CommandError("command_rejected", "a console pair grants observer only; approve a device for more");
                        }
                        // Devices.Count is checked here to decide whether an approved device
                        // exists.
                        if (Devices.Count == 0)
                        {
                            throw new CommandError("command_rejected", "a console pair needs an already-approved device to approve it and assign its role");
                        }
                    }
                    string name = null;
                    if (args.Length > 1 && !string.IsNullOrEmpty(args[1]))
                    {
                        string decoded;
                        try { decoded = B64Url.DecodeText(args[1]); }
                        catch (FormatException) { throw new CommandError("usage", "name must be base64url-encoded"); }
                        if (!RelayIds.IsValidName(decoded))
                        {
                            throw new CommandError("usage", "name is 64 printable characters or fewer");
                        }
                        name = decoded;
                    }
                    // More than two arguments is a usage error, reported with the role message.
                    if (args.Length > 2)
                    {
                        throw new CommandError("usage", "role is observer, mod or pair");
                    }
                    long now = NowMs;
                    // The first device's slot gets the bootstrap role whatever was requested.
                    bool firstDevice = Devices.Count == 0;
                    var slot = Slots.Open(firstDevice ? RelayCommands.DefaultRole : role, name, now, null, firstDevice);
                    syncPending = true;
                    string display = PairingCode.Format(slot.Code);
                    if (!inner)
                    {
                        audit(who, "pairing.open " + role, string.Empty, source);
                    }
                    // capped is true only when a slot above the default role was opened for a
                    // later device.
                    bool capped = !firstDevice && slot.Role != RelayCommands.DefaultRole;
                    return EvlatiaJson.Write(new { code = display, pairingString = config.url + "/pair#" + display, connectUrl = config.url, role = slot.Role, capped = capped, expiresAt = slot.ExpiresAt });
                }
                case "evlatia.relay.unpair":
                {
                    int cancelled = Slots.CancelAll();
                    syncPending = true;
                    // Only a cancel that actually closed slots is audited.
                    if (!inner && cancelled > 0)
                    {
                        audit(who, "evlatia.relay.unpair", string.Empty, source);
                    }
                    return EvlatiaJson.Write(new { ok = true, cancelled = cancelled });
                }
                case "evlatia.relay.device.list":
                    return EvlatiaJson.Write(new { devices = Devices.List().Select(Health).ToList() });
                case "evlatia.relay.device.setRole":
                {
                    string id = args.Length > 0 ? args[0] : null;
                    string role = args.Length > 1 ? args[1] : null;
                    if (!RelayIds.IsId(id) || !RelayCommands.IsRole(role) || args.Length > 2)
                    {
                        throw new CommandError("usage", "a evlatia.relay.device.list identifier and role");
                    }
                    var before = Devices.Find(id);
                    var device = Devices.SetRole(id, role);
                    // Only a real role change marks the list for sync and is audited; setting the
                    // same role again is silent.
                    if (before != null && before.role != role)
                    {
                        syncPending = true;
                        if (!inner)
                        {
                            audit(who, "device.role " + id + " " + role, "was " + before.role, source);
                        }
                    }
                    return EvlatiaJson.Write(new { ok = true, device = Health(device) });
                }
                case "evlatia.relay.device.revoke":
                {
                    string id = args.Length > 0 ? args[0] : null;
                    if (!RelayIds.IsId(id) || args.Length > 1)
                    {
                        throw new CommandError("usage", "a evlatia.relay.device.list identifier");
                    }
                    // Revoke always marks the list for sync and is audited, whatever it removed.
                    var removed = Devices.Revoke(id);
                    syncPending = true;
                    if (!inner)
                    {
                        audit(who, "device.revoke " + id, removed.name, source);
                    }
                    return EvlatiaJson.Write(new { ok = true });
                }
                case "evlatia.relay.device.approve":
                {
                    string id = args.Length > 0 ? args[0] : null;
                    if (!RelayIds.IsId(id) || args.Length > 1)
                    {
                        throw new CommandError("usage", "a evlatia.relay.device.list identifier");
                    }
                    var before = Devices.Find(id);
                    var record = Devices.Approve(id);
                    // Only a transition out of pending is synced and audited, so approving an
                    // approved device leaves no record.
                    if (before != null && before.pending)
                    {
                        syncPending = true;
                        if (!inner)
                        {
                            audit(who, "device.approve " + id, record.name + ":" + record.role + ":" + record.Fingerprint, source);
                        }
                    }
                    return EvlatiaJson.Write(new { ok = true, device = Health(record) });
                }
                default:
                    throw new CommandError("usage", "no device administration for " + command);
            }
        }
    }
}
