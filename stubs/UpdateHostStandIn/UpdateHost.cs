// A stand-in for BelroRa's update host (https://updates.example/), not the real host. It listens on 127.0.0.1 only and
// serves, over HTTPS with a certificate for updates.example, the updater's manifest (/harmony/belrora.json) and the one
// file it publishes. The manifest is built from that file as the updater reads it: name (the version), url on the
// pinned host, sha256 (64 lower-case hex) and size of the file, and the signature it is given. It signs nothing: the
// private key of the key embedded in BelroRa is not in the project, so a manifest it serves can only carry a signature
// taken from elsewhere (or none) and the updater's signature check refuses it. The updater's client reaches it either
// through a hosts entry "127.0.0.1 updates.example" (then it must listen on port 443), or through the https_proxy
// setting of the server's process pointing at it (it answers CONNECT updates.example:443 on the same port). Either way
// its certificate must be trusted by the person running it; see README.md.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace UpdateHostStandIn
{
    public sealed class UpdateHost : IDisposable
    {
        public const string HostName = "updates.example";
        public const string ManifestPath = "/harmony/belrora.json";

        private readonly TcpListener listener;
        private readonly X509Certificate2 certificate;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly object gate = new object();
        private string filePath;
        private byte[] file;
        private byte[] manifest = new byte[0];

        /// <summary>Each answered request as "GET /path -> status (bytes)".</summary>
        public event Action<string> Served;

        /// <summary>Starts listening on 127.0.0.1 (port 0: a free port) with the TLS certificate for updates.example.</summary>
        public UpdateHost(X509Certificate2 certificate, int port)
        {
            this.certificate = certificate;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(() => AcceptLoop(listener, stop.Token, Serve));
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        /// <summary>The manifest body as served now.</summary>
        public string Manifest { get { lock (gate) return Encoding.UTF8.GetString(manifest); } }

        /// <summary>Publishes data at https://updates.example/path and returns the manifest for it (not yet served).</summary>
        public JObject Publish(string path, byte[] data, string version, string signature)
        {
            path = "/" + path.TrimStart('/');
            lock (gate)
            {
                filePath = path;
                file = data;
            }
            JObject m = new JObject
            {
                ["name"] = version,
                ["url"] = "https://" + HostName + path,
                ["sha256"] = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant(),
                ["size"] = data.LongLength
            };
            if (signature != null) m["signature"] = signature;
            return m;
        }

        /// <summary>Serves this text as the manifest, as it is.</summary>
        public void ServeManifest(string text)
        {
            lock (gate) manifest = Encoding.UTF8.GetBytes(text ?? string.Empty);
        }

        public void Dispose()
        {
            stop.Cancel();
            listener.Stop();
        }

        /// <summary>
        /// Loads the certificate for hostName (updates.example) kept in dir, or makes one: a throw-away CA (its key is dropped
        /// once it signed) written to dir/ca.crt for the person running it to trust, and the host's certificate in dir/hostName.pfx.
        /// One host a dir: a second host's certificate would come with a new ca.crt.
        /// </summary>
        public static X509Certificate2 LoadOrCreateCertificate(string dir, string hostName = HostName)
        {
            string pfx = Path.Combine(dir, hostName + ".pfx");
            if (!File.Exists(pfx))
            {
                Directory.CreateDirectory(dir);
                DateTimeOffset from = DateTimeOffset.UtcNow.AddDays(-1), to = DateTimeOffset.UtcNow.AddYears(1);
                using (ECDsa caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256))
                using (ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
                {
                    CertificateRequest caRequest = new CertificateRequest("CN=" + hostName + " stand-in throw-away CA", caKey, HashAlgorithmName.SHA256);
                    caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
                    caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
                    caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
                    using (X509Certificate2 ca = caRequest.CreateSelfSigned(from, to))
                    {
                        CertificateRequest request = new CertificateRequest("CN=" + hostName, key, HashAlgorithmName.SHA256);
                        SubjectAlternativeNameBuilder san = new SubjectAlternativeNameBuilder();
                        san.AddDnsName(hostName);
                        request.CertificateExtensions.Add(san.Build());
                        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
                        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
                        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
                        using (X509Certificate2 leaf = request.Create(ca, from, to, RandomNumberGenerator.GetBytes(16)))
                        using (X509Certificate2 withKey = leaf.CopyWithPrivateKey(key))
                        {
                            File.WriteAllBytes(pfx, withKey.Export(X509ContentType.Pfx));
                        }
                        File.WriteAllText(Path.Combine(dir, "ca.crt"), ca.ExportCertificatePem() + "\n");
                    }
                }
            }
            return X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
        }

        /// <summary>Hands each client of the listener to serve until stop is cancelled (also SteamStandIn's loop).</summary>
        public static async Task AcceptLoop(TcpListener listener, CancellationToken stop, Func<TcpClient, Task> serve)
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(stop).ConfigureAwait(false); }
                catch (Exception) { return; }
                _ = Task.Run(() => serve(client));
            }
        }

        private async Task Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    using (SslStream tls = await OpenTls(client, HostName, certificate).ConfigureAwait(false))
                    {
                        if (tls == null) return;
                        string head = await ReadHead(tls).ConfigureAwait(false);
                        if (head == null) return;
                        string[] request = head.Split("\r\n")[0].Split(' ');
                        string target = request.Length == 3 ? request[1] : string.Empty;
                        int q = target.IndexOf('?');
                        string path = q < 0 ? target : target.Substring(0, q);
                        int status = 404;
                        byte[] body = Encoding.UTF8.GetBytes("not found");
                        string type = "text/plain";
                        lock (gate)
                        {
                            if (request.Length != 3 || request[0] != "GET") { status = 405; body = Encoding.UTF8.GetBytes("method not allowed"); }
                            else if (path == ManifestPath) { status = 200; body = manifest; type = "application/json"; }
                            else if (file != null && path == filePath) { status = 200; body = file; type = "application/octet-stream"; }
                        }
                        await WriteAscii(tls, "HTTP/1.1 " + status + " " + (status == 200 ? "OK" : status == 404 ? "Not Found" : "Method Not Allowed")
                            + "\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n").ConfigureAwait(false);
                        await tls.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
                        await tls.FlushAsync().ConfigureAwait(false);
                        Served?.Invoke((request.Length == 3 ? request[0] + " " + target : "?") + " -> " + status + " (" + body.Length + " bytes)");
                    }
                }
                catch (Exception e)
                {
                    Served?.Invoke("connection failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// The TLS stream (with certificate, for hostName) of a client that came straight to this port by a hosts entry, or
        /// through its HTTPS proxy set to this port with CONNECT hostName:443; null when it asked for any other tunnel.
        /// Also used by the other stand-ins of an https host (SteamStandIn, WebhookStandIn).
        /// </summary>
        public static async Task<SslStream> OpenTls(TcpClient client, string hostName, X509Certificate2 certificate)
        {
            NetworkStream stream = client.GetStream();
            // A TLS handshake starts with 0x16: the client came straight to 127.0.0.1:443 by the hosts entry.
            // Otherwise it is a proxy request, and only the tunnel to hostName is opened.
            byte[] first = new byte[1];
            if (await client.Client.ReceiveAsync(first, SocketFlags.Peek).ConfigureAwait(false) != 1) return null;
            if (first[0] != 0x16)
            {
                string connect = await ReadHead(stream).ConfigureAwait(false);
                string[] line = connect == null ? new string[0] : connect.Split("\r\n")[0].Split(' ');
                bool ours = line.Length == 3 && line[0] == "CONNECT" && string.Equals(line[1], hostName + ":443", StringComparison.OrdinalIgnoreCase);
                await WriteAscii(stream, ours ? "HTTP/1.1 200 Connection established\r\n\r\n" : "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n").ConfigureAwait(false);
                if (!ours) return null;
            }
            SslStream tls = new SslStream(stream, false);
            await tls.AuthenticateAsServerAsync(certificate, false, false).ConfigureAwait(false);
            return tls;
        }

        public static Task WriteAscii(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            return stream.WriteAsync(bytes, 0, bytes.Length);
        }

        // The request line and headers, read a byte at a time so nothing after them (a TLS handshake) is consumed.
        public static async Task<string> ReadHead(Stream stream)
        {
            StringBuilder text = new StringBuilder();
            byte[] one = new byte[1];
            while (text.Length < 16384)
            {
                if (await stream.ReadAsync(one, 0, 1).ConfigureAwait(false) != 1) return null;
                text.Append((char)one[0]);
                if (text.Length >= 4 && text[text.Length - 1] == '\n' && text.ToString(text.Length - 4, 4) == "\r\n\r\n") return text.ToString();
            }
            return null;
        }
    }
}
