// The stand-in update host as a program (see UpdateHost.cs): publishes one file and serves its manifest until killed.
//   UpdateHostStandIn --file <mod dll> --version <x.y.z> [--signature <b64url>] [--url <url>] [--omit <field>]
//                     [--raw <manifest file>] [--port <443>] [--certs <dir>]
// --url replaces the manifest's url, --omit leaves one field out, --raw serves that file's text as the manifest as it is.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace UpdateHostStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Dictionary<string, string> o = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                o[args[i].TrimStart('-')] = args[i + 1];
            }
            if (!o.ContainsKey("file") || !o.ContainsKey("version"))
            {
                Console.Error.WriteLine("usage: UpdateHostStandIn --file <mod dll> --version <x.y.z> [--signature <b64url>] [--url <url>] [--omit <field>] [--raw <manifest file>] [--port <443>] [--certs <dir>]");
                return 2;
            }
            string certs = Path.GetFullPath(o.TryGetValue("certs", out string c) ? c : "update-host");
            using (UpdateHost host = new UpdateHost(UpdateHost.LoadOrCreateCertificate(certs), o.TryGetValue("port", out string p) ? int.Parse(p) : 443))
            {
                JObject manifest = host.Publish("harmony/" + Path.GetFileName(o["file"]), File.ReadAllBytes(o["file"]), o["version"], o.TryGetValue("signature", out string s) ? s : null);
                if (o.TryGetValue("url", out string url)) manifest["url"] = url;
                if (o.TryGetValue("omit", out string omit)) manifest.Remove(omit);
                host.ServeManifest(o.TryGetValue("raw", out string raw) ? File.ReadAllText(raw) : manifest.ToString());
                host.Served += line => Console.WriteLine(line);
                Console.WriteLine("update host stand-in on 127.0.0.1:" + host.Port + " for https://" + UpdateHost.HostName + UpdateHost.ManifestPath + "; trust " + Path.Combine(certs, "ca.crt"));
                Console.WriteLine(host.Manifest);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
