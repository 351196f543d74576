using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Oxide.Plugins.BelroRaCore;
using Oxide.Plugins.BelroRaGame;
using Oxide.Plugins.BelroRaHarmony;
using RustServer;
using Xunit;

namespace BelroRa.Tests
{
    // A player's bug reports by chat command and by the CUI window, and the team webhook.
    [Collection("server")]
    public class BugReportTests
    {
        /// <summary>
        /// The "server" collection shares one running server across these classes, and xUnit runs
        /// them one after another, so every global a test changes is put back in a finally block.
        /// </summary>
        readonly ServerFixture server;
        public BugReportTests(ServerFixture server) { this.server = server; }

        static EvlatiaCore Core => BelroRaHost.Game.Core;
        static List<string> Chat(ulong id) => BasePlayer.FindByID(id).ChatReceived;

        // Every element of the AddUI lists the player got from RpcReceived[from] on.
        static JArray Added(BasePlayer p, int from)
        {
            var all = new JArray();
            // Pass the RpcReceived count taken before an action to see only the UI that action
            // sent.
            for (int i = from; i < p.RpcReceived.Count; i++)
                if (p.RpcReceived[i].rpc == CuiBuilder.AddUiRpc) foreach (JToken e in JArray.Parse(p.RpcReceived[i].payload)) all.Add(e);
            return all;
        }

        /// <summary>
        /// "$.." is recursive descent, so every property with that name at any depth is collected.
        /// For example, Values(ui, "command") gathers all button and input commands.
        /// </summary>
        static List<string> Values(JArray ui, string key) => ui.SelectTokens("$.." + key).Select(t => (string)t).ToList();

        [Fact]
        public void ChatCommandFilesAReportStaffSeeItAndThePlayerFollowsUp()
        {
            const ulong id = 76561198000009001;
            server.Run("sim.connect " + id + " Ida");
            // The sequence is read after the connect, so the event filter below sees only this
            // test's bug events.
            long seq = (long)JObject.Parse(server.Run("evlatia.status"))["lastSeq"];

            // The command is never broadcast as chat, even when it is rejected. "hi" has 2
            // characters, which is under the 10-character minimum.
            Assert.Equal("chat not broadcast", server.Run("sim.chat " + id + " /bug hi"));
            Assert.EndsWith("Details are too short (at least 10 characters).", Chat(id).Last());
            server.Run("sim.chat " + id + " /bug The door by the lake never opens");
            Match filed = Regex.Match(Chat(id).Last(), @"Bug report #(\d+) submitted\.");
            Assert.True(filed.Success, Chat(id).Last());
            string n = filed.Groups[1].Value;
            // A second new report right after the first is refused by the cooldown. The wait is
            // shown as a single digit of minutes.
            server.Run("sim.chat " + id + " /bug The lamp flickers all night long");
            Assert.Matches(@"Please wait \dm before sending another report\.$", Chat(id).Last());

            // "/bug <number> <text>" replies to an existing report, so the cooldown that blocked
            // the line above does not apply here.
            server.Run("sim.chat " + id + " /bug " + n + " It opens after a relog");
            Assert.Contains("Reply sent to bug #" + n + ".", Chat(id).Last());
            // Only the lines after this count are joined, so earlier messages can't satisfy the
            // checks.
            int before = Chat(id).Count;
            server.Run("sim.chat " + id + " /bug " + n);
            string shown = string.Join("\n", Chat(id).Skip(before));
            Assert.Contains("#" + n + " Other · New", shown);
            Assert.Contains("You: The door by the lake never opens", shown);
            Assert.Contains("You: It opens after a relog", shown);

            // Staff see the report and the reply on the core's event feed.
            var changes = JArray.Parse(server.Run("evlatia.events " + seq))
                .Where(e => (string)e["t"] == "bug" && (string)e["d"]["steamId"] == id.ToString())
                .Select(e => (string)e["d"]["id"] + " " + (string)e["d"]["category"] + " " + (string)e["d"]["change"]);
            // The events are only the new report and the reply, in that order. The too-short and
            // cooldown-rejected attempts leave no event.
            Assert.Equal(new[] { n + " Other New bug report", n + " Other Player reply" }, changes);
        }

