using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Threading;
using Newtonsoft.Json.Linq;
using Oxide.Plugins.BelroRaCore;
using PushStandIn;
using Xunit;

namespace BelroRa.Tests
{
    // Web Push from the mod to a subscribed browser, played by stubs/PushStandIn.
    [Collection("server")]
    public class PushTests
    {
        readonly ServerFixture server;
        public PushTests(ServerFixture server) { this.server = server; }

        int Subscriptions() => (int)JObject.Parse(server.Run(CoreCommands.Status))["subscriptions"];

        // From the start: the mod's own worker posts over HTTPS to https://push.example.com; this run routes that
        // name to the stand-in (the runtime's proxy) and trusts its certificate, as a person running it would.
        [Fact]
        public void KeywordInChatReachesTheSubscribedBrowserDecrypted()
        {
            string key = (string)JObject.Parse(server.Run(CoreCommands.VapidPub))["publicKey"];
            Assert.Equal(key, (string)JObject.Parse(File.ReadAllText(Path.Combine(server.DataDir, "state.json")))["vapidPublic"]);
            using (var service = new PushService())
            {
                Subscriber browser = service.Subscribe(key);
                int before = Subscriptions();
                // A backendBase on the scheme NormalizeBase takes for an external host (ks.yE) is kept, and its pushes carry it.
                string backendBase = ks.yE + "://backend.example";
                Assert.Contains("\"success\":true", server.Run(ModCommands.Subscribe(browser, "push-test", backendBase)));
                Assert.Equal(before + 1, Subscriptions());

                IWebProxy proxy = WebRequest.DefaultWebProxy;
#pragma warning disable SYSLIB0014
                RemoteCertificateValidationCallback trust = ServicePointManager.ServerCertificateValidationCallback;
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + service.Port) { BypassProxyOnLocal = true };
                ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, errors) =>
                    errors == SslPolicyErrors.None || cert.GetCertHashString() == service.Certificate.Thumbprint;
                try
                {
                    server.Run("sim.connect 76561198000070071 Erin7");
                    server.Run("sim.chat 76561198000070071 is that a hack");
                    server.Until(() => browser.Deliveries().Length == 1);
                }
                finally
                {
                    WebRequest.DefaultWebProxy = proxy;
                    ServicePointManager.ServerCertificateValidationCallback = trust;
                }
#pragma warning restore SYSLIB0014
                // The plaintext is IosPushPayload.Build's JSON, under the code's own (hidden) key names.
                JObject payload = JObject.Parse(browser.Deliveries()[0].Payload);
                Assert.Equal("keyword", (string)payload[ks.yP]);
                Assert.Equal("Keyword \"hack\" in chat", (string)payload[ks.yW]);
                Assert.Equal("Erin7: is that a hack", (string)payload[ks.yY]);
                Assert.Equal("/players/76561198000070071", (string)payload[ks.yQ]);
                Assert.False(string.IsNullOrEmpty((string)payload[ks.yR]));
                Assert.Equal(backendBase + "/players/76561198000070071", (string)payload[ks.yV][ks.zb]);

                Assert.Contains("\"removed\":true", server.Run(ModCommands.Unsubscribe(browser.Endpoint)));
                Assert.Equal(before, Subscriptions());
            }
        }

        sealed class Host : IEvlatiaHost
        {
            public long Now { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            public string Framework => "test";
            public string ServerName => "Push test";
            public readonly List<string> Log = new List<string>();
            public void WriteLine(string line) { }
            public bool SendChat(string steamId, string text) => true;
            public ServerSample GetSample() => null;
            void IEvlatiaHost.Log(string message) { lock (Log) Log.Add(message); }
            public void Warn(string message) { lock (Log) Log.Add(message); }
            public void SaveConfig(EvlatiaConfig config) { }
            public bool RunServerCommand(string command) => true;
        }

        // The worker's sender seam: the code's own request, posted to the stand-in over plain HTTP, so the test can
        // move the core's clock to the retry. A 503 is retried 30 s later; a 410 drops the subscription at once.
        [Fact]
        public void ServerErrorIsRetriedAndGoneSubscriptionDropped()
        {
            var host = new Host();
            string dir = Path.Combine(Path.GetTempPath(), "belrora-push-" + Guid.NewGuid().ToString("N"));
            using (var service = new PushService())
            {
                var worker = new FairPushWorker(j =>
                {
                    PushRequest r = WebPush.BuildRequest(j, host.Now, null, null);
                    r.Endpoint = service.PlainUrl(j.Endpoint);
                    return WebPush.Post(r, 5000);
                });
                var core = new EvlatiaCore(host, dir, EvlatiaConfig.CreateDefault(), worker, true, null, null, new RelayOptions());
                core.Load();
                string key = (string)JObject.Parse(core.Execute(CoreCommands.VapidPub, new string[0]))["publicKey"];
                Subscriber failing = service.Subscribe(key), gone = service.Subscribe(key);
                foreach (Subscriber s in new[] { failing, gone })
                    Assert.Contains("\"success\":true", core.Execute(CoreCommands.CfgPush, new[] { ModCommands.Subscribe(s, "s" + s.Id).Split(' ')[1] }));
                failing.Outage.Enqueue(503);
                gone.Gone = true;

                core.HandleChat("76561198000070072", "Finn7", 0, "cheater!");
                Func<int> count = () => (int)JObject.Parse(core.Execute(CoreCommands.Status, new string[0]))["subscriptions"];
                Until(core, () => count() == 1 && failing.Attempts == 1);
                Assert.Empty(failing.Deliveries());
                Assert.Contains(host.Log, l => l.Contains("gone (HTTP 410)"));

                host.Now += 30;
                Until(core, () => failing.Deliveries().Length == 1);
                Assert.Equal("Finn7: cheater!", (string)JObject.Parse(failing.Deliveries()[0].Payload)[ks.yY]);
                Assert.Equal(1, gone.Attempts);
                core.Unload();
            }
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        static void Until(EvlatiaCore core, Func<bool> condition)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                core.Tick();
                Thread.Sleep(10);
            }
        }
    }
}
