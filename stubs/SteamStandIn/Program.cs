// The Steam Web API stand-in as a program (see SteamWebApi.cs), not Steam: serves the profiles it is given until killed.
//   SteamStandIn --key <key> [--key <key>...] [--profile <steamid>:<name>[:<Field>=<value>,...]...] [--profiles <file.json>]
//                [--port <8444>] [--certs <dir>]
// A profile's fields are SteamProfile's (VacBans=1,Country=DE,RustMinutes=5000,...); the file is a JSON array of them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using UpdateHostStandIn;

namespace SteamStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var keys = new List<string>();
            var profiles = new JArray();
            int port = 8444;
            string certs = "steam-standin";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                if (args[i] == "--key") keys.Add(value);
                else if (args[i] == "--port") port = int.Parse(value);
                else if (args[i] == "--certs") certs = value;
                else if (args[i] == "--profiles") profiles.Merge(JArray.Parse(File.ReadAllText(value)));
                else if (args[i] == "--profile")
                {
                    string[] part = value.Split(':', 3);
                    var p = new JObject { ["SteamId"] = part[0], ["PersonaName"] = part.Length > 1 ? part[1] : part[0] };
                    foreach (string field in part.Length > 2 ? part[2].Split(',') : new string[0])
                        p[field.Substring(0, field.IndexOf('='))] = field.Substring(field.IndexOf('=') + 1);
                    profiles.Add(p);
                }
            }
            certs = Path.GetFullPath(certs);
            using (var steam = new SteamWebApi(port, UpdateHost.LoadOrCreateCertificate(certs, SteamWebApi.HostName), keys.ToArray()))
            {
                foreach (JToken p in profiles) steam.Add(p.ToObject<SteamProfile>());
                steam.Served += line => Console.WriteLine(line);
                Console.WriteLine("Steam Web API stand-in on 127.0.0.1:" + port + " for https://" + SteamWebApi.HostName + "/ with " + keys.Count
                    + " key(s) and " + profiles.Count + " profile(s); trust " + Path.Combine(certs, "ca.crt"));
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
