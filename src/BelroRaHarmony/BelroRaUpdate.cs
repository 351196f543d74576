using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Oxide.Plugins.BelroRaCore;
using Oxide.Plugins.BelroRaGame;
using UnityEngine;

namespace Oxide.Plugins.BelroRaHarmony
{
    /// <summary>

    /// Pinned-manifest self-update relay. Runs only from the server console or RCon; the mod DLL is verified
    /// against the pinned host and the embedded key, replaced on disk, and then reloaded through the server console.
    /// </summary>
    internal static class BelroRaUpdate
    {
        /// <summary>
        /// Console command name for the updater.
        /// </summary>
        public const string CommandName = "evlatia.update";
        private const string ManifestUrl = "https://updates.example/harmony/belrora.json";

        /// <summary>
        /// Embedded public key that verifies manifest signatures.
        /// </summary>
        private const string PublicKey = "BAuITBPv06buIWOhoF-8VcDroBQojQaqO5Zq9TGlglK-kYr6UOUD6xswoazsPToe_CeyUPpn3VXW7dGFalMe8n8";
        private const long MaxBytes = 33554432;  // 32 MB hard cap on any manifest or mod download
        private static int busy;

        /// Check/force update path. Requires an HTTPS url on the pinned update host, verifies manifest signature and SHA-256 before File.Replace. Runs on the thread pool; the reply is the started/already-running message, not completion.
        public static void Run(ConsoleSystem.Arg arg)
        {
            if (arg == null)
            {
                return;
            }

            // A non-null connection means a player client, which may never run the updater.
            if (arg.Connection != null)
            {
                return; // server console / authenticated rcon only
            }

            string mode = arg.Args != null && arg.Args.Length > 0 ? arg.Args[0].ToString().ToLowerInvariant() : string.Empty;
            bool check = mode == "check";
            bool force = mode == "force";
            if (mode.Length > 0 && !check && !force)
            {
                arg.ReplyWith(EvlatiaJson.Error("invalid_request", "usage: evlatia.update [check|force]"));
                return;
            }
            // Only one update runs at a time. The flag is cleared in the worker's finally.
            if (Interlocked.CompareExchange(ref busy, 1, 0) != 0)
            {
                arg.ReplyWith(EvlatiaJson.Error("busy", "an update is already running"));
                return;
            }

            // The path is resolved on the main thread before the work moves to the pool.
            string modPath = Path.Combine(BelroRaHost.ServerRoot, "harmony", BelroRaHost.ModName + ".dll");
            // The reply goes out immediately; results arrive later through Inform.
            arg.ReplyWith("{\"ok\":true,\"result\":{\"status\":\"started\"}}");
            ThreadPool.QueueUserWorkItem(delegate (object ignored)
            {
                try { RunUpdate(modPath, check, force); }
                catch (Exception e) { Inform("update failed: " + e.Message, true); }
                finally { Interlocked.Exchange(ref busy, 0); }
            });
        }

        /// <summary>Logs a message on the Unity main thread (file writes from the pool thread are fine, Unity logging is not).</summary>
        private static void Inform(string message, bool warn)
        {
            ModRunner.Post(delegate
            {
                if (warn)
                {
                    UnityEngine.Debug.LogWarning("[BelroRa] " + message);
                }
                else
                {
                    UnityEngine.Debug.Log("[BelroRa] " + message);
                }
            }, 0f);
        }

