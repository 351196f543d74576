using System;
using System.IO;
using System.Globalization;
using System.Net.WebSockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oxide.Plugins.BelroRaCore
{
    /// <summary>The plugin-side relay settings: whether pairing is enabled, and the relay to reach.</summary>
    public sealed partial class RelayConfig
    {
        public const string DefaultUrl = "";

        /// <summary>The public host EvlatiaOps uses with <c>pair host</c> and <c>pair open --code</c>.</summary>
        public const string HostedUrl = "wss://pair.relay.example";
        public const string ServerDirect = "direct", RelayTunnel = "tunnel";
        /// <summary>The transport RelayConnector runs as long-poll: the value it compares the lower-cased setting with.</summary>
        public static readonly string RelayProxy = qa.vg.MA();
        public bool enabled;

        public void Normalize()
        {
            // Trimmed before use: a trailing space in the panel's URL field is an easy mistake, and serverd
            // rejects a host that is not exactly its own, which reads as a relay failure rather than user error.
            url = (url ?? DefaultUrl).Trim();
            // Trimmed for the same reason: a stray space in serverId means the relay and every paired phone
            // disagree about which host this is, and nothing says why.
            serverId = (serverId ?? string.Empty).Trim();
            token = (token ?? string.Empty).Trim();
            transport = string.IsNullOrWhiteSpace(transport) ? RelayConfig.ServerDirect : transport.Trim().ToLowerInvariant();
        }

        public bool autoRegister = true;

        /// <summary>Offline ISO-name lookup for phone lists and the device events.</summary>
        public bool countryLookup = true;

        public string url = DefaultUrl;
        public string serverId = DefaultUrl;

        /// <summary>Issued by the relay at pair time, presented with every Hello, never sent in any frame.</summary>
        public string token = DefaultUrl;

        /// <summary>How the phone reaches this server through the relay. The plugin advertises which
        /// transports it serves and never reconfigures the game port.</summary>
        public string transport = ServerDirect;

        public RelayConfig()
        {
        }

        /// <summary>The transports this plugin advertises.</summary>
        public static readonly string[] Transports = new[] { ServerDirect, RelayTunnel, RelayProxy };

        public Newtonsoft.Json.Linq.JObject ToWire()
        {
            return new Newtonsoft.Json.Linq.JObject
            {
                [EvlatiaProto.Enabled] = enabled,
                [EvlatiaProto.Url] = url ?? string.Empty,
                [EvlatiaProto.ServerId] = serverId ?? string.Empty,
                [EvlatiaProto.Transport] = transport ?? RelayConfig.ServerDirect,
                // Never the token itself — status says whether one is held, config set is how it is replaced.
                [EvlatiaProto.TokenSet] = !string.IsNullOrEmpty(token),
            };
        }

        public string Problem()
        {
            string reason;
            if (NormalizeUrl(url, out reason) == null)
                return EvlatiaText.RelayUrlProblem + reason;
            if (!RelayIds.IsId(serverId))
                return EvlatiaText.RelayNeedsServerId;
            if (!RelayIds.IsToken(token))
                return EvlatiaText.RelayNeedsToken;
            if (Array.IndexOf(Transports, transport) < 0)
                return EvlatiaText.RelayTransportUnknown;
            return null;
        }

        /// <summary>Reasoned so an operator is not told "invalid" about a panel value they cannot see the flaw in
        /// (a URL with a fragment serialises without comment before serverd rejects the whole register frame).</summary>
        public static string NormalizeUrl(string value, out string reason)
        {
            reason = null;
            if (string.IsNullOrEmpty(value) || value.Length > 256 || !Uri.TryCreate(value, UriKind.Absolute, out Uri uri))
            {
                reason = EvlatiaText.RelayBadUrl;
                return null;
            }
            // Unencrypted transport is allowed only at our own endpoints; inter-container traffic never leaves
            // a private Docker network, so forcing TLS there would just buy a self-signed-cert dance.
            bool trustedLocal = uri.Host == "127.0.0.1" || uri.Host == "localhost" || uri.Host == "relay";
            if (uri.Scheme != Uri.UriSchemeWss && !(uri.Scheme == Uri.UriSchemeWs && trustedLocal))
            {
                reason = EvlatiaText.RelayNeedsWss;
                return null;
            }
            // Host, port and path only. UserInfo/Query/Fragment are refused explicitly because relay-client's
            // HttpClient.from_url silently discards them and connects to a *different* URL than the one logged —
            // a fragment is otherwise invisible in every log and quote line.
            if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) || value.IndexOf('#') >= 0 || value.IndexOf('?') >= 0)
            {
                reason = EvlatiaText.RelayUrlPlain;
                return null;
            }
            if (string.IsNullOrEmpty(uri.Host))
            {
                reason = EvlatiaText.RelayUrlNoHost;
                return null;
            }
            return value.TrimEnd('/');
        }

        /// <summary>The same host as <c>url</c> over http(s), the plugin's only outbound HTTP.</summary>
        public static string HttpBase(string wsUrl)
        {
            if (wsUrl.StartsWith("wss://", StringComparison.OrdinalIgnoreCase)) return "https://" + wsUrl.Substring(6);
            if (wsUrl.StartsWith("ws://", StringComparison.OrdinalIgnoreCase)) return "http://" + wsUrl.Substring(5);
            return wsUrl;
        }
    }

    /// <summary>The plugin's P-256 relay identity: the X9.63 public point the phone verifies the AuthRelay
    /// signature under, and the AuthSession shared secret. It is a credential for the relay route, not the
    /// pairing PSK — losing it changes this server's relay pairing identity, losing the PSK breaks every
    /// transport pairing.</summary>
    public sealed class RelayIdentity
    {
        public const string FileName = "relay-identity.json";
        public byte[] PrivateKey { get; private set; }
        public byte[] PublicKey { get; private set; }
        public string PublicKeyB64 => B64Url.Encode(PublicKey);

        public static RelayIdentity FromPrivate(byte[] privateKey)
        {
            return new RelayIdentity { PrivateKey = privateKey, PublicKey = P256.PublicKeyOf(privateKey) };
        }

        private sealed class Persisted
        {
            public int v = 1;
            public string priv;
            public string pub;
        }

        /// <summary>Loads the identity, or generates and persists one. A file that will not parse is quarantined
        /// and replaced rather than trusted: starting with no identity is recoverable, starting with a wrong one
        /// pins every phone to a key that can never match.</summary>
        public static RelayIdentity LoadOrCreate(string dir, Action<string> warn)
        {
            string path = Path.Combine(dir, FileName);
            if (File.Exists(path))
            {
                try
                {
                    Persisted stored = EvlatiaJson.Read<Persisted>(File.ReadAllText(path));
                    byte[] priv = RelayIds.DecodeExact(stored?.priv, 32);
                    if (priv == null)
                        throw new FormatException(EvlatiaText.RelayIdentityMalformed);
                    RelayIdentity loaded = RelayIdentity.FromPrivate(priv);
                    if (stored.pub != loaded.PublicKeyB64)
                        warn(EvlatiaText.RelayIdentityMismatch);
                    return loaded;
                }
                catch (Exception ex)
                {
                    string aside = path + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                    try { File.Move(path, aside); } catch (Exception) { }
                    warn(EvlatiaText.RelayIdentityUnreadable + ex.Message + EvlatiaText.RelayIdentityFresh + Path.GetFileName(aside) + EvlatiaText.RelayIdentityReset);
                }
            }
            var fresh = RelayIdentity.FromPrivate(P256.NewPrivateKey());
            Directory.CreateDirectory(dir);
            AtomicFile.Write(path, EvlatiaJson.Write(new Persisted { priv = B64Url.Encode(fresh.PrivateKey), pub = fresh.PublicKeyB64 }));
            return fresh;
        }
    }

}
