using System;
using System.Security.Cryptography;
using System.Text;
using Oxide.Plugins.BelroRaCore;
using Xunit;

namespace BelroRa.Tests
{
    // The primitives Web Push and the relay rest on, checked against .NET's own implementations
    // and against the RFC 8291 test vector.
    public class CryptographyTests
    {
        static byte[] Hex(string s) => Convert.FromHexString(s);

        [Fact]
        public void WebPushEncryptionMatchesRfc8291Vector()
        {
            // The second argument is the auth secret. The lines below show it must be exactly 16
            // bytes.
            byte[] body = WebPushCrypto.Encrypt(
                B64Url.Decode("BCVxsr7N_eNgVRqvHtD0zTZsEc6-VV-JvLexhqUzORcxaOzi6-AYWXvTBHm4bjyPjs7Vd8pZGH6SRpkNtoIAiw4"),
                B64Url.Decode("BTBZMqHH6r4Tts7J_aSIgg"),
                Encoding.ASCII.GetBytes("When I grow up, I want to be a watermelon"),
                B64Url.Decode("yfWPiYE-n46HLnH0KqZOF1fJJU3MYrct3AELtAQ-oRw"),
                B64Url.Decode("DGv6ra1nlYgDCS1FRnbzlw"));
            // The expected body starts with the salt passed in above.
            Assert.Equal("DGv6ra1nlYgDCS1FRnbzlwAAEABBBP4z9KsN6nGRTbVYI_c7VJSPQTBtkgcy27mlmlMoZIIgDll6e3vCYLocInmYWAmS6TlzAC8wEqKK6PBru3jl7A_yl95bQpu6cVPTpK4Mqgkf1CXztLVBSt2Ks3oZwbuwXPXLWyouBWLVWGNWQexSgSxsj_Qulcy4a-fN",
                B64Url.Encode(body));
            // A 15-byte auth secret is refused before anything is encrypted.
            Assert.Throws<ArgumentException>(() => WebPushCrypto.Encrypt(P256.PublicKeyOf(P256.NewPrivateKey()), new byte[15], new byte[1], null, null));
            // A plaintext this long is refused instead of being encrypted.
            Assert.Throws<ArgumentException>(() => WebPushCrypto.Encrypt(P256.PublicKeyOf(P256.NewPrivateKey()), new byte[16], new byte[3994], null, null));
        }

        [Fact]
        public void EcdhAndEcdsaAgreeWithDotNet()
        {
            byte[] ours = P256.NewPrivateKey();
            using var theirs = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            ECParameters p = theirs.ExportParameters(false);
            // An uncompressed P-256 point is 0x04, then X, then Y: 65 bytes.
            byte[] theirPublic = Bytes.Concat(new byte[] { 4 }, p.Q.X, p.Q.Y);
            byte[] ourPublic = P256.PublicKeyOf(ours);
            // X is bytes 1 to 32 of the encoded point, and Y is bytes 33 to 64.
            using var ourKey = ECDiffieHellman.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = Bytes.Slice(ourPublic, 1, 32), Y = Bytes.Slice(ourPublic, 33, 32) } });
            Assert.Equal(theirs.DeriveRawSecretAgreement(ourKey.PublicKey), P256.SharedSecret(ours, theirPublic));

            byte[] hash = Bytes.Sha256(Encoding.UTF8.GetBytes("vapid"));
            byte[] signature = Ecdsa256.Sign(ours, hash);
            Assert.Equal(signature, Ecdsa256.Sign(ours, hash)); // RFC 6979: deterministic
            using var verifier = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = Bytes.Slice(ourPublic, 1, 32), Y = Bytes.Slice(ourPublic, 33, 32) } });
            Assert.True(verifier.VerifyHash(hash, signature));
            Assert.True(Ecdsa256.Verify(ourPublic, hash, signature));
            // A single flipped bit must make verification fail.
            signature[5] ^= 1;
            Assert.False(Ecdsa256.Verify(ourPublic, hash, signature));
            byte[] offCurve = (byte[])ourPublic.Clone();
            // Changing the last byte of Y takes the point off the curve, and decoding must refuse
            // it.
            offCurve[64] ^= 1;
            Assert.ThrowsAny<Exception>(() => P256.Decode(offCurve));
        }

        [Fact]
        public void HkdfAndAesGcmAgreeWithDotNet()
        {
            byte[] ikm = Hex("0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b"), salt = Hex("000102030405060708090a0b0c"), info = Hex("f0f1f2f3f4f5f6f7f8f9");
            // Extract followed by Expand must equal .NET's one-step DeriveKey for a 42-byte
            // output.
            Assert.Equal(HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 42, salt, info), Hkdf.Expand(Hkdf.Extract(salt, ikm), info, 42));

            byte[] key = Bytes.Random(16), nonce = Bytes.Random(12), aad = Encoding.ASCII.GetBytes("aad"), plain = Bytes.Random(77);
            byte[] sealedBox = AesGcm128.Encrypt(key, nonce, plain, aad);
            byte[] cipher = new byte[plain.Length], tag = new byte[16];
            using (var gcm = new AesGcm(key, 16)) gcm.Encrypt(nonce, plain, cipher, tag, aad);
            // The sealed form is the ciphertext followed by the 16-byte tag.
            Assert.Equal(Bytes.Concat(cipher, tag), sealedBox);
            Assert.Equal(plain, AesGcmCipher.Decrypt(key, nonce, sealedBox, aad));
            sealedBox[3] ^= 1;
            Assert.ThrowsAny<Exception>(() => AesGcm128.Decrypt(key, nonce, sealedBox, aad));
        }

        [Fact]
        public void VapidJwtVerifiesWithTheSignersPublicKey()
        {
            byte[] key = P256.NewPrivateKey();
            string jwt = Vapid.CreateJwt(key, Vapid.Audience("https://push.example.com/send/abc?x=1"), 1700000000, "mailto:ops@example.com");
            string[] parts = jwt.Split('.');
            Assert.Equal(3, parts.Length);
            // The audience keeps only the scheme and host; the path and query are dropped.
            Assert.Contains("\"aud\":\"https://push.example.com\"", Encoding.UTF8.GetString(B64Url.Decode(parts[1])));
            // The signature covers the ASCII "header.payload", hashed with SHA-256.
            byte[] hash = Bytes.Sha256(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
            Assert.True(Ecdsa256.Verify(P256.PublicKeyOf(key), hash, B64Url.Decode(parts[2])));
            Assert.False(Ecdsa256.Verify(P256.PublicKeyOf(P256.NewPrivateKey()), hash, B64Url.Decode(parts[2])));
        }
    }
}