        private static void RunUpdate(string modPath, bool check, bool force)
        {
            // The manifest is capped at 64 KB, well below the mod cap.
            byte[] manifest = Download(ManifestUrl, 65536);
            string text = Encoding.UTF8.GetString(manifest).TrimStart();
            if (!text.StartsWith("{", StringComparison.Ordinal))
            {
                throw new InvalidDataException("relay answered with a non-manifest response");
            }
            JObject m = JObject.Parse(text);
            string name = (string)m["name"];
            string url = (string)m["url"];
            string sha = ((string)m["sha256"] ?? string.Empty).ToLowerInvariant();
            long size = m["size"] != null ? (long)m["size"] : -1;
            string sig = (string)m["signature"];
            // Size must satisfy 0 < size ≤ MaxBytes, and sha must be 64 characters, the hex length
            // of SHA-256.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(url) || sha.Length != 64 || size <= 0 || size > MaxBytes || string.IsNullOrEmpty(sig))
            {
                throw new InvalidDataException("manifest missing required fields");
            }
            // Both the prefix and the parsed host must match the manifest host.
            if (!url.StartsWith("https://updates.example/", StringComparison.Ordinal) || new Uri(url).Host != new Uri(ManifestUrl).Host)
            {
                throw new InvalidDataException("manifest url is outside the pinned relay host");
            }

            // byte-for-byte the packager's signed payload; verified against the EMBEDDED key, not a manifest one
            byte[] signed = Encoding.UTF8.GetBytes("belrora-harmony|" + name + "|" + sha + "|" + size);
            byte[] signedHash;
            using (SHA256 s = SHA256.Create())
            {
                signedHash = s.ComputeHash(signed);
            }

            // The signature covers name, sha and size together, so changing any one of them fails
            // verification.
            if (!Ecdsa256.Verify(B64Url.Decode(PublicKey), signedHash, B64Url.Decode(sig)))
            {
                throw new InvalidDataException("manifest signature is invalid");
            }

            // The manifest name is compared as a dotted version against the mod's version.
            int cmp = CompareVersions(name, EvlatiaInfo.Version);
            if (check)
            {
                Inform(cmp > 0 ? ("update available: " + name) : "already up to date", false);
                return;
            }
            if (cmp <= 0 && !force)
            {
                Inform("already up to date", false);
                return;
            }

            if (!File.Exists(modPath))
            {
                throw new FileNotFoundException("running mod assembly not found at " + modPath);
            }
            byte[] data = Download(url, size);
            // Download stops at size bytes, but a shorter body is rejected here.
            if (data.Length != size)
            {
                throw new InvalidDataException("downloaded size does not match the manifest");
            }
            string got;
            using (SHA256 s2 = SHA256.Create())
            {
                // Lowercase hex without dashes, to match the normalized manifest sha.
                got = BitConverter.ToString(s2.ComputeHash(data)).Replace("-", string.Empty).ToLowerInvariant();
            }
            if (got != sha)
            {
                throw new InvalidDataException("downloaded file failed its integrity check");
            }

            // Staged next to the target, so File.Replace works within one directory.
            string staged = modPath + ".staged";
            File.WriteAllBytes(staged, data);

            // keep the previous build as a backup, swap in the verified one, then reload it on the main thread.
            string backup = modPath + ".bak";
            // Only one backup is kept.
            if (File.Exists(backup))
            {
                File.Delete(backup);
            }
            File.Replace(staged, modPath, backup);
            Inform("update " + name + " installed to disk; it takes effect after the next server restart (harmony has no live reload).", false);
            string reloadName = BelroRaHost.ModName;
            // Console commands must run on the main thread, so the reload is queued.
            ModRunner.Post(delegate
            {
                ConsoleSystem.Run(ConsoleSystem.Option.Server, "harmony.load " + reloadName);
            }, 0f);
        }

        // fetches url fully into memory, enforcing cap as a hard stream limit

        private static byte[] Download(string url, long cap)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // Timeouts are in milliseconds: 30 s to connect and 30 s per read.
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            request.AllowAutoRedirect = false;  // the update host is single-hop
            request.UserAgent = "BelroRa/1 updater";
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream input = response.GetResponseStream())
            using (MemoryStream output = new MemoryStream())
            {
                if ((int)response.StatusCode != 200)
                {
                    throw new WebException("update host returned HTTP " + ((int)response.StatusCode));
                }
                byte[] buffer = new byte[65536];
                int n;
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Checked before writing, so a body of exactly cap bytes is accepted and one
                    // byte more fails.
                    if (output.Length + n > cap)
                    {
                        throw new InvalidDataException("update payload exceeds its size cap");
                    }
                    output.Write(buffer, 0, n);
                }
                return output.ToArray();
            }
        }

        // compares dotted versions numerically: "0.2.33" > "0.2.9"

        public static int CompareVersions(string left, string right)
        {
            string[] leftParts = (left ?? string.Empty).Split('.');
            string[] rightParts = (right ?? string.Empty).Split('.');
            // Missing parts count as 0, and non-numeric parts parse to 0: "1.2" equals "1.2.0" and
            // "1.x" equals "1.0".
            for (int i = 0; i < Math.Max(leftParts.Length, rightParts.Length); i++)
            {
                int leftNumber;
                int rightNumber;
                int.TryParse(i < leftParts.Length ? leftParts[i] : "0", out leftNumber);
                int.TryParse(i < rightParts.Length ? rightParts[i] : "0", out rightNumber);
                if (leftNumber != rightNumber)
                {
                    return leftNumber.CompareTo(rightNumber);
                }
            }
            return 0;
        }
    }
}
