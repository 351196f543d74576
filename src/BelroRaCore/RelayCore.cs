using System;
using System.Text;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oxide.Plugins.BelroRaCore
{
    /// <summary>One paired phone. <c>role</c> is server-enforced on every command: the relay knows bytes, never
    /// who is holding them, so authorisation lives here and only here.</summary>
    public sealed class DeviceRecord
    {
        /// <summary>
        /// A shallow copy is enough because every field is a string, long or bool, so edits to a
        /// returned record never reach the book.
        /// </summary>
        public DeviceRecord Clone() => (DeviceRecord)MemberwiseClone();

        public string id;
        public string name;
        public string role;

        /// <summary>Pairing public keys. Stored once seen, so a later device can be told apart from the one that
        /// was approved — and so <c>fingerprint</c> can be shown on the phone that generated them.</summary>
        public string dh;
        public string sign;

        /// <summary>Hash of the relay reconnect bearer; the token itself is never stored.</summary>
        public string tokenHash;

        public long createdAt;
        public long lastSeen;

        /// <summary>While true the device authenticates the relay route and may receive only the pairing
        /// fingerprint, so a device becomes able to request anything only after the out-of-band check.</summary>
        public bool pending;

        /// <summary>The role this device actually has. A pending device is demoted for as long as it stays
        /// pending so an unverified key can never hold owner.</summary>
        [JsonIgnore]
        public string EffectiveRole => pending ? RelayCommands.Observer : role;

        /// <summary>A grouped 16-bit rendering, not raw hex: the phone must be able to compare this digit for
        /// digit against the panel, and a 64-character hex string is not something a human actually does.</summary>
        [JsonIgnore]
        public string Fingerprint
        {
            get
            {
                // The "|" separator is outside the base64url alphabet the keys are stored in, so
                // two different key pairs never join to the same input.
                byte[] h = Bytes.Sha256(Enc(dh + "|" + sign));
                var sb = new StringBuilder(19);
                // Only the first 8 hash bytes are shown, as 16 hex digits in two-byte groups such
                // as "1A2B-3C4D-5E6F-7081", which fills the 19 characters reserved above.
                for (int i = 0; i < 8; i++)
                {
                    if (i > 0 && i % 2 == 0) sb.Append('-');
                    sb.Append(h[i].ToString("X2", CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }
        }

        private static byte[] Enc(string s) => Encoding.UTF8.GetBytes(s ?? string.Empty);
    }

    /// <summary>On disk: <c>devices.json</c>. Named values, one record per paired device.</summary>
    public sealed class DevicesFile
    {
        public int v = 1;
        public List<DeviceRecord> devices = new List<DeviceRecord>();
    }

    /// <summary>The live device list, with a separate <c>ListVersion</c>. A status push rewrites the file and
    /// never touches membership, so the connection loop must not answer it with a re-auth that would drop every
    /// paired phone once a second under live counters. Only membership and name answer Hello.</summary>
    public sealed class DeviceBook
    {
        public const string FileName = "devices.json";
        public const int MaxDevices = 64;
        public const int MaxName = 32;
        private long dataVersion;
        private readonly object gate = new object();
        private readonly List<DeviceRecord> devices = new List<DeviceRecord>();
        private long listVersion = 1;

        public DeviceBook()
        {
        }

        /// <summary>Restored entries outside the wire's own bounds are dropped rather than trusted: a corrupt
        /// file must not be able to yield an unregisterable name or an unbounded device list.</summary>
        public DeviceBook(DevicesFile file)
        {
            if (file == null || file.devices == null) return;
            foreach (DeviceRecord d in file.devices)
            {
                // Duplicate ids keep their first occurrence, and valid entries beyond the 64th are
                // dropped, in file order.
                if (Valid(d) && devices.Count < MaxDevices && !devices.Any(x => x.id == d.id))
                    devices.Add(d.Clone());
            }
        }

        public long ListVersion { get { lock (gate) return listVersion; } }

        /// <summary>Moves for last_seen as well, which the relay re-authenticates against without a Hello — and
        /// <see cref="Touch"/> is what keeps a foreground session from being logged out after the bearer TTL.</summary>
        public long DataVersion { get { lock (gate) return dataVersion + listVersion; } }

        public int Count { get { lock (gate) return devices.Count; } }

        private static bool Valid(DeviceRecord device)
        {
            return device != null && RelayIds.IsId(device.id) && RelayCommands.IsRole(device.role)
                && RelayIds.IsValidName(device.name) && IsValidKey(device.dh) && IsValidKey(device.sign)
                && RelayIds.DecodeExact(device.tokenHash, DeviceBook.MaxName) != null;
        }

        private static bool IsValidKey(string s)
        {
            // The key must decode to exactly KeyLength bytes and also parse as a P-256 point. Any
            // exception from the point check counts as invalid.
            byte[] bytes = RelayIds.DecodeExact(s, NoiseResponder.KeyLength);
            if (bytes == null) return false;
            try { P256.Decode(bytes); return true; }
            catch (Exception) { return false; }
        }

        /// <summary>Strips control characters, line and paragraph separators and unpaired surrogates, then clips
        /// to the name limit: this is rendered by the panel, embedded in every pairing-request event, and
        /// compared case-sensitively for uniqueness.</summary>
        public static string CleanName(string name)
        {
            if (name == null) return null;
            var sb = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                // A well-formed surrogate pair is kept as a unit. Only a lone half is dropped by
                // the check below.
                if (char.IsHighSurrogate(c) && i + 1 < name.Length && char.IsLowSurrogate(name[i + 1]))
                {
                    sb.Append(c).Append(name[i + 1]);
                    i++;
                    continue;
                }
                // Drops C0 controls, DEL, C1 controls and the Unicode line and paragraph
                // separators.
                if (char.IsSurrogate(c) || c <= 0x1f || (c >= 0x7f && c <= 0x9f) || c == '\u2028' || c == '\u2029') continue;
                sb.Append(c);
            }
            // Trimmed again after clipping, because the cut can leave whitespace at the new end.
            string clean = EvlatiaText.Clip(sb.ToString().Trim(), MaxName).Trim();
            // Returns null when nothing usable remains, for example a name made only of control
            // characters.
            if (!RelayIds.IsValidName(clean)) return null;
            return clean;
        }

        public static DevicesFile Parse(string json)
        {
            DevicesFile file = EvlatiaJson.Read<DevicesFile>(json);
            // An empty devices array is accepted. Only a missing or null list is treated as a
            // damaged file.
            if (file == null || file.devices == null)
                throw new JsonSerializationException(EvlatiaText.DevicesListMissing);
            return file;
        }

        public string Serialize()
        {
            // Written with v = 1 from the DevicesFile default.
            lock (gate) return EvlatiaJson.Write(new DevicesFile { devices = devices.Select(d => d.Clone()).ToList() });
        }

        public DeviceRecord Find(string id)
        {
            lock (gate)
            {
                DeviceRecord d = devices.FirstOrDefault(x => x.id == id);
                // Returns a copy, so changing it never alters the stored record. Returns null when
                // no id matches.
                return d == null ? null : d.Clone();
            }
        }

        public List<DeviceRecord> List()
        {
            lock (gate) return devices.Select(d => d.Clone()).ToList();
        }

        /// <summary>Counts <em>approved</em> owners.</summary>
        public int OwnerCount
        {
            // Pending owners are excluded, matching EffectiveRole, so they never count toward the
            // last-owner guards.
            get { lock (gate) return devices.Count(d => d.role == RelayCommands.Owner && !d.pending); }
        }

        /// <summary>The bearer is returned once and never stored, so losing it means forgetting and re-pairing.
        /// Returns null at the cap rather than throwing.</summary>
        public DeviceRecord Add(string name, string role, byte[] dhPublic, byte[] signPublic, long nowMs, out string token, bool bootstrap = false)
        {
            token = null;
            string clean = CleanName(name);
            if (clean == null) throw new ArgumentException(EvlatiaText.DeviceBadName);
            if (!RelayCommands.IsRole(role)) throw new ArgumentException(EvlatiaText.DeviceBadRole);
            // The plugin must be able to verify anything this device will later present in a Hello, so reject
            // the pairing itself rather than saving a record that could never authenticate.
            P256.Decode(dhPublic);
            P256.Decode(signPublic);
            // The secret is drawn outside the lock, and only its SHA-256 is kept in the record.
            byte[] raw = Bytes.Random(32);
            lock (gate)
            {
                // At the cap the out token stays null and nothing is added.
                if (devices.Count >= DeviceBook.MaxDevices) return null;
                string id;
                // Redraws until the id is not already in use, which keeps ids unique within the
                // book.
                do { id = RelayIds.NewId(); } while (devices.Any(d => d.id == id));
                // The first device of a bootstrap starts out approved, and an observer has nothing to approve;
                // any other device is never granted rights by arriving, it is held pending instead.
                var device = new DeviceRecord
                {
                    id = id,
                    name = clean,
                    role = role,
                    dh = B64Url.Encode(dhPublic),
                    sign = B64Url.Encode(signPublic),
                    tokenHash = B64Url.Encode(Bytes.Sha256(raw)),
                    createdAt = nowMs,
                    lastSeen = nowMs,
                    pending = role != RelayCommands.Observer && (!bootstrap || devices.Count != 0),
                };
                // pending was decided against the count before this add. Example: with bootstrap
                // set and an empty book, an owner is stored approved, while the same call with one
                // device present stores it pending.
                devices.Add(device);
                listVersion++;
                // The raw token leaves only through this out parameter, so the caller must deliver
                // it; afterwards only its hash exists.
                token = B64Url.Encode(raw);
                return device.Clone();
            }
        }

        public bool Forget(string id)
        {
            lock (gate)
            {
                // Ids are unique, so n is 0 or 1, and the version moves only when something was
                // removed.
                int n = devices.RemoveAll(d => d.id == id);
                if (n > 0) listVersion++;
                return n > 0;
            }
        }

        public DeviceRecord SetRole(string id, string role)
        {
            if (!RelayCommands.IsRole(role)) throw new CommandError(EvlatiaText.CodeSlotBusy, EvlatiaText.DeviceUnknownRole);
            lock (gate)
            {
                var d = devices.FirstOrDefault(x => x.id == id);
                if (d == null) throw new CommandError(EvlatiaText.CodeNotFound, EvlatiaText.DeviceNotFound + id);
                // Setting the current role again changes nothing and does not move ListVersion, so
                // it causes no re-auth.
                if (d.role == role) return d.Clone();
                // Demoting the last approved owner would leave a server that can never produce another owner:
                // every remaining caller is then denied pair.open/device.forget, which are the only ways past it.
                if (d.role == RelayCommands.Owner && !d.pending && devices.Count(x => x.role == RelayCommands.Owner && !x.pending) <= 1)
                    throw new CommandError(EvlatiaText.CodeSlotBusy, EvlatiaText.DeviceLastOwner);
                d.role = role;
                listVersion++;
                return d.Clone();
            }
        }

        /// <summary>Clearing pending is what raises a pending owner to owner (<see cref="DeviceRecord.EffectiveRole"/>).</summary>
        public DeviceRecord Approve(string id)
        {
            lock (gate)
            {
                var d = devices.FirstOrDefault(x => x.id == id);
                if (d == null) throw new CommandError(EvlatiaText.CodeNotFound, EvlatiaText.DeviceNotFound + id);
                // Approving an already approved device changes nothing and leaves ListVersion
                // unchanged.
                if (!d.pending) return d.Clone();
                d.pending = false;
                listVersion++;
                return d.Clone();
            }
        }

        /// <summary>Removes a device, but removing the last approved owner is refused.</summary>
        public DeviceRecord Revoke(string id)
        {
            lock (gate)
            {
                var d = devices.FirstOrDefault(x => x.id == id);
                if (d == null) throw new CommandError(EvlatiaText.CodeNotFound, EvlatiaText.DeviceNotFound + id);
                // Only the sole approved owner is protected. A pending owner, or any owner while
                // another approved one exists, can be removed.
                if (d.role == RelayCommands.Owner && !d.pending && devices.Count(x => x.role == RelayCommands.Owner && !x.pending) <= 1)
                    throw new CommandError(EvlatiaText.CodeSlotBusy, EvlatiaText.DeviceLastOwnerRevoke);
                devices.Remove(d);
                listVersion++;
                return d.Clone();
            }
        }

        /// <summary>Monotonic rather than <c>max</c>: a clock step backwards must not refuse every subsequent
        /// reconnect until the wall clock catches up with an earlier reading. Not a <c>ListVersion</c> move,
        /// because that would re-answer a foreground phone's status push with counters as though devices changed.</summary>
        public void Touch(string id, long nowMs)
        {
            lock (gate)
            {
                var d = devices.FirstOrDefault(x => x.id == id);
                // An unknown id is ignored, and an equal or earlier time changes nothing, so
                // DataVersion moves only on a real advance.
                if (d == null || nowMs <= d.lastSeen) return;
                d.lastSeen = nowMs;
                dataVersion++;
            }
        }

        /// <summary>A snapshot, not a live view, because the caller hashes a presented bearer against several
        /// entries and must not have the record list shift underneath it mid-way.</summary>
        public List<KeyValuePair<string, string>> TokenHashes()
        {
            // Holds only id and stored hash pairs; neither keys nor names are included.
            lock (gate) return devices.Select(d => new KeyValuePair<string, string>(d.id, d.tokenHash)).ToList();
        }
    }

    /// <summary>A pairing slot the relay holds on this server's behalf. Several may be open at once, so each
    /// slot must remember which role it was opened for.</summary>
    public sealed class PairingSlot
    {
        public string Code;
        public string PairId;
        public byte[] Psk;
        public string PskB64 => B64Url.Encode(Psk);
        public string Role;
        public string Label;
        public bool Bootstrap;
        public long ExpiresAt;

        /// <summary>AEAD failures against this slot; the relay bounds guesses too, but no bytes ever reach it,
        /// so this is the only place a grind can actually be stopped.</summary>
        public int Failures;
    }

    /// <summary>Plugin-minted slots, held concurrently and never a successor draw.</summary>
    public sealed class PairingSlots
    {
        public const int MaxOpen = 4;
        /// <summary>
        /// 600000 ms is ten minutes from opening.
        /// </summary>
        public const long LifetimeMs = 600000;
        public const int MaxFailures = 5;
        private readonly object gate = new object();
        private readonly List<PairingSlot> slots = new List<PairingSlot>();

        public PairingSlot Open(string role, string label, long nowMs, string code = null, bool bootstrap = false)
        {
            // A caller-supplied code is normalised first, so the stored Code and PairId both come
            // from the normalised form.
            string normalized = code == null ? PairingCode.Generate() : PairingCode.Normalize(code);
            string pairId; byte[] psk;
            // Derivation runs before the gate is taken, so the gate is held only for the list
            // edits.
            PairingCode.Derive(normalized, out pairId, out psk);
            var slot = new PairingSlot { Code = normalized, PairId = pairId, Psk = psk, Role = role, Label = label, Bootstrap = bootstrap, ExpiresAt = nowMs + LifetimeMs };
            lock (gate)
            {
                // Expired slots are purged first so they do not count toward MaxOpen.
                slots.RemoveAll(s => s.ExpiresAt <= nowMs);
                if (slots.Count >= MaxOpen)
                    throw new CommandError(EvlatiaText.CodeSlotBusy, EvlatiaText.PairingSlotsFull);
                slots.Add(slot);
            }
            return slot;
        }

        public int CancelAll() { lock (gate) { int n = slots.Count; slots.Clear(); return n; } }

        /// <summary>A snapshot, not a live view, because the caller spends many milliseconds on a candidate PSK
        /// and must not hold the gate for it, and must not be affected by another slot being consumed meanwhile.</summary>
        public PairingSlot Find(string pairId, long nowMs)
        {
            lock (gate)
            {
                var s = slots.FirstOrDefault(x => x.PairId == pairId && x.ExpiresAt > nowMs);
                // The copy snapshots Failures. A later Fail updates the stored slot, not this
                // copy.
                return s == null ? null : Copy(s);
            }
        }

        private static PairingSlot Copy(PairingSlot s)
        {
            return new PairingSlot { Code = s.Code, PairId = s.PairId, Psk = s.Psk, Role = s.Role, Label = s.Label, Bootstrap = s.Bootstrap, ExpiresAt = s.ExpiresAt, Failures = s.Failures };
        }

        /// <summary>Removes the unexpired slot with this pair tag; true if one was there.</summary>
        public bool Consume(string pairId, long nowMs)
        {
            // An expired slot with the same tag is not removed here, and the call returns false.
            lock (gate) return slots.RemoveAll(s => s.PairId == pairId && s.ExpiresAt > nowMs) > 0;
        }

        /// <summary>Burns the slot after too many bad AEAD frames. The relay's per-origin bound already makes a
        /// grind slow, but the screen says "waiting for the phone" with no sign the phone is wrong, so without
        /// this a bad guess cost nothing and was indistinguishable from no attempt.</summary>
        public bool Fail(string pairId)
        {
            lock (gate)
            {
                // Matches regardless of expiry, so failures keep counting on a slot until it is
                // purged.
                var s = slots.FirstOrDefault(x => x.PairId == pairId);
                if (s == null) return false;
                s.Failures++;
                // With MaxFailures at 5, failures one to four return false, and the fifth removes
                // the slot and returns true.
                if (s.Failures < MaxFailures) return false;
                slots.Remove(s);
                return true;
            }
        }

        /// <summary>
        /// Also purges expired slots, so reading the list can shrink it.
        /// </summary>
        public List<PairingSlot> Active(long nowMs) { lock (gate) { slots.RemoveAll(s => s.ExpiresAt <= nowMs); return slots.Select(s => Copy(s)).ToList(); } }
    }

    /// <summary>A command that passed admission, queued for the main thread to run: dispatch is Rust-bound, so it
    /// is never executed on the network thread. <c>Conn</c> plus <c>Serial</c> pin the
    /// connection generation the answer must be written back to.</summary>
    public sealed class RelayCommandWork
    {
        public string Conn;
        public long Serial;
        public string DeviceId;
        public string DeviceName;
        public string Role;
        public long Id;
        public string Cmd;
        public string Reason;

        /// <summary>The command's own class string, captured on the network thread before the hop, so the log
        /// names the command class even if the live registry changed before execution.</summary>
        public string Class;
    }

    /// <summary>What actually happened to a <see cref="RelayCommandWork"/> — written back by whichever thread ran
    /// it, so the receiving network thread can classify the transport outcome from plugin-owned state rather
    /// than from anything the plugin answered.</summary>
    public sealed class RelayCommandResult
    {
        public string Conn;
        public long Serial;
        public string DeviceId;
        public long Id;
        public string Output;
        public string ErrorCode;
        public string ErrorDetail;
    }

    /// <summary>Server-originated lifecycle lines (wipe, restart, schedule) bound for paired phones.</summary>
    public sealed class RelayNotice
    {
        public string Who;
        public string Command;
        public string Reason;
        public string Source;
    }

    /// <summary>Pure JSON ingress helpers for relay data. The string parser intentionally accepts only valid
    /// JSON objects; <see cref="ParseUtf8Object"/> adds the strict UTF-8 ingress gate used by raw frames and
    /// HTTP response bytes.</summary>
    public static class RelayJson
    {
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        public static JObject ParseObject(string text, int maxChars)
        {
            // Empty or over-long text returns null instead of throwing. So does anything that
            // parses to a non-object, such as an array.
            if (text == null || text.Length == 0 || text.Length > maxChars) return null;
            try { return EvlatiaJson.Parse(text) as JObject; }
            catch (Exception) { return null; }
        }

        public static JObject ParseUtf8Object(byte[] bytes, int maxBytes)
        {
            if (bytes == null || bytes.Length == 0 || bytes.Length > maxBytes) return null;
            string text;
            // The strict encoder throws on invalid byte sequences instead of substituting U+FFFD,
            // so malformed UTF-8 is rejected.
            try { text = StrictUtf8.GetString(bytes); }
            catch (Exception) { return null; }
            // The byte limit doubles as the character limit. UTF-8 never decodes to more UTF-16
            // chars than it has bytes, so this length check cannot reject here.
            return ParseObject(text, maxBytes);
        }

        public static string Str(JObject json, string name)
        {
            JToken token = json[name];
            // Only a JSON string counts. A number or boolean is not converted, and a missing name
            // gives null.
            return token == null || token.Type != JTokenType.String ? null : (string)token;
        }

        /// <summary>A bounded JSON integer. Raw <see cref="long"/> casts are unsafe at this ingress: JToken.Value
        /// throws on BigInteger-backed tokens and a double cast can yield garbage for NaN/Infinity.</summary>
        public static bool SafeInt(JToken token, long min, long max, out long value)
        {
            value = 0;
            if (token == null) return false;
            if (token.Type == JTokenType.Integer)
            {
                object raw = ((JValue)token).Value;
                // A value too large for long arrives as a BigInteger and is refused rather than
                // truncated.
                if (!(raw is long)) return false;
                value = (long)raw;
            }
            else if (token.Type == JTokenType.Float)
            {
                double number = (double)token;
                // 9007199254740991 is 2^53 - 1, the largest integer a double holds exactly. A
                // float must also be whole, so 3.0 gives 3 and 3.5 is refused.
                if (double.IsNaN(number) || double.IsInfinity(number) || Math.Floor(number) != number || Math.Abs(number) > 9007199254740991d) return false;
                value = (long)number;
            }
            else return false;
            // Integers are held to the same ±(2^53 - 1) range as floats before the caller's own
            // min and max apply.
            return value >= -9007199254740991L && value <= 9007199254740991L && value >= min && value <= max;
        }
    }
}
