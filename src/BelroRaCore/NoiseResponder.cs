using System;

namespace Oxide.Plugins.BelroRaCore
{
    /// <summary>
    /// Server-side (responder) for the two Noise patterns BelroRa uses (KK and IKpsk1).
    /// Reads the initiator's first message, writes the responder's second message and
    /// splits the resulting transport keys.
    /// </summary>
    public sealed class NoiseResponder
    {
        public const string KkName = "Noise_KK_P256_AESGCM_SHA256";
        public const string IkPsk1Name = "Noise_IKpsk1_P256_AESGCM_SHA256";
        public const int KeyLength = 65;
        private const int TagLength = 16;

        private readonly NoisePattern pattern;
        private readonly NoiseSymmetricState ss;
        private readonly byte[] sPriv;
        private readonly byte[] psk;

        private byte[] rs;
        private byte[] re;
        private byte[] ePriv;
        private int step;

        private NoiseResponder(NoisePattern pattern, byte[] prologue, byte[] staticPrivate,
                               byte[] staticPublic, byte[] knownRemoteStatic, byte[] psk)
        {
            this.pattern = pattern;
            this.sPriv = staticPrivate;
            this.psk = psk;
            // The protocol name seeds the symmetric state, so both sides must pick the same
            // pattern string or every later key differs.
            ss = new NoiseSymmetricState(pattern == NoisePattern.KK
                ? KkName : IkPsk1Name);
            // MixHash(prologue ?? empty) — always, even for "no prologue".
            ss.MixHash(prologue ?? new byte[0]);
            if (pattern == NoisePattern.KK)
            {
                // KK pre-message: the initiator's static is known up front. IKpsk1 learns it
                // from the initiator's first message instead.
                rs = ValidateKey(knownRemoteStatic);
                ss.MixHash(rs);
            }
            // The responder's own static is hashed last in the pre-message phase; putting it
            // before rs would change the hash and break KK.
            ss.MixHash(ValidateKey(staticPublic));
        }

        public static NoiseResponder Kk(byte[] prologue, byte[] staticPrivate,
                                        byte[] staticPublic, byte[] initiatorStatic)
        {
            return new NoiseResponder(NoisePattern.KK, prologue, staticPrivate, staticPublic,
                                      initiatorStatic, null);
        }

        public static NoiseResponder IkPsk1(byte[] prologue, byte[] staticPrivate,
                                            byte[] staticPublic, byte[] psk)
        {
            // The PSK is fed to MixKeyAndHash as given, and only a 32-byte key is accepted.
            if (psk == null || psk.Length != 32) throw new NoiseException("PSK must be 32 bytes");
            return new NoiseResponder(NoisePattern.IKpsk1, prologue, staticPrivate, staticPublic,
                                      null, psk);
        }

        public NoisePattern Pattern { get { return pattern; } }
        /// <summary>The initiator's static -- known after reading message 1 (IKpsk1) or given
        /// (KK pre-message).</summary>
        public byte[] RemoteStatic { get { return rs == null ? null : (byte[])rs.Clone(); } }
        public byte[] HandshakeHash { get { return ss.HandshakeHash; } }

        private static byte[] ValidateKey(byte[] peer)
        {
            try { P256.Decode(peer); }
            catch (Exception) { throw new NoiseException("invalid peer static"); }
            // The caller gets a copy, so later changes to the caller's array cannot alter the
            // handshake state.
            return (byte[])peer.Clone();
        }

        private static byte[] Dh(byte[] priv, byte[] peer)
        {
            try { return P256.SharedSecret(priv, peer); }
            catch (Exception) { throw new NoiseException("Noise DH failed (invalid peer key?)"); }
        }

