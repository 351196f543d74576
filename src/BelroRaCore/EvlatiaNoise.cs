/*
 * Implements the symmetric side of a Noise handshake and the transport ciphers it yields, using
 * AES-256-GCM with counter nonces and HMAC-based key derivation. NoiseSymmetricState keeps a
 * chaining key and a running hash, feeding key material through Hkdf2 into its own
 * NoiseCipherState. Handshake payloads are encrypted with the current hash as associated data,
 * then the ciphertext is folded into the hash, so both peers must process messages in the same
 * order. Split derives two fresh cipher states, which NoiseTransport wraps as send and receive
 * directions.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Oxide.Plugins.BelroRaCore
{
    public sealed class NoiseException : System.Exception
    {
        public NoiseException(string message)
            : base(message)
        {
        }
    }

    // Noise §5.2. A wire decrypt failure latches dead on either side; nothing in this code can clear the latch.
    public sealed class NoiseCipherState
    {
        /// <summary>
        /// Once a key's counter reaches 2^32, the next encrypt or decrypt latches the state as
        /// failed.
        /// </summary>
        public const ulong MaxMessages = 4294967296UL;

        /// <summary>
        /// Null until InitializeKey; while null, data passes through as a copy, so early handshake
        /// messages travel unencrypted.
        /// </summary>
        private byte[] k;
        /// <summary>
        /// Implicit nonce shared with the peer's count, so a dropped or reordered message makes the
        /// next decrypt fail.
        /// </summary>
        private ulong n;

        private bool failed;

        public bool HasKey
        {
            get { return k != null; }
        }

        public ulong Counter
        {
            get { return n; }
        }

        public static byte[] NonceOf(ulong counter)
        {
            // Counter in the low eight bytes, big endian, per the Noise spec.
            byte[] nonce = new byte[12];
            // i = 7 writes the lowest byte to nonce[11], so counter 0x0102 gives nonce[10] = 0x01
            // and nonce[11] = 0x02, with the first four bytes zero.
            for (int i = 0; i < 8; i++) nonce[4 + i] = (byte)(counter >> (56 - 8 * i));
            return nonce;
        }

        public void InitializeKey(byte[] key)
        {
            // The array is kept by reference, not copied, and the counter restarts at zero, so
            // each new key begins a fresh nonce sequence.
            if (key == null || key.Length != 32)
                throw new NoiseException(qa.vg.kK());
            k = key;
            n = 0;
        }

        public void SetCounterForTest(ulong value)
        {
            n = value;
        }

        public byte[] EncryptWithAd(byte[] ad, byte[] plaintext)
        {
            // Nonce exhaustion ends the session before GCM can repeat a nonce.
            if (failed)
                throw new NoiseException(qa.vg.kk());
            if (k == null)
                return (byte[])plaintext.Clone();
            if (n >= MaxMessages)
            {
                failed = true;
                throw new NoiseException(qa.vg.kL());
            }
            byte[] cipher = AesGcm256.Encrypt(k, NonceOf(n), plaintext, ad);
            n++;
            return cipher;
        }

        public byte[] DecryptWithAd(byte[] ad, byte[] ciphertext)
        {
            if (failed)
                throw new NoiseException(qa.vg.kk());
            if (k == null)
                return (byte[])ciphertext.Clone();
            if (n >= MaxMessages)
            {
                failed = true;
                throw new NoiseException(qa.vg.kL());
            }
            byte[] plain;
            try
            {
                plain = AesGcm256.Decrypt(k, NonceOf(n), ciphertext, ad);
            }
            catch (Exception)
            {
                // The counter is not advanced, but the latch makes every later call throw.
                failed = true;
                throw new NoiseException(qa.vg.kl());
            }
            n++;
            return plain;
        }
    }

    // Noise 5.3. Runs one handshake and hands back the two transport ciphers when it completes.
    public sealed class NoiseSymmetricState
    {
        private static readonly byte[] Empty = new byte[0];

        private byte[] ck;
        private byte[] h;

        public readonly NoiseCipherState Cipher = new NoiseCipherState();

        /// <summary>
        /// Names up to 32 ASCII bytes are zero-padded into h; longer names are hashed. The chaining
        /// key starts as a copy of h so the two evolve separately.
        /// </summary>
        public NoiseSymmetricState(string protocolName)
        {
            byte[] nameBytes = Encoding.ASCII.GetBytes(protocolName);
            if (nameBytes.Length <= 32)
            {
                h = new byte[32];
                Buffer.BlockCopy(nameBytes, 0, h, 0, nameBytes.Length);
            }
            else
            {
                h = Bytes.Sha256(nameBytes);
            }

            ck = (byte[])h.Clone();
        }

        public byte[] HandshakeHash
        {
            get { return (byte[])h.Clone(); }
        }

        public void MixKey(byte[] ikm)
        {
            // InitializeKey resets the cipher counter, so each mixed-in key starts at nonce zero.
            byte[][] output = Hkdf2(ck, ikm, 2);
            ck = output[0];
            Cipher.InitializeKey(output[1]);
        }

        public void MixHash(byte[] data)
        {
            h = Bytes.Sha256(Bytes.Concat(h, data));
        }

        public void MixKeyAndHash(byte[] ikm)
        {
            byte[][] output = Hkdf2(ck, ikm, 3);
            ck = output[0];
            MixHash(output[1]);
            Cipher.InitializeKey(output[2]);
        }

        public byte[] EncryptAndHash(byte[] plaintext)
        {
            // The hash serves as associated data before the ciphertext is mixed in; swapping these
            // steps would give the peers different transcripts.
            byte[] cipher = Cipher.EncryptWithAd(h, plaintext);
            MixHash(cipher);
            return cipher;
        }

        public byte[] DecryptAndHash(byte[] ciphertext)
        {
            byte[] plain = Cipher.DecryptWithAd(h, ciphertext);
            // Hashing the ciphertext keeps both peers folding identical bytes; if decryption
            // throws, the hash stays unchanged.
            MixHash(ciphertext);
            return plain;
        }

        public void Split(out NoiseCipherState first, out NoiseCipherState second)
        {
            // Both transport keys come from the final chaining key with empty input.
            byte[][] output = Hkdf2(ck, Empty, 2);
            first = new NoiseCipherState();
            first.InitializeKey(output[0]);
            second = new NoiseCipherState();
            second.InitializeKey(output[1]);
        }

        // Exactly two and three outputs are exposed. The handshake never asks for more, and an empty input is valid.
        public static byte[][] Hkdf2(byte[] chainingKey, byte[] ikm, int outputs)
        {
            // Each output is HMAC under temp of the previous block plus a counter byte; outputs of
            // 2 stops early, anything else returns three.
            byte[] temp = Hkdf.Hmac(chainingKey, ikm);
            byte[] one = Hkdf.Hmac(temp, new byte[] { 0x01 });
            byte[] two = Hkdf.Hmac(temp, Bytes.Concat(one, new byte[] { 0x02 }));
            if (outputs == 2)
                return new[] { one, two };
            byte[] three = Hkdf.Hmac(temp, Bytes.Concat(two, new byte[] { 0x03 }));
            return new[] { one, two, three };
        }
    }

    public sealed class NoiseTransport
    {
        private readonly NoiseCipherState receive;
        private readonly NoiseCipherState send;
        public readonly byte[] HandshakeHash;

        /// <summary>
        /// Cipher states are held by reference, so their counters and latches are shared with other
        /// holders.
        /// </summary>
        public NoiseTransport(NoiseCipherState receive, NoiseCipherState send, byte[] handshakeHash)
        {
            this.receive = receive;
            this.send = send;
            HandshakeHash = handshakeHash;
        }

        public byte[] Encrypt(byte[] plaintext)
        {
            return send.EncryptWithAd(Empty, plaintext);
        }

        public byte[] Decrypt(byte[] ciphertext)
        {
            // The receive counter supplies the nonce, so messages must be decrypted in sending
            // order.
            return receive.DecryptWithAd(Empty, ciphertext);
        }

        // Nonces are per direction; sharing one send cipher would repeat nonces and break GCM.
        public NoiseCipherState ReceiveCipher
        {
            get { return receive; }
        }

        public NoiseCipherState SendCipher
        {
            get { return send; }
        }

        private static readonly byte[] Empty = new byte[0];
    }
}