        [Fact]
        public void WindowButtonsPickSubmitReadAnswerAndClose()
        {
            const ulong id = 76561198000009002;
            // The tags are global to the shared server, so they are saved here and restored in
            // finally.
            string tags = ConVar.Server.tags;
            ConVar.Server.tags = "standin,modded";
            try
            {
                server.Run("sim.connect " + id + " Jon");
                BasePlayer p = BasePlayer.FindByID(id);
                // The result is the RPC count before the command, so Added(p, click(...)) holds
                // exactly what that click produced.
                Func<string, int> click = cmd => { int at = p.RpcReceived.Count; server.Run("sim.client " + id + " " + cmd); return at; };

                server.Run("sim.chat " + id + " /bug");
                JArray ui = Added(p, 0);
                Assert.Equal("Overlay", (string)ui.First(e => (string)e["name"] == "evlatia.bug.root")["parent"]);
                Assert.Contains("NeedsCursor", Values(ui, "type"));
                // The report text box is a multi-line field: its lineType parses as the client's InputField.LineType.
                Assert.Equal(new[] { UnityEngine.UI.InputField.LineType.MultiLineNewline }, Values(ui, "lineType").Select(Enum.Parse<UnityEngine.UI.InputField.LineType>));
                List<string> commands = Values(ui, "command");
                // Each button and input sends the console command the mod registers for clients.
                Assert.All(commands, c => Assert.StartsWith(GameBugs.UiCommand + " ", c));
                // ServerUser must be set or clients could not run the command, and no button in
                // the window would work.
                Assert.True(ConsoleSystem.Index.Server.Dict[(Facepunch.StringView)GameBugs.UiCommand].ServerUser);

                // Submitting before choosing a category is refused.
                Assert.Contains("Choose one of the listed report types.", Values(Added(p, click(GameBugs.UiCommand + " submit")), "text"));
                // The first "cat" button is taken; the check against categories[0] depends on the
                // buttons following the configured order.
                click(commands.First(c => c.StartsWith(GameBugs.UiCommand + " cat ")));
                // The input's command is sent with the typed text appended after it.
                click(commands.Single(c => c.EndsWith(" text")) + " The lamp flickers on the wall");
                // After a submit the view changes, so the commands are re-read from it (reply,
                // answer, back).
                commands = Values(Added(p, click(GameBugs.UiCommand + " submit")), "command");
                int n = int.Parse(Regex.Match(Chat(id).Last(), @"Report #(\d+) was sent").Groups[1].Value);
                Assert.Equal(Core.CurrentBugSettings.categories[0], Core.BugOfPlayer(id.ToString(), n).category);

                // The reply field only holds the text, and "answer" sends it. The thread then has
                // two entries, checked at the end.
                click(commands.Single(c => c.EndsWith(" reply")) + " Still flickering");
                Assert.Contains("Still flickering", Values(Added(p, click(commands.Single(c => c.EndsWith(" answer")))), "text"));
                commands = Values(Added(p, click(commands.Single(c => c.EndsWith(" back")))), "command");
                Assert.Contains("#" + n + " · ", string.Join("|", Values(Added(p, click(GameBugs.UiCommand + " read " + n)), "text")));
                Assert.Contains(GameBugs.UiCommand + " read " + n, commands);

                // Rate limit: of 15 clicks within two seconds only 12 are handled.
                ServerHost.AdvanceTime(3);
                int from = p.RpcReceived.Count;
                for (int i = 0; i < 15; i++) click(GameBugs.UiCommand + " tab new");
                // Each handled "tab new" tears down and redraws the tabs panel, so counting those
                // destroys counts handled clicks: 15 sent, 3 dropped.
                Assert.Equal(12, p.RpcReceived.Skip(from).Count(r => r.rpc == CuiBuilder.DestroyUiRpc && r.payload == "evlatia.bug.tabs"));

                ServerHost.AdvanceTime(3);
                click(GameBugs.UiCommand + " close");
                Assert.Equal((CuiBuilder.DestroyUiRpc, "evlatia.bug.root"), p.RpcReceived.Last());
                int closed = click(GameBugs.UiCommand + " tab your");
                // With the window closed, a click sends nothing, so the count before equals the
                // count after.
                Assert.Equal(closed, p.RpcReceived.Count);
                // The thread holds the report and its one reply. The clicks after closing added
                // nothing.
                Assert.Equal(2, Core.BugOfPlayer(id.ToString(), n).thread.Count);
            }
            finally { ConVar.Server.tags = tags; }
        }

