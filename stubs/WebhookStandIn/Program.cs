// A stand-in for the team webhook receiver that new bug reports post to (EvlatiaBugs.WebhookBody), not the real service.
// It listens on 127.0.0.1 only, for https://hooks.relay.example (a host EvlatiaBugs.IsWebhook accepts), reached by a hosts
// entry or through the server's HTTPS proxy set to its port (CONNECT hooks.relay.example:443), with a throw-away CA to
// trust (UpdateHost's). It holds one webhook, /api/webhooks/<id>/<token>, prints each posted body and answers as the
// receiver does: 204 for a JSON message with content or embeds, 400 otherwise, 404 for another webhook, 405 for not a
// POST; `fail <status>` on standard input makes it answer the next post with that status instead.
//   WebhookStandIn [--port <8445>] [--certs <dir>] [--webhook <id>/<token>]
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UpdateHostStandIn;

namespace WebhookStandIn
{
    public static class Program
    {
        const string HostName = "hooks.relay.example";
        static readonly ConcurrentQueue<int> failures = new ConcurrentQueue<int>();
        static string path;
        static X509Certificate2 certificate;

        public static int Main(string[] args)
        {
            int port = 8445;
            string certs = "webhook-standin", hook = Random.Shared.Next(1, int.MaxValue) + "/" + Guid.NewGuid().ToString("N");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--certs") certs = args[i + 1];
                else if (args[i] == "--webhook") hook = args[i + 1];
            }
            certs = Path.GetFullPath(certs);
            certificate = UpdateHost.LoadOrCreateCertificate(certs, HostName);
            path = "/api/webhooks/" + hook;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(async () => { while (true) { TcpClient c = await listener.AcceptTcpClientAsync(); _ = Task.Run(() => Serve(c)); } });
            Console.WriteLine("team webhook stand-in on 127.0.0.1:" + port + "; trust " + Path.Combine(certs, "ca.crt") + "; webhook https://" + HostName + path);
            Console.WriteLine("commands: fail <status> (the next post gets it), quit");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 2 && w[0] == "fail" && int.TryParse(w[1], out int status)) { failures.Enqueue(status); Console.WriteLine("next post gets " + status); }
                else Console.WriteLine("unknown command");
            }
            listener.Stop();
            return 0;
        }

        static async Task Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    using (var tls = await UpdateHost.OpenTls(client, HostName, certificate))
                    {
                        string head = tls == null ? null : await UpdateHost.ReadHead(tls);
                        if (head == null) return;
                        string[] request = head.Split("\r\n")[0].Split(' ');
                        Match length = Regex.Match(head, @"\r\nContent-Length:\s*(\d+)", RegexOptions.IgnoreCase);
                        if (Regex.IsMatch(head, @"\r\nExpect:\s*100-continue", RegexOptions.IgnoreCase)) await UpdateHost.WriteAscii(tls, "HTTP/1.1 100 Continue\r\n\r\n");
                        byte[] body = new byte[length.Success ? int.Parse(length.Groups[1].Value) : 0];
                        for (int read = 0, n; read < body.Length; read += n)
                            if ((n = await tls.ReadAsync(body, read, body.Length - read)) <= 0) throw new EndOfStreamException();
                        string text = Encoding.UTF8.GetString(body);
                        int status = request.Length != 3 || request[1].TrimEnd('/') != path ? 404 : request[0] != "POST" ? 405
                            : failures.TryDequeue(out int fail) ? fail : Message(text) ? 204 : 400;
                        await UpdateHost.WriteAscii(tls, "HTTP/1.1 " + status + " " + (status == 204 ? "No Content" : "Error") + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        await tls.FlushAsync();
                        Console.WriteLine((request.Length == 3 ? request[0] + " " + request[1] : "?") + " -> " + status + "\n" + text);
                    }
                }
                catch (Exception e) { Console.WriteLine("connection failed: " + e.Message); }
            }
        }

        // A message the receiver takes: a JSON object with a content text or at least one embed.
        static bool Message(string text)
        {
            try
            {
                JObject o = JObject.Parse(text);
                return !string.IsNullOrEmpty((string)o["content"]) || (o["embeds"] is JArray e && e.Count > 0);
            }
            catch (Exception) { return false; }
        }
    }
}
