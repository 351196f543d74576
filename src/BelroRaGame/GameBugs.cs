/*
 * Runs a per-player bug-report window drawn with Rust's client UI, plus a chat fallback when the
 * window is unavailable. A chat command opens the window. Each button or input sends a console
 * command back, and OnConsole rate-limits and splits it into an action and an argument for Handle.
 * Handle changes the player's View and repaints only the affected pane (tabs, body, category grid,
 * progress line or note). Each pane is first destroyed by its fixed name and then sent again. The
 * View dictionary holds the tab, the open report id, the draft and reply text, and visibility.
 * BugChanged uses it to refresh an open window when a report changes elsewhere.
 */
namespace Oxide.Plugins.BelroRaGame
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using Newtonsoft.Json.Linq;
    using Oxide.Plugins.BelroRaCore;
    using UnityEngine;

    // The bug-report window. It is painted behind a scrim, and each pane is
    // destroyed and sent again when it changes. Every click comes back over one
    // server command (bugui): submit, open, a category, an answer, back.
    public sealed class GameBugs : IBugsUi
    {
        /// <summary>
        /// Console command that every button and input in the window sends.
        /// </summary>
        public const string UiCommand = "evlatia.bugui";

        // One place for every colour in every screen.
        private const string Scrim = "0.031 0.024 0.020 0.66";
        private const string Ground = "0.078 0.067 0.059 1";
        private const string Raised = "0.118 0.102 0.090 1";
        private const string Overlay = "0.157 0.137 0.122 1";
        private const string BorderSubtle = "0.200 0.180 0.165 1";
        private const string BorderStrongColor = "0.298 0.275 0.251 1";
        private const string BorderControl = "0.478 0.447 0.408 1";
        private const string TextPrimary = "0.949 0.918 0.863 1";
        private const string TextSecondary = "0.722 0.690 0.639 1";
        private const string TextTertiary = "0.588 0.557 0.514 1";
        private const string AccentFill = "0.914 0.878 0.824 1";
        private const string OnFill = "0.078 0.067 0.059 1";
        private const string Ok = "0.357 0.780 0.576 1";
        private const string Warn = "0.937 0.796 0.306 1";
        private const string Error = "0.886 0.451 0.310 1";
        private const string Info = "0.455 0.659 0.847 1";
        private const string Clear = "0 0 0 0";

        /// <summary>
        /// Fixed element names. A pane can be destroyed by one of these names and redrawn without
        /// rebuilding the whole window.
        /// </summary>
        private const string Root = "evlatia.bug.root";
        private const string Window = "evlatia.bug.win";
        private const string Tabs = "evlatia.bug.tabs";
        private const string Body = "evlatia.bug.body";
        private const string Cats = "evlatia.bug.cats";
        private const string Note = "evlatia.bug.note";
        private const string Count = "evlatia.bug.count";

        /// <summary>
        /// Pixel layout of the window. BodyTop is where the body pane starts below the header and
        /// tabs, so the body is 540 - 108 = 432 tall.
        /// </summary>
        private const float WindowWidth = 720f;
        private const float WindowHeight = 540f;
        private const float BodyTop = 108f;
        private const float Pad = 16f;
        /// <summary>
        /// ListRows caps the rows in the report list, and Bubbles caps the thread messages drawn
        /// when reading a report.
        /// </summary>
        private const int ListRows = 7;
        private const int Bubbles = 6;
        /// <summary>
        /// Shared counter that gives anonymous elements unique names across all players and
        /// repaints.
        /// </summary>
        private static int nameSerial;

        // One per player; this is not saved across a restart.
        private readonly Dictionary<ulong, View> views = new Dictionary<ulong, View>();
        /// <summary>
        /// Source of Core and Host, read on each use rather than cached, so a missing core is
        /// checked at every entry point.
        /// </summary>
        private readonly EvlatiaGame game;

        public GameBugs(EvlatiaGame game) { this.game = game; }

        private EvlatiaCore Core { get { return game.Core; } }

        /// <summary>
        /// Handles "/&lt;bugs command&gt; [text]". It returns false for any other line so other
        /// handlers can see it, and returns true once the command word matches, even if reporting
        /// fails.
        /// </summary>
        public bool OnChatCommand(BasePlayer player, string line)
        {
            // The command word is compared in lower case. Everything after the first space,
            // trimmed, becomes the report text for the chat path.
            if (player == null || string.IsNullOrEmpty(line) || line[0] != '/') return false;
            var rest = line.Substring(1).Trim();
            var cut = rest.IndexOf(' ');
            if ((cut < 0 ? rest : rest.Substring(0, cut)).ToLowerInvariant()
                != EvlatiaTokens.CmdBugs) return false;
            var text = cut < 0 ? string.Empty : rest.Substring(cut + 1).Trim();
            try
            {
                var core = Core;
                // There are three outcomes. Reports are closed; the window opens, on the Your tab
                // if there is unseen news and otherwise on the New tab; or the text goes through
                // the chat-based flow.
                if (core == null || !core.BugsEnabled)
                    player.ChatMessage(Prefix() + EvlatiaLang.BugsClosed);
                else if (core.BugWindowActive)
                    Open(player, core.BugNewsCount(player.UserIDString) > 0
                        ? EvlatiaTokens.BugTabYour : EvlatiaTokens.BugTabNew, 0);
                else
                {
                    // Only x and z of the player's position go with the report.
                    var spot = player.transform.position;
                    foreach (var message in core.BugChat(
                        player.UserIDString, player.displayName, text, player.IsAdmin,
                        true, spot.x, spot.z))
                        player.ChatMessage(Prefix() + message);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are passed to the host rather than thrown back into the chat hook.
                game.Host.Fail(EvlatiaLang.WhereBugs, ex);
            }
            return true;
        }

        /// <summary>
        /// Entry point for every UI click and input. Commands from players without a visible window
        /// are ignored, so a stale client UI cannot act after Close or Forget.
        /// </summary>
        public void OnConsole(ConsoleSystem.Arg arg)
        {
            try
            {
                if (arg == null || arg.Connection == null) return;
                var player = arg.Connection.player as BasePlayer;
                if (player == null || !player.IsConnected) return;
                View view;
                if (!views.TryGetValue(player.userID, out view) || !view.Visible) return;
                var core = Core;
                // If the window was switched off while open, the client UI is torn down and marked
                // hidden instead of acting on the click.
                if (core == null || !core.BugWindowActive)
                {
                    view.Visible = false;
                    Destroy(player, Root);
                    return;
                }
                // Rate limit. A counter is reset every 2 seconds of real time, and the 13th and
                // later actions inside one window are dropped. For example, 15 clicks within 1.5 s
                // leave only the first 12 handled.
                var now = Time.realtimeSinceStartup;
                if (now - view.WindowStart > 2f)
                {
                    view.WindowStart = now;
                    view.Actions = 0;
                }
                if (++view.Actions > 12) return;
                // The first word, lower-cased, is the action, and the raw remainder is its
                // argument, capped at 4000 characters before it reaches any handler.
                var all = arg.FullString.ToString() ?? string.Empty;
                var cut = all.IndexOf(' ');
                var action = (cut < 0 ? all : all.Substring(0, cut)).ToLowerInvariant();
                var rest = cut < 0 ? string.Empty : all.Substring(cut + 1);
                if (rest.Length > 4000) rest = rest.Substring(0, 4000);
                Handle(player, view, action, rest);
            }
            catch (Exception ex)
            {
                if (game.Host != null) game.Host.Fail(EvlatiaLang.WhereBugUi, ex);
            }
        }

        /// <summary>
        /// Dispatches one action against the player's View. Unknown actions do nothing, and any
        /// disabled state closes the window first.
        /// </summary>
        private void Handle(BasePlayer player, View view, string action, string rest)
        {
            var core = Core;
            if (core == null || !core.BugsEnabled) { Close(player); return; }
            var settings = core.CurrentBugSettings;
            if (action == EvlatiaTokens.ActClose)
                Close(player);
            else if (action == EvlatiaTokens.ActTab)
            {
                // Any value other than the Your token selects New. Switching tabs always returns
                // to the list or compose screen.
                view.Tab = rest == EvlatiaTokens.BugTabYour ? EvlatiaTokens.BugTabYour : EvlatiaTokens.BugTabNew;
                view.Open = 0;
                PaintTabs(player, view);
                PaintBody(player, view);
            }
            else if (action == EvlatiaTokens.ActCat)
            {
                int i;
                // NumberStyles.None rejects signs, spaces and separators, and the bounds check
                // keeps the index inside the current category list. The index is the one appended
                // to the button command in Categories.
                if (!int.TryParse(rest, NumberStyles.None, CultureInfo.InvariantCulture, out i)
                    || i < 0 || i >= settings.categories.Count) return;
                view.Category = settings.categories[i];
                // The grid is redrawn only when the compose screen is showing. Otherwise the
                // choice is just stored for later.
                if (view.Tab == EvlatiaTokens.BugTabNew && view.Open == 0)
                {
                    Destroy(player, Cats);
                    var cats = new CuiBuilder();
                    Categories(cats, view, settings);
                    Add(player, cats);
                }
            }
            else if (action == EvlatiaTokens.ActText)
            {
                // Input fields send their whole content on change, so the draft is replaced, not
                // appended. It is clipped to the configured maximum, and only the progress line is
                // repainted.
                view.Draft = EvlatiaText.Clip(rest.Trim(), settings.maxLength);
                if (view.Tab == EvlatiaTokens.BugTabNew) Progress(player, view, settings);
            }
            else if (action == EvlatiaTokens.ActSubmit)
            {
                // Submission is accepted only from the New tab.
                if (view.Tab != EvlatiaTokens.BugTabNew) return;
                var spot = player.transform.position;
                int id;
                var error = core.BugSubmit(player.UserIDString, player.displayName, view.Category,
                    view.Draft, player.IsAdmin, true, spot.x, spot.z, out id);
                // On error the draft and category are kept and the message appears in the note
                // area, so the player can correct and resend.
                if (error != null) { ShowNote(player, view, error, Error); return; }
                // On success the compose state is cleared and the window jumps to the new report,
                // marked as seen so it does not count as news. Chat then confirms the id.
                view.Draft = string.Empty;
                view.Category = null;
                view.Tab = EvlatiaTokens.BugTabYour;
                view.Open = id;
                core.BugSeen(player.UserIDString, id);
                PaintTabs(player, view);
                PaintBody(player, view);
                player.ChatMessage(Prefix() + EvlatiaLang.BugThanksLead + id + EvlatiaLang.BugThanksTail);
            }
            else if (action == EvlatiaTokens.ActRead)
            {
                int id;
                // The id must parse and belong to this player, or the click is ignored.
                if (!int.TryParse(rest, NumberStyles.None, CultureInfo.InvariantCulture, out id)
                    || core.BugOfPlayer(player.UserIDString, id) == null) return;
                view.Tab = EvlatiaTokens.BugTabYour;
                view.Open = id;
                // Any half-typed reply from a previously opened report is discarded.
                view.Reply = string.Empty;
                core.BugSeen(player.UserIDString, id);
                PaintTabs(player, view);
                PaintBody(player, view);
            }
            else if (action == EvlatiaTokens.ActBack)
            {
                view.Open = 0;
                PaintTabs(player, view);
                PaintBody(player, view);
            }
            else if (action == EvlatiaTokens.ActReply)
                view.Reply = EvlatiaText.Clip(rest.Trim(), BugLimits.MessageMax);
            else if (action == EvlatiaTokens.ActAnswer)
            {
                // Answering needs an open report. A successful send clears the box and repaints
                // the thread.
                if (view.Open == 0) return;
                var error = core.BugPlayerReply(player.UserIDString, player.displayName, view.Open, view.Reply);
                if (error != null) { ShowNote(player, view, error, Error); return; }
                view.Reply = string.Empty;
                PaintBody(player, view);
            }
        }

        // Repaints an open window when one of the player's reports changes.
        public void BugChanged(string steamId, int bugId)
        {
            // The player id arrives as a string and must parse as a ulong to match the dictionary
            // key. Players without a visible window are skipped.
            ulong userId;
            View view;
            if (!ulong.TryParse(steamId, out userId) || !views.TryGetValue(userId, out view) || !view.Visible)
                return;
            var core = Core;
            if (core == null || !core.BugWindowActive) return;
            var player = BasePlayer.FindByID(userId);
            if (player == null || !player.IsConnected) return;
            // The body is repainted only if it shows the list or this exact report. If the report
            // is open, it is also marked seen so its change does not remain as news.
            if (view.Tab == EvlatiaTokens.BugTabYour)
            {
                if (view.Open == 0 || view.Open == bugId)
                {
                    if (view.Open == bugId) core.BugSeen(steamId, bugId);
                    PaintBody(player, view);
                }
            }
            // Tabs are always repainted because the news badge count may have changed.
            PaintTabs(player, view);
        }

        /// <summary>
        /// Drops the player's state, so the next open starts on fresh defaults.
        /// </summary>
        public void Forget(BasePlayer player)
        {
            if (player != null) views.Remove(player.userID);
        }

        /// <summary>
        /// Destroys the window for every connected player who had it visible, then forgets all
        /// state.
        /// </summary>
        public void CloseAll()
        {
            foreach (var entry in views)
                if (entry.Value.Visible)
                {
                    var player = BasePlayer.FindByID(entry.Key);
                    if (player != null && player.IsConnected) Destroy(player, Root);
                }
            views.Clear();
        }

        /// <summary>
        /// Chat prefix. The closing tag relies on the theme value opening a colour tag.
        /// </summary>
        private static string Prefix() { return EvlatiaTheme.Error + EvlatiaLang.Prefix + "</color> "; }

        /// <summary>
        /// Sends a built UI batch to one client. It quietly does nothing without a server instance
        /// or a network connection.
        /// </summary>
        private static void Add(BasePlayer player, CuiBuilder cui)
        {
            var instance = CommunityEntity.ServerInstance;
            if (instance == null || player == null || player.net == null || player.net.connection == null) return;
            instance.ClientRPC(RpcTarget.Player(CuiBuilder.AddUiRpc, player), cui.Json());
        }

        /// <summary>
        /// Removes a named element from one client. Destroying a parent also removes the elements
        /// created under it.
        /// </summary>
        private static void Destroy(BasePlayer player, string panel)
        {
            var instance = CommunityEntity.ServerInstance;
            if (instance == null || player == null || player.net == null || player.net.connection == null) return;
            instance.ClientRPC(RpcTarget.Player(CuiBuilder.DestroyUiRpc, player), panel);
        }

        /// <summary>
        /// Marks the view hidden so later console commands from this player are ignored, then
        /// removes the whole window.
        /// </summary>
        private void Close(BasePlayer player)
        {
            View view;
            if (views.TryGetValue(player.userID, out view)) view.Visible = false;
            Destroy(player, Root);
        }

        /// <summary>
        /// Builds the full window: the scrim root, the centred frame and the header. It then paints
        /// the tabs and body into it. It does nothing when the window feature is inactive, and
        /// creates the View on first use.
        /// </summary>
        private void Open(BasePlayer player, string tab, int openId = 0)
        {
            var core = Core;
            if (core == null || !core.BugWindowActive) return;
            View view;
            if (!views.TryGetValue(player.userID, out view)) views[player.userID] = view = new View();
            view.Tab = tab;
            view.Open = openId;
            view.Visible = true;
            // Opening straight onto a report counts as reading it.
            if (openId != 0) core.BugSeen(player.UserIDString, openId);

            // Clears any previous copy so a second open does not stack windows.
            Destroy(player, Root);
            var cui = new CuiBuilder();
            // The root fills the screen and enables cursor and keyboard, so the player can click
            // and type while the window is up.
            cui.Add(Root, EvlatiaTokens.UiLayer, new JObject
            {
                ["type"] = UiElement.Panel,
                ["color"] = Scrim,
                ["material"] = CuiBuilder.ScrimMaterial
            }, CuiBuilder.Fill(), new JObject
            {
                ["type"] = UiElement.CursorEnabled
            }, new JObject
            {
                ["type"] = UiElement.KeyboardEnabled
            });
            cui.Add(Window, Root, new JObject
            {
                ["type"] = UiElement.Panel,
                ["color"] = Ground
            }, new JObject
            {
                ["type"] = UiElement.RectTransform,
                [CuiBuilder.AnchorMinKey] = CuiBuilder.Centre,
                [CuiBuilder.AnchorMaxKey] = CuiBuilder.Centre,
                [CuiBuilder.OffsetMinKey] = EvlatiaTokens.BugWindowMin,
                [CuiBuilder.OffsetMaxKey] = EvlatiaTokens.BugWindowMax
            }, CuiBuilder.Outline(BorderSubtle));
            cui.Panel(EvlatiaTokens.BugHeader, Window, Raised, CuiBuilder.Rect(0, 0, WindowWidth, 56f));
            cui.Panel(NextName(), Window, BorderSubtle, CuiBuilder.Rect(0, 56f, WindowWidth, 1f));
            cui.Label(EvlatiaTokens.BugHeader, EvlatiaLang.BugsTitle, 20, TextPrimary, EvlatiaTheme.Display,
                CuiBuilder.Rect(20f, 0, 400f, 56f), true, null);
            // The server hostname is clipped to 60 characters and escaped before it is shown in
            // the header.
            var host = EvlatiaBugs.Escape(EvlatiaText.Clip(ConVar.Server.hostname ?? string.Empty, 60));
            cui.Label(EvlatiaTokens.BugHeader, host, 12, TextTertiary, EvlatiaTheme.Mono,
                CuiBuilder.Rect(220f, 0, WindowWidth - 332f, 56f), false, null);
            cui.Button(EvlatiaTokens.BugHeader, EvlatiaTokens.BugCmdClose, Overlay, EvlatiaLang.ActionClose, 13, TextPrimary,
                CuiBuilder.Rect(WindowWidth - 96f, 12f, 80f, 32f), BorderControl);
            Add(player, cui);
            PaintTabs(player, view);
            PaintBody(player, view);
        }

        /// <summary>
        /// Example: the 5th call returns the prefix followed by "5".
        /// </summary>
        private static string NextName() { return CuiBuilder.NamePrefix + (++nameSerial).ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Redraws the two tab buttons. The active tab uses the accent fill without a border, and
        /// the inactive one is muted with a subtle border.
        /// </summary>
        private void PaintTabs(BasePlayer player, View view)
        {
            Destroy(player, Tabs);
            var cui = new CuiBuilder();
            cui.Panel(Tabs, Window, Clear, CuiBuilder.Rect(Pad, 68f, WindowWidth - 32f, 32f));
            var yours = view.Tab == EvlatiaTokens.BugTabYour;
            var news = Core != null ? Core.BugNewsCount(player.UserIDString) : 0;
            cui.Button(Tabs, EvlatiaTokens.BugCmdTabNew, yours ? Overlay : AccentFill,
                EvlatiaLang.BugsTabNew, 13,
                yours ? TextSecondary : OnFill, CuiBuilder.Rect(0, 0, 160f, 32f),
                yours ? BorderSubtle : null);
            cui.Button(Tabs, EvlatiaTokens.BugCmdTabYour, yours ? AccentFill : Overlay, EvlatiaLang.BugsTabYour, 13,
                yours ? OnFill : TextSecondary, CuiBuilder.Rect(168f, 0, 160f, 32f),
                yours ? null : BorderSubtle);
            if (news > 0)
            {
                // The news badge sits at x 302 to 320, on the right end of the Your tab button,
                // which spans 168 to 328. It is built under Tabs, so destroying Tabs removes it
                // too.
                cui.Panel(Count, Tabs, Warn, CuiBuilder.Rect(302f, 9, 18f, 14));
                cui.Label(Count, news.ToString(CultureInfo.InvariantCulture), 10, OnFill,
                    EvlatiaTheme.Compact, CuiBuilder.Fill(), true, null);
            }
            Add(player, cui);
        }

        /// <summary>
        /// Chooses the body screen: compose on the New tab, the thread when a report is open,
        /// otherwise the list. Any screen change goes through here.
        /// </summary>
        private void PaintBody(BasePlayer player, View view)
        {
            Destroy(player, Body);
            var core = Core;
            if (core == null) return;
            var cui = new CuiBuilder();
            cui.Panel(Body, Window, Clear, CuiBuilder.Rect(0, BodyTop, WindowWidth, WindowHeight - BodyTop));
            var settings = core.CurrentBugSettings;
            if (view.Tab == EvlatiaTokens.BugTabNew) Compose(cui, view, settings);
            else if (view.Open != 0)
            {
                var report = core.BugOfPlayer(player.UserIDString, view.Open);
                // If the open report no longer exists for this player, the view falls back to the
                // list and forgets the id.
                if (report == null)
                {
                    view.Open = 0;
                    List(cui, player, core);
                }
                else Reading(cui, view, report, core);
            }
            else List(cui, player, core);
            Add(player, cui);
        }

        /// <summary>
        /// Lays out the compose screen top to bottom: category grid, text heading, text box, hint,
        /// submit button and length status. The text box takes whatever height is left.
        /// </summary>
        private void Compose(CuiBuilder cui, View view, BugSettings settings)
        {
            var width = WindowWidth - 32f;
            cui.Label(Body, EvlatiaLang.BugsCategoryHeading, 11, TextTertiary, EvlatiaTheme.Display,
                CuiBuilder.Rect(Pad, 4f, 300f, 18f), true, null);
            if (!string.IsNullOrEmpty(settings.rewardNotice))
                cui.Label(Body, EvlatiaBugs.Escape(settings.rewardNotice), 11, Ok, EvlatiaTheme.Mono,
                    CuiBuilder.Rect(316f, 4f, WindowWidth - 332f, 18f), true, null);
            Categories(cui, view, settings);
            // Ceiling division for a three-column grid. With 7 categories, rows = 3, so textTop =
            // 30 + 126 + 12 = 168.
            var rows = (settings.categories.Count + 2) / 3;
            float textTop = 30 + rows * 42 + 12;
            cui.Label(Body, EvlatiaLang.BugsTextHeading, 11, TextTertiary, EvlatiaTheme.Display,
                CuiBuilder.Rect(Pad, textTop, 300f, 18f), true, null);
            // The heading's top is reused for the progress line, which the other Progress overload
            // recomputes with the same formula so a repaint lands in the same place.
            var headingTop = textTop;
            textTop += 24;
            // Continuing the example, textTop is 192 and the box height is max(90, 432 - 192 - 92)
            // = 148.
            var boxHeight = Math.Max(90f, WindowHeight - BodyTop - textTop - 92f);
            cui.Panel(EvlatiaTokens.BugDraft, Body, Raised, CuiBuilder.Rect(Pad, textTop, width, boxHeight), BorderStrongColor);
            cui.Input(EvlatiaTokens.BugText, EvlatiaTokens.BugDraft, view.Draft, 14, TextPrimary,
                settings.maxLength, EvlatiaTokens.BugCmdText,
                CuiBuilder.Rect(10f, 8f, width - 20f, boxHeight - 16f), true);
            textTop += boxHeight + 8;
            cui.Label(Body, EvlatiaBugs.Escape(settings.hint), 11, TextTertiary, EvlatiaTheme.Body,
                CuiBuilder.Rect(Pad, textTop, width, 30f));
            cui.Button(Body, EvlatiaTokens.BugCmdSubmit, AccentFill, EvlatiaLang.ActionSubmit, 14, OnFill,
                CuiBuilder.Rect(WindowWidth - Pad - 180f, 380f, 180f, 40f));
            Progress(cui, view, settings, headingTop);
        }

        /// <summary>
        /// Draws the selectable categories in three columns of 224 px each, (688 - 16) / 3, with an
        /// 8 px gap. For example, index 4 goes to column 1 at x = 232 and row 1 at y = 42.
        /// </summary>
        private void Categories(CuiBuilder cui, View view, BugSettings settings)
        {
            var width = WindowWidth - 32f;
            cui.Panel(Cats, Body, Clear, CuiBuilder.Rect(Pad, 28f, width, ((settings.categories.Count + 2) / 3) * 42));
            var cell = (width - 16f) / 3f;
            for (var i = 0; i < settings.categories.Count; i++)
            {
                // Selection is by string equality, so identical category names all light up
                // together.
                var chosen = view.Category == settings.categories[i];
                cui.Button(Cats, EvlatiaTokens.BugCmdCat + i.ToString(CultureInfo.InvariantCulture),
                    chosen ? AccentFill : Overlay,
                    EvlatiaBugs.Escape(settings.categories[i]), 13, chosen ? OnFill : TextPrimary,
                    CuiBuilder.Rect((i % 3) * (cell + 8f), (i / 3) * 42f, cell, 34f),
                    chosen ? null : BorderSubtle);
            }
        }

        /// <summary>
        /// Redraws only the length status after each keystroke, at the position Compose used.
        /// </summary>
        private void Progress(BasePlayer player, View view, BugSettings settings)
        {
            Destroy(player, EvlatiaTokens.BugProgress);
            var cui = new CuiBuilder();
            var rows = (settings.categories.Count + 2) / 3;
            Progress(cui, view, settings, 30 + rows * 42 + 12);
            Add(player, cui);
        }

        /// <summary>
        /// Builds the length status line. An empty draft shows the allowed range. Otherwise it
        /// shows count/maximum, plus a minimum notice and the Info colour while the count is below
        /// the minimum. For example, with min 20 and max 500, a 12-character draft shows the count
        /// over 500 with the minimum-20 note.
        /// </summary>
        private void Progress(CuiBuilder cui, View view, BugSettings settings, float statusTop)
        {
            // The count uses the sanitized, capped draft rather than raw input, so it matches what
            // submission measures.
            var length = EvlatiaBugs.Sanitize(view.Draft, settings.maxLength).Length;
            var line = length == 0
                ? settings.minLength.ToString(CultureInfo.InvariantCulture) + EvlatiaLang.BugsRangeTo
                    + settings.maxLength.ToString(CultureInfo.InvariantCulture) + EvlatiaLang.BugsRangeTail
                : length.ToString(CultureInfo.InvariantCulture)
                    + EvlatiaLang.BugsCountSeparator + settings.maxLength.ToString(CultureInfo.InvariantCulture) + (length < settings.minLength
                        ? EvlatiaLang.BugsMinimumLead + settings.minLength.ToString(CultureInfo.InvariantCulture) + EvlatiaLang.BugsMinimumTail : string.Empty);
            cui.Label(Body, line, 11, length > 0 && length < settings.minLength ? Info : TextTertiary,
                EvlatiaTheme.Mono, CuiBuilder.Rect(WindowWidth - Pad - 300f, statusTop, 300f, 18f), false,
                EvlatiaTokens.BugProgress);
        }

        /// <summary>
        /// Shows a one-off message. When a report is open it is a strip under the status line;
        /// otherwise it is a box left of the submit button, since 16 + 492 ends before the button
        /// at x = 524.
        /// </summary>
        private void ShowNote(BasePlayer player, View view, string text, string colour)
        {
            Destroy(player, Note);
            var cui = new CuiBuilder();
            if (view.Open != 0)
                cui.Panel(Note, Body, Ground, CuiBuilder.Rect(Pad, 30f, WindowWidth - 32f, 24f));
            else
                cui.Panel(Note, Body, Clear, CuiBuilder.Rect(Pad, 380f, 492f, 40f));
            cui.Label(Note, EvlatiaBugs.Escape(text), 13, colour, EvlatiaTheme.Display, CuiBuilder.Fill(), true, null);
            Add(player, cui);
        }

        /// <summary>
        /// Maps a status to its chip colour. Any status not listed falls back to Warn.
        /// </summary>
        private static string StatusColor(string status)
        {
            if (status == EvlatiaTokens.BugReceived) return Info;
            if (status == EvlatiaTokens.BugResolved) return Ok;
            if (status == EvlatiaTokens.BugPublished) return Error;
            if (status == EvlatiaTokens.BugRejected) return TextTertiary;
            return Warn;
        }

        private static void Chip(CuiBuilder cui, string panel, string status, float x, float y)
        {
            var holder = NextName();
            cui.Panel(holder, panel, StatusColor(status), CuiBuilder.Rect(x, y, 92f, 22f));
            cui.Label(holder, BugStatuses.Label(status).ToUpperInvariant(), 10,
                OnFill, EvlatiaTheme.Compact, CuiBuilder.Fill(), true, null);
        }

        /// <summary>
        /// Formats an age from a timestamp in seconds against the host clock. Future times clamp to
        /// zero. For example, 125 s gives 2 minutes and 7200 s gives 2 hours.
        /// </summary>
        private string Age(long at)
        {
            var diff = Math.Max(0L, game.Host.Now - at);
            if (diff < 60L) return EvlatiaLang.BugsJustNow;
            if (diff < 3600L) return (diff / 60L) + EvlatiaLang.BugsMinutesAgo;
            if (diff < 86400L) return (diff / 3600L) + EvlatiaLang.BugsHoursAgoShort;
            return (diff / 86400L) + EvlatiaLang.BugsDaysAgoShort;
        }

        /// <summary>
        /// Lists the player's reports, fetching up to 200. The first seven are drawn as clickable
        /// 48 px rows spaced 54 px apart, and the rest are summarised in a count line.
        /// </summary>
        private void List(CuiBuilder cui, BasePlayer player, EvlatiaCore core)
        {
            var mine = core.BugsOfPlayer(player.UserIDString, 200);
            var width = WindowWidth - 32f;
            if (mine.Count == 0)
            {
                cui.Label(Body, EvlatiaLang.NoReports, 16, TextPrimary, EvlatiaTheme.Compact,
                    CuiBuilder.Rect(Pad, 120f, width, 30f), true, null);
                cui.Label(Body, EvlatiaLang.ReportHint, 13, TextSecondary, EvlatiaTheme.Compact,
                    CuiBuilder.Rect(Pad, 150f, width, 24f), false, null);
                return;
            }
            cui.Label(Body, EvlatiaLang.YourReports, 11, TextTertiary, EvlatiaTheme.Display,
                CuiBuilder.Rect(Pad, 4f, 300f, 18f), true, null);
            float y = 28f;
            for (int i = 0; i < mine.Count && i < ListRows; i++)
            {
                var report = mine[i];
                var row = NextName();
                // The whole row is one button whose command carries the report id, and the row's
                // labels are children of it.
                cui.Button(Body, EvlatiaTokens.BugCmdRead + report.id.ToString(CultureInfo.InvariantCulture), Raised, null, 0, null,
                    CuiBuilder.Rect(Pad, y, width, 48f), BorderSubtle, row);
                var news = report.HasNews();
                // Reports with news get a warning-coloured bar on the left, a marker and
                // highlighted age text.
                if (news) cui.Panel(NextName(), row, Warn, CuiBuilder.Rect(0, 0, 3f, 48f));
                cui.Label(row, EvlatiaLang.BugReportNo + report.id.ToString(CultureInfo.InvariantCulture), 12,
                    TextTertiary, EvlatiaTheme.Display, CuiBuilder.Rect(14f, 0, 50f, 48f), true, null);
                cui.Label(row, EvlatiaBugs.Escape(report.category), 13, TextPrimary, EvlatiaTheme.Display,
                    CuiBuilder.Rect(64f, 5f, 380f, 20f), true, null);
                cui.Label(row, EvlatiaBugs.Escape(EvlatiaText.Clip(report.FirstText(), 80)), 12, TextSecondary,
                    EvlatiaTheme.Display, CuiBuilder.Rect(64f, 24f, 440f, 20f));
                cui.Label(row, (news ? EvlatiaTokens.BugsNewsMarker : string.Empty) + Age(report.updatedAt),
                    11, news ? Warn : TextTertiary, EvlatiaTheme.Mono,
                    CuiBuilder.Rect(width - 330f, 0f, 210f, 48f), news, null);
                Chip(cui, row, report.status, width - BodyTop, 13f);
                y += 54f;
            }
            // Shows the number of reports beyond the seven drawn. For example, 10 reports give 3
            // more.
            if (mine.Count > ListRows)
                cui.Label(Body, EvlatiaLang.BugsMoreLead + (mine.Count - ListRows) + EvlatiaLang.MoreOnFile, 11, TextTertiary,
                    EvlatiaTheme.Compact, CuiBuilder.Rect(Pad, y, width, 18f));
        }

        /// <summary>
        /// Shows one report's header, status line and message thread, plus a reply box unless the
        /// report is rejected.
        /// </summary>
        private void Reading(CuiBuilder cui, View view, BugRecord report, EvlatiaCore core)
        {
            var width = WindowWidth - 32f;
            cui.Button(Body, EvlatiaTokens.BugCmdBack, Overlay, EvlatiaLang.ActionBack, 12, TextPrimary,
                CuiBuilder.Rect(Pad, 0, 72f, 28f), BorderSubtle);
            cui.Label(Body, EvlatiaLang.BugReportNo + report.id.ToString(CultureInfo.InvariantCulture) + EvlatiaLang.LabelSeparator + EvlatiaBugs.Escape(report.category), 15,
                TextPrimary, EvlatiaTheme.Display, CuiBuilder.Rect(100f, 0, 420f, 28f), true, null);
            Chip(cui, Body, report.status, WindowWidth - Pad - 92f, 3f);
            cui.Label(Body, EvlatiaBugs.Escape(BugStatuses.PlayerLine(report.status)), 12,
                StatusColor(report.status), EvlatiaTheme.Display, CuiBuilder.Rect(Pad, 32f, width, 20f));
            var canReply = report.status != EvlatiaTokens.BugRejected;
            var threadTop = 58f;
            // The thread area shrinks by 60 px when a reply box is needed and by 40 px for the
            // rejection hint. With a reply box, listBottom = 372 and the thread is 314 tall.
            var listBottom = WindowHeight - BodyTop - (canReply ? 60f : 40f);
            cui.Panel(EvlatiaTokens.BugThread, Body, Raised, CuiBuilder.Rect(Pad, threadTop, width,
                listBottom - threadTop), BorderSubtle);
            // Messages are drawn from the newest upwards from the thread bottom, with a cursor
            // that moves up. The loop stops at six messages or when the next one would pass 8 px
            // from the top.
            var cursor = listBottom - threadTop - 8f;
            var drawn = 0;
            for (var i = report.thread.Count - 1; i >= 0 && drawn < Bubbles; i--)
            {
                var message = report.thread[i];
                var text = EvlatiaBugs.Escape(message.text);
                if (message.from == EvlatiaTokens.BugFromAdmin)
                {
                    // Staff notes are one 20 px line plus spacing, and stop the loop when they no
                    // longer fit.
                    if (cursor - 22f < 8f) break;
                    cursor -= 22f;
                    cui.Label(EvlatiaTokens.BugThread, EvlatiaLang.ReportNoteFromStaff + text + EvlatiaLang.NoteSeparator + Age(message.at) + EvlatiaLang.NoteClose, 11,
                        TextTertiary, EvlatiaTheme.Compact,
                        CuiBuilder.Rect(8f, cursor, width - 16f, 20f));
                    cursor -= 4f;
                    drawn++;
                    continue;
                }
                var you = message.from == EvlatiaTokens.BugFromYou;
                var maxBubble = width * 0.72f;
                // Height is estimated at 78 characters per line. A 100-character message is 2
                // lines, so 22 + 34 = 56 px.
                var lines = Math.Max(1, (int)Math.Ceiling(text.Length / 78d));
                float height = 22 + lines * 17;
                // Older messages that do not fit end the loop. The newest message is always drawn,
                // clipped to the remaining space.
                if (cursor - height < 8f)
                {
                    if (drawn > 0) break;
                    height = cursor - 8f;
                }
                cursor -= height;
                var panel = NextName();
                // Your own messages sit at the right and others at the left, each bubble 72% of
                // the width. Non-player messages also get an accent bar.
                var left = you ? width - maxBubble - 10f : 10f;
                cui.Panel(panel, EvlatiaTokens.BugThread, you ? Overlay : Ground,
                    CuiBuilder.Rect(left, cursor, maxBubble, height), you ? BorderSubtle : BorderControl);
                if (!you) cui.Panel(NextName(), panel, AccentFill, CuiBuilder.Rect(0, 0, 3f, height));
                cui.Label(panel, (you ? EvlatiaLang.BugYouLabel : EvlatiaLang.BugAuthorLabel)
                    + EvlatiaLang.NoteSeparator + Age(message.at), 10, TextTertiary, EvlatiaTheme.Display,
                    CuiBuilder.Rect(12f, 3f, maxBubble - 24f, 16f), true, null);
                cui.Label(panel, text, 13, TextPrimary, EvlatiaTheme.Body,
                    CuiBuilder.Rect(12f, 19f, maxBubble - 24f, height - 21f));
                cursor -= 6f;
                drawn++;
            }
            if (!canReply)
            {
                cui.Label(Body, EvlatiaLang.ReportRejectedHint, 12, TextTertiary, EvlatiaTheme.Display,
                    CuiBuilder.Rect(Pad, listBottom + 8f, width, 24f));
                return;
            }
            var boxTop = listBottom + 10f;
            cui.Panel(EvlatiaTokens.BugReply, Body, Raised, CuiBuilder.Rect(Pad, boxTop, width - 128f, 40f), BorderStrongColor);
            cui.Input(EvlatiaTokens.BugReplyText, EvlatiaTokens.BugReply, view.Reply, 14, TextPrimary, BugLimits.MessageMax, EvlatiaTokens.BugCmdReply,
                CuiBuilder.Rect(10f, 0, width - 148f, 40f), false);
            cui.Button(Body, EvlatiaTokens.BugCmdAnswer, AccentFill, EvlatiaLang.ActionAnswer, 14, OnFill,
                CuiBuilder.Rect(WindowWidth - Pad - 116f, boxTop, 116f, 40f));
        }

        /// <summary>
        /// Per-player window state. Open is a report id, with 0 meaning none. WindowStart and
        /// Actions drive the click rate limit. The defaults start on the New tab with empty texts.
        /// </summary>
        private sealed class View
        {
            public string Category;
            public int Open;
            public bool Visible;
            public float WindowStart;
            public int Actions;
            public string Tab = EvlatiaTokens.BugTabNew;
            public string Draft = string.Empty;
            public string Reply = string.Empty;
        }
    }
}