        [Fact]
        public void NewReportPostsTheTeamWebhookAndAFailingOneIsWarned()
        {
            BugSettings settings = Core.CurrentBugSettings;
            // The HTTP hook may be called off the test thread, hence the concurrent queue and the
            // polling with Until.
            var posted = new ConcurrentQueue<(string url, string body)>();
            const string hook = "https://hooks.discord.com/api/webhooks/123/abcdefghij";
            Assert.True(EvlatiaBugs.IsWebhook(hook));
            settings.webhook = hook;
            settings.rewardCommand = "inventory.giveto {steamid} scrap {amount}";
            settings.rewardAmount = 50;
            Core.BugWebhookHttp = (url, body) => posted.Enqueue((url, body));
            try
            {
                server.Run("sim.connect 76561198000009003 Kim");
                server.Run("sim.chat 76561198000009003 /bug Hey @everyone the **shop** is empty");
                server.Until(() => posted.Count == 1);
                posted.TryDequeue(out var sent);
                Assert.Equal(hook, sent.url);
                JObject body = JObject.Parse(sent.body);
                Assert.Equal("Bug Reports", (string)body["username"]);
                // An empty "parse" list keeps Discord from pinging anyone the text mentions.
                Assert.Empty((JArray)body["allowed_mentions"]["parse"]);
                JObject embed = (JObject)body["embeds"][0];
                Assert.Equal("Bug report - Other", (string)embed["title"]);
                // A zero-width space after "@" and escaped asterisks make the player's text show
                // literally instead of as a mention or bold.
                Assert.Equal("Hey @\u200beveryone the \\**shop\\** is empty", (string)embed["description"]);
                Assert.Equal(ConVar.Server.hostname, (string)embed["footer"]["text"]);
                var fields = embed["fields"].ToDictionary(f => (string)f["name"], f => (string)f["value"]);
                Assert.Equal("Kim (76561198000009003)", fields["Player"]);
                Assert.Matches(@"^#\d+$", fields["Ticket"]);
                // {steamid} and {amount} are filled in (50 here), and the result is wrapped in a
                // code block.
                Assert.Equal("```inventory.giveto 76561198000009003 scrap 50```", fields["Reward"]);

                Core.BugWebhookHttp = (url, body) => throw new IOException("HTTP 404");
                server.Run("sim.connect 76561198000009004 Lin");
                server.Run("sim.chat 76561198000009004 /bug The shop stays empty after restart");
                // The exception's message is carried into the logged warning.
                server.Until(() => server.LogLines().Any(l => l.Contains("Evlatia Bugs: team notification failed: HTTP 404")));
            }
            finally
            {
                Core.BugWebhookHttp = null;
                settings.webhook = settings.rewardCommand = string.Empty;
                // 500 is the amount the staff test expects as "scrap500".
                settings.rewardAmount = 500;
            }
        }

