/*
 * Turns a PushJob into an encrypted, VAPID-signed HTTP request and posts it. BuildRequest encrypts
 * the payload with WebPushCrypto, takes a signed token from CachedJwt and fills in the headers.
 * Post sends the request with HttpWebRequest and maps every outcome to a PushResult status.
 * IsAllowedEndpoint checks an endpoint's form and host before use. The token cache is static state
 * shared by all callers and guarded by JwtLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;

namespace Oxide.Plugins.BelroRaCore
{
    /// <summary>
    /// One prepared HTTP request, built separately from posting it.
    /// </summary>
    public sealed class PushRequest
    {
        public string Endpoint;
        public byte[] Body;
        public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Matches names ignoring case, returns the first match, and returns null when the header
        /// is absent.
        /// </summary>
        public string Header(string name)
        {
            foreach (var kv in Headers)
                if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }
    }

    public static class WebPush
    {
        private static readonly object JwtLock = new object();
        /// <summary>
        /// Keyed by public key, audience and subject joined with "|". Each value holds the token's
        /// expiry in unix seconds and the token itself.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<long, string>> JwtCache
            = new Dictionary<string, KeyValuePair<long, string>>();

        public static PushRequest BuildRequest(PushJob job, long now, byte[] asPrivate, byte[] salt)
        {
            // The payload is encrypted to the subscription's P256dh and Auth keys. asPrivate and
            // salt are passed to WebPushCrypto.Encrypt unchanged.
            var body = WebPushCrypto.Encrypt(job.P256dh, job.Auth, job.Payload, asPrivate, salt);
            string aud = Vapid.Audience(job.Endpoint);
            string jwt = CachedJwt(job.Vapid, aud, job.Subject, now);

            var request = new PushRequest { Endpoint = job.Endpoint, Body = body };
            request.Headers.Add(new KeyValuePair<string, string>("Authorization", Vapid.AuthorizationHeader(jwt, job.Vapid.PublicKeyB64)));
            request.Headers.Add(new KeyValuePair<string, string>("Content-Encoding", "aes128gcm"));
            request.Headers.Add(new KeyValuePair<string, string>("Content-Type", "application/octet-stream"));
            request.Headers.Add(new KeyValuePair<string, string>("TTL", job.Ttl.ToString(CultureInfo.InvariantCulture)));
            // A null urgency is sent as "normal", and the Topic header is added only when a topic
            // is set.
            request.Headers.Add(new KeyValuePair<string, string>("Urgency", job.Urgency ?? "normal"));
            if (!string.IsNullOrEmpty(job.Topic)) request.Headers.Add(new KeyValuePair<string, string>("Topic", job.Topic));
            return request;
        }

        private static string CachedJwt(VapidKeys keys, string aud, string sub, long now)
        {
            string key = keys.PublicKeyB64 + "|" + aud + "|" + sub;
            lock (JwtLock)
            {
                KeyValuePair<long, string> cached;
                // Tokens last 43200 s and are reused while more than 3600 s remain. One made at
                // now=1000 expires at 44200 and is reused until now reaches 40600, after which a
                // new one is signed. Past 100 entries the whole cache is cleared.
                if (JwtCache.TryGetValue(key, out cached) && cached.Key - now > 3600) return cached.Value;
                long exp = now + 43200;
                string jwt = Vapid.CreateJwt(keys.PrivateKey, aud, exp, sub);
                if (JwtCache.Count > 100) JwtCache.Clear();
                JwtCache[key] = new KeyValuePair<long, string>(exp, jwt);
                return jwt;
            }
        }

        public static PushResult Post(PushRequest request, int timeoutMs)
        {
            var http = (HttpWebRequest)WebRequest.Create(request.Endpoint);
            http.Method = "POST";
            http.Timeout = timeoutMs;
            http.ReadWriteTimeout = timeoutMs;
            http.UserAgent = "BelroRa";
            // Redirects are not followed, so the status comes from the endpoint itself.
            http.AllowAutoRedirect = false;
            http.ContentLength = request.Body.Length;
            // Sends the body without first waiting for a 100-Continue reply.
            try { http.ServicePoint.Expect100Continue = false; } catch (Exception) { }

            foreach (var kv in request.Headers)
            {
                // Content-Type is a restricted header on HttpWebRequest and has to be set through
                // the ContentType property. All other headers go into the Headers collection.
                if (string.Equals(kv.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                    http.ContentType = kv.Value;
                else
                    http.Headers[kv.Key] = kv.Value;
            }

            try
            {
                using (var stream = http.GetRequestStream()) stream.Write(request.Body, 0, request.Body.Length);
                // Error statuses make GetResponse throw a WebException, which is handled below.
                using (var resp = (HttpWebResponse)http.GetResponse())
                    return new PushResult { Endpoint = request.Endpoint, Status = (int)resp.StatusCode };
            }
            catch (WebException wex)
            {
                var resp = wex.Response as HttpWebResponse;
                // With no response at all, as on DNS failure, refused connection or timeout, the
                // result is Status 0 with wex.Status in Error.
                if (resp == null)
                    return new PushResult { Endpoint = request.Endpoint, Status = 0, Error = wex.Status + ": " + wex.Message };
                using (resp)
                {
                    string body = string.Empty;
                    // The error body is clipped to 300 characters. If reading it fails, Error
                    // stays empty.
                    try { using (var sr = new StreamReader(resp.GetResponseStream())) body = EvlatiaText.Clip(sr.ReadToEnd(), 300); }
                    catch (Exception) { }
                    return new PushResult { Endpoint = request.Endpoint, Status = (int)resp.StatusCode, Error = body };
                }
            }
        }

        /// <summary>
        /// Outbound endpoint validation: https on the default port, public DNS host names only.
        /// </summary>
        public static bool IsAllowedEndpoint(string endpoint, out string reason)
        {
            reason = null;
            Uri uri;
            // Empty input, anything over 2048 characters, or a string that is not an absolute URI
            // fails here.
            if (string.IsNullOrEmpty(endpoint) || endpoint.Length > 2048 || !Uri.TryCreate(endpoint, UriKind.Absolute, out uri))
            { reason = "Endpoint is not a URL."; return false; }
            if (uri.Scheme != "https") { reason = "Endpoint must be https."; return false; }
            if (!uri.IsDefaultPort) { reason = "Endpoint must use the https default port (443)."; return false; }

            string host = uri.Host.TrimEnd('.').ToLowerInvariant();
            // IP literals fail the Dns host-type check, and single-label names fail the dot check.
            // The host has its trailing dot trimmed and is lowercased, so "Box.LAN." still matches
            // ".lan".
            if (uri.HostNameType != UriHostNameType.Dns || uri.IsLoopback || host.IndexOf('.') < 0 ||
                Array.Exists(PrivateSuffixes, suffix => host.EndsWith(suffix, StringComparison.Ordinal)))
            { reason = "Endpoint host is not a public address."; return false; }
            return true;
        }

        /// <summary>
        /// Compared as suffixes of the lowercased host, so ".0" and ".127" catch names whose last
        /// label is 0 or 127.
        /// </summary>
        private static readonly string[] PrivateSuffixes =
        {
            ".0", ".127", ".internal", ".local", ".localdomain", ".test", ".invalid", ".home.arpa", ".lan",
        };
    }
}
