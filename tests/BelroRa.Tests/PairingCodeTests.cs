using System;
using System.Security.Cryptography;
using System.Text;
using Oxide.Plugins.BelroRaCore;
using Xunit;

namespace BelroRa.Tests
{
    public class PairingCodeTests
    {
        [Fact]
        public void CodesRenderFiveBitsACharacterAndNormalize()
        {
            Assert.Equal("00000000000000000000", PairingCode.FromBytes(new byte[13]));
            byte[] ones = new byte[13];
            for (int i = 0; i < 13; i++) ones[i] = 0xFF;
            Assert.Equal("ZZZZZZZZZZZZZZZZZZZZ", PairingCode.FromBytes(ones));
            Assert.Equal("2000000000000000000F", PairingCode.FromBytes(new byte[] { 0x10, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0xF0 }));
            Assert.Throws<ArgumentException>(() => PairingCode.FromBytes(new byte[12]));

            string code = PairingCode.Generate();
            Assert.Equal(PairingCode.Length, code.Length);
            Assert.Equal(code, PairingCode.Normalize(PairingCode.Format(code).ToLowerInvariant()));
            Assert.Equal("01100000000000000000", PairingCode.Normalize("oIl00-00000 00000\t00000"));
            Assert.Null(PairingCode.Normalize("U0000000000000000000"));
            Assert.Null(PairingCode.Normalize("0000000000000000000"));
            Assert.Null(PairingCode.Normalize(new string('0', 65)));
        }

        [Fact]
        public void DeriveIsHkdfOfTheCanonicalCode()
        {
            string code = PairingCode.Generate();
            PairingCode.Derive(code, out string pairId, out byte[] psk);
            byte[] prk = HKDF.Extract(HashAlgorithmName.SHA256, Encoding.ASCII.GetBytes(code), Encoding.ASCII.GetBytes("belrora/pairing/v1"));
            Assert.Equal(B64Url.Encode(HKDF.Expand(HashAlgorithmName.SHA256, prk, 16, Encoding.ASCII.GetBytes("belrora/pair-id/v1"))), pairId);
            Assert.Equal(HKDF.Expand(HashAlgorithmName.SHA256, prk, 32, Encoding.ASCII.GetBytes("belrora/psk/v1")), psk);
            Assert.Throws<ArgumentException>(() => PairingCode.Derive(code.Substring(1), out _, out _));
        }

        [Fact]
        public void RedactHidesCodesInLogText()
        {
            string code = PairingCode.Generate();
            Assert.DoesNotContain(code, PairingCode.Redact("pair with " + code + " now"));
            Assert.DoesNotContain(PairingCode.Format(code), PairingCode.Redact("pair with " + PairingCode.Format(code)));
            string spaced = PairingCode.Format(code).Replace('-', ' ');
            Assert.DoesNotContain(spaced, PairingCode.Redact("pair with " + spaced));
            Assert.Equal("nothing secret here", PairingCode.Redact("nothing secret here"));
        }
    }
}
