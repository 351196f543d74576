using System;
using System.Text;
using Oxide.Plugins.BelroRaCore;
using Xunit;
using Initiator = RelayStandIn.CompanionApp.Initiator;

namespace BelroRa.Tests
{
    // The responder against the companion-app stand-in's initiator (written from the Noise patterns KK and IKpsk1, not from the responder).
    public class NoiseTests
    {
        static readonly byte[] ServerPriv = P256.NewPrivateKey(), DevicePriv = P256.NewPrivateKey();

        static void RoundTrip(NoiseResponder responder, Initiator initiator)
        {
            Assert.Equal("hello", Encoding.UTF8.GetString(responder.ReadMessage1(initiator.Write1(Encoding.UTF8.GetBytes("hello")))));
            NoiseTransport device = initiator.Read2(responder.WriteMessage2(Encoding.UTF8.GetBytes("welcome"), null), out byte[] reply);
            Assert.Equal("welcome", Encoding.UTF8.GetString(reply));
            NoiseTransport server = responder.Split();
            Assert.Equal(device.HandshakeHash, server.HandshakeHash);
            Assert.Equal("cmd", Encoding.UTF8.GetString(server.Decrypt(device.Encrypt(Encoding.UTF8.GetBytes("cmd")))));
            Assert.Equal("res", Encoding.UTF8.GetString(device.Decrypt(server.Encrypt(Encoding.UTF8.GetBytes("res")))));
        }

        [Fact]
        public void IkPsk1PairingHandshakeTeachesTheDeviceKey()
        {
            PairingCode.Derive(PairingCode.Generate(), out string pairId, out byte[] psk);
            byte[] prologue = NoiseResponder.Prologue("srv1", pairId);
            var responder = NoiseResponder.IkPsk1(prologue, ServerPriv, P256.PublicKeyOf(ServerPriv), psk);
            RoundTrip(responder, new Initiator(true, prologue, DevicePriv, P256.PublicKeyOf(ServerPriv), psk));
            Assert.Equal(P256.PublicKeyOf(DevicePriv), responder.RemoteStatic);
        }

        [Fact]
        public void KkHandshakeWithKnownDevice()
        {
            byte[] prologue = NoiseResponder.Prologue("srv1", "dev1");
            RoundTrip(NoiseResponder.Kk(prologue, ServerPriv, P256.PublicKeyOf(ServerPriv), P256.PublicKeyOf(DevicePriv)),
                new Initiator(false, prologue, DevicePriv, P256.PublicKeyOf(ServerPriv), null));
        }

        [Fact]
        public void WrongPskPrologueOrDeviceIsRefusedAndLatches()
        {
            byte[] psk = Bytes.Random(32), prologue = NoiseResponder.Prologue("srv1", "p");
            var wrongPsk = NoiseResponder.IkPsk1(prologue, ServerPriv, P256.PublicKeyOf(ServerPriv), Bytes.Random(32));
            byte[] m1 = new Initiator(true, prologue, DevicePriv, P256.PublicKeyOf(ServerPriv), psk).Write1(new byte[0]);
            Assert.ThrowsAny<Exception>(() => wrongPsk.ReadMessage1(m1));
            Assert.Throws<NoiseException>(() => wrongPsk.WriteMessage2(null, null));

            var otherPrologue = NoiseResponder.IkPsk1(NoiseResponder.Prologue("srv2", "p"), ServerPriv, P256.PublicKeyOf(ServerPriv), psk);
            Assert.ThrowsAny<Exception>(() => otherPrologue.ReadMessage1(m1));

            var kk = NoiseResponder.Kk(prologue, ServerPriv, P256.PublicKeyOf(ServerPriv), P256.PublicKeyOf(P256.NewPrivateKey()));
            Assert.ThrowsAny<Exception>(() => kk.ReadMessage1(new Initiator(false, prologue, DevicePriv, P256.PublicKeyOf(ServerPriv), null).Write1(new byte[0])));
            Assert.Throws<NoiseException>(() => NoiseResponder.IkPsk1(prologue, ServerPriv, P256.PublicKeyOf(ServerPriv), new byte[16]));
            Assert.Throws<NoiseException>(() => NoiseResponder.Kk(prologue, ServerPriv, P256.PublicKeyOf(ServerPriv), P256.PublicKeyOf(DevicePriv)).ReadMessage1(new byte[80]));
        }

        [Fact]
        public void TransportRejectsTamperedAndReplayedFrames()
        {
            byte[] prologue = NoiseResponder.Prologue("srv1", "dev1");
            var responder = NoiseResponder.Kk(prologue, ServerPriv, P256.PublicKeyOf(ServerPriv), P256.PublicKeyOf(DevicePriv));
            var initiator = new Initiator(false, prologue, DevicePriv, P256.PublicKeyOf(ServerPriv), null);
            responder.ReadMessage1(initiator.Write1(new byte[0]));
            NoiseTransport device = initiator.Read2(responder.WriteMessage2(null, null), out _);
            NoiseTransport server = responder.Split();
            byte[] frame = device.Encrypt(new byte[] { 1, 2, 3 });
            byte[] tampered = (byte[])frame.Clone();
            tampered[0] ^= 1;
            Assert.ThrowsAny<Exception>(() => server.Decrypt(tampered));
        }
    }
}
