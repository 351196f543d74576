// A stand-in for a Web Push service and the subscribing browser, not a real one: the program around PushService.
// It prints the BelroRa console lines that subscribe its browsers, and each push it answers.
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Oxide.Plugins.BelroRaCore;

namespace PushStandIn
{
    /// <summary>The mod's console lines for a subscriber, in the JSON keys the mod reads (its hidden qa.vg names).</summary>
    public static class ModCommands
    {
        public static string Subscribe(Subscriber s, string label, string backendBase = null, string serverId = null)
        {
            var body = new JObject
            {
                [qa.vg.gS()] = s.Endpoint,
                [qa.vg.HQ()] = new JObject { [qa.vg.HR()] = s.P256dh, [qa.vg.Hr()] = s.Auth },
                [qa.vg.HT()] = label
            };
            if (backendBase != null) body[FieldNames.backendBase] = backendBase;
            if (serverId != null) body[FieldNames.serverId] = serverId;
            return CoreCommands.CfgPush + " " + B64Url.EncodeText(body.ToString(Newtonsoft.Json.Formatting.None));
        }

        public static string Unsubscribe(string endpoint) => CoreCommands.PushUnsub + " " + B64Url.EncodeText(endpoint);
    }

    public static class Program
    {
        // dotnet run --project stubs/PushStandIn -- [--port 8443] [--host push.example.com] [--cert push-standin.pem]
        public static int Main(string[] args)
        {
            int port = 8443;
            string host = "push.example.com", certPath = "push-standin.pem";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--host") host = args[i + 1];
                else if (args[i] == "--cert") certPath = args[i + 1];
            }
            using (var service = new PushService(host, port))
            {
                File.WriteAllText(certPath, service.CertificatePem);
                Console.WriteLine("push stand-in for https://" + host + " on 127.0.0.1:" + service.Port + " (plain, TLS or CONNECT); certificate: " + Path.GetFullPath(certPath));
                Console.WriteLine("commands: sub <vapidPublicKey> [backendBase|- [serverId]], unsub <n>, fail <n> <status>, gone <n>, quit");
                service.Answered += (s, status, detail) => Console.WriteLine("push to " + (s != null ? s.Id : "?") + ": " + status + " " + detail);
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    Subscriber s = w.Length > 1 ? service.Find(w[1]) : null;
                    if (w.Length >= 2 && w[0] == "sub")
                    {
                        // The key is stored as typed and never checked to be a P-256 point,
                        // whereas a browser's subscribe call rejects an invalid application server
                        // key.
                        s = service.Subscribe(w[1]);
                        string backendBase = w.Length > 2 && w[2] != "-" ? w[2] : null, serverId = w.Length > 3 ? w[3] : null;
                        Console.WriteLine("subscriber " + s.Id + " " + s.Endpoint + "; in the server console:");
                        Console.WriteLine(ModCommands.Subscribe(s, "standin-" + s.Id, backendBase, serverId));
                    }
                    else if (s == null) Console.WriteLine("no such subscriber or command");
                    else if (w[0] == "unsub") Console.WriteLine(ModCommands.Unsubscribe(s.Endpoint));
                    else if (w[0] == "gone") { s.Gone = true; Console.WriteLine("subscriber " + s.Id + " unsubscribed: pushes to it get 410"); }
                    else if (w[0] == "fail" && w.Length > 2) { s.Outage.Enqueue(int.Parse(w[2])); Console.WriteLine("next push to " + s.Id + " gets " + w[2]); }
                    else Console.WriteLine("unknown command");
                }
            }
            return 0;
        }
    }
}
