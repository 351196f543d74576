/*
 * Runs the server side of encrypted phone connections that reach it as JSON text frames over one
 * relay link, each keyed by a relay-assigned connection id. A valid hello frame marks the link
 * ready and pushes the device token hashes and open pairing slots. After that, op frames open a
 * Noise responder per connection, either for a known device or for a pairing slot, and data frames
 * feed it handshake messages and, once it has split into a transport, encrypted commands. Commands
 * pass replay, role, rate and optional signature checks before they are posted to the host. The
 * host's later CommandDone call sends the result back only if the connection id and serial still
 * match. Tick and DevicesChanged close stale or outdated connections and resend the device list
 * and slots when they change, while OnConnected and OnDisconnected wipe all connection state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oxide.Plugins.BelroRaCore
{
    /// <summary>
    /// Holds all connection state in memory; Close clears the connection map, slot announcements
    /// and sent-list marker whenever the relay link changes.
    /// </summary>
    public sealed class RelayLink
    {
        /// <summary>
        /// Passed to the frame parser as its character limit; a frame that does not parse to an
        /// object is ignored.
        /// </summary>
        public const int MaxInboundFrameChars = 512 * 1024;
        /// <summary>
        /// Byte limit on a decoded data payload, 256 KiB, enforced in HandleData together with a
        /// matching cap on the base64url text.
        /// </summary>
        public const int MaxPhoneData = 256 * 1024;
        /// <summary>The upper limit on a decrypted command coming from the phone.</summary>
        public const int MaxPhoneAppMessage = 64 * 1024;
        /// <summary>The upper limit on the command results and push events the plugin sends.</summary>
        public const int MaxPluginAppMessage = 786000;
        /// <summary>
        /// A connection that has finished pairing never becomes a session; Tick closes it once this
        /// many ms have passed since PairedAt.
        /// </summary>
        public const long PairedCloseMs = 10000;
        public const int MaxConnections = 40;
        /// <summary>
        /// Tick closes a connection that is still not a session this many ms after its op frame.
        /// </summary>
        public const long HandshakeTimeoutMs = 30000;
        /// <summary>
        /// A signed command's timestamp may differ from the host clock by at most five minutes in
        /// either direction.
        /// </summary>
        public const long SignatureWindowMs = 300000;
        /// <summary>
        /// Sizes of the per-connection nonce and id replay memories; RememberBounded evicts the
        /// oldest entry beyond them.
        /// </summary>
        public const int NonceMemory = 1024;
        public const int IdMemory = 1024;
        /// <summary>
        /// Cap on commands posted to the host and not yet answered through CommandDone, counted per
        /// device across all its connections.
        /// </summary>
        public const int MaxQueuedPerDevice = 64;
        /// <summary>
        /// Token bucket per device: 20 commands per second on average, with bursts of up to 40.
        /// </summary>
        public const double CommandsPerSec = 20;
        public const double CommandBurst = 40;
        /// <summary>
        /// One bucket shared by all streamed broadcasts; each recipient of each frame takes one
        /// token.
        /// </summary>
        public const double StreamFramesPerSec = 300;
        public const double StreamBurst = 600;
        public const int CloseCode = 4410;
        public const int MaxReasonChars = 500;
        /// <summary>
        /// Command ids must lie in 1..int.MaxValue.
        /// </summary>
        public const long MaxCmdId = 2147483647L;

        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>
        /// Handshake is set from the op frame until the second handshake message is written, and a
        /// non-null Transport makes the connection a session. At open, exactly one of PairId (slot
        /// path) and DeviceId (device path) is set.
        /// </summary>
        private sealed class ConnectionState
        {
            public string Id;
            /// <summary>
            /// Grows with every opened connection, so CommandDone can drop a result meant for an
            /// earlier connection that used the same id.
            /// </summary>
            public long Serial;
            public NoiseResponder Handshake;
            public NoiseTransport Transport;
            public string PairId;
            public string DeviceId;
            public string DeviceName;
            public string Role;
            public byte[] SignKey;
            public readonly Queue<string> Nonces = new Queue<string>();
            public readonly HashSet<string> NonceSet = new HashSet<string>(StringComparer.Ordinal);
            public readonly Queue<long> Ids = new Queue<long>();
            public readonly HashSet<long> IdSet = new HashSet<long>();
            public long OpenedAt;
            public long PairedAt;
            public bool IsSession { get { return Transport != null; } }
        }

        private readonly IRelayLinkHost host;
        private readonly string serverId;
        private readonly RelayIdentity identity;
        private readonly DeviceBook devices;
        private readonly PairingSlots slots;
        private readonly Dictionary<string, ConnectionState> conns = new Dictionary<string, ConnectionState>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by device id and never cleared here, so a device keeps its bucket across
        /// reconnects and relay resets.
        /// </summary>
        private readonly Dictionary<string, RelayBucket> buckets = new Dictionary<string, RelayBucket>(StringComparer.Ordinal);
        /// <summary>
        /// Posted but unanswered commands per device; a missing entry means zero.
        /// </summary>
        private readonly Dictionary<string, int> queued = new Dictionary<string, int>(StringComparer.Ordinal);
        private RelayBucket streamBudget;
        /// <summary>
        /// Pairing slot ids already announced to the relay with an op frame.
        /// </summary>
        private readonly HashSet<string> announcedSlots = new HashSet<string>(StringComparer.Ordinal);
        private long serial;
        /// <summary>
        /// ListVersion values last sent to the relay and last checked against sessions; -1 forces
        /// the next call to act.
        /// </summary>
        private long devicesSent = -1;
        private long sessionsChecked = -1;
        private bool ready;
        /// <summary>
        /// Replaced with a new array rather than modified, and volatile, so a reader on another
        /// thread always sees a complete array.
        /// </summary>
        private volatile string[] online = new string[0];
        private volatile bool consoleViewers;
        /// <summary>
        /// When set, supplies the ephemeral key passed to WriteMessage2 in both handshake paths;
        /// otherwise null is passed.
        /// </summary>
        public Func<byte[]> EphemeralForTest;
        /// <summary>
        /// Counts streamed sends skipped because the shared stream bucket had no token.
        /// </summary>
        public long DroppedStream;

        public RelayLink(IRelayLinkHost host, string serverId, RelayIdentity identity,
                         DeviceBook devices, PairingSlots slots)
        {
            this.host = host;
            this.serverId = serverId;
            this.identity = identity;
            this.devices = devices;
            this.slots = slots;
            this.streamBudget = new RelayBucket(StreamFramesPerSec, StreamBurst, host.NowMs);
        }

        public bool Ready { get { return ready; } }
        public string[] Online { get { return online; } }
        public bool ConsoleViewers { get { return consoleViewers; } }
        public int ConnectionCount { get { return conns.Count; } }

        /// <summary>
        /// A new or lost relay link invalidates every connection, so both reset all state, and
        /// ready stays false until the next hello.
        /// </summary>
        public void OnConnected() { Close(); }
        public void OnDisconnected() { Close(); }

        private void Close()
        {
            ready = false;
            conns.Clear();
            announcedSlots.Clear();
            devicesSent = -1;
            RefreshOnline();
        }

        /// <summary>
        /// Any exception from parsing or handling is logged with its type and a message clipped to
        /// 200 chars, and does not reach the caller.
        /// </summary>
        public void OnFrame(string text)
        {
            try { HandleFrame(text); }
            catch (Exception ex) { host.Log("relay frame " + ex.GetType().Name + ": " + EvlatiaText.Clip(ex.Message, 200)); }
        }

        private void HandleFrame(string text)
        {
            JObject frame = RelayJson.ParseObject(text, MaxInboundFrameChars);
            if (frame == null) return;
            string type = RelayJson.Str(frame, "t");
            if (type == "hello")
            {
                long version;
                // Only version 1 with this server's id is accepted; anything else leaves ready
                // unchanged.
                if (!RelayJson.SafeInt(frame["v"], 1, 1, out version) || RelayJson.Str(frame, "server") != serverId)
                { host.Log("relay hello invalid"); return; }
                // Resetting devicesSent and announcedSlots makes the relay receive the full device
                // list and every active slot again, even if an earlier link already had them.
                ready = true;
                devicesSent = -1;
                announcedSlots.Clear();
                SendDevices();
                PostSlots();
                return;
            }
            // op and data frames that arrive before a valid hello are dropped silently.
            if (type == "op") { if (ready) HandleControl(frame); return; }
            if (type == "data") { if (ready) HandleData(frame); return; }
            // The relay closed this connection; RefreshOnline runs only if the id was actually
            // known.
            if (type == "x") { string id = RelayJson.Str(frame, "id"); if (RelayIds.IsConn(id) && conns.Remove(id)) RefreshOnline(); }
        }

        private void HandleControl(JObject frame)
        {
            string id = RelayJson.Str(frame, "id");
            if (!RelayIds.IsConn(id)) return;
            JToken pairValue = frame["pair"], resumeValue = frame["resume"];
            // Exactly one of pair and resume must be present; a frame with both or with neither is
            // refused.
            if ((pairValue == null) == (resumeValue == null)) { Reject(id); return; }
            // An op frame for an id already in use replaces the old connection before the limit
            // check, so a reopened id is not counted twice.
            if (conns.Remove(id)) RefreshOnline();
            if (conns.Count >= MaxConnections) { Reject(id); return; }
            long now = host.NowMs;
            // serial increments even for connections refused further down, so serials are unique
            // but not contiguous.
            ConnectionState c = new ConnectionState { Id = id, Serial = ++serial, OpenedAt = now };
            try
            {
                if (pairValue != null)
                {
                    // This branch stores a device id and builds a KK responder from the device's
                    // saved static key, later completed by ReceiveResumeMessage. A non-string or
                    // unknown id, a bad stored key or a failing setup refuses the connection
                    // instead of storing it.
                    string deviceId = pairValue.Type == JTokenType.String ? (string)pairValue : null;
                    DeviceRecord rec = RelayIds.IsId(deviceId) ? devices.Find(deviceId) : null;
                    if (rec == null) { Reject(id); return; }
                    c.DeviceId = rec.id;
                    byte[] staticKey = B64Url.Decode(rec.dh);
                    c.Handshake = NoiseResponder.Kk(NoiseResponder.Prologue(serverId, rec.id), identity.PrivateKey, identity.PublicKey, staticKey);
                }
                else
                {
                    // This branch stores a pairing slot id and builds an IK responder with the
                    // slot's pre-shared key, later completed by ReceivePairMessage. An unknown or
                    // expired slot is refused.
                    string pairId = resumeValue.Type == JTokenType.String ? (string)resumeValue : null;
                    PairingSlot slot = RelayIds.IsId(pairId) ? slots.Find(pairId, now) : null;
                    if (slot == null) { Reject(id); return; }
                    c.PairId = slot.PairId;
                    c.Handshake = NoiseResponder.IkPsk1(NoiseResponder.Prologue(serverId, slot.PairId), identity.PrivateKey, identity.PublicKey, slot.Psk);
                }
            }
            catch (Exception) { Reject(id); return; }
            conns[id] = c;
        }

        private void HandleData(JObject frame)
        {
            string id = RelayJson.Str(frame, "id");
            if (!RelayIds.IsConn(id)) return;
            ConnectionState c;
            // Data for an unknown id gets a close frame, so the relay stops forwarding it.
            if (!conns.TryGetValue(id, out c)) { Reject(id); return; }
            string b64 = RelayJson.Str(frame, "d");
            byte[] bytes = null;
            // 349526 is the unpadded base64url length of MaxPhoneData bytes (262144 × 4 / 3,
            // rounded up), so longer text is refused before decoding.
            if (!string.IsNullOrEmpty(b64) && b64.Length <= 349526)
            {
                try { bytes = B64Url.Decode(b64); }
                catch (FormatException) { bytes = null; }
            }
            // Empty, undecodable or oversized payloads close the connection without a reason.
            if (bytes == null || bytes.Length == 0 || bytes.Length > MaxPhoneData) { CloseConnection(c, null); return; }
            // Routes by stage: a session carries commands, a slot connection carries the first
            // pairing message, and a device connection carries the first resume message.
            if (c.IsSession) ReceiveCommand(c, bytes);
            else if (c.PairId != null) ReceivePairMessage(c, bytes);
            else ReceiveResumeMessage(c, bytes);
        }

        /// <summary>The ephemeral key for tests, or null when none is set.</summary>
        private byte[] Ephemeral()
        {
            return EphemeralForTest == null ? null : EphemeralForTest();
        }

        private void ReceiveResumeMessage(ConnectionState c, byte[] wire)
        {
            // The device may have been removed between the op frame and this message.
            DeviceRecord rec = devices.Find(c.DeviceId);
            if (rec == null) { CloseConnection(c, null); return; }
            try
            {
                // The first message's payload must be a JSON object within the 4096 limit with v =
                // 1; any failure here closes the connection.
                byte[] payload = c.Handshake.ReadMessage1(wire);
                JObject client = RelayJson.ParseUtf8Object(payload, 4096);
                long version;
                if (client == null || !RelayJson.SafeInt(client["v"], 1, 1, out version)) throw new NoiseException("resume payload");
                // The reply gives the phone its device id, role, pending flag and name; required
                // is always the string "false".
                string hello = EvlatiaJson.Write(new { v = 1, device = rec.id, role = rec.EffectiveRole,
                                                   pending = rec.pending, name = rec.name, required = "false" });
                byte[] second = c.Handshake.WriteMessage2(Utf8.GetBytes(hello), Ephemeral());
                // Split turns the finished handshake into the transport, which makes this
                // connection a session, and the handshake is then discarded.
                c.Transport = c.Handshake.Split();
                c.Handshake = null;
                c.DeviceName = rec.name;
                c.Role = rec.EffectiveRole;
                // CheckSignature uses this key for this device's signed commands.
                c.SignKey = B64Url.Decode(rec.sign);
                // If the second handshake message cannot be queued, the connection is dropped
                // without CloseConnection's close frame. The device is not touched.
                if (!Send(c.Id, second)) { conns.Remove(c.Id); return; }
                // The device is touched and the online list refreshed only after the reply has
                // been queued.
                devices.Touch(rec.id, host.NowMs);
                RefreshOnline();
            }
            catch (Exception) { CloseConnection(c, null); }
        }

        private void ReceivePairMessage(ConnectionState c, byte[] wire)
        {
            // A slot connection whose handshake is already spent, as after a completed pairing, is
            // closed on any further data.
            if (c.Handshake == null) { CloseConnection(c, null); return; }
            long now = host.NowMs;
            // Looked up again because the slot may have expired or been used since the op frame.
            PairingSlot slot = slots.Find(c.PairId, now);
            if (slot == null) { CloseConnection(c, null); return; }
            JObject client;
            string requestedName;
            byte[] signKey;
            byte[] remoteStatic;
            try
            {
                // The payload needs v = 1, a valid name and a signing key of exactly KeyLength
                // bytes. The result of P256.Decode is unused, and an exception from it counts as a
                // failed attempt.
                client = RelayJson.ParseUtf8Object(c.Handshake.ReadMessage1(wire), 4096);
                long version;
                if (client == null || !RelayJson.SafeInt(client["v"], 1, 1, out version)) throw new NoiseException("pair payload");
                requestedName = RelayJson.Str(client, "name");
                if (!RelayIds.IsValidName(requestedName)) throw new NoiseException("pair name");
                signKey = RelayIds.DecodeExact(RelayJson.Str(client, "sign"), NoiseResponder.KeyLength);
                if (signKey == null) throw new NoiseException("pair sign");
                P256.Decode(signKey);
                remoteStatic = c.Handshake.RemoteStatic;
            }
            catch (Exception)
            {
                // Each failed attempt is recorded on the slot and logged when Fail returns true;
                // PostSlots then withdraws the slot if it is no longer active.
                if (slots.Fail(c.PairId)) host.Log("pairing failed " + PairingSlots.MaxFailures + " times");
                CloseConnection(c, null);
                PostSlots();
                return;
            }
            // The slot is consumed before the device is added, and a false result closes the
            // connection.
            if (!slots.Consume(c.PairId, now)) { CloseConnection(c, null); PostSlots(); return; }
            DeviceRecord rec;
            string token;
            // A slot label overrides the name the phone asked for; an exception from Add is
            // treated like a null result and logged as the device limit.
            try { rec = devices.Add(slot.Label ?? requestedName, slot.Role, remoteStatic, signKey, now, out token, slot.Bootstrap); }
            catch (Exception) { rec = null; token = null; }
            if (rec == null)
            {
                host.Log("pairing blocked: limited to " + DeviceBook.MaxDevices + " devices");
                CloseConnection(c, null);
                PostSlots();
                return;
            }
            string hello;
            byte[] second;
            try
            {
                // On top of the resume reply's fields, this reply carries the server id, the
                // fingerprint and the token returned by Add.
                hello = EvlatiaJson.Write(new { v = 1, server = serverId, device = rec.id, role = rec.EffectiveRole,
                                            pending = rec.pending, fingerprint = rec.Fingerprint, name = rec.name, token = token, required = "false" });
                second = c.Handshake.WriteMessage2(Utf8.GetBytes(hello), Ephemeral());
                // Clearing the handshake while Transport stays null keeps this connection out of
                // sessions, so Tick closes it PairedCloseMs after PairedAt.
                c.Handshake = null;
                // The device list goes out before the reply; if the reply cannot be built or
                // queued, the new device is forgotten and the list is sent again.
                SendDevices();
                if (!Send(c.Id, second)) throw new InvalidOperationException("queue");
            }
            catch (Exception) { devices.Forget(rec.id); SendDevices(); CloseConnection(c, null); PostSlots(); return; }
            c.PairedAt = now;
            PostSlots();
            // The pairing is reported to the host as a notice with an empty reason and the phone
            // as its source.
            host.PostNotice(new RelayNotice
            {
                Who = rec.name,
                Command = "evlatia.pair " + rec.id + " " + rec.role + " -- syncs again in a few seconds",
                Reason = string.Empty,
                Source = "Phone:" + rec.id
            });
        }

        private void ReceiveCommand(ConnectionState c, byte[] wire)
        {
            byte[] plaintext;
            // A decrypt failure closes the connection without a bye.
            try { plaintext = c.Transport.Decrypt(wire); }
            catch (Exception) { CloseConnection(c, null); return; }
            JObject request = RelayJson.ParseUtf8Object(plaintext, MaxPhoneAppMessage);
            string type = request == null ? null : RelayJson.Str(request, "t");
            long id;
            // Only cmd and ping with an id in 1..MaxCmdId are accepted; anything else, including
            // unparsable plaintext, closes the connection.
            if ((type != "cmd" && type != "ping") || !RelayJson.SafeInt(request["id"], 1, MaxCmdId, out id))
            { CloseConnection(c, null); return; }
            // Pings are answered at once and bypass the id memory, authorisation and rate limits.
            if (type == "ping")
            {
                SendSecure(c, EvlatiaJson.Write(new { t = "pong", id = id }));
                return;
            }
            HandleCommand(c, request, id);
        }

        /// <summary>
        /// Sends an err message with the request id, a short code and a detail over the
        /// connection's transport.
        /// </summary>
        private void Refuse(ConnectionState c, long id, string code, string detail)
        {
            SendSecure(c, EvlatiaJson.Write(new { t = "err", id = id, code = code, detail = detail }));
        }

        private void HandleCommand(ConnectionState c, JObject request, long id)
        {
            string cmd = RelayJson.Str(request, "cmd");
            // Malformed commands are refused before their id is remembered, so the phone can reuse
            // that id.
            if (string.IsNullOrEmpty(cmd) || !RelayIds.IsWellFormed(cmd)) { Refuse(c, id, "short", "cmd missing or empty"); return; }
            string reason = null;
            JToken reasonTok = request["reason"];
            if (reasonTok != null)
            {
                reason = reasonTok.Type == JTokenType.String ? (string)reasonTok : null;
                if (reason == null || reason.Length > MaxReasonChars || !RelayIds.IsWellFormed(reason))
                { Refuse(c, id, "short", "reason"); return; }
            }
            JToken sigTok = request["sig"];
            JObject sig = null;
            long ts = 0;
            string nonce = null;
            byte[] sigBytes = null;
            // sig is optional at this point. When present it must be an object with ts in
            // 0..2^53−1, a 16-byte nonce and a 64-byte signature, and authorisation later decides
            // whether one is required.
            if (sigTok != null)
            {
                sig = sigTok as JObject;
                nonce = sig == null ? null : RelayJson.Str(sig, "n");
                sigBytes = sig == null ? null : RelayIds.DecodeExact(RelayJson.Str(sig, "sig"), 64);
                if (sig == null || !RelayJson.SafeInt(sig["ts"], 0, 9007199254740991L, out ts)
                    || RelayIds.DecodeExact(nonce, 16) == null || sigBytes == null)
                { Refuse(c, id, "short", "sig malformed"); return; }
            }
            // The id is remembered before authorisation and rate checks, so even a refused
            // command's id stays used until IdMemory newer ids push it out.
            if (c.IdSet.Contains(id)) { Refuse(c, id, "short", "id already issued"); return; }
            RememberBounded(c.Ids, c.IdSet, id, IdMemory);
            RelayAuthorisation auth = RelayCommands.Authorise(c.Role, cmd);
            if (!auth.Allowed) { Refuse(c, id, "private", "role=" + c.Role + ", class=" + auth.Class + ". Only the owner may do this."); return; }
            long now = host.NowMs;
            RelayBucket bucket;
            // Buckets are created on a device's first command.
            if (!buckets.TryGetValue(c.DeviceId, out bucket)) buckets[c.DeviceId] = bucket = new RelayBucket(CommandsPerSec, CommandBurst, now);
            int pending;
            queued.TryGetValue(c.DeviceId, out pending);
            // The queue check comes first, so a device at MaxQueuedPerDevice is refused without
            // spending a token.
            if (pending >= MaxQueuedPerDevice || !bucket.Take(now))
            { Refuse(c, id, "rate", "command rate exceeded"); return; }
            RelayCommandWork work;
            // Signatures are checked after the rate check, so a rejected signature still costs a
            // token.
            if (auth.NeedsSignature)
            {
                string sigRefuse = CheckSignature(c, cmd, sig, ts, nonce, sigBytes, now);
                if (sigRefuse != null) { Refuse(c, id, "sig", sigRefuse); return; }
            }
            work = new RelayCommandWork { Conn = c.Id, Serial = c.Serial, DeviceId = c.DeviceId, DeviceName = c.DeviceName,
                 Role = c.Role, Id = id, Cmd = cmd, Reason = reason ?? string.Empty, Class = auth.Class };
            // queued grows only when the host accepts the work, and CommandDone brings it back
            // down.
            if (!host.PostCommand(work)) { Refuse(c, id, "rate", "command queue full"); return; }
            queued[c.DeviceId] = pending + 1;
        }

        /// <summary>
        /// Returns null when the signature holds, or the refusal detail otherwise. Example: with
        /// now = 1000000, ts = 1300001 is 300001 ms off and is refused, while ts = 1300000 passes
        /// the window check.
        /// </summary>
        private string CheckSignature(ConnectionState c, string cmd, JObject sig, long ts, string nonce, byte[] sigBytes, long now)
        {
            if (sig == null) return "sig required";
            if (Math.Abs(ts - now) > SignatureWindowMs) return "timestamp outside the window";
            if (c.NonceSet.Contains(nonce)) return "nonce reused";
            // The message includes this session's handshake hash, so the signature is bound to
            // this session.
            string message = SignatureMessage(serverId, c.DeviceId, c.Transport.HandshakeHash, ts, nonce, cmd);
            bool ok;
            // ECDSA over the SHA-256 of the UTF-8 message; an exception from a malformed key or
            // signature counts as a mismatch.
            try { ok = Ecdsa256.Verify(c.SignKey, Bytes.Sha256(Utf8.GetBytes(message)), sigBytes); }
            catch (Exception) { ok = false; }
            if (!ok) return "signature mismatch";
            // Only a signed request uses up a nonce.
            RememberBounded(c.Nonces, c.NonceSet, nonce, NonceMemory);
            return null;
        }

        /// <summary>
        /// Keeps a FIFO queue and a set in step and evicts the oldest entry beyond limit. With
        /// limit 1024, adding the 1025th value drops the first from both, so that value would be
        /// accepted again. Callers check the set first, so the queue never holds duplicates.
        /// </summary>
        private static void RememberBounded<T>(Queue<T> order, HashSet<T> set, T value, int limit)
        {
            order.Enqueue(value);
            set.Add(value);
            while (order.Count > limit) set.Remove(order.Dequeue());
        }

        /// <summary>
        /// Fields are separated by NUL characters, but the fixed prefix runs straight into the
        /// server id. The timestamp is formatted with invariant culture so the text does not vary
        /// with the current culture.
        /// </summary>
        public static string SignatureMessage(string serverId, string deviceId, byte[] binding, long ts, string nonce, string cmd)
        {
            return "evlatia-cmd-v1" + serverId + '\0' + deviceId + '\0' + B64Url.Encode(binding) + '\0' +
                   ts.ToString(System.Globalization.CultureInfo.InvariantCulture) + '\0' + nonce + '\0' + cmd;
        }

        /// <summary>
        /// Called by the host once per posted work item; the per-device count is decremented even
        /// when the connection has already gone.
        /// </summary>
        public void CommandDone(RelayCommandResult result)
        {
            try
            {
                int pending;
                if (result.DeviceId != null && queued.TryGetValue(result.DeviceId, out pending))
                { if (pending <= 1) queued.Remove(result.DeviceId); else queued[result.DeviceId] = pending - 1; }
                ConnectionState c;
                // Both Conn and Serial must match a live session; a result for a closed or
                // replaced connection is dropped.
                if (!conns.TryGetValue(result.Conn ?? string.Empty, out c) || c.Serial != result.Serial || !c.IsSession) return;
                if (result.ErrorCode != null) { Refuse(c, result.Id, result.ErrorCode, result.ErrorDetail ?? string.Empty); return; }
                string json = EvlatiaJson.Write(new { t = "res", id = result.Id, ok = "true", output = result.Output ?? string.Empty });
                // The single-connection SendSecure has no size check, so oversized output is
                // turned into a limit error here.
                if (Encoding.UTF8.GetByteCount(json) > MaxPluginAppMessage)
                { Refuse(c, result.Id, "limit", "command output exceeds the Flutter relay limit"); return; }
                SendSecure(c, json);
            }
            catch (Exception ex) { host.Log("response build " + ex.GetType().Name); }
        }

        /// <summary>
        /// Owners and admins receive console frames and are the ones counted as console viewers.
        /// </summary>
        private static bool Controls(ConnectionState c)
        {
            return c.Role == "owner" || c.Role == "admin";
        }

        /// <summary>
        /// Sends to every session the filter accepts, or to all sessions when the filter is null.
        /// The list is copied first because sending can remove connections. Streamed frames take
        /// one token per recipient: with three sessions and only two tokens granted, the third is
        /// skipped and DroppedStream grows by one.
        /// </summary>
        private void SendSecure(Func<ConnectionState, bool> to, string json, bool stream)
        {
            if (Encoding.UTF8.GetByteCount(json) > MaxPluginAppMessage) return; // Plaintext that cannot be sent is silently dropped.
            foreach (ConnectionState c in conns.Values.Where(c => c.IsSession && (to == null || to(c))).ToList())
            {
                if (stream && !streamBudget.Take(host.NowMs)) { DroppedStream++; continue; }
                SendSecure(c, json);
            }
        }

        public void BroadcastEvent(string eventJson)
        {
            try
            {
                if (!ready || string.IsNullOrEmpty(eventJson)) return;
                // eventJson is inserted as raw JSON rather than as a string, and pushes are not
                // charged to the stream budget.
                SendSecure(null, "{\"t\":\"push\",\"ev\":" + eventJson + "}", false);
            }
            catch (Exception ex) { host.Log("event broadcast " + ex.GetType().Name); }
        }

        public void BroadcastChat(string chatJson)
        {
            try
            {
                if (!ready || string.IsNullOrEmpty(chatJson)) return;
                // The chat JSON travels as a string value and is charged to the stream budget.
                SendSecure(null, EvlatiaJson.Write(new { t = "chat", c = chatJson }), true);
            }
            catch (Exception ex) { host.Log("chat broadcast " + ex.GetType().Name); }
        }

        public void BroadcastConsole(IList<KeyValuePair<string, string>> lines)
        {
            try
            {
                // Nothing is built unless an owner or admin session exists.
                if (!ready || lines == null || lines.Count == 0 || !conns.Values.Any(c => c.IsSession && Controls(c))) return;
                StringBuilder text = new StringBuilder();
                string atRole = null;
                foreach (KeyValuePair<string, string> line in lines)
                {
                    // Consecutive lines with the same role share one frame; a role change, or a
                    // line that would take the text over 32 * 1024 chars, sends the current text
                    // first. Example: (a, r1), (b, r1), (c, r2) yields "a\nb" for r1, then "c" for
                    // r2.
                    if (atRole != null && (line.Value != atRole || text.Length + line.Key.Length > 32 * 1024))
                    { SendSecure(Controls, EvlatiaJson.Write(new { t = "auth", roles = atRole, window = text.ToString() }), true);
                      text.Length = 0; }
                    if (text.Length > 0) text.Append('\n');
                    text.Append(line.Key);
                    atRole = line.Value;
                }
                // Sends the last group, which the loop never flushes.
                if (atRole != null)
                    SendSecure(Controls, EvlatiaJson.Write(new { t = "auth", roles = atRole, window = text.ToString() }), true);
            }
            catch (Exception ex) { host.Log("auth prompt broadcast " + ex.GetType().Name); }
        }

        public void Tick()
        {
            try
            {
                long now = host.NowMs;
                // Closes completed pairings PairedCloseMs after PairedAt, and connections still in
                // their handshake after HandshakeTimeoutMs. The list is copied because
                // CloseConnection removes entries.
                foreach (ConnectionState c in conns.Values.Where(c =>
                    (c.PairedAt > 0 && now - c.PairedAt > PairedCloseMs) ||
                    (!c.IsSession && c.PairedAt == 0 && now - c.OpenedAt > HandshakeTimeoutMs)).ToList())
                    CloseConnection(c, null);
                if (!ready) return;
                // CheckSessions runs only when the device list version has moved since the last
                // check.
                long version = devices.ListVersion;
                if (version != sessionsChecked) CheckSessions(version);
                // SendDevices and PostSlots skip work when nothing changed, and retry whatever an
                // earlier failed send left out.
                SendDevices();
                PostSlots();
            }
            catch (Exception ex) { host.Log("relay tick " + ex.GetType().Name); }
        }

        /// <summary>
        /// Runs the checks at once instead of waiting for Tick; CheckSessions records the version,
        /// so Tick does not repeat them.
        /// </summary>
        public void DevicesChanged()
        {
            try { if (!ready) return; CheckSessions(devices.ListVersion); SendDevices(); PostSlots(); }
            catch (Exception ex) { host.Log("relay device change " + ex.GetType().Name); }
        }

        private void CheckSessions(long version)
        {
            sessionsChecked = version;
            // Also covers device-path handshakes, which are closed if their device is removed; the
            // role comparison applies only to sessions, and only sessions receive the bye reason.
            foreach (ConnectionState c in conns.Values.Where(c => c.DeviceId != null).ToList())
            {
                DeviceRecord rec = devices.Find(c.DeviceId);
                if (rec == null) CloseConnection(c, "device removed");
                else if (c.IsSession && rec.EffectiveRole != c.Role) CloseConnection(c, "role changed");
            }
        }

        private void SendDevices()
        {
            long version = devices.ListVersion;
            // devicesSent moves only after a successful send, so a failed send is retried on the
            // next call.
            if (!ready || version == devicesSent) return;
            JArray hashes = new JArray();
            // At most MaxDevices id and hash pairs are sent.
            foreach (KeyValuePair<string, string> pair in devices.TokenHashes().Take(DeviceBook.MaxDevices))
                hashes.Add(new JObject { ["id"] = pair.Key, ["h"] = pair.Value });
            JObject frame = new JObject { ["t"] = "hashes", ["hashes"] = hashes };
            if (host.SendFrame(frame.ToString(Formatting.None))) devicesSent = version;
        }

        private void PostSlots()
        {
            if (!ready) return;
            long now = host.NowMs;
            List<PairingSlot> active = slots.Active(now);
            // Slots that are no longer active are withdrawn with an x frame, and any slot
            // connection still in its handshake is closed.
            foreach (string gone in announcedSlots.Where(id => !active.Any(s => s.PairId == id)).ToList())
            {
                announcedSlots.Remove(gone);
                host.SendFrame(EvlatiaJson.Write(new { t = "x", id = gone }));
                foreach (ConnectionState c in conns.Values.Where(c =>
                    c.PairId == gone && c.Handshake != null).ToList()) CloseConnection(c, null);
            }
            foreach (PairingSlot s in active.Where(s => !announcedSlots.Contains(s.PairId)))
            {
                // A slot counts as announced only once its op frame is queued, so a failed send is
                // retried on the next call.
                if (host.SendFrame(EvlatiaJson.Write(new { t = "op", pair = s.PairId, psk = s.PskB64, expires = s.ExpiresAt })))
                    announcedSlots.Add(s.PairId);
            }
        }

        /// <summary>
        /// Wraps handshake or transport bytes in a base64url data frame and returns whether the
        /// host queued it.
        /// </summary>
        private bool Send(string id, byte[] message)
        {
            return host.SendFrame(EvlatiaJson.Write(new { t = "data", id = id, d = B64Url.Encode(message) }));
        }

        private void SendSecure(ConnectionState c, string json)
        {
            byte[] wire;
            try { wire = c.Transport.Encrypt(Encoding.UTF8.GetBytes(json)); }
            catch (Exception) { CloseConnection(c, null); return; }
            // If the host does not queue the frame, the connection is dropped without a close
            // frame, and the online list is refreshed if it was a session.
            if (!Send(c.Id, wire) && conns.Remove(c.Id) && c.IsSession) RefreshOnline();
        }

        private void Reject(string id)
        {
            host.SendFrame(EvlatiaJson.Write(new { t = "x", id = id, code = CloseCode }));
        }

        private void CloseConnection(ConnectionState c, string reason)
        {
            // Only sessions receive a bye with the reason, and it is sent before the close frame.
            if (reason != null && c.IsSession) SendSecure(c, EvlatiaJson.Write(new { t = "bye", reason = reason }));
            bool session = c.IsSession;
            conns.Remove(c.Id);
            Reject(c.Id);
            if (session) RefreshOnline();
        }

        private void RefreshOnline()
        {
            // A device with several sessions appears only once.
            online = conns.Values.Where(c => c.IsSession && c.DeviceId != null).Select(c => c.DeviceId).Distinct().ToArray();
            consoleViewers = conns.Values.Any(c => c.IsSession && Controls(c));
        }
    }
}
