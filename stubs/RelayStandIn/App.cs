// A stand-in for the companion app, not the app: through StandInRelay it plays the phone's side of BelroRa's Noise
// handshakes (the initiator of Noise_IKpsk1_P256_AESGCM_SHA256 to pair with a code, then of Noise_KK_P256_AESGCM_SHA256
// as the paired device) and of the encrypted messages inside (cmd, ping, signed commands; res, err, push, chat, auth, bye).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oxide.Plugins.BelroRaCore;

namespace RelayStandIn
{
    public sealed class CompanionApp
    {
        public const int ReplyTimeoutMs = 20000;
        public readonly string Name;
        private readonly StandInRelay relay;
        private readonly byte[] serverKey;
        private readonly byte[] staticPrivate = P256.NewPrivateKey();
        private readonly byte[] signPrivate = P256.NewPrivateKey();

        /// <summary>The device id and bearer the mod handed out when pairing.</summary>
        public string DeviceId { get; private set; }
        public string Token { get; private set; }

        /// <summary>serverKey is the mod's static relay key. Nothing in the mod publishes it (pairing hands out only the
        /// code), so the app reads it where the mod keeps it: see <see cref="ServerKeyIn"/>.</summary>
        public CompanionApp(StandInRelay relay, byte[] serverKey, string name)
        {
            this.relay = relay;
            this.serverKey = serverKey;
            Name = name;
        }

        /// <summary>The static public key in the mod's relay-identity.json under its data folder.</summary>
        public static byte[] ServerKeyIn(string dataDir)
        {
            return B64Url.Decode((string)JObject.Parse(File.ReadAllText(Path.Combine(dataDir, RelayIdentity.FileName)))["pub"]);
        }

        private byte[] Prologue(string id)
        {
            return Encoding.ASCII.GetBytes("BelroRa-E2E-v1" + relay.ServerId + "\0" + id);
        }

        /// <summary>Pairs with a code the server console printed: IKpsk1 with the PSK the code derives, offering this
        /// app's name and signing key. Returns the mod's answer (device, role, pending, fingerprint, token, ...);
        /// throws <see cref="RefusedException"/> with the close code when the mod refuses.</summary>
        public async Task<JObject> PairAsync(string code)
        {
            string normalized = PairingCode.Normalize(code);
            if (normalized == null) throw new ArgumentException("not a pairing code: " + code);
            string pairId;
            byte[] psk;
            PairingCode.Derive(normalized, out pairId, out psk);
            PhoneConn conn = relay.OpenPairing(pairId);
            var hs = new Initiator(true, Prologue(pairId), staticPrivate, serverKey, psk);
            string hello = new JObject { ["v"] = 1, ["name"] = Name, ["sign"] = B64Url.Encode(P256.PublicKeyOf(signPrivate)) }.ToString(Formatting.None);
            conn.Send(hs.Write1(Encoding.UTF8.GetBytes(hello)));
            byte[] second = await conn.ReceiveAsync(ReplyTimeoutMs);
            if (second == null) throw new RefusedException(conn.CloseCode);
            byte[] payload;
            hs.Read2(second, out payload);
            conn.Close();
            JObject answer = JObject.Parse(Encoding.UTF8.GetString(payload));
            DeviceId = (string)answer["device"];
            Token = (string)answer["token"];
            return answer;
        }

        /// <summary>Reconnects as the paired device: the relay checks the bearer, then KK with the keys of pairing.</summary>
        public async Task<AppSession> ConnectAsync()
        {
            PhoneConn conn = relay.OpenDevice(DeviceId, Token);
            var hs = new Initiator(false, Prologue(DeviceId), staticPrivate, serverKey, null);
            conn.Send(hs.Write1(Encoding.UTF8.GetBytes("{\"v\":1}")));
            byte[] second = await conn.ReceiveAsync(ReplyTimeoutMs);
            if (second == null) throw new RefusedException(conn.CloseCode);
            byte[] payload;
            NoiseTransport transport = hs.Read2(second, out payload);
            return new AppSession(this, conn, transport, JObject.Parse(Encoding.UTF8.GetString(payload)));
        }

        /// <summary>The signed form the mod checks for dangerous and destructive commands: ECDSA P-256 over SHA-256 of
        /// the domain, server, device, session binding, time and nonce, NUL-separated, then the command.</summary>
        internal JObject Sign(string cmd, byte[] handshakeHash, long ts)
        {
            string nonce = B64Url.Encode(Bytes.Random(16));
            string message = "evlatia-cmd-v1" + relay.ServerId + "\0" + DeviceId + "\0" + B64Url.Encode(handshakeHash) + "\0"
                + ts.ToString(CultureInfo.InvariantCulture) + "\0" + nonce + "\0" + cmd;
            byte[] sig = Ecdsa256.Sign(signPrivate, Bytes.Sha256(Encoding.UTF8.GetBytes(message)));
            return new JObject { ["n"] = nonce, ["ts"] = ts, ["sig"] = B64Url.Encode(sig) };
        }

        /// <summary>The initiator's side of the two patterns (Noise spec, P-256 / AES-GCM / SHA-256); NoiseTests use it too.</summary>
        public sealed class Initiator
        {
            private readonly NoiseSymmetricState ss;
            private readonly byte[] s, rs, psk;
            private byte[] e;

