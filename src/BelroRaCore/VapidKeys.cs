/*
 * Builds a VAPID key set from a private key: P256 derives the public key, and its base64url form
 * is kept for headers and cache keys.
 */
namespace Oxide.Plugins.BelroRaCore
{
    public sealed class VapidKeys
    {
        public byte[] PrivateKey;
        public byte[] PublicKey;
        public string PublicKeyB64; // base64url(PublicKey)

        public static VapidKeys FromPrivate(byte[] privateKey)
        {
            var pub = P256.PublicKeyOf(privateKey);
            return new VapidKeys { PrivateKey = privateKey, PublicKey = pub, PublicKeyB64 = B64Url.Encode(pub) };
        }
    }
}
