// A stand-in for the relay backend, not the relay. On 127.0.0.1 only, it plays the relay's side of the frames BelroRa's
// RelayConnector and RelayLink send and receive, over the WebSocket and over the long-poll transport, and carries the
// companion app's connections (PhoneConn) to the mod. The paths, the hello's v, the ping text and the long-poll keys
// and body pieces are the mod's own hidden strings (qa.vg), never guesses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oxide.Plugins.BelroRaCore;

namespace RelayStandIn
{
    public sealed class StandInRelay : IDisposable
    {
        /// <summary>How long a poll is held open when there is nothing to hand the mod (its own timeout is 40 s).</summary>
        public const int PollHoldMs = 20000;

        public readonly string ServerId, Token, BasePath;
        public readonly int Port;
        /// <summary>The url to put in the mod's relay settings.</summary>
        public string Url { get { return "ws://127.0.0.1:" + Port + BasePath; } }
        /// <summary>Lines about what the relay saw, for the program's console.</summary>
        public Action<string> Log = delegate { };

        private readonly HttpListener listener = new HttpListener();
        private readonly object gate = new object();
        private readonly Dictionary<string, string> hashes = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> slots = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly Dictionary<string, PhoneConn> phones = new Dictionary<string, PhoneConn>(StringComparer.Ordinal);
        private PluginLink plugin;
        private int hellos, pings, byes, hashFrames;
        private string mode;

        /// <summary>Listens at once on 127.0.0.1 (port 0: a free port) for the server registered as serverId/token.</summary>
        public StandInRelay(string serverId, string token, string basePath = "/relay", int port = 0)
        {
            ServerId = serverId;
            Token = token;
            BasePath = basePath;
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(AcceptLoop);
        }

        /// <summary>Plugin hellos accepted, pings answered, long-poll byes and hashes frames received.</summary>
        public int Hellos { get { lock (gate) return hellos; } }
        public int Pings { get { lock (gate) return pings; } }
        public int Byes { get { lock (gate) return byes; } }
        public int HashFrames { get { lock (gate) return hashFrames; } }
        /// <summary>The transport of the live plugin link, named by the mod's own mode values; null while none.</summary>
        public string Mode { get { lock (gate) return plugin == null ? null : mode; } }
        public bool PluginOnline { get { lock (gate) return plugin != null; } }
        /// <summary>Device ids the mod's last hashes frame named.</summary>
        public string[] Devices { get { lock (gate) return hashes.Keys.ToArray(); } }
        /// <summary>Pair ids of the pairing slots the mod has announced and not withdrawn.</summary>
        public string[] Slots { get { lock (gate) return slots.Keys.ToArray(); } }

        // ------------------------------------------------------------------ the app's side of the relay

        /// <summary>An app opens a pairing connection for the pair id its code derives (relay frame op/resume).</summary>
        public PhoneConn OpenPairing(string pairId)
        {
            return Open(new JObject { ["resume"] = pairId });
        }

        /// <summary>A paired app reconnects as its device (relay frame op/pair); the relay first checks the app's
        /// bearer against the hash the mod gave for that device.</summary>
        public PhoneConn OpenDevice(string deviceId, string token)
        {
            lock (gate)
            {
                string h;
                if (!hashes.TryGetValue(deviceId ?? string.Empty, out h) || h != RelayIds.TokenHash(token))
                    throw new UnauthorizedAccessException("relay: no such device or a wrong token");
            }
            return Open(new JObject { ["pair"] = deviceId });
        }

        private PhoneConn Open(JObject op)
        {
            var conn = new PhoneConn(this, B64Url.Encode(Bytes.Random(9)));
            lock (gate) phones[conn.Id] = conn;
            op.AddFirst(new JProperty("id", conn.Id));
            op.AddFirst(new JProperty("t", "op"));
            SendToPlugin(op);
            return conn;
        }

        internal void SendToPlugin(JObject frame)
        {
            PluginLink link;
            lock (gate) link = plugin;
            if (link == null) throw new InvalidOperationException("relay: the server is not connected");
            link.Send(frame.ToString(Formatting.None));
        }

        internal void Forget(PhoneConn conn, bool tellPlugin)
        {
            lock (gate)
            {
                if (!phones.Remove(conn.Id)) return;
            }
            if (tellPlugin)
            {
                try { SendToPlugin(new JObject { ["t"] = "x", ["id"] = conn.Id }); } catch (InvalidOperationException) { }
            }
        }

