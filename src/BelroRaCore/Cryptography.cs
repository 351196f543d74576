/*
 * Implements, on BigInteger and the platform's AES, HMAC and SHA-256 primitives, the cryptography
 * for sending Web Push messages: P-256 keys and ECDH, deterministic ECDSA, HKDF, AES-GCM, the
 * aes128gcm payload format and VAPID tokens. Bytes supplies the big-endian conversion and buffer
 * helpers the other classes use. P256 computes in Jacobian coordinates internally and hands back
 * affine EcPoint values; Ecdsa256 signs with nonces from Rfc6979, and Vapid signs its JWT through
 * Ecdsa256. WebPushCrypto runs ECDH through P256, derives a key and nonce through Hkdf, and seals
 * one record through AesGcm128, which delegates to AesGcmCipher's CTR and GHASH code. Apart from
 * static readonly constants, state lives only inside an Rfc6979 instance, across its Next calls.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace Oxide.Plugins.BelroRaCore;

public static class Bytes
{
    /// <summary>Interprets the byte array as a big-endian unsigned integer.</summary>
    public static BigInteger ToBig(byte[] bigEndian)
    {
        // One byte longer than the input so the top byte stays zero after reversal; BigInteger
        // reads little-endian two's complement, and that zero keeps the value non-negative, e.g.
        // {0xFF} becomes {0xFF, 0x00} and reads as 255, not -1.
        var little = new byte[bigEndian.Length + 1];
        for (var i = 0; i < bigEndian.Length; i++)
        {
            little[i] = bigEndian[bigEndian.Length - 1 - i];
        }

        // An empty input leaves only the zero pad byte, so the result is zero.
        return new BigInteger(little);
    }

    /// <summary>Encodes an unsigned integer into a fixed-length big-endian array.</summary>
    public static byte[] FromBig(BigInteger value, int length)
    {
        if (value.Sign < 0)
        {
            throw new ArgumentException("Negatives cannot be encoded.");
        }

        // ToByteArray is little-endian and may end in a 0x00 sign byte, as 255 yields {0xFF,
        // 0x00}; the loop strips trailing zeros so only significant bytes count against the
        // length.
        var little = value.ToByteArray();
        var size = little.Length;
        while (size > 0 && little[size - 1] == 0)
        {
            size--;
        }

        // Zero trims to size 0 and encodes as all zeros; a value needing more than length bytes is
        // refused rather than truncated.
        if (size > length)
        {
            throw new ArgumentException("Integer does not fit the required length.");
        }

        // Bytes past the significant ones stay zero, left-padding the big-endian result; 255 with
        // length 4 gives 00 00 00 FF.
        var bigEndian = new byte[length];
        for (var i = 0; i < size; i++)
        {
            bigEndian[length - 1 - i] = little[i];
        }

        return bigEndian;
    }

    public static byte[] Concat(params byte[][] parts)
    {
        var total = 0;
        foreach (var part in parts)
        {
            total += part.Length;
        }

        var result = new byte[total];
        var offset = 0;
        foreach (var part in parts)
        {
            Buffer.BlockCopy(part, 0, result, offset, part.Length);
            offset += part.Length;
        }

        return result;
    }

    public static byte[] Slice(byte[] data, int offset, int length)
    {
        // Buffer.BlockCopy throws when offset plus length runs past the end of data; Decode,
        // Verify and AesGcmCipher.Decrypt check input lengths before slicing.
        var result = new byte[length];
        Buffer.BlockCopy(data, offset, result, 0, length);
        return result;
    }

    public static byte[] Random(int length)
    {
        var result = new byte[length];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(result);
        }

        return result;
    }

    public static byte[] Sha256(byte[] data)
    {
        using (var sha = SHA256.Create())
        {
            return sha.ComputeHash(data);
        }
    }
}

/// <summary>P-256 (secp256r1).</summary>
public static class P256
{
    /// <summary>
    /// P is the field prime that Reduce works modulo; N is the group order used by ModN, the
    /// private-scalar range and ECDSA.
    /// </summary>
    public static readonly BigInteger P = Hex("FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF");
    public static readonly BigInteger N = Hex("FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551");
    public static readonly BigInteger B = Hex("5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B");
    /// <summary>
    /// G is the base point multiplied for public keys, ECDSA signing and the first term of
    /// MultiplyAdd.
    /// </summary>
    public static readonly EcPoint G = new EcPoint
    {
        X = Hex("6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296"),
        Y = Hex("4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5"),
    };

    /// <summary>
    /// Any Jacobian point with Z = 0 is infinity; IsInfinity looks only at Z, so X and Y here carry
    /// no meaning.
    /// </summary>
    private static readonly JacobianPoint Inf = new JacobianPoint { X = BigInteger.One, Y = BigInteger.One, Z = BigInteger.Zero };

    private static BigInteger Hex(string hex)
    {
        // The leading 0 keeps HexNumber parsing from reading a first digit of 8 or above as a sign
        // bit; without it constants that start with F would parse as negative.
        return BigInteger.Parse("0" + hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    }

    private static BigInteger Reduce(BigInteger v)
    {
        // Remainder takes the sign of the dividend, so a negative intermediate such as m*m - 8*s
        // gives a negative remainder; adding P brings it into [0, P), e.g. -5 becomes P - 5.
        var r = BigInteger.Remainder(v, P);
        return r.Sign < 0 ? r + P : r;
    }

    public static BigInteger ModN(BigInteger a)
    {
        var r = BigInteger.Remainder(a, N);
        return r.Sign < 0 ? r + N : r;
    }

    /// <summary>
    /// Fermat inversion a^(N-2) mod N, valid because N is prime; an input that reduces to zero
    /// returns zero instead of throwing.
    /// </summary>
    public static BigInteger InverseN(BigInteger a) => BigInteger.ModPow(ModN(a), N - 2, N);

    public static bool IsOnCurve(BigInteger x, BigInteger y)
    {
        // Coordinates must already be canonical in [0, P); a value equal to or above P is refused
        // instead of being reduced.
        if (x.Sign < 0 || y.Sign < 0 || x >= P || y >= P)
        {
            return false;
        }

        var lhs = Reduce(y * y);
        // Checks y^2 = x^3 - 3x + B mod P; the a coefficient of -3 is the same value the doubling
        // formula relies on.
        var rhs = Reduce(x * x * x - 3 * x + B);
        return lhs == rhs;
    }

    public static EcPoint Decode(byte[] encoded)
    {
        // Only the 65-byte uncompressed form is accepted: the 0x04 prefix, then 32-byte big-endian
        // X and 32-byte Y.
        if (encoded == null || encoded.Length != 65 || encoded[0] != 0x04)
        {
            throw new ArgumentException("The public key is not an uncompressed P-256 point.");
        }

        var point = new EcPoint
        {
            X = Bytes.ToBig(Bytes.Slice(encoded, 1, 32)),
            Y = Bytes.ToBig(Bytes.Slice(encoded, 33, 32)),
        };
        // Off-curve points are rejected here, before SharedSecret or Verify multiply them.
        if (!IsOnCurve(point.X, point.Y))
        {
            throw new ArgumentException("The point lies outside the P-256 curve.");
        }

        return point;
    }

    public static byte[] Encode(EcPoint point)
    {
        // Infinity has no coordinates and is refused; any other point becomes 0x04 || X || Y, the
        // layout Decode reads.
        if (point.Infinity)
        {
            throw new ArgumentException("The point at infinity has no encoding.");
        }

        return Bytes.Concat(new byte[] { 0x04 }, Bytes.FromBig(point.X, 32), Bytes.FromBig(point.Y, 32));
    }

    public static BigInteger PrivateScalar(byte[] privateKey)
    {
        if (privateKey == null || privateKey.Length != 32)
        {
            throw new ArgumentException("The private key must be 32 bytes.");
        }

        var scalar = Bytes.ToBig(privateKey);
        // The scalar must lie in [1, N-1]; zero or values at or above N throw rather than being
        // reduced, so a key is used exactly as given.
        if (scalar.IsZero || scalar >= N)
        {
            throw new ArgumentException("The private scalar lies outside [1, n-1].");
        }

        return scalar;
    }

    public static byte[] NewPrivateKey()
    {
        using (var rng = RandomNumberGenerator.Create())
        {
            var key = new byte[32];
            BigInteger scalar;
            // Rejection sampling: out-of-range draws are discarded and redrawn, so the returned
            // bytes always pass PrivateScalar.
            do
            {
                rng.GetBytes(key);
                scalar = Bytes.ToBig(key);
            }
            while (scalar.IsZero || scalar >= N);

            return key;
        }
    }

    public static byte[] PublicKeyOf(byte[] privateKey)
    {
        return Encode(Multiply(PrivateScalar(privateKey), G));
    }

    public static byte[] SharedSecret(byte[] privateKey, byte[] peerPublic)
    {
        var peer = Decode(peerPublic);
        // Decode validates the peer point before it is multiplied by the private scalar.
        var point = Multiply(PrivateScalar(privateKey), peer);
        if (point.Infinity)
        {
            throw new CryptographicException("The shared point degenerated to infinity.");
        }

        // Only the X coordinate is returned, as 32 big-endian bytes; WebPushCrypto feeds it to
        // HKDF as the ECDH secret.
        return Bytes.FromBig(point.X, 32);
    }

    public static EcPoint Multiply(BigInteger k, EcPoint point)
    {
        return ToAffine(Ladder(k, point));
    }

    public static EcPoint MultiplyAdd(BigInteger u1, BigInteger u2, EcPoint q)
    {
        // Both products stay in Jacobian form and are added before a single conversion to affine,
        // giving u1·G + u2·q for ECDSA verification.
        return ToAffine(Add(Ladder(u1, G), Ladder(u2, q)));
    }

    /// <summary>Montgomery ladder over the 256 bits of the scalar.</summary>
    private static JacobianPoint Ladder(BigInteger k, EcPoint point)
    {
        // The scalar is reduced modulo N and laid out as exactly 32 big-endian bytes, so the loop
        // runs 256 times for any k; k and k + N give the same point.
        var scalar = Bytes.FromBig(ModN(k), 32);
        var r0 = Inf;
        // Invariant kept by each step: r1 = r0 + point. Starting from r0 = infinity and r1 =
        // point, after all bits r0 holds k·point.
        var r1 = point.Infinity ? Inf : new JacobianPoint { X = point.X, Y = point.Y, Z = BigInteger.One };
        for (var i = 255; i >= 0; i--)
        {
            // i >> 3 selects the byte counted from the right of the big-endian array and i & 7 the
            // bit inside it, so i = 255 reads the top bit of scalar[0] and i = 0 the low bit of
            // scalar[31].
            var bit = (scalar[31 - (i >> 3)] >> (i & 7)) & 1;
            // A 1 bit sets r0 to r0 + r1 and doubles r1; a 0 bit sets r1 to r0 + r1 and doubles
            // r0. For k = 2 (bits 1, 0) r0 goes infinity, point, 2·point.
            if (bit == 1)
            {
                r0 = Add(r0, r1);
                r1 = Double(r1);
            }
            else
            {
                r1 = Add(r0, r1);
                r0 = Double(r0);
            }
        }

        return r0;
    }

    private static EcPoint ToAffine(JacobianPoint point)
    {
        // Infinity has no affine coordinates, so it maps to an EcPoint flagged Infinity with X and
        // Y unset.
        if (point.IsInfinity)
        {
            return new EcPoint { Infinity = true };
        }

        // Z^-1 by Fermat, Z^(P-2) mod P; affine x = X / Z^2 and y = Y / Z^3.
        var zi = BigInteger.ModPow(point.Z, P - 2, P);
        var zi2 = Reduce(zi * zi);
        return new EcPoint { X = Reduce(point.X * zi2), Y = Reduce(point.Y * zi2 * zi) };
    }

    private static JacobianPoint Double(JacobianPoint p)
    {
        // Doubling infinity gives infinity, and a point with Y = 0 is its own negative, so its
        // double is infinity too.
        if (p.IsInfinity || p.Y.IsZero)
        {
            return Inf;
        }

        var z2 = Reduce(p.Z * p.Z);
        var yy = Reduce(p.Y * p.Y);
        var s = Reduce(p.X * yy);
        // m = 3X^2 + aZ^4 with a = -3, factored as 3(X - Z^2)(X + Z^2).
        var m = Reduce(3 * (p.X - z2) * (p.X + z2));
        // s here is X·Y^2, so 8s equals 2·(4XY^2): x3 = m^2 - 2·4XY^2, and y3 below is m(4XY^2 -
        // x3) - 8Y^4.
        var x = Reduce(m * m - 8 * s);
        // (Y + Z)^2 - Y^2 - Z^2 expands to 2YZ, the new Z.
        var z = Reduce((p.Y + p.Z) * (p.Y + p.Z) - yy - z2);
        var y = Reduce(m * (4 * s - x) - 8 * yy * yy);
        return new JacobianPoint { X = x, Y = y, Z = z };
    }

    private static JacobianPoint Add(JacobianPoint a, JacobianPoint b)
    {
        if (a.IsInfinity)
        {
            return b;
        }

        if (b.IsInfinity)
        {
            return a;
        }

        // Both points are brought to a common denominator: u1 = X1·Z2^2, u2 = X2·Z1^2, s1 =
        // Y1·Z2^3, s2 = Y2·Z1^3.
        var z1z1 = Reduce(a.Z * a.Z);
        var z2z2 = Reduce(b.Z * b.Z);
        var u1 = Reduce(a.X * z2z2);
        var u2 = Reduce(b.X * z1z1);
        var s1 = Reduce(a.Y * b.Z * z2z2);
        var s2 = Reduce(b.Y * a.Z * z1z1);
        var h = Reduce(u2 - u1);
        var rr = Reduce(s2 - s1);
        // Equal u values mean equal affine x: equal s as well means the same point, which the
        // general formula cannot handle and is doubled instead; otherwise the points are negatives
        // and sum to infinity.
        if (h.IsZero)
        {
            return rr.IsZero ? Double(a) : Inf;
        }

        // x3 = rr^2 - h^3 - 2·u1·h^2, y3 = rr(u1·h^2 - x3) - s1·h^3, z3 = Z1·Z2·h.
        var hh = Reduce(h * h);
        var hhh = Reduce(h * hh);
        var ua = Reduce(u1 * hh);
        var x = Reduce(rr * rr - hhh - 2 * ua);
        var y = Reduce(rr * (ua - x) - s1 * hhh);
        var z = Reduce(a.Z * b.Z * h);
        return new JacobianPoint { X = x, Y = y, Z = z };
    }

    /// <summary>
    /// (X, Y, Z) stands for the affine point (X / Z^2, Y / Z^3); this avoids a modular inversion in
    /// every Add and Double, leaving one inversion for ToAffine.
    /// </summary>
    private struct JacobianPoint
    {
        public BigInteger X;
        public BigInteger Y;
        public BigInteger Z;

        public bool IsInfinity => Z.IsZero;
    }
}

public static class Ecdsa256
{
    public static byte[] Sign(byte[] privateKey, byte[] hash)
    {
        var d = P256.PrivateScalar(privateKey);
        // The whole hash is read as one big-endian integer; a 32-byte SHA-256 hash enters the
        // formula without truncation.
        var e = Bytes.ToBig(hash);
        // Nonces come from a generator seeded with the key and hash, so signing the same hash with
        // the same key yields the same signature.
        var sampler = new Rfc6979(privateKey, hash);
        while (true)
        {
            var k = sampler.Next();
            // r is the x coordinate of k·G reduced mod N; a zero r or s discards this k and draws
            // the next candidate from the same sampler.
            var r = P256.ModN(P256.Multiply(k, P256.G).X);
            if (r.IsZero)
            {
                continue;
            }

            // s = k^-1 (e + r·d) mod N.
            var s = P256.ModN(P256.InverseN(k) * (e + r * d));
            if (s.IsZero)
            {
                continue;
            }

            // r and s are each fixed to 32 big-endian bytes, giving the 64-byte r || s form that
            // Verify and the JWT signature expect.
            return Bytes.Concat(Bytes.FromBig(r, 32), Bytes.FromBig(s, 32));
        }
    }

    public static bool Verify(byte[] publicKey, byte[] hash, byte[] signature)
    {
        // Malformed input yields false rather than an exception: a wrong signature length here, an
        // undecodable key below.
        if (signature == null || signature.Length != 64)
        {
            return false;
        }

        EcPoint q;
        try
        {
            q = P256.Decode(publicKey);
        }
        catch (ArgumentException)
        {
            return false;
        }

        var r = Bytes.ToBig(Bytes.Slice(signature, 0, 32));
        var s = Bytes.ToBig(Bytes.Slice(signature, 32, 32));
        // r and s must lie in [1, N-1]; out-of-range values are rejected before any curve
        // arithmetic.
        if (r.IsZero || s.IsZero || r >= P256.N || s >= P256.N)
        {
            return false;
        }

        var e = Bytes.ToBig(hash);
        var w = P256.InverseN(s);
        // With w = s^-1, u1 = e·w and u2 = r·w, the signature holds when x(u1·G + u2·q) mod N
        // equals r; an infinity result fails.
        var pt = P256.MultiplyAdd(P256.ModN(e * w), P256.ModN(r * w), q);
        return !pt.Infinity && P256.ModN(pt.X) == r;
    }
}

/// <summary>RFC 6979 nonce sampler: HMAC-DRBG over SHA-256.</summary>
public sealed class Rfc6979
{
    /// <summary>
    /// k and v are the generator's key and value, kept across Next calls so each rejected candidate
    /// continues the same sequence; first marks that the initial candidate needs no extra update.
    /// </summary>
    private byte[] k;
    private byte[] v;
    private bool first = true;

    public Rfc6979(byte[] privateKey, byte[] hash)
    {
        // The private scalar and the hash reduced mod N are each fixed to 32 bytes before entering
        // the HMAC inputs.
        var d = Bytes.FromBig(P256.PrivateScalar(privateKey), 32);
        var e = Bytes.FromBig(P256.ModN(Bytes.ToBig(hash)), 32);
        // Start with V as 32 bytes of 0x01 and K as 32 zero bytes; two rounds follow, with
        // separator 0x00 then 0x01, each rekeying K from V, separator, key and hash and then
        // refreshing V.
        this.v = System.Linq.Enumerable.Repeat((byte)0x01, 32).ToArray();
        this.k = new byte[32];
        this.k = Hkdf.Hmac(this.k, Bytes.Concat(this.v, new byte[] { 0x00 }, d, e));
        this.v = Hkdf.Hmac(this.k, this.v);
        this.k = Hkdf.Hmac(this.k, Bytes.Concat(this.v, new byte[] { 0x01 }, d, e));
        this.v = Hkdf.Hmac(this.k, this.v);
    }

    /// <summary>Returns the next nonce candidate from (0, n); call again after a rejected candidate.</summary>
    public BigInteger Next()
    {
        while (true)
        {
            // On every call after the first, and after each rejected candidate, K and V are
            // stepped once with separator 0x00 before the next value is produced.
            if (!this.first)
            {
                this.k = Hkdf.Hmac(this.k, Bytes.Concat(this.v, new byte[] { 0x00 }));
                this.v = Hkdf.Hmac(this.k, this.v);
            }

            this.first = false;
            // Each candidate is the refreshed V read as a 256-bit integer, accepted only in (0,
            // N); otherwise the loop retries.
            this.v = Hkdf.Hmac(this.k, this.v);
            var candidate = Bytes.ToBig(this.v);
            if (!candidate.IsZero && candidate < P256.N)
            {
                return candidate;
            }
        }
    }
}

public static class Hkdf
{
    public static byte[] Hmac(byte[] key, byte[] data)
    {
        using (var h = new HMACSHA256(key))
        {
            return h.ComputeHash(data);
        }
    }

    public static byte[] Extract(byte[] salt, byte[] ikm)
    {
        return Hmac(salt, ikm);
    }

    public static byte[] Expand(byte[] prk, byte[] info, int length)
    {
        var output = new byte[length];
        var previous = new byte[0];
        var filled = 0;
        byte counter = 1;
        while (filled < length)
        {
            // Each block is T(i) = HMAC(prk, T(i-1) || info || i), with T(0) empty and a one-byte
            // counter from 1; for length 12 only T(1) is computed and its first 12 bytes kept.
            previous = Hmac(prk, Bytes.Concat(previous, info, new[] { counter }));
            var take = Math.Min(previous.Length, length - filled);
            Buffer.BlockCopy(previous, 0, output, filled, take);
            filled += take;
            counter++;
        }

        return output;
    }
}

public static class AesGcm128
{
    /// <summary>Encrypts and appends the tag.</summary>
    public static byte[] Encrypt(byte[] key, byte[] nonce, byte[] plaintext, byte[] aad)
    {
        // Key size is pinned to 16 bytes before delegating; AesGcmCipher alone would also accept
        // 32.
        if (key == null || key.Length != 16)
        {
            throw new ArgumentException("AES-128-GCM requires a 16-byte key.");
        }

        return AesGcmCipher.Encrypt(key, nonce, plaintext, aad);
    }

    /// <summary>Decrypts and verifies the tag; a failure throws CryptographicException with no plaintext.</summary>
    public static byte[] Decrypt(byte[] key, byte[] nonce, byte[] ciphertextAndTag, byte[] aad)
    {
        if (key == null || key.Length != 16)
        {
            throw new ArgumentException("AES-128-GCM requires a 16-byte key.");
        }

        return AesGcmCipher.Decrypt(key, nonce, ciphertextAndTag, aad);
    }
}

public static class AesGcm256
{
    public static byte[] Encrypt(byte[] key, byte[] nonce, byte[] plaintext, byte[] aad)
    {
        if (key == null || key.Length != 32)
        {
            throw new ArgumentException("AES-256-GCM requires a 32-byte key.");
        }

        return AesGcmCipher.Encrypt(key, nonce, plaintext, aad);
    }

    public static byte[] Decrypt(byte[] key, byte[] nonce, byte[] ciphertextAndTag, byte[] aad)
    {
        if (key == null || key.Length != 32)
        {
            throw new ArgumentException("AES-256-GCM requires a 32-byte key.");
        }

        return AesGcmCipher.Decrypt(key, nonce, ciphertextAndTag, aad);
    }
}

public static class AesGcmCipher
{
    private static void CheckKey(byte[] key)
    {
        // && binds tighter than ||, so this reads: null, or neither 16 nor 32 bytes long.
        if (key == null || key.Length != 16 && key.Length != 32)
        {
            throw new ArgumentException("The AES-GCM key must be 16 or 32 bytes.");
        }
    }

    /// <summary>GCM is built from CTR and GHASH over an AES-ECB block transform.</summary>
    public static byte[] Encrypt(byte[] key, byte[] nonce, byte[] plaintext, byte[] aad)
    {
        CheckKey(key);
        if (nonce == null || nonce.Length != 12)
        {
            throw new ArgumentException("The nonce must be 96 bits.");
        }

        if (plaintext == null)
        {
            throw new ArgumentException("The plaintext is null.");
        }

        // A null AAD is treated as empty, contributing no GHASH blocks and a zero AAD length.
        aad = aad ?? new byte[0];
        using (var aes = Aes.Create())
        {
            // ECB without padding turns the Aes object into a single-block transform that CTR and
            // the tag call one 16-byte block at a time.
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            aes.Key = key;
            using (var enc = aes.CreateEncryptor())
            {
                // CTR runs first and the tag covers the resulting ciphertext, not the plaintext;
                // the output is ciphertext of plaintext length followed by the 16-byte tag.
                var j0 = BuildJ0(nonce);
                var ciphertext = Ctr(enc, j0, plaintext);
                var tag = ComputeTag(enc, j0, aad, ciphertext);
                return Bytes.Concat(ciphertext, tag);
            }
        }
    }

    public static byte[] Decrypt(byte[] key, byte[] nonce, byte[] ciphertextAndTag, byte[] aad)
    {
        CheckKey(key);
        if (nonce == null || nonce.Length != 12)
        {
            throw new ArgumentException("The nonce must be 96 bits.");
        }

        // Anything under 16 bytes cannot hold a tag and is reported with the same exception type
        // as a failed tag.
        if (ciphertextAndTag == null || ciphertextAndTag.Length < 16)
        {
            throw new CryptographicException("The ciphertext is too short to contain a tag.");
        }

        aad = aad ?? new byte[0];
        // The tag is the last 16 bytes; an input of exactly 16 bytes decrypts to an empty
        // plaintext.
        var ciphertext = Bytes.Slice(ciphertextAndTag, 0, ciphertextAndTag.Length - 16);
        var received = Bytes.Slice(ciphertextAndTag, ciphertextAndTag.Length - 16, 16);
        using (var aes = Aes.Create())
        {
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            aes.Key = key;
            using (var enc = aes.CreateEncryptor())
            {
                var j0 = BuildJ0(nonce);
                // The expected tag is computed from the received ciphertext before any decryption
                // happens.
                var expected = ComputeTag(enc, j0, aad, ciphertext);
                // Differences are OR-ed over all 16 bytes instead of returning at the first
                // mismatch, so the loop takes the same steps whichever byte differs.
                var diff = 0;
                for (var i = 0; i < 16; i++)
                {
                    diff |= expected[i] ^ received[i];
                }

                if (diff != 0)
                {
                    // The plaintext is never produced on a mismatch.
                    throw new CryptographicException("The authentication tag did not verify.");
                }

                return Ctr(enc, j0, ciphertext);
            }
        }
    }

    /// <summary>J0 for a 96-bit IV: IV || 0x00000001.</summary>
    private static byte[] BuildJ0(byte[] nonce)
    {
        // With a 12-byte nonce, J0 is the nonce followed by a 32-bit big-endian counter of 1; J0
        // itself masks the tag, and data starts at J0 + 1.
        var j0 = new byte[16];
        Buffer.BlockCopy(nonce, 0, j0, 0, 12);
        j0[15] = 1;
        return j0;
    }

    /// <summary>CTR_32 keystream starting at J0+1, where only the last 32 bits of the counter advance.</summary>
    private static byte[] Ctr(ICryptoTransform enc, byte[] j0, byte[] data)
    {
        var result = new byte[data.Length];
        // The counter works on a copy so J0 stays unchanged for ComputeTag.
        var counter = (byte[])j0.Clone();
        var keystream = new byte[16];
        for (var offset = 0; offset < data.Length; offset += 16)
        {
            // The counter is bumped before each block, so the first block uses J0 + 1; the carry
            // runs over bytes 15 down to 12 only, e.g. 00 00 00 FF becomes 00 00 01 00, and FF FF
            // FF FF wraps to zero without touching the nonce bytes.
            for (var i = 15; i >= 12; i--)
            {
                if (++counter[i] != 0)
                {
                    break;
                }
            }

            enc.TransformBlock(counter, 0, 16, keystream, 0);
            // A final partial block uses only as many keystream bytes as remain.
            var take = Math.Min(16, data.Length - offset);
            for (var i = 0; i < take; i++)
            {
                result[offset + i] = (byte)(data[offset + i] ^ keystream[i]);
            }
        }

        return result;
    }

    private static byte[] ComputeTag(ICryptoTransform enc, byte[] j0, byte[] aad, byte[] ciphertext)
    {
        var zero = new byte[16];
        var hBlock = new byte[16];
        // The hash subkey H is the encryption of the all-zero block.
        enc.TransformBlock(zero, 0, 16, hBlock, 0);
        var s = Ghash(hBlock, aad, ciphertext);
        var ek0 = new byte[16];
        // The GHASH result is masked with E(K, J0), so J0 is spent on the tag and never on data.
        enc.TransformBlock(j0, 0, 16, ek0, 0);
        for (var i = 0; i < 16; i++)
        {
            s[i] ^= ek0[i];
        }

        return s;
    }

    /// <summary>GHASH over zero-padded AAD and ciphertext followed by the bit lengths (NIST SP 800-38D).</summary>
    public static byte[] Ghash(byte[] h, byte[] aad, byte[] ciphertext)
    {
        // H is split into two big-endian 64-bit halves; the state X is kept the same way in xh and
        // xl.
        var hh = LoadWord(h, 0, 8);
        var hl = LoadWord(h, 8, 8);
        ulong xh = 0, xl = 0;
        // AAD blocks are absorbed before ciphertext blocks, each input zero-padded to whole
        // 16-byte blocks on its own.
        GhashUpdate(ref xh, ref xl, hh, hl, aad);
        GhashUpdate(ref xh, ref xl, hh, hl, ciphertext);
        // The final block holds the AAD bit length in its high 64 bits and the ciphertext bit
        // length in its low 64, e.g. 20 AAD bytes add 160 to xh.
        xh ^= (ulong)aad.Length * 8;
        xl ^= (ulong)ciphertext.Length * 8;
        GfMultiply(ref xh, ref xl, hh, hl);
        var tag = new byte[16];
        for (var i = 0; i < 8; i++)
        {
            tag[i] = (byte)(xh >> (56 - 8 * i));
            tag[8 + i] = (byte)(xl >> (56 - 8 * i));
        }

        return tag;
    }

    private static void GhashUpdate(ref ulong xh, ref ulong xl, ulong hh, ulong hl, byte[] data)
    {
        for (var offset = 0; offset < data.Length; offset += 16)
        {
            // A short final block fills xh from up to 8 bytes and xl from the rest, zero-padded;
            // with 4 bytes left, xh takes those 4 and xl gets 0.
            var take = Math.Min(16, data.Length - offset);
            xh ^= LoadWord(data, offset, Math.Min(8, take));
            xl ^= take > 8 ? LoadWord(data, offset + 8, take - 8) : 0;
            GfMultiply(ref xh, ref xl, hh, hl);
        }
    }

    /// <summary>Big-endian loading where data[offset] is the most significant byte; a too-short tail is zero-padded.</summary>
    private static ulong LoadWord(byte[] data, int offset, int take)
    {
        // Each byte shifts in from the right and positions past take shift in zero, so bytes 0A 0B
        // 0C with take 3 give 0x0A0B0C0000000000.
        ulong word = 0;
        for (var i = 0; i < 8; i++)
        {
            word <<= 8;
            if (i < take)
            {
                word |= data[offset + i];
            }
        }

        return word;
    }

    private static void GfMultiply(ref ulong xh, ref ulong xl, ulong hh, ulong hl)
    {
        ulong zh = 0, zl = 0;
        var vh = hh;
        var vl = hl;
        for (var i = 0; i < 128; i++)
        {
            // Bits of X are read from the top of xh down to the bottom of xl, GCM's order where
            // the first bit is the lowest-degree coefficient.
            var set = i < 64 ? (xh >> (63 - i)) & 1 : (xl >> (127 - i)) & 1;
            if (set == 1)
            {
                zh ^= vh;
                zl ^= vl;
            }

            // V is then multiplied by x, which in this bit order is a right shift across both
            // words; a bit shifted out of the low end is folded back by XOR-ing the GCM reduction
            // constant into the top byte.
            var lsb = (vl & 1) != 0;
            vl = (vl >> 1) | (vh << 63);
            vh >>= 1;
            if (lsb)
            {
                vh ^= 0xE100000000000000UL;
            }
        }

        xh = zh;
        xl = zl;
    }
}

public static class WebPushCrypto
{
    /// <summary>
    /// Record size written into the header; it also bounds the plaintext Encrypt accepts.
    /// </summary>
    public const int RecordSize = 4096;

    /// <summary>
    /// Each HKDF info label ends with a zero byte that is part of the hashed input.
    /// </summary>
    private static readonly byte[] KeyInfoLabel = Encoding.ASCII.GetBytes("WebPush: info\x00");
    private static readonly byte[] CekInfo = Encoding.ASCII.GetBytes("Content-Encoding: aes128gcm\x00");
    private static readonly byte[] NonceInfo = Encoding.ASCII.GetBytes("Content-Encoding: nonce\x00");

    /// <summary>RFC 8291 aes128gcm single-record encryption. The padding delimiter 0x02 marks the last record.</summary>
    public static byte[] Encrypt(byte[] uaPublic, byte[] authSecret, byte[] plaintext, byte[] asPrivate, byte[] salt)
    {
        if (authSecret == null || authSecret.Length != 16)
        {
            throw new ArgumentException("The authSecret must be 16 bytes.");
        }

        // 3993 fills the 4096-byte record exactly: 86 header bytes (16 salt, 4 size, 1 key length,
        // 65 key) plus 3993 plaintext, 1 delimiter and 16 tag bytes sum to 4096.
        if (plaintext.Length > 3993)
        {
            throw new ArgumentException("The payload does not fit into a single 4096-byte record.");
        }

        // Decoding only validates the receiver's key, throwing on malformed input; the decoded
        // point is not kept.
        P256.Decode(uaPublic);
        // A null sender key or salt is replaced with fresh random values; supplying both makes the
        // output reproducible.
        asPrivate = asPrivate ?? P256.NewPrivateKey();
        salt = salt ?? Bytes.Random(16);
        if (salt.Length != 16)
        {
            throw new ArgumentException("The salt must be 16 bytes.");
        }

        var asPublic = P256.PublicKeyOf(asPrivate);
        var secret = P256.SharedSecret(asPrivate, uaPublic);
        byte[] cek;
        byte[] nonce;
        DeriveKeys(uaPublic, asPublic, secret, authSecret, salt, out cek, out nonce);

        // The 0x02 delimiter follows the plaintext with no further padding, and the record is
        // sealed with no AAD.
        var record = Bytes.Concat(plaintext, new byte[] { 0x02 });
        var ciphertext = AesGcm128.Encrypt(cek, nonce, record, null);
        var rs = RecordSize;
        // 4096 encodes as the big-endian bytes 00 00 10 00.
        var rsBytes = new byte[] { (byte)(rs >> 24), (byte)(rs >> 16), (byte)(rs >> 8), (byte)rs };
        // Layout: 16-byte salt, 4-byte record size, key-length byte 0x41 (65), the 65-byte sender
        // public key, then ciphertext with its tag.
        return Bytes.Concat(salt, rsBytes, new byte[] { 0x41 }, asPublic, ciphertext);
    }

    public static void DeriveKeys(byte[] uaPublic, byte[] asPublic, byte[] ecdhSecret, byte[] authSecret, byte[] salt, out byte[] cek, out byte[] nonce)
    {
        // First stage: HKDF keyed by authSecret over the ECDH secret, with info built from the
        // label, the receiver key and then the sender key; swapping the key order yields different
        // keys.
        var ikm = Hkdf.Expand(Hkdf.Extract(authSecret, ecdhSecret), Bytes.Concat(KeyInfoLabel, uaPublic, asPublic), 32);
        // Second stage: the salt extracts a PRK from that 32-byte IKM, which expands under
        // separate labels into the 16-byte content key and the 12-byte nonce.
        var prk = Hkdf.Extract(salt, ikm);
        cek = Hkdf.Expand(prk, CekInfo, 16);
        nonce = Hkdf.Expand(prk, NonceInfo, 12);
    }
}

public static class Vapid
{
    /// <summary>RFC 8292 audience: the push service origin, scheme and authority without path or query.</summary>
    public static string Audience(string endpoint)
    {
        // GetLeftPart(UriPartial.Authority) keeps scheme, host and any non-default port and drops
        // path and query; a relative or malformed endpoint makes the Uri constructor throw.
        return new Uri(endpoint).GetLeftPart(UriPartial.Authority);
    }

    /// <summary>Canonical ES256 JWS: b64url(header) "." b64url(payload), then the 64-byte r||s signature.</summary>
    public static string CreateJwt(byte[] privateKey, string audience, long exp, string subject)
    {
        var header = B64Url.EncodeText("{\"typ\":\"JWT\",\"alg\":\"ES256\"}");
        var payload = B64Url.EncodeText(EvlatiaJson.Write(new Claims
        {
            aud = audience,
            exp = exp,
            sub = subject,
        }));
        // The signing input is the two encoded parts joined by a dot, hashed with SHA-256 as ASCII
        // bytes and signed deterministically.
        var input = header + "." + payload;
        var signature = Ecdsa256.Sign(privateKey, Bytes.Sha256(Encoding.ASCII.GetBytes(input)));
        // The 64-byte r || s signature becomes the third segment; Ecdsa256.Sign returns exactly
        // that layout.
        return input + "." + B64Url.Encode(signature);
    }

    /// <summary>Authorization: vapid t=&lt;jwt&gt;, k=&lt;base64url public key&gt;.</summary>
    public static string AuthorizationHeader(string jwt, string publicKeyB64)
    {
        // Plain concatenation; neither argument is validated or escaped.
        return "vapid t=" + jwt + ", k=" + publicKeyB64;
    }

    private sealed class Claims
    {
        /// <summary>
        /// Field names are spelled as the aud, exp and sub claim names; exp is passed through from
        /// the caller unchecked.
        /// </summary>
        public string aud;
        public long exp;
        public string sub;
    }
}