        [Fact]
        public void StaffListShowReplySetStatusRewardAndDeleteFromTheConsole()
        {
            const ulong id = 76561198000009005;
            BugSettings settings = Core.CurrentBugSettings;
            // A reward that sets server.tags makes running it visible as the tag value; with
            // rewardAmount 500 it becomes "scrap500".
            settings.rewardCommand = "server.tags scrap{amount}";
            string tags = ConVar.Server.tags;
            Func<string, JObject> run = line => JObject.Parse(server.Run(line));
            // JSON sent as base64url travels as a single console argument even when it contains
            // spaces.
            Func<object, string> b64 = o => B64Url.EncodeText(JObject.FromObject(o).ToString());
            try
            {
                server.Run("sim.connect " + id + " Mia");
                server.Run("sim.chat " + id + " /bug The bridge sinks under the river");
                int n = int.Parse(Regex.Match(Chat(id).Last(), @"#(\d+)").Groups[1].Value);

                Assert.Equal(n, (int)run(qa.vg.jf())["reports"][0]["id"]);
                Assert.Single(run(qa.vg.jf() + " " + qa.vg.gD() + " 1")["reports"]);
                Assert.DoesNotContain(run(qa.vg.jf() + " " + qa.vg.jD() + " 200 " + n)["reports"], r => (int)r["id"] == n);
                Assert.Equal(qa.vg.jK(), (string)run(qa.vg.jf() + " bogus")["detail"]);
                Assert.Equal("The bridge sinks under the river", (string)run(qa.vg.jg() + " " + n)["thread"][0]["text"]);
                // An unknown id is answered with a detail ending in that id.
                Assert.Equal(qa.vg.jk() + "99999", (string)run(qa.vg.jg() + " 99999")["detail"]);

                var reply = new Dictionary<string, string> { [qa.vg.gn()] = "Ops", [qa.vg.gH()] = "Looking at it" };
                Assert.True((bool)run(qa.vg.jG() + " " + n + " " + b64(reply))["delivered"]);
                Assert.Contains("Looking at it", Chat(id).Last());
                Assert.Equal(qa.vg.jo(), (string)run(qa.vg.jh() + " " + n + " sunk")["detail"]);
                server.Run("sim.disconnect " + id);
                reply[qa.vg.gH()] = "Found the leak";
                // The reporter is offline, so the reply is stored instead of delivered.
                Assert.False((bool)run(qa.vg.jG() + " " + n + " " + b64(reply))["delivered"]);
                Assert.Equal(BugStatuses.Fixed, (string)run(qa.vg.jh() + " " + n + " " + BugStatuses.Fixed)["report"]["status"]);
                server.Run("sim.connect " + id + " Mia");
                // Stored messages go out some seconds after joining, and 11 s covers that delay.
                ServerHost.AdvanceTime(11);
                server.Until(() => Chat(id).Any(m => m.Contains(BugStatuses.PlayerLine(BugStatuses.Fixed))));
                Assert.Contains(Chat(id), m => m.EndsWith("Admin: Found the leak · Reply: /bug " + n + " <text>"));

                Assert.Equal("server.tags scrap500", (string)run(qa.vg.ji() + " " + n)["command"]);
                // The reward command runs separately from the reply, so the test waits for the tag
                // to change.
                server.Until(() => ConVar.Server.tags == "scrap500");
                // A second reward for the same report is refused.
                Assert.StartsWith(qa.vg.jv(), (string)run(qa.vg.ji() + " " + n)["detail"]);
                Assert.Equal("server.tags scrap{amount}", (string)run(qa.vg.jH())["rewardCommand"]);
                // An unknown settings key is refused, and the detail ends with the key's name.
                Assert.Equal(qa.vg.Hp() + "nope", (string)run(qa.vg.jj() + " " + b64(new { nope = 1 }))["detail"]);
                // The audit keeps the config command with the hidden token value replaced.
                run(qa.vg.jj() + " " + b64(new Dictionary<string, string> { [qa.vg.Ka()] = "tok-0123456789" }));
                // The last matching entry is taken so the config command just sent is the one
                // read.
                string logged = (string)run(CoreCommands.Audit + " 1000")["entries"].Last(e => ((string)e["command"]).StartsWith(qa.vg.jj()))["command"];
                // The command name and the space after it are skipped to decode the base64url
                // argument.
                Assert.Equal(qa.vg.EO(), (string)JObject.Parse(B64Url.DecodeText(logged.Substring(qa.vg.jj().Length + 1)))[qa.vg.Ka()]);
                Assert.Equal(n, (int)run(qa.vg.jI() + " " + n)["deleted"]);
                Assert.Equal(qa.vg.jk() + n, (string)run(qa.vg.jg() + " " + n)["detail"]);
            }
            finally
            {
                settings.rewardCommand = string.Empty;
                ConVar.Server.tags = tags;
            }
        }
    }
}