        /// <summary>
        /// Read the initiator's first message and return its decrypted payload.
        /// Message: e (65) || encs (65+16, IKpsk1 only) || encPayload.
        /// </summary>
        public byte[] ReadMessage1(byte[] message)
        {
            if (step != 0) throw new NoiseException("Noise: read out of order");
            // Any step that throws leaves step at -1, so a failed handshake cannot be resumed and
            // must be rebuilt from scratch.
            step = -1;                                 // latch — a throw here stays unusable
            // Message 1 must hold at least e (65) plus an empty encrypted payload with its tag
            // (16), so 81; IKpsk1 adds the encrypted static (65 + 16), giving 162.
            int min = 81 + (pattern == NoisePattern.IKpsk1 ? 81 : 0);
            if (message == null || message.Length < min) throw new NoiseException("short message");
            int off = 0;
            re = ValidateKey(Bytes.Slice(message, off, KeyLength));
            off += KeyLength;
            ss.MixHash(re);
            if (pattern == NoisePattern.IKpsk1) ss.MixKey(re);   // "psk" token, step 1
            ss.MixKey(Dh(sPriv, re));                            // es (responder-static/ephemeral)
            if (pattern == NoisePattern.IKpsk1)
            {
                byte[] encS = Bytes.Slice(message, off, KeyLength + TagLength);
                off += KeyLength + TagLength;
                rs = ValidateKey(ss.DecryptAndHash(encS));
            }
            // For IKpsk1, rs is only set by the decrypt just above, so this DH must follow it; for
            // KK it was fixed in the constructor.
            ss.MixKey(Dh(sPriv, rs));                                          // ss (K/I statics agree)
            if (pattern == NoisePattern.IKpsk1) ss.MixKeyAndHash(psk);         // PSK token, step 2 (IK-family)
            // The payload is whatever follows the fixed fields and may be empty; a wrong tag
            // throws here and leaves the responder latched.
            byte[] clear = ss.DecryptAndHash(Bytes.Slice(message, off, message.Length - off));
            step = 1;
            return clear;
        }

        /// <summary>
        /// Write the responder's second message: e (65) || MixKey(ee) ||
        /// MixKey(se) || EncryptAndHash(payload).
        /// </summary>
        public byte[] WriteMessage2(byte[] payload, byte[] ephemeralPrivate)
        {
            if (step != 1) throw new NoiseException("Noise: write out of order");
            step = -1;
            // A null ephemeral means a fresh random key; a key passed in from outside is mainly
            // useful for fixed test vectors.
            ePriv = ephemeralPrivate ?? P256.NewPrivateKey();
            byte[] ePub;
            try { ePub = P256.PublicKeyOf(ePriv); } catch (Exception) { throw new NoiseException("invalid ephemeral private key"); }
            ss.MixHash(ePub);
            if (pattern == NoisePattern.IKpsk1) ss.MixKey(ePub);          // psk rule after e (step 3)
            ss.MixKey(Dh(ePriv, re));          // ee
            ss.MixKey(Dh(ePriv, rs));          // se (same token for K and I)
            byte[] encPayload = ss.EncryptAndHash(payload ?? new byte[0]);
            // The ephemeral private key is wiped after its two DHs, which also clears a
            // caller-supplied array.
            System.Array.Clear(ePriv, 0, ePriv.Length);
            step = 2;
            return Bytes.Concat(ePub, encPayload);
        }

        /// <summary>
        /// Derive the two transport cipher states from the finished handshake.
        /// </summary>
        public NoiseTransport Split()
        {
            if (step != 2) throw new NoiseException("Noise: split out of order");
            step = -1;
            NoiseCipherState k1, k2;
            ss.Split(out k1, out k2);
            return new NoiseTransport(k1, k2, ss.HandshakeHash);
        }

        /// <summary>
        /// Prologue = domain || serverId || 0x00 || deviceOrPairId.
        /// </summary>
        public static byte[] Prologue(string serverId, string deviceOrPairId)
        {
            // The 0x00 separator keeps the two ids apart, so "ab" + "c" and "a" + "bc" give
            // different prologues. Non-ASCII characters become '?' under ASCII encoding.
            return System.Text.Encoding.ASCII.GetBytes("BelroRa-E2E-v1" + serverId + "\x00" + deviceOrPairId);
        }
    }
}