        /// <summary>Ends the plugin's link from the relay's side: the socket is closed, or the long-poll session expires.</summary>
        public void DropPlugin()
        {
            PluginLink link;
            lock (gate) link = plugin;
            if (link != null) link.Drop();
        }

        // ------------------------------------------------------------------ the mod's side

        private static string HelloFrame(string serverId)
        {
            return new JObject { ["t"] = "hello", ["v"] = 1, ["server"] = serverId }.ToString(Formatting.None);
        }

        private bool Registered(JObject hello)
        {
            return hello != null && hello["t"] != null && hello["t"].Type == JTokenType.Integer && (int)hello["t"] == 1
                && (string)hello["s"] == ServerId && (string)hello["tok"] == Token;
        }

        private void Attach(PluginLink link, string linkMode)
        {
            PluginLink old;
            List<PhoneConn> cut;
            lock (gate)
            {
                old = plugin;
                plugin = link;
                mode = linkMode;
                hellos++;
                slots.Clear();
                cut = phones.Values.ToList();
                phones.Clear();
            }
            if (old != null) old.Drop();
            foreach (PhoneConn c in cut) c.Closed(1001);
            Log("plugin hello over " + linkMode);
        }

        private void Detach(PluginLink link)
        {
            List<PhoneConn> cut;
            lock (gate)
            {
                if (plugin != link) return;
                plugin = null;
                cut = phones.Values.ToList();
                phones.Clear();
            }
            foreach (PhoneConn c in cut) c.Closed(1001);
            Log("plugin link closed");
        }

