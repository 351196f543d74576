// A stand-in for the relay backend and the companion app, not either of them: this program runs StandInRelay on
// 127.0.0.1, writes its url, serverId and token into the mod's config file under the game server's root, and plays
// one or more apps from lines on standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oxide.Plugins.BelroRaCore;

namespace RelayStandIn
{
    public static class Program
    {
        const string Help = "pair <app> <code> | connect <app> | cmd <app> <command...> | signed <app> <command...> | "
            + "expired <app> <command...> | ping <app> | close <app> | drop | status | quit";

        public static int Main(string[] args)
        {
            Console.WriteLine("RelayStandIn: a stand-in for the relay backend and the companion app, not either of them.");
            string root = Path.Combine(Directory.GetCurrentDirectory(), "server");
            int port = 0;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--root") root = args[i + 1];
                else if (args[i] == "--port") port = int.Parse(args[i + 1]);
            }
            string configPath = Path.Combine(Path.GetFullPath(root), "harmony", "mod_config", "BelroRaStatusCommand.json");
            string dataDir = Path.Combine(Path.GetFullPath(root), "harmony", "BelroRa");
            JObject config = File.Exists(configPath) ? JObject.Parse(File.ReadAllText(configPath)) : new JObject();
            JObject relayConfig = config["relay"] as JObject ?? new JObject();
            // A server registered before keeps its id and token, so devices paired earlier still match.
            string serverId = RelayIds.IsId((string)relayConfig["serverId"]) ? (string)relayConfig["serverId"] : RelayIds.NewId();
            string token = RelayIds.IsToken((string)relayConfig["token"]) ? (string)relayConfig["token"] : B64Url.Encode(Bytes.Random(32));

            using (var relay = new StandInRelay(serverId, token, "/relay", port))
            {
                relay.Log = line => Console.WriteLine("[relay] " + line);
                relayConfig["enabled"] = true;
                relayConfig["url"] = relay.Url;
                relayConfig["serverId"] = serverId;
                relayConfig["token"] = token;
                config["relay"] = relayConfig;
                Directory.CreateDirectory(Path.GetDirectoryName(configPath));
                File.WriteAllText(configPath, config.ToString(Formatting.Indented));
                Console.WriteLine("Relay at " + relay.Url + " for server " + serverId + "; settings written to " + configPath);
                Console.WriteLine("Start (or restart) the game server with BelroRa now. Commands: " + Help);

                var apps = new Dictionary<string, CompanionApp>();
                var sessions = new Dictionary<string, AppSession>();
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string[] w = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                    if (w.Length == 0) continue;
                    if (w[0] == "quit") break;
                    try { Handle(w, relay, dataDir, apps, sessions); }
                    catch (Exception e) { Console.WriteLine("! " + (e is AggregateException ? e.InnerException : e).Message); }
                }
            }
            return 0;
        }

        static void Handle(string[] w, StandInRelay relay, string dataDir, Dictionary<string, CompanionApp> apps, Dictionary<string, AppSession> sessions)
        {
            string name = w.Length > 1 ? w[1] : null, rest = w.Length > 2 ? w[2] : null;
            switch (w[0])
            {
                case "drop":
                    relay.DropPlugin();
                    return;
                case "status":
                    Console.WriteLine("plugin " + (relay.Mode ?? "offline") + ", hellos " + relay.Hellos + ", pings " + relay.Pings
                        + ", devices " + relay.Devices.Length + ", open slots " + relay.Slots.Length + ", apps " + string.Join(" ", apps.Keys));
                    return;
                case "pair":
                    var app = new CompanionApp(relay, CompanionApp.ServerKeyIn(dataDir), name);
                    Console.WriteLine("[" + name + "] paired: " + app.PairAsync(rest).Result.ToString(Formatting.None));
                    apps[name] = app;
                    return;
            }
            if (name == null || !apps.ContainsKey(name)) throw new ArgumentException("no app named " + name + ". " + Help);
            if (w[0] == "connect")
            {
                AppSession s = apps[name].ConnectAsync().Result;
                s.OnMessage = m => Console.WriteLine("[" + name + "] " + m.ToString(Formatting.None));
                Console.WriteLine("[" + name + "] session: " + s.Hello.ToString(Formatting.None));
                sessions[name] = s;
                return;
            }
            AppSession session;
            if (!sessions.TryGetValue(name, out session)) throw new ArgumentException(name + " has no session; connect it first");
            switch (w[0])
            {
                case "cmd": session.Run(rest); break;
                case "signed": session.Run(rest, true); break;
                case "expired": session.Run(rest, true, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 600000); break;
                case "ping": session.Ping(); break;
                case "close": session.Close(); sessions.Remove(name); break;
                default: throw new ArgumentException(Help);
            }
        }
    }
}
