/*
 * Carries frames between this process and a relay, over a WebSocket or, as a fallback, an HTTP
 * long-poll session. Start launches one background thread running Supervise, which loops: it runs
 * one session through RunWebSocket or RunLongPoll, marks the link down, turns the session's
 * Outcome into a wait, then dials again until Stop. Send adds frames under the gate lock to a
 * bounded outbox; the active session drains it with DrainOldest, and SetConnected empties it
 * whenever the link drops. Reconnect and Stop set volatile flags, wake the loops through
 * sendSignal, and abort the in-flight socket or request via KillActive so that blocked I/O
 * returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oxide.Plugins.BelroRaCore
{
    // Outbound transport. One daemon thread owns the whole lifecycle so Stop() and
    // Send() never race the socket; Send() is a non-blocking enqueue. WebSocket is
    // the primary channel, a long-poll HTTPS transport is the fallback.
    public sealed class RelayConnector : IRelayTransport
    {
        /// <summary>
        /// Caps one assembled inbound WebSocket message and each parsed long-poll reply; a larger
        /// message ends the session.
        /// </summary>
        public const int MaxInboundBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Backpressure limits for the outbox; the second counts string characters (frame.Length),
        /// not encoded bytes.
        /// </summary>
        public const int MaxQueuedFrames = 4096;
        public const long MaxQueuedChars = 16L * 1024 * 1024;
        public const int PingEveryMs = 25000;
        /// <summary>
        /// Silence limit for a live socket; it is also the session length that resets the error
        /// count and the minimum wait after a rate-limit close.
        /// </summary>
        public const int DeadAfterMs = 60000;
        public const int ConnectTimeoutMs = 15000;
        public const int SendTimeoutMs = 15000;
        /// <summary>
        /// Number of start failures after which the supervisor switches to long-poll, but only when
        /// the configured transport matches the value checked in Supervise.
        /// </summary>
        public const int StartFailuresBeforeLongPoll = 3;

        private readonly string url;
        private readonly string serverId;
        private readonly string token;
        private readonly string configuredTransport;
        private readonly IRelayTransportSink sink;
        private readonly Action<string> log;
        /// <summary>
        /// Set to throw on invalid bytes, so malformed UTF-8 is dropped instead of being decoded
        /// with replacement characters.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Guards outbox, outboxChars and connected together, so Send sees a consistent view of
        /// queue size and link state.
        /// </summary>
        private readonly object gate = new object();
        private readonly Queue<string> outbox = new Queue<string>();
        /// <summary>
        /// Auto-reset: one Set wakes one waiting session loop, either because a frame was queued or
        /// because a drop or stop was requested.
        /// </summary>
        private readonly AutoResetEvent sendSignal = new AutoResetEvent(false);
        /// <summary>
        /// Manual-reset, so once Stop fires, every later WaitOne in the supervisor returns at once.
        /// </summary>
        private readonly ManualResetEvent stopSignal = new ManualResetEvent(false);
        private readonly Random jitter = new Random();
        private long outboxChars;
        private bool connected;
        /// <summary>
        /// Read by the session loops without taking the lock, so they are volatile.
        /// </summary>
        private volatile bool stopping;
        private volatile bool dropRequested;
        private volatile bool useLongPoll;
        /// <summary>
        /// These three are touched only on the supervisor thread.
        /// </summary>
        private int startFailures;
        private bool loggedAuth;
        private bool loggedStartFailure;
        private Thread thread;
        /// <summary>
        /// Published so that KillActive, running on a caller's thread, can abort whichever
        /// transport is blocked.
        /// </summary>
        private ClientWebSocket activeSocket;
        private HttpWebRequest activeRequest;
        // A replaced supervisor backs off briefly, but only a short run of quick
        // takeovers means another supervisor is competing; then it reconnects slowly.
        public const int ReplacedRetryMs = 5000;
        /// <summary>
        /// Example: takeovers at 0, 100000 and 200000 ms give waits of 5000, 5000 and then 600000,
        /// because the third one falls within 1800000 ms of the first.
        /// </summary>
        public const long ReplacedBackoffMs = 600000;
        public const long ReplacedWindowMs = 1800000;
        public const int ReplacedBeforeBackoff = 3;
        // Timestamps of recent takeovers ({now} may be any base: only the
        // differences matter). Returns how long the NEXT wait should be. A caller-
        // supplied timestamp, not a live clock read, so the rule is deterministic.
        public static long ReplacedDelay(Queue<long> history, long now)
        {
            // The current takeover is counted before pruning, so a lone takeover after a quiet
            // spell gives a count of 1 and the short retry.
            history.Enqueue(now);
            // Pruning uses strict greater-than, so an entry exactly ReplacedWindowMs old still
            // counts. Example: at now 2100000, entries 0, 100000 and 200000 are dropped.
            while (history.Count > 0 && now - history.Peek() > ReplacedWindowMs)
            {
                history.Dequeue();
            }
            // Fewer than 3 entries in the window means the short retry; 3 or more means the long
            // backoff.
            return history.Count < ReplacedBeforeBackoff ? ReplacedRetryMs : ReplacedBackoffMs;
        }
        // Every takeover inside the window the queue still holds. Pruned before we ask
        // for the delay, or one old replacement could add a second backoff step for
        // takeovers long past.
        private readonly Queue<long> replacedAt = new Queue<long>();

        public RelayConnector(RelayConfig config, IRelayTransportSink sink, Action<string> log)
        {
            string unused;
            // The second output of NormalizeUrl is discarded.
            this.url = RelayConfig.NormalizeUrl(config.url, out unused);
            this.serverId = config.serverId;
            this.token = config.token;
            this.configuredTransport = config.transport;
            this.sink = sink;
            this.log = log;
            // The starting transport comes from config; Supervise may later turn long-poll on
            // after repeated start failures.
            this.useLongPoll = configuredTransport == qa.vg.MA();
        }

        /// <summary>
        /// Reflects the current useLongPoll, so the value changes after an automatic fallback.
        /// </summary>
        public string Mode { get { return useLongPoll ? qa.vg.MA() : qa.vg.lz(); } }

        public void Start()
        {
            // A background thread, so it does not keep the process alive on shutdown.
            thread = new Thread(Supervise) { IsBackground = true, Name = qa.vg.oU() };
            thread.Start();
        }

        // Drop a frame instead of queueing it when backpressure is breached, so a
        // dead path cannot grow this queue without bound.
        public bool Send(string frame)
        {
            bool overflow = false;
            lock (gate)
            {
                // Frames offered while not connected, stopping or mid-drop are refused rather than
                // buffered for the next session.
                if (!connected || stopping || dropRequested) { return false; }
                // Example: with 4096 frames queued, or when the new frame would push the total
                // past 16777216 characters, the frame is not enqueued.
                if (outbox.Count >= MaxQueuedFrames || outboxChars + frame.Length > MaxQueuedChars) { overflow = true; }
                else
                {
                    outbox.Enqueue(frame);
                    outboxChars += frame.Length;
                }
            }
            // Overflow is handled outside the lock; the forced reconnect ends the session, and
            // SetConnected(false) then empties the stuck queue.
            if (overflow) { log(qa.vg.ou()); Reconnect(); return false; }
            sendSignal.Set();
            return true;
        }

        // Make the supervisor drop the current session and dial again. Unlike Stop()
        // it keeps the connector alive, so the caller may still Send() afterwards.
        public void Reconnect()
        {
            // Supervise clears this flag at the start of each session, so a request ends only the
            // session that is running.
            dropRequested = true;
            sendSignal.Set();
            KillActive();
        }

        public void Stop()
        {
            // stopping is set before the signals, so any loop they wake sees it on its next
            // condition check.
            stopping = true;
            stopSignal.Set();
            sendSignal.Set();
            KillActive();
        }

        // Unblocks whichever transport is mid-I/O.
        private void KillActive()
        {
            // Each field is copied into a local once because the supervisor may null it at the
            // same moment; abort errors are ignored.
            try { ClientWebSocket socket = activeSocket; if (socket != null) { socket.Abort(); } } catch (Exception) { }
            try { HttpWebRequest request = activeRequest; if (request != null) { request.Abort(); } } catch (Exception) { }
        }

        /// <summary>
        /// Removes up to max frames in FIFO order and subtracts their length from outboxChars;
        /// returns an empty array when the queue is empty.
        /// </summary>
        private string[] DrainOldest(int max)
        {
            lock (gate)
            {
                int n = Math.Min(max, outbox.Count);
                string[] batch = new string[n];
                for (int i = 0; i < n; i++) { batch[i] = outbox.Dequeue(); outboxChars -= batch[i].Length; }
                return batch;
            }
        }

        private void SetConnected(bool value)
        {
            bool wasConnected;
            // Clearing on disconnect means frames queued for a dead session are never sent on the
            // next one.
            lock (gate) { wasConnected = connected; connected = value; if (!value) { outbox.Clear(); outboxChars = 0; } }
            // The sink is told only about real transitions, and outside the lock, so its callbacks
            // can call Send without deadlocking.
            if (value && !wasConnected) { sink.OnConnected(); } else if (!value && wasConnected) { sink.OnDisconnected(); }
        }

        private string HelloJson()
        {
            return EvlatiaJson.Write(new { v = qa.vg.Hr(), t = 1, s = serverId, tok = token });
        }

        // ---------------------------------------------------------------- scheduler
        private void Supervise()
        {
            // Drives the Backoff exponent; a failure outcome increments it and a long session
            // resets it.
            int consecutiveErrors = 0;
            try
            {
                while (!stopping)
                {
                    // Cleared at the start of each session, so a drop request from the previous
                    // session does not end this one at once.
                    dropRequested = false;
                    Outcome outcome;
                    long started = RelayClock.Ms;
                    // Snapshot per session, so a switch to long-poll takes effect on the next
                    // iteration.
                    bool longPoll = useLongPoll;
                    try { outcome = longPoll ? RunLongPoll() : RunWebSocket(); }
                    catch (Exception ex)
                    {
                        outcome = Outcome.Network;
                        log(qa.vg.oV() + SafeMessage(ex));
                    }
                    // Always runs after a session, however it ended, so Send starts refusing
                    // frames and KillActive has nothing stale to abort.
                    SetConnected(false);
                    activeSocket = null;
                    activeRequest = null;
                    if (stopping) { break; }
                    // A session that lasted over 60 s counts as healthy, so the next failure backs
                    // off from 1 s again.
                    if (RelayClock.Ms - started > DeadAfterMs) { consecutiveErrors = 0; }

                    int wait;
                    switch (outcome)
                    {
                        case Outcome.StartFailure:
                            startFailures++;
                            // The fallback to long-poll happens only when the configured transport
                            // matches this value; otherwise start failures back off like network
                            // errors.
                            if (configuredTransport == qa.vg.Fg() && startFailures >= StartFailuresBeforeLongPoll)
                            {
                                useLongPoll = true;
                                log(qa.vg.ov());
                                // Waits 1 s after switching, then the next iteration runs
                                // RunLongPoll.
                                wait = 1000;
                            }
                            else { wait = Backoff(consecutiveErrors++); }
                            break;
                        case Outcome.Replaced:
                            // Uses the takeover history with the current clock; see ReplacedDelay
                            // for the numbers.
                            wait = (int)ReplacedDelay(replacedAt, RelayClock.Ms);
                            log(qa.vg.oW() + (wait / 1000).ToString() + qa.vg.ow());
                            break;
                        case Outcome.Unauthorized:
                            // Logged only once per connector, though every rejection still waits
                            // 30 minutes.
                            if (!loggedAuth) { log(qa.vg.oX()); }
                            loggedAuth = true;
                            wait = 1800000;
                            break;
                        case Outcome.RateLimited:
                            // Waits at least 60 s even when the backoff is shorter.
                            wait = Math.Max(DeadAfterMs, Backoff(consecutiveErrors++));
                            break;
                        // Long-poll 404 (session gone): a new hello after 0.5 s, without counting
                        // an error.
                        case Outcome.SessionGone: wait = 500; break;
                        default: wait = Backoff(consecutiveErrors++); break;
                    }
                    // True when Stop fired during the wait, which ends the loop immediately.
                    if (stopSignal.WaitOne(wait)) { break; }
                }
            }
            catch (Exception) { }
            finally { try { SetConnected(false); } catch (Exception) { } }
        }

        private int Backoff(int errors)
        {
            // Base doubles per error from 1000 ms and stops growing at 6 errors; 64000 is capped
            // to 60000. Example: errors 2 gives 4000 ms.
            double baseMs = Math.Min(60000, 1000 * Math.Pow(2, Math.Min(errors, 6)));
            double factor;
            // The jitter factor is in [0.75, 1.25), so errors 2 gives 3000 to 5000 ms; Random is
            // used only under this lock.
            lock (jitter) { factor = 0.75 + jitter.NextDouble() * 0.5; }
            // Capped again after jitter, so from 6 errors on the wait falls between 45000 and
            // 60000 ms.
            return (int)Math.Min(60000, baseMs * factor);
        }

        private static string SafeMessage(Exception ex)
        {
            // Iterative, so the message survives whatever depth the framework wraps it.
            while ((ex is AggregateException || ex is TargetInvocationException) && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            // Exception type name plus its message clipped to 200 characters.
            return ex.GetType().Name + qa.vg.Cn() + EvlatiaText.Clip(ex.Message, 200);
        }

        // True when the failure is about this library's support rather than reachability.
        public static bool IsStartFailure(Exception ex)
        {
            // Walks the InnerException chain, checking each level for an exception type that
            // points to missing runtime support rather than a network problem.
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e is NotSupportedException || e is NotImplementedException || e is TypeLoadException
                    || e is MissingMemberException || e is TypeInitializationException
                    || e is EntryPointNotFoundException || e is DllNotFoundException) { return true; }
                AggregateException aggregate = e as AggregateException;
                // AggregateException also holds several inner exceptions beyond InnerException, so
                // each one is checked recursively.
                if (aggregate != null && aggregate.InnerExceptions.Any(IsStartFailure)) { return true; }
            }
            return false;
        }

        // --------------------------------------------------------------- websocket
        private Outcome RunWebSocket()
        {
            // Set once the socket has connected; a missing-support error after that point is
            // treated as a network error, not a start failure.
            bool connectedOnce = false;
            try { return RunWebSocketCore(ref connectedOnce); }
            catch (Exception ex)
            {
                if (!connectedOnce && IsStartFailure(ex))
                {
                    if (!loggedStartFailure) { log(qa.vg.ox() + SafeMessage(ex)); }
                    loggedStartFailure = true;
                    return Outcome.StartFailure;
                }
                log(qa.vg.oV() + SafeMessage(ex));
                return Outcome.Network;
            }
        }

        /// <summary>
        /// Kept out of line so that a failure to load WebSocket types, raised when this method is
        /// compiled, is thrown at the call inside RunWebSocket's try and classified there.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Outcome RunWebSocketCore(ref bool connectedOnce)
        {
            ClientWebSocket socket = new ClientWebSocket();
            // Wrapped so that a runtime rejecting this option still goes on to connect.
            try { socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(25); } catch (Exception) { }
            // Published before connecting, so Stop or Reconnect can abort a hanging connect.
            activeSocket = socket;
            using (socket)
            using (CancellationTokenSource cancel = new CancellationTokenSource())
            {
                if (stopping) { return Outcome.Stopped; }
                Task connect = socket.ConnectAsync(new Uri(url + qa.vg.oY()), cancel.Token);
                // On a 15 s timeout the connect is cancelled and the session ends as Network.
                if (!WaitFor(connect, ConnectTimeoutMs)) { cancel.Cancel(); return Outcome.Network; }
                // Rethrows a connect failure so RunWebSocket can classify it.
                connect.GetAwaiter().GetResult();
                connectedOnce = true;

                // The hello goes out before SetConnected(true), so Send cannot queue any frame
                // ahead of it.
                SendText(socket, HelloJson(), cancel.Token);
                SetConnected(true);

                byte[] buffer = new byte[16 * 1024];
                MemoryStream assembled = new MemoryStream();
                long lastIn = RelayClock.Ms;
                long nextPing = RelayClock.Ms + PingEveryMs;
                // One pump: a fresh ReceiveAsync per loop iteration lets several pile
                // up, and a message then completes an OLDER token, throwing away part
                // of its own first frame. Keep exactly one receive pending.
                Task<WebSocketReceiveResult> receive = null;
                while (!stopping && !dropRequested)
                {
                    // Starts a receive only when none is pending; see the comment above.
                    if (receive == null) { receive = socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel.Token); }
                    // Returns on received data, a send signal, or after 1 s, so pings and the
                    // silence check run about once a second even when idle.
                    WaitHandle.WaitAny(new WaitHandle[] { ((IAsyncResult)receive).AsyncWaitHandle, sendSignal }, 1000);

                    if (receive.IsCompleted)
                    {
                        WebSocketReceiveResult result = receive.GetAwaiter().GetResult();
                        receive = null;
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // Relay close codes 4409, 4401 and 4429 map to Replaced, Unauthorized
                            // and RateLimited; any other code, or none (0), means Network.
                            int code = socket.CloseStatus.HasValue ? (int)socket.CloseStatus.Value : 0;
                            switch (code)
                            {
                                case 4409: return Outcome.Replaced;
                                case 4401: return Outcome.Unauthorized;
                                case 4429: return Outcome.RateLimited;
                                default: return Outcome.Network;
                            }
                        }
                        // Checked per fragment against the running total, so a binary message or
                        // one past 2 MiB ends the session before it is buffered.
                        if (result.MessageType != WebSocketMessageType.Text || assembled.Length + result.Count > MaxInboundBytes)
                        {
                            log(qa.vg.oy());
                            return Outcome.Network;
                        }
                        assembled.Write(buffer, 0, result.Count);
                        // Any received fragment counts as liveness for the silence check.
                        lastIn = RelayClock.Ms;
                        if (result.EndOfMessage)
                        {
                            string frame = null;
                            // GetBuffer avoids a copy; a message that is not valid UTF-8 is
                            // silently skipped rather than ending the session.
                            try { frame = StrictUtf8.GetString(assembled.GetBuffer(), 0, (int)assembled.Length); } catch (Exception) { frame = null; }
                            assembled.SetLength(0);
                            if (frame != null) { sink.OnFrame(frame); }
                        }
                    }

                    // Only one pending send at a time: ReceiveAsync and SendAsync may run
                    // concurrently, but two of the same kind would corrupt the socket.
                    string[] batch = DrainOldest(256);
                    // At most 256 frames per pass; sends run one after another on this thread, so
                    // only one send is ever pending.
                    for (int i = 0; i < batch.Length; i++)
                    {
                        // A send that times out ends the session; frames drained with it are lost,
                        // and the rest are cleared on disconnect.
                        if (!SendText(socket, batch[i], cancel.Token)) { return Outcome.Network; }
                    }

                    long now = RelayClock.Ms;
                    // Subtraction instead of comparison keeps the check right for any clock base.
                    if (now - nextPing >= 0)
                    {
                        nextPing = now + PingEveryMs;
                        if (!SendText(socket, qa.vg.oZ(), cancel.Token)) { return Outcome.Network; }
                    }
                    // Only inbound data moves lastIn, so 60 s without any received fragment ends
                    // the session even while sends succeed.
                    if (now - lastIn > DeadAfterMs)
                    {
                        // Half-open: the OS never noticed the socket died, so we must.
                        log(qa.vg.oz());
                        return Outcome.Network;
                    }
                }
                try
                {
                    if (socket.State == WebSocketState.Open)
                    {
                        // Best-effort graceful close, bounded to 2 s, sent only when the socket is
                        // still open.
                        WaitFor(socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, qa.vg.mJ(), CancellationToken.None), 2000);
                    }
                }
                catch (Exception) { }
                try { socket.Abort(); } catch (Exception) { }
                // Reached only when stopping or after a drop request; a drop reports Network, so
                // the supervisor backs off before dialling again.
                return stopping ? Outcome.Stopped : Outcome.Network;
            }
        }

        private static bool SendText(ClientWebSocket socket, string text, CancellationToken cancel)
        {
            // Each frame is one complete text message; returns false on a 15 s timeout, while a
            // failed send rethrows through GetResult.
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            Task send = socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancel);
            if (!WaitFor(send, SendTimeoutMs)) { return false; }
            send.GetAwaiter().GetResult();
            return true;
        }

        private static bool WaitFor(Task task, int ms)
        {
            // Task.Wait throws AggregateException for a faulted or cancelled task; returning true
            // sends the caller to GetResult, which rethrows the inner exception.
            try { return task.Wait(ms); }
            catch (AggregateException) { return true; }
        }

        // ---------------------------------------------- long-poll fallback
        // A long-poll HTTPS transport over HttpWebRequest: a hello handshake opens a
        // session, one poll is outstanding at a time, and a separate pump thread
        // posts queued frames. A closing request is sent best effort on exit.
        private Outcome RunLongPoll()
        {
            string httpBase = RelayConfig.HttpBase(url) + qa.vg.PA();

            // Hello handshake.
            int helloStatus;
            // The hello request is kept abortable so Stop can interrupt it during its 15 s
            // timeout.
            string helloBody = HttpPost(httpBase + qa.vg.jD(), EvlatiaJson.Write(new { t = 1, s = serverId, tok = token }), 15000, out helloStatus, true);
            // Non-200 statuses map through OutcomeFromHttp; status 0 (unreachable) or a missing
            // body gives Network.
            if (helloStatus != 200 || helloBody == null) { return OutcomeFromHttp(helloStatus, qa.vg.jD()); }
            JObject hello = RelayJson.ParseObject(helloBody, MaxInboundBytes);
            string session = hello == null ? null : RelayJson.Str(hello, qa.vg.Kl());
            // The session id must pass RelayIds.IsB64 with both bounds set to 43; otherwise the
            // session ends as Network.
            if (!RelayIds.IsB64(session, 43, 43)) { return Outcome.Network; }
            SetConnected(true);
            // The hello reply may already carry frames, and they are forwarded before polling
            // starts.
            ForwardFrames(hello[qa.vg.Pa()] as JArray);

            // One-element array so the pump lambda can record its outcome with Interlocked;
            // Network stays the default when the pump ends without one.
            int[] pumpOutcome = new int[] { (int)Outcome.Network };
            // A captured local shared by both threads, read and written only through Volatile.
            bool pumpBroken = false;

            Thread sendPump = new Thread(() =>
            {
                try
                {
                    while (!stopping && !Volatile.Read(ref pumpBroken) && !dropRequested)
                    {
                        // Wakes on a queued frame or after 1 s to recheck the exit flags.
                        sendSignal.WaitOne(1000);
                        string[] batch = DrainOldest(256);
                        if (batch.Length > 0)
                        {
                            int sendStatus;
                            // Posted with retainAbort false, so activeRequest keeps pointing at
                            // the poll, which is the request KillActive must interrupt.
                            HttpPost(httpBase + qa.vg.Pm(), qa.vg.PC() + session + qa.vg.QF() + string.Join(qa.vg.cD(), batch) + qa.vg.cd(), SendTimeoutMs, out sendStatus, false);
                            // On a failed post the pump records why, flags itself broken and
                            // aborts the pending poll so the main loop exits at once.
                            if (sendStatus != 200) { Interlocked.Exchange(ref pumpOutcome[0], (int)OutcomeFromHttp(sendStatus, qa.vg.Pm())); Volatile.Write(ref pumpBroken, true); KillActive(); }
                        }
                    }
                }
                catch (Exception) { Volatile.Write(ref pumpBroken, true); }
            }) { IsBackground = true, Name = qa.vg.PB() };
            sendPump.Start();

            try
            {
                while (!stopping && !Volatile.Read(ref pumpBroken) && !dropRequested)
                {
                    int pollStatus;
                    // The poll allows 40 s, so it can stay open longer than the relay's wait for
                    // frames.
                    string body = HttpPost(httpBase + qa.vg.Pb(),
                        qa.vg.PC() + session + qa.vg.Pc(), 40000, out pollStatus, true);
                    // Checked before the poll status, so an abort triggered by the pump reports
                    // the pump's outcome instead of the aborted poll's.
                    if (Volatile.Read(ref pumpBroken)) { break; }
                    if (pollStatus != 200 || body == null) { return OutcomeFromHttp(pollStatus, qa.vg.Pb()); }
                    JObject response = RelayJson.ParseObject(body, MaxInboundBytes);
                    if (response == null) { return Outcome.Network; }
                    ForwardFrames(response[qa.vg.Pa()] as JArray);
                }
                // After a drop request or a pump failure, this returns the pump's recorded
                // outcome, Network by default.
                return stopping ? Outcome.Stopped : (Outcome)Volatile.Read(ref pumpOutcome[0]);
            }
            finally
            {
                // Stop the pump even when the poll loop exits for a bad status or
                // reply: otherwise it keeps sending while the supervisor redials a
                // new session.
                Volatile.Write(ref pumpBroken, true);
                // Wakes the pump at once so it sees the broken flag instead of sleeping up to 1 s.
                sendSignal.Set();
                // A best-effort closing request, bounded to 3 s and not abortable; errors are
                // ignored.
                try { int byeStatus; HttpPost(httpBase + qa.vg.mi(), qa.vg.PC() + session + qa.vg.Pc(), 3000, out byeStatus, false); } catch (Exception) { }
            }
        }

        private Outcome OutcomeFromHttp(int status, string context)
        {
            switch (status)
            {
                // 401, 404, 409 and 429 mirror the WebSocket close codes; 400, 413 and 415 are
                // logged with their context, and every other status, including 0, is Network.
                case 401: return Outcome.Unauthorized;
                case 404: return Outcome.SessionGone;
                case 409: return Outcome.Replaced;
                case 429: return Outcome.RateLimited;
                case 400: case 413: case 415:
                    log(qa.vg.PD() + context + qa.vg.Pd() + status.ToString() + qa.vg.EP());
                    return Outcome.Network;
                default: return Outcome.Network;
            }
        }

        private void ForwardFrames(JArray frames)
        {
            // A reply without a frame array forwards nothing; entries that are not JSON objects
            // are skipped.
            if (frames == null) { return; }
            foreach (JToken frame in frames)
            {
                // Re-serialized compactly so the sink gets the same kind of single-line JSON text
                // as on the WebSocket path.
                if (frame is JObject) { sink.OnFrame(frame.ToString(Formatting.None)); }
            }
        }

        // Returns the response body, or null when there was none / the request
        // failed. {status} is set to 0 on a transport-level failure (no HTTP
        // status), so the caller can tell "server said no" from "server
        // unreachable".
        //
        // {retainAbort} keeps the request in activeRequest so KillActive can
        // call Abort() on it from another thread.
        private string HttpPost(string url, string body, int timeoutMs, out int status, bool retainAbort = true)
        {
            // Stays 0 unless an HTTP status is read, either from a success or from an error
            // response.
            status = 0;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = qa.vg.df();
                request.ContentType = qa.vg.Fl();
                request.Timeout = timeoutMs;
                request.ReadWriteTimeout = timeoutMs;
                request.UserAgent = qa.vg.Bz();
                request.KeepAlive = true;
                // Turning off Expect: 100-continue sends the body without waiting for an interim
                // reply first.
                try { request.ServicePoint.Expect100Continue = false; } catch (Exception) { }
                byte[] payload = Encoding.UTF8.GetBytes(body);
                request.ContentLength = payload.Length;
                // Set before the request stream opens, so an abort can interrupt both connect and
                // write.
                if (retainAbort) { activeRequest = request; }
                using (Stream stream = request.GetRequestStream()) { stream.Write(payload, 0, payload.Length); }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    status = (int)response.StatusCode;
                    return ReadAll(response);
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse errorResponse = ex.Response as HttpWebResponse;
                // Non-success statuses arrive as a WebException carrying the response; the status
                // is kept and the body dropped, so null is returned.
                if (errorResponse != null) { status = (int)errorResponse.StatusCode; try { errorResponse.Close(); } catch (Exception) { } }
                return null;
            }
            catch (Exception) { return null; }
        }

        private static string ReadAll(HttpWebResponse response)
        {
            using (Stream raw = response.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buf = new byte[16 * 1024];
                int n;
                while ((n = raw.Read(buf, 0, buf.Length)) > 0)
                {
                    // A body over 8 MiB is abandoned and returns null, which callers treat as a
                    // failed request.
                    if (ms.Length + n > 8 * 1024 * 1024) { return null; }
                    ms.Write(buf, 0, n);
                }
                // Invalid UTF-8 also returns null.
                try { return StrictUtf8.GetString(ms.GetBuffer(), 0, (int)ms.Length); }
                catch (Exception) { return null; }
            }
        }

        /// <summary>
        /// Stopped is returned only on stop paths; the supervisor checks stopping first, so this
        /// value does not pick a wait.
        /// </summary>
        private enum Outcome { Network, StartFailure, Replaced, Unauthorized, RateLimited, SessionGone, Stopped }
    }
}