        private void FromPlugin(PluginLink link, string text)
        {
            lock (gate)
            {
                if (plugin != link) return;
            }
            JObject o;
            try { o = JObject.Parse(text); } catch (JsonException) { Log("not a frame: " + text); return; }
            string id = (string)o["id"];
            switch ((string)o["t"])
            {
                case "hashes":
                    lock (gate)
                    {
                        hashFrames++;
                        hashes.Clear();
                        foreach (JToken h in (JArray)o["hashes"]) hashes[(string)h["id"]] = (string)h["h"];
                    }
                    Log("hashes: " + ((JArray)o["hashes"]).Count + " device(s)");
                    break;
                case "op":
                    lock (gate) slots[(string)o["pair"]] = (long)o["expires"];
                    Log("pairing slot " + o["pair"] + " announced");
                    break;
                case "x":
                    PhoneConn conn;
                    lock (gate)
                    {
                        // With a code, the mod closes an app connection; without, it withdraws a pairing slot.
                        if (o["code"] == null) { slots.Remove(id ?? string.Empty); conn = null; }
                        else if (phones.TryGetValue(id ?? string.Empty, out conn)) phones.Remove(id);
                    }
                    if (conn != null) conn.Closed((int)o["code"]);
                    else if (o["code"] == null) Log("pairing slot " + id + " withdrawn");
                    break;
                case "data":
                    PhoneConn to;
                    lock (gate) phones.TryGetValue(id ?? string.Empty, out to);
                    if (to != null) to.Deliver(B64Url.Decode((string)o["d"]));
                    break;
                default:
                    Log("unknown frame: " + text);
                    break;
            }
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(ctx));
            }
        }

        private async Task Serve(HttpListenerContext ctx)
        {
            try
            {
                string path = ctx.Request.Url.AbsolutePath;
                string poll = BasePath + qa.vg.PA();
                if (path == BasePath + qa.vg.oY() && ctx.Request.IsWebSocketRequest) await ServeSocket(ctx);
                else if (path.StartsWith(poll, StringComparison.Ordinal)) await ServePoll(ctx, path.Substring(poll.Length));
                else Reply(ctx, 404, "{}");
            }
            catch (Exception e) { Log("request failed: " + e.GetType().Name + ": " + e.Message); }
        }

        // ---- WebSocket: the first text frame is the plugin's hello, then frames both ways and the ping text.

        private async Task ServeSocket(HttpListenerContext ctx)
        {
            WebSocket ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
            JObject hello = ParseObject(await ReceiveText(ws));
            if (hello == null || (string)hello["v"] != qa.vg.Hr() || !Registered(hello))
            {
                Log("plugin hello refused");
                try { await ws.CloseAsync((WebSocketCloseStatus)4401, "unauthorized", CancellationToken.None); } catch (Exception) { }
                return;
            }
            var link = new SocketLink(ws);
            Attach(link, qa.vg.lz());
            link.Send(HelloFrame(ServerId));
            string text;
            while ((text = await ReceiveText(ws)) != null)
            {
                if (text == qa.vg.oZ())
                {
                    lock (gate) pings++;
                    link.Send(qa.vg.oZ());
                    Log("ping answered");
                }
                else FromPlugin(link, text);
            }
            link.Drop();
            Detach(link);
        }

        private static async Task<string> ReceiveText(WebSocket ws)
        {
            var buffer = new byte[16384];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (r.MessageType != WebSocketMessageType.Text) return null;
                    message.Write(buffer, 0, r.Count);
                    if (r.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
                }
            }
            catch (Exception) { return null; }
        }

        // ---- Long-poll: hello opens a session; send, poll and bye carry it in bodies built from the mod's pieces.

        private async Task ServePoll(HttpListenerContext ctx, string verb)
        {
            if (ctx.Request.HttpMethod != qa.vg.df() || ctx.Request.ContentType != qa.vg.Fl()) { Reply(ctx, 415, "{}"); return; }
            string body;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            if (verb == qa.vg.jD())
            {
                if (!Registered(ParseObject(body))) { Log("plugin hello refused"); Reply(ctx, 401, "{}"); return; }
                var link = new PollLink(B64Url.Encode(Bytes.Random(32)));
                Attach(link, qa.vg.MA());
                Reply(ctx, 200, new JObject { [qa.vg.Kl()] = link.Session, [qa.vg.Pa()] = new JArray(JObject.Parse(HelloFrame(ServerId))) }.ToString(Formatting.None));
                return;
            }
            // Every other body starts with the session between the mod's pieces.
            string prefix = qa.vg.PC();
            if (!body.StartsWith(prefix, StringComparison.Ordinal) || body.Length < prefix.Length + 43) { Reply(ctx, 400, "{}"); return; }
            string session = body.Substring(prefix.Length, 43), rest = body.Substring(prefix.Length + 43);
            if (verb == qa.vg.mi() && rest == qa.vg.Pc())
            {
                lock (gate) byes++;
                PollLink gone = LinkOf(session);
                if (gone != null) { gone.Drop(); Detach(gone); }
                Log("plugin bye");
                Reply(ctx, 200, "{}");
                return;
            }
            PollLink live = LinkOf(session);
            if (live == null) { Reply(ctx, 404, "{}"); return; }
            if (verb == qa.vg.Pm() && rest.StartsWith(qa.vg.QF(), StringComparison.Ordinal))
            {
                List<string> frames = SplitFrames(rest.Substring(qa.vg.QF().Length));
                if (frames == null) { Reply(ctx, 400, "{}"); return; }
                foreach (string f in frames) FromPlugin(live, f);
                Reply(ctx, 200, "{}");
            }
            else if (verb == qa.vg.Pb() && rest == qa.vg.Pc())
            {
                string[] out_ = await live.Take(PollHoldMs);
                if (out_ == null) { Reply(ctx, 404, "{}"); return; }
                Reply(ctx, 200, new JObject { [qa.vg.Pa()] = new JArray(out_.Select(JObject.Parse)) }.ToString(Formatting.None));
            }
            else Reply(ctx, 400, "{}");
        }

        private PollLink LinkOf(string session)
        {
            lock (gate)
            {
                var link = plugin as PollLink;
                return link != null && link.Session == session && !link.Gone ? link : null;
            }
        }

        /// <summary>The send body's frames: JSON objects joined by qa.vg.cD() and closed by qa.vg.cd(). Each object is
        /// read to its closing brace first, so a piece that also occurs inside a frame cannot split it.</summary>
        private static List<string> SplitFrames(string s)
        {
            var frames = new List<string>();
            int i = 0;
            while (true)
            {
                int end = ObjectEnd(s, i);
                if (end < 0) return null;
                frames.Add(s.Substring(i, end - i));
                string tail = s.Substring(end);
                if (tail == qa.vg.cd()) return frames;
                if (!tail.StartsWith(qa.vg.cD(), StringComparison.Ordinal)) return null;
                i = end + qa.vg.cD().Length;
            }
        }

        private static int ObjectEnd(string s, int start)
        {
            if (start >= s.Length || s[start] != '{') return -1;
            int depth = 0;
            bool inString = false;
            for (int i = start; i < s.Length; i++)
            {
                char c = s[i];
                if (inString)
                {
                    if (c == '\\') i++;
                    else if (c == '"') inString = false;
                }
                else if (c == '"') inString = true;
                else if (c == '{' || c == '[') depth++;
                else if ((c == '}' || c == ']') && --depth == 0) return i + 1;
            }
            return -1;
        }

        private static JObject ParseObject(string text)
        {
            try { return text == null ? null : JObject.Parse(text); }
            catch (JsonException) { return null; }
        }

        private static void Reply(HttpListenerContext ctx, int status, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        public void Dispose()
        {
            DropPlugin();
            try { listener.Close(); } catch (Exception) { }
        }

        // ---- The two kinds of plugin link.

        private abstract class PluginLink
        {
            public abstract void Send(string frame);
            public abstract void Drop();
        }

        private sealed class SocketLink : PluginLink
        {
            private readonly WebSocket ws;
            private readonly Channel<string> outbox = Channel.CreateUnbounded<string>();

            public SocketLink(WebSocket ws)
            {
                this.ws = ws;
                Task.Run(Pump);
            }

            private async Task Pump()
            {
                while (await outbox.Reader.WaitToReadAsync())
                {
                    string frame;
                    while (outbox.Reader.TryRead(out frame))
                    {
                        try { await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(frame)), WebSocketMessageType.Text, true, CancellationToken.None); }
                        catch (Exception) { return; }
                    }
                }
            }

            public override void Send(string frame) { outbox.Writer.TryWrite(frame); }

            public override void Drop()
            {
                outbox.Writer.TryComplete();
                try { ws.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "relay dropped the link", CancellationToken.None).Wait(2000); } catch (Exception) { }
                try { ws.Abort(); } catch (Exception) { }
            }
        }

        private sealed class PollLink : PluginLink
        {
            public readonly string Session;
            private readonly object gate = new object();
            private readonly List<string> pending = new List<string>();
            private TaskCompletionSource<bool> signal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            public volatile bool Gone;

            public PollLink(string session) { Session = session; }

            public override void Send(string frame)
            {
                lock (gate) { pending.Add(frame); signal.TrySetResult(true); }
            }

            public override void Drop()
            {
                Gone = true;
                lock (gate) signal.TrySetResult(true);
            }

            /// <summary>The frames waiting for the mod, after at most holdMs; null once the session is gone.</summary>
            public async Task<string[]> Take(int holdMs)
            {
                Task wait;
                lock (gate) wait = pending.Count > 0 || Gone ? Task.CompletedTask : signal.Task;
                await Task.WhenAny(wait, Task.Delay(holdMs));
                lock (gate)
                {
                    if (Gone) return null;
                    string[] frames = pending.ToArray();
                    pending.Clear();
                    if (signal.Task.IsCompleted) signal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    return frames;
                }
            }
        }
    }

    /// <summary>One app connection carried by the relay: what the app sends goes to the mod as data frames, what the
    /// mod sends comes back here; the mod's x frame (or the plugin link ending) closes it with a code.</summary>
    public sealed class PhoneConn
    {
        public readonly string Id;
        private readonly StandInRelay relay;
        private readonly Channel<byte[]> inbox = Channel.CreateUnbounded<byte[]>();

        internal PhoneConn(StandInRelay relay, string id)
        {
            this.relay = relay;
            Id = id;
        }

        /// <summary>The close code (4410 from the mod, 1001 when the plugin link ended); null while open.</summary>
        public int? CloseCode { get; private set; }

        public void Send(byte[] data)
        {
            relay.SendToPlugin(new JObject { ["t"] = "data", ["id"] = Id, ["d"] = B64Url.Encode(data) });
        }

        /// <summary>The next message from the mod; null once the connection is closed and drained.</summary>
        public async Task<byte[]> ReceiveAsync(int timeoutMs)
        {
            using (var cts = new CancellationTokenSource(timeoutMs))
            {
                byte[] data;
                if (await inbox.Reader.WaitToReadAsync(cts.Token) && inbox.Reader.TryRead(out data)) return data;
                return null;
            }
        }

        /// <summary>The app hangs up; the mod is told.</summary>
        public void Close()
        {
            relay.Forget(this, true);
            Closed(1000);
        }

        internal void Deliver(byte[] data) { inbox.Writer.TryWrite(data); }

        internal void Closed(int code)
        {
            if (CloseCode == null) CloseCode = code;
            inbox.Writer.TryComplete();
        }
    }
}