            public Initiator(bool ikPsk1, byte[] prologue, byte[] staticPrivate, byte[] responderStatic, byte[] psk)
            {
                ss = new NoiseSymmetricState(ikPsk1 ? "Noise_IKpsk1_P256_AESGCM_SHA256" : "Noise_KK_P256_AESGCM_SHA256");
                ss.MixHash(prologue);
                // Pre-messages: KK knows both statics (initiator's first), IK only the responder's.
                if (!ikPsk1) ss.MixHash(P256.PublicKeyOf(staticPrivate));
                ss.MixHash(responderStatic);
                s = staticPrivate;
                rs = responderStatic;
                this.psk = psk;
            }

            // -> e, es, [s], ss   (IKpsk1: the psk token ends message 1)
            public byte[] Write1(byte[] payload)
            {
                e = P256.NewPrivateKey();
                byte[] ePub = P256.PublicKeyOf(e);
                ss.MixHash(ePub);
                if (psk != null) ss.MixKey(ePub);
                ss.MixKey(P256.SharedSecret(e, rs));
                byte[] encS = psk != null ? ss.EncryptAndHash(P256.PublicKeyOf(s)) : new byte[0];
                ss.MixKey(P256.SharedSecret(s, rs));
                if (psk != null) ss.MixKeyAndHash(psk);
                return Bytes.Concat(ePub, encS, ss.EncryptAndHash(payload));
            }

            // <- e, ee, se
            public NoiseTransport Read2(byte[] message, out byte[] payload)
            {
                byte[] re = Bytes.Slice(message, 0, 65);
                ss.MixHash(re);
                if (psk != null) ss.MixKey(re);
                ss.MixKey(P256.SharedSecret(e, re));
                ss.MixKey(P256.SharedSecret(s, re));
                payload = ss.DecryptAndHash(Bytes.Slice(message, 65, message.Length - 65));
                NoiseCipherState first, second;
                ss.Split(out first, out second);
                // The initiator sends with the first key and receives with the second.
                return new NoiseTransport(second, first, ss.HandshakeHash);
            }
        }
    }

    /// <summary>A KK session of a paired app: commands and pings out, every message from the mod kept in order.</summary>
    public sealed class AppSession
    {
        public readonly JObject Hello;
        public readonly PhoneConn Conn;
        private readonly CompanionApp app;
        private readonly NoiseTransport transport;
        private readonly object gate = new object();
        private readonly List<JObject> received = new List<JObject>();
        private long nextId;

        internal AppSession(CompanionApp app, PhoneConn conn, NoiseTransport transport, JObject hello)
        {
            this.app = app;
            Conn = conn;
            this.transport = transport;
            Hello = hello;
            Task.Run(ReadLoop);
        }

        /// <summary>Called with each message from the mod as it arrives.</summary>
        public Action<JObject> OnMessage = delegate { };

        private async Task ReadLoop()
        {
            while (true)
            {
                byte[] wire;
                try { wire = await Conn.ReceiveAsync(int.MaxValue); }
                catch (OperationCanceledException) { continue; }
                if (wire == null) break;
                JObject m;
                lock (gate)
                {
                    m = JObject.Parse(Encoding.UTF8.GetString(transport.Decrypt(wire)));
                    received.Add(m);
                }
                OnMessage(m);
            }
            OnMessage(new JObject { ["t"] = "closed", ["code"] = Conn.CloseCode });
        }

        public bool Closed { get { return Conn.CloseCode != null; } }

        public JObject[] Received(string type)
        {
            lock (gate) return received.Where(m => (string)m["t"] == type).ToArray();
        }

        /// <summary>The mod's answer (res, err or pong) to the message with this id, once it came.</summary>
        public JObject Answer(long id)
        {
            lock (gate) return received.FirstOrDefault(m => m["id"] != null && (long)m["id"] == id && (string)m["t"] != "cmd");
        }

        public async Task<JObject> AnswerAsync(long id)
        {
            for (int waited = 0; waited < CompanionApp.ReplyTimeoutMs; waited += 10)
            {
                JObject a = Answer(id);
                if (a != null || Closed) return a;
                await Task.Delay(10);
            }
            return null;
        }

        /// <summary>Sends a command; signed with the app's key when sign is set (ts: the signing time, now by default).</summary>
        public long Run(string cmd, bool sign = false, long? ts = null, string reason = null)
        {
            long id = Interlocked.Increment(ref nextId);
            var m = new JObject { ["t"] = "cmd", ["id"] = id, ["cmd"] = cmd };
            if (reason != null) m["reason"] = reason;
            if (sign) m["sig"] = app.Sign(cmd, transport.HandshakeHash, ts ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            Send(m);
            return id;
        }

        public long Ping()
        {
            long id = Interlocked.Increment(ref nextId);
            Send(new JObject { ["t"] = "ping", ["id"] = id });
            return id;
        }

        private void Send(JObject m)
        {
            lock (gate) Conn.Send(transport.Encrypt(Encoding.UTF8.GetBytes(m.ToString(Formatting.None))));
        }

        public void Close() { Conn.Close(); }
    }

    /// <summary>The mod (or the relay link) closed the connection instead of answering.</summary>
    public sealed class RefusedException : Exception
    {
        public readonly int? Code;
        public RefusedException(int? code) : base("refused, connection closed with code " + (code == null ? "none" : code.ToString())) { Code = code; }
    }
}
