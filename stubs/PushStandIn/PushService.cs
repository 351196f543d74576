// A stand-in for a Web Push service (RFC 8030) and for the browser behind each subscription, not a real one.
// It listens on 127.0.0.1 only and takes a push three ways: plain HTTP, TLS from the first byte (a host name
// mapped to 127.0.0.1), or an HTTP CONNECT tunnel then TLS (the caller's HTTPS proxy pointed here). It checks
// the VAPID authorisation (RFC 8292) against the application server key the subscription was made with, and
// decrypts the aes128gcm body (RFC 8291/8188) with the subscriber's own keys, which it generates like a browser.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace PushStandIn
{
    /// <summary>One push the subscriber received and decrypted.</summary>
    public sealed class Delivery
    {
        public string Payload;
        public string Ttl, Urgency, Topic, Subject;
    }

    /// <summary>A subscription as a browser holds it: its keys, and what reached it.</summary>
    public sealed class Subscriber
    {
        public string Id, Endpoint, P256dh, Auth, ApplicationServerKey;
        internal ECDiffieHellman Key;
        internal byte[] AuthBytes, PublicBytes;
        /// <summary>Unsubscribed: the service answers 410 Gone.</summary>
        public volatile bool Gone;
        /// <summary>Statuses the service answers next instead of delivering (429, 5xx: an outage).</summary>
        public readonly ConcurrentQueue<int> Outage = new ConcurrentQueue<int>();
        public int Attempts;
        public readonly List<Delivery> Received = new List<Delivery>();
        public Delivery[] Deliveries() { lock (Received) return Received.ToArray(); }
    }

    public sealed class PushService : IDisposable
    {
        public readonly string Host;
        public readonly X509Certificate2 Certificate;
        public int Port { get; private set; }
        /// <summary>Raised after each answer: subscriber (null when unknown), status, decrypted payload or reason.</summary>
        public event Action<Subscriber, int, string> Answered;

        readonly TcpListener listener;
        readonly ConcurrentDictionary<string, Subscriber> subs = new ConcurrentDictionary<string, Subscriber>();
        int nextId, nextMessage;
        volatile bool stopped;

        public PushService(string host = "push.example.com", int port = 0)
        {
            Host = host;
            Certificate = SelfSigned(host);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true, Name = "push-standin" }.Start();
        }

        /// <summary>The certificate to trust, PEM.</summary>
        public string CertificatePem => Certificate.ExportCertificatePem();

        /// <summary>The same endpoint reached over plain HTTP on the loopback port.</summary>
        public string PlainUrl(string endpoint) => "http://127.0.0.1:" + Port + new Uri(endpoint).AbsolutePath;

        /// <summary>Plays the browser: a new P-256 key pair and auth secret, restricted to the given VAPID key.</summary>
        public Subscriber Subscribe(string applicationServerKey)
        {
            var s = new Subscriber { Id = Interlocked.Increment(ref nextId).ToString(), ApplicationServerKey = applicationServerKey };
            s.Key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            ECParameters p = s.Key.ExportParameters(false);
            s.PublicBytes = Point(p.Q);
            s.AuthBytes = RandomNumberGenerator.GetBytes(16);
            s.P256dh = B64(s.PublicBytes);
            s.Auth = B64(s.AuthBytes);
            s.Endpoint = "https://" + Host + "/push/" + s.Id;
            subs[s.Id] = s;
            return s;
        }

        public Subscriber Find(string id) { subs.TryGetValue(id ?? "", out var s); return s; }

        public void Dispose()
        {
            stopped = true;
            listener.Stop();
        }

        void AcceptLoop()
        {
            while (!stopped)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(c));
            }
        }

        void Serve(TcpClient c)
        {
            using (c)
            {
                try
                {
                    c.ReceiveTimeout = c.SendTimeout = 10000;
                    Stream stream = c.GetStream();
                    byte[] first = new byte[1];
                    if (c.Client.Receive(first, 0, 1, SocketFlags.Peek) != 1) return;
                    if (first[0] == 0x16) stream = Tls(stream);
                    string head = ReadHead(stream);
                    if (head.StartsWith("CONNECT ", StringComparison.Ordinal))
                    {
                        Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                        stream = Tls(stream);
                        head = ReadHead(stream);
                    }
                    Handle(stream, head);
                }
                catch (Exception) { /* the caller sees the connection drop, as with a real service */ }
            }
        }

        Stream Tls(Stream inner)
        {
            var ssl = new SslStream(inner, false);
            ssl.AuthenticateAsServer(Certificate, false, false);
            return ssl;
        }

        void Handle(Stream stream, string head)
        {
            string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] request = lines[0].Split(' ');
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0) headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }
            int length = headers.TryGetValue("Content-Length", out var cl) ? int.Parse(cl) : 0;
            byte[] body = new byte[length];
            for (int read = 0; read < length;)
            {
                int n = stream.Read(body, read, length - read);
                if (n <= 0) throw new EndOfStreamException();
                read += n;
            }

            string path = request.Length > 1 ? request[1] : "";
            Subscriber sub = path.StartsWith("/push/", StringComparison.Ordinal) ? Find(path.Substring(6)) : null;
            (int status, string detail) = request[0] != "POST" ? (405, "POST only") : sub == null ? (404, "no such subscription") : Accept(sub, headers, body);

            string reason = status == 201 ? "Created" : status == 410 ? "Gone" : status == 404 ? "Not Found" : "Error";
            // This message URL is not served here: any request to it gets 405 or 404, whereas a
            // real service accepts DELETE on it to cancel the message.
            string extra = status == 201 ? "Location: https://" + Host + "/message/" + Interlocked.Increment(ref nextMessage) + "\r\n" : "";
            byte[] text = Encoding.UTF8.GetBytes(status == 201 ? "" : detail);
            Write(stream, "HTTP/1.1 " + status + " " + reason + "\r\n" + extra + "Content-Type: text/plain\r\nContent-Length: "
                + text.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(text, 0, text.Length);
            stream.Flush();
            try { Answered?.Invoke(sub, status, detail); } catch (Exception) { }
        }

        /// <summary>The push service's checks, then the browser's decryption: the status and the payload or the reason.</summary>
        (int, string) Accept(Subscriber sub, Dictionary<string, string> h, byte[] body)
        {
            Interlocked.Increment(ref sub.Attempts);
            if (sub.Gone) return (410, "subscription expired or unsubscribed");
            if (sub.Outage.TryDequeue(out int outage)) return (outage, "service unavailable");
            // Only the presence of TTL is checked. Its value is recorded, but the push is
            // delivered at once and never held or expired by TTL as a real service would.
            if (!h.TryGetValue("TTL", out var ttl)) return (400, "missing TTL");

            // RFC 8292: Authorization: vapid t=<JWT>, k=<the key the subscription is restricted to>.
            if (!h.TryGetValue("Authorization", out var auth) || !auth.StartsWith("vapid ", StringComparison.Ordinal))
                return (401, "missing vapid authorization");
            string t = null, k = null;
            foreach (string part in auth.Substring(6).Split(','))
            {
                string p = part.Trim();
                if (p.StartsWith("t=", StringComparison.Ordinal)) t = p.Substring(2);
                else if (p.StartsWith("k=", StringComparison.Ordinal)) k = p.Substring(2);
            }
            if (t == null || k == null) return (401, "vapid t or k missing");
            if (k != sub.ApplicationServerKey) return (403, "vapid key is not the one the subscription was made with");
            string[] jwt = t.Split('.');
            if (jwt.Length != 3) return (403, "malformed JWT");
            JObject header, claims;
            try
            {
                header = JObject.Parse(Encoding.UTF8.GetString(Unb64(jwt[0])));
                claims = JObject.Parse(Encoding.UTF8.GetString(Unb64(jwt[1])));
                using (var ecdsa = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = FromPoint(Unb64(k)) }))
                {
                    if ((string)header["alg"] != "ES256" ||
                        !ecdsa.VerifyData(Encoding.ASCII.GetBytes(jwt[0] + "." + jwt[1]), Unb64(jwt[2]), HashAlgorithmName.SHA256))
                        return (403, "JWT signature does not verify with k");
                }
            }
            catch (Exception e) { return (403, "bad JWT: " + e.Message); }
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if ((string)claims["aud"] != "https://" + Host) return (403, "JWT aud is not this push service's origin");
            long exp = claims["exp"] != null ? (long)claims["exp"] : 0;
            if (exp <= now || exp > now + 86400) return (403, "JWT exp outside the next 24 hours");

            if (!h.TryGetValue("Content-Encoding", out var ce) || ce != "aes128gcm") return (400, "Content-Encoding must be aes128gcm");
            string plain;
            try { plain = Decrypt(sub, body); }
            catch (Exception e) { return (400, "cannot decrypt: " + e.Message); }

            var d = new Delivery { Payload = plain, Ttl = ttl, Subject = (string)claims["sub"] };
            h.TryGetValue("Urgency", out d.Urgency);
            // Topic is only recorded, and each push is kept as its own delivery, whereas RFC 8030
            // lets a newer message with the same topic replace an undelivered one.
            h.TryGetValue("Topic", out d.Topic);
            lock (sub.Received) sub.Received.Add(d);
            return (201, plain);
        }

        /// <summary>RFC 8291 section 3.4 and RFC 8188: one aes128gcm record, keyid = the sender's ephemeral public key.</summary>
        static string Decrypt(Subscriber sub, byte[] body)
        {
            if (body.Length < 21) throw new FormatException("body shorter than the aes128gcm header");
            byte[] salt = body.AsSpan(0, 16).ToArray();
            int rs = (body[16] << 24) | (body[17] << 16) | (body[18] << 8) | body[19];
            int idlen = body[20];
            if (idlen != 65 || body.Length < 21 + idlen + 17) throw new FormatException("keyid is not a P-256 public key");
            byte[] asPublic = body.AsSpan(21, 65).ToArray();
            byte[] record = body.AsSpan(21 + idlen).ToArray();
            if (record.Length > rs) throw new FormatException("more than one record");

            byte[] ecdh;
            using (var peer = ECDiffieHellman.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = FromPoint(asPublic) }))
                ecdh = sub.Key.DeriveRawSecretAgreement(peer.PublicKey);
            byte[] prkKey = HMACSHA256.HashData(sub.AuthBytes, ecdh);
            byte[] ikm = HMACSHA256.HashData(prkKey, Concat(Encoding.ASCII.GetBytes("WebPush: info\0"), sub.PublicBytes, asPublic, new byte[] { 1 }));
            byte[] prk = HMACSHA256.HashData(salt, ikm);
            byte[] cek = HMACSHA256.HashData(prk, Concat(Encoding.ASCII.GetBytes("Content-Encoding: aes128gcm\0"), new byte[] { 1 })).AsSpan(0, 16).ToArray();
            byte[] nonce = HMACSHA256.HashData(prk, Concat(Encoding.ASCII.GetBytes("Content-Encoding: nonce\0"), new byte[] { 1 })).AsSpan(0, 12).ToArray();

            byte[] padded = new byte[record.Length - 16];
            using (var gcm = new AesGcm(cek, 16))
                gcm.Decrypt(nonce, record.AsSpan(0, padded.Length), record.AsSpan(padded.Length), padded);
            int end = padded.Length - 1;
            while (end >= 0 && padded[end] == 0) end--;
            if (end < 0 || padded[end] != 2) throw new FormatException("no last-record delimiter");
            return Encoding.UTF8.GetString(padded, 0, end);
        }

        static string ReadHead(Stream s)
        {
            var bytes = new List<byte>();
            while (bytes.Count < 65536)
            {
                int b = s.ReadByte();
                if (b < 0) throw new EndOfStreamException();
                bytes.Add((byte)b);
                int n = bytes.Count;
                if (n >= 4 && bytes[n - 4] == 13 && bytes[n - 3] == 10 && bytes[n - 2] == 13 && bytes[n - 1] == 10)
                    return Encoding.ASCII.GetString(bytes.ToArray(), 0, n - 4);
            }
            throw new InvalidDataException("request head too long");
        }

        static void Write(Stream s, string text) { byte[] b = Encoding.ASCII.GetBytes(text); s.Write(b, 0, b.Length); s.Flush(); }

        static X509Certificate2 SelfSigned(string host)
        {
            using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                var req = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256);
                var san = new SubjectAlternativeNameBuilder();
                san.AddDnsName(host);
                req.CertificateExtensions.Add(san.Build());
                req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyCertSign, true));
                req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                using (X509Certificate2 cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)))
                    return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pkcs12), null);
            }
        }

        static byte[] Point(ECPoint q) => Concat(new byte[] { 4 }, q.X, q.Y);

        static ECPoint FromPoint(byte[] p)
        {
            if (p.Length != 65 || p[0] != 4) throw new FormatException("not an uncompressed P-256 point");
            return new ECPoint { X = p.AsSpan(1, 32).ToArray(), Y = p.AsSpan(33, 32).ToArray() };
        }

        static byte[] Concat(params byte[][] parts)
        {
            var m = new MemoryStream();
            foreach (byte[] p in parts) m.Write(p, 0, p.Length);
            return m.ToArray();
        }

        public static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public static byte[] Unb64(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
        }
    }
}
