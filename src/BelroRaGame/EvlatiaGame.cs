/*
 * Connects game-server events to an EvlatiaCore. Start builds a GameHost, loads the config,
 * creates the relay executor and the core, attaches the game-side helpers, loads the core and only
 * then publishes it in Core. The event hooks return early while Core is null, and most of them
 * time their work with EvlatiaPerf under a PerfArea and pass exceptions to Host.Fail.
 * ServerInitialized marks the server ready once and seeds the players already online. Stop tears
 * things down in order and clears Core so that later hooks do nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Oxide.Plugins.BelroRaCore;
using UnityEngine;

namespace Oxide.Plugins.BelroRaGame
{
    public sealed class EvlatiaGame
    {
        /// <summary>
        /// Used for error logging when the host may not exist, and for the delayed delivery in
        /// OnPlayerConnected.
        /// </summary>
        private readonly IGamePlatform platform;
        /// <summary>
        /// Set only after core.Load succeeds, so a non-null Core means startup finished; Running
        /// and every event hook test it.
        /// </summary>
        public EvlatiaCore Core { get; private set; }
        public GameHost Host { get; private set; }
        public GameRelayExecutor Executor { get; private set; }
        public GameBugs Bugs { get; private set; }
        /// <summary>
        /// Kept privately so OnSignUpdated can ask it to schedule a drain after each recorded sign
        /// change.
        /// </summary>
        private GameSigns signs;

        public EvlatiaGame(IGamePlatform platform)
        {
            this.platform = platform;
        }

        public IGamePlatform Platform { get { return platform; } }
        public bool Running { get { return Core != null; } }
        public bool RelayRunning { get { return Core != null && Core.RelayRunning; } }
        /// <summary>
        /// Returns a new empty array when not running, so callers get an empty list instead of
        /// null.
        /// </summary>
        public IList<string> CommandNames { get { return Core == null ? new string[0] : Core.CommandNames; } }

        public bool Start(string configPath, string dataDir)
        {
            try
            {
                // Perf tracking starts first and uses Unity's frame count as its frame source.
                EvlatiaPerf.Start(() => UnityEngine.Time.frameCount);
                Host = new GameHost(this);
                Host.ConfigPath = configPath;
                string loadWarning;
                bool loadInvalid;
                // A load warning is logged but does not stop startup; the invalid flag is only
                // recorded on Host.
                EvlatiaConfig config = EvlatiaConfigFile.Load(configPath, out loadWarning, out loadInvalid);
                if (loadWarning != null) Host.Warn(loadWarning);
                Host.ConfigFileInvalid = loadInvalid;
                Executor = new GameRelayExecutor();
                // The same Executor instance is handed to the core through RelayOptions and also
                // exposed as a property.
                EvlatiaCore core = new EvlatiaCore(Host, dataDir, config, new FairPushWorker(null), false, new SteamWorker(),
                    null, new RelayOptions { Executor = Executor });
                // The chained assignment gives the core its sign handler and keeps a private
                // reference for ScheduleDrain.
                core.SignGame = signs = new GameSigns(this);
                core.BugsUi = Bugs = new GameBugs(this);
                core.StaffGame = new GameStaff();
                core.WorldGame = new GameWorld();
                core.ServerTags = GameHost.ServerTagsNow;
                // ServerRoot is the parent folder of Unity's data path, made absolute.
                core.ServerRoot = Path.GetFullPath(Path.Combine(UnityEngine.Application.dataPath, ".."));
                // Resolves an item to its English display name, or null when the definition or its
                // display name is missing.
                core.ItemName = item =>
                {
                    ItemDefinition def = ItemManager.FindItemDefinition(item);
                    return def != null && def.displayName != null ? def.displayName.english : null;
                };
                core.Load();
                // Core is published only after Load returns, so if Load throws, the catch leaves
                // Core null and every hook stays inert.
                Core = core;
                // Host is attached and the hello is emitted only after Core is set, so both see a
                // running core.
                Host.Attach();
                Core.EmitHello();
                return true;
            }
            catch (Exception exception)
            {
                Core = null;
                platform.Error(EvlatiaText.StartupFailedPrefix + exception);
                return false;
            }
        }

        public void ServerInitialized()
        {
            // Runs at most once per start. ServerReady is set at the top of the try, so a failure
            // partway through is not retried.
            if (Core == null || Host.ServerReady) return;
            try
            {
                Host.ServerReady = true;
                // Players who connected before initialisation never went through
                // OnPlayerConnected, so they are marked online here.
                foreach (BasePlayer player in BasePlayer.activePlayerList)
                {
                    if (player != null && player.IsConnected) Core.MarkOnline(player.UserIDString, player.displayName, GameHost.AddressOf(player));
                }
                Core.CheckWorld(Host.ReadWorld());
                Core.AttachMap(new GameMapSource());
                Core.SignsServerReady();
            }
            catch (Exception exception)
            {
                Host.Fail(EvlatiaText.ServerInitializedFailed, exception);
            }
        }

        public void Stop()
        {
            try
            {
                // Host is detached and the bug windows are closed before the core unloads, and the
                // outbox is flushed last, after Unload.
                if (Host != null) Host.Detach();
                if (Bugs != null) Bugs.CloseAll();
                if (Core != null) Core.Unload();
                if (Host != null) Host.FlushOutbox();
            }
            catch (Exception exception)
            {
                platform.Error(EvlatiaText.UnloadFailedPrefix + exception);
            }
            // Core is cleared and perf stopped even when a teardown step threw, because these
            // lines sit outside the try.
            Core = null;
            EvlatiaPerf.Stop();
        }

        public void Tick()
        {
            if (Host == null) return; // before init: never run the heartbeat logic
            // End runs in finally, so a throwing Tick is still timed; Tick has no catch, so its
            // exceptions reach the caller.
            EvlatiaPerf.Mark mark = EvlatiaPerf.Begin();
            try { Host.Tick(); }
            finally { EvlatiaPerf.End(PerfArea.Tick, mark); }
        }

        public void FastTick()
        {
            if (Host == null || !RelayRunning) return; // costs nothing while the relay is idle
            EvlatiaPerf.Mark mark = EvlatiaPerf.Begin();
            try { Host.FastTick(); }
            finally { EvlatiaPerf.End(PerfArea.RelayPump, mark); }
        }

        public void OnPlayerReported(BasePlayer reporter, string targetName, string targetId, string subject,
            string message, string type)
        {
            // A report without a reporter is dropped silently.
            if (Core == null || reporter == null) return;
            EvlatiaPerf.Mark mark = EvlatiaPerf.Begin();
            // The target's position is read when the report arrives and may be null; see
            // ReportPosition.
            try { Core.HandleReport(reporter.UserIDString, reporter.displayName, targetId, targetName, subject, message, type,
                ReportPosition(targetId)); }
            catch (Exception exception) { Host.Fail(EvlatiaText.ReportSubmitted, exception); }
            finally { EvlatiaPerf.End(PerfArea.Report, mark); }
        }

        // The reported player's position, taken from their live character only;
        // null when the id is invalid, the world has no size, or the player is
        // not found or sleeping.
        private static ReportPosition ReportPosition(string targetId)
        {
            ulong raw;
            // NumberStyles.None accepts plain digits only, so "-1", " 42" or "+7" all return null,
            // as do empty ids.
            if (string.IsNullOrEmpty(targetId) || !ulong.TryParse(targetId, NumberStyles.None, CultureInfo.InvariantCulture, out raw)) return null;
            uint size = World.Size;
            // A world size of zero leaves no grid to place the point in, so no position is
            // returned.
            if (size == 0) return null;
            BasePlayer player = BasePlayer.FindByID(raw);
            if (player == null || player.IsSleeping() || player.transform == null) return null;
            Vector3 position = player.transform.position;
            // Only x and z are kept, plus a grid label that MapGrid.Label derives from those two
            // values and the world size.
            return new ReportPosition { x = position.x, z = position.z, g = MapGrid.Label(position.x, position.z, size) };
        }

        public bool OnPlayerChat(BasePlayer player, string message, int channel)
        {
            if (Core == null || player == null) return false;
            EvlatiaPerf.Mark mark = EvlatiaPerf.Begin();
            try
            {
                // Admins are sent with the admin name colour; everyone else with no colour.
                return Core.ChatModHook(player.UserIDString, player.displayName, channel, message, player.IsAdmin ? GameHost.AdminNameColor : null);
            }
            catch (Exception exception) { Host.Fail(EvlatiaText.ListenerFailed, exception); return false; }
            finally { EvlatiaPerf.End(PerfArea.Chat, mark); }
        }

        public bool OnChatCommand(BasePlayer player, string line)
        {
            // Chat commands go straight to the bug UI, which decides whether the line was handled;
            // false is returned when nothing is ready.
            if (Core == null || Bugs == null || player == null) return false;
            EvlatiaPerf.Mark mark = EvlatiaPerf.Begin();
            try { return Bugs.OnChatCommand(player, line); }
            catch (Exception exception) { Host.Fail(EvlatiaText.CommandFailed, exception); return false; }
            finally { EvlatiaPerf.End(PerfArea.ChatCommand, mark); }
        }

        public void OnBugUi(ConsoleSystem.Arg arg)
        {
            // Unlike the other hooks there is no catch here, so an exception from Bugs.OnConsole
            // reaches the caller after timing ends.
            if (Core == null || Bugs == null) return;
            EvlatiaPerf.Mark mark = EvlatiaPerf.Begin();
            try { Bugs.OnConsole(arg); }
            finally { EvlatiaPerf.End(PerfArea.BugUi, mark); }
        }

        public bool OnPlayerOfflineChat(ulong playerId, string username, string message, int channel)
        {
            // An id of zero is treated as no player and ignored.
            if (Core == null || playerId == 0) return false;
            EvlatiaPerf.Mark mark = EvlatiaPerf.Begin();
            try
            {
                // no colour on the offline path
                return Core.ChatModHook(playerId.ToString(), username, channel, message, null);
            }
            catch (Exception exception) { Host.Fail(EvlatiaText.OfflineChatFailed, exception); return false; }
            finally { EvlatiaPerf.End(PerfArea.Chat, mark); }
        }

        public void OnPlayerConnected(BasePlayer player)
        {
            if (Core == null || player == null) return;
            EvlatiaPerf.Mark mark = EvlatiaPerf.Begin();
            try
            {
                string id = player.UserIDString;
                // The connect is recorded first so that the core's pending-message state is
                // current before it is checked.
                Core.HandleConnect(id, player.displayName, GameHost.AddressOf(player));
                if (Core.HasPendingMessages(id))
                    platform.After(10f, () => Host.DeliverPending(id));
            }
            catch (Exception exception) { Host.Fail(EvlatiaText.PlayerJoined, exception); }
            finally { EvlatiaPerf.End(PerfArea.Connect, mark); }
        }

        public void OnPlayerDisconnected(BasePlayer player, string reason)
        {
            if (Core == null || player == null) return;
            EvlatiaPerf.Mark mark = EvlatiaPerf.Begin();
            // The bug UI forgets the player before the core records the disconnect.
            try { if (Bugs != null) Bugs.Forget(player); Core.HandleDisconnect(player.UserIDString, player.displayName, reason); }
            catch (Exception exception) { Host.Fail(EvlatiaText.PlayerLeft, exception); }
            finally { EvlatiaPerf.End(PerfArea.Disconnect, mark); }
        }

        public void OnPlayerDeath(BasePlayer victim, HitInfo info)
        {
            // NPC victims are rejected before any timing starts.
            if (Core == null || victim == null || victim.IsNpc) return;
            EvlatiaPerf.Mark mark = EvlatiaPerf.Begin();
            try
            {
                // Skip non-player entity ids here, before the death is described.
                if (!EvlatiaText.IsSteamId64(victim.UserIDString)) return;
                // Host builds the death description from the victim and hit info, and the core
                // only receives that result.
                Core.HandleDeath(Host.DescribeDeath(victim, info));
            }
            catch (Exception exception) { Host.Fail(EvlatiaText.PlayerDied, exception); }
            finally { EvlatiaPerf.End(PerfArea.Death, mark); }
        }

        public void OnUserBanned(string name, string id, string reason, long expiry)
        {
            if (Core == null) return;
            EvlatiaPerf.Mark mark = EvlatiaPerf.Begin();
            try { Core.HandleBan(name, id, reason, expiry); }
            catch (Exception exception) { Host.Fail(EvlatiaText.PlayerBanned, exception); }
            finally { EvlatiaPerf.End(PerfArea.Ban, mark); }
        }

        public void OnServerSave()
        {
            if (Core == null) return;
            EvlatiaPerf.Mark mark = EvlatiaPerf.Begin();
            try { Core.HandleSave(); }
            catch (Exception exception) { Host.Fail(EvlatiaText.ServerSaved, exception); }
            finally { EvlatiaPerf.End(PerfArea.Save, mark); }
        }

        public void OnServerShutdown()
        {
            if (Core == null) return;
            // Not timed; the outbox is flushed right after HandleShutdown, in the same try.
            try { Core.HandleShutdown(); Host.FlushOutbox(); }
            catch (Exception exception) { Host.Fail(EvlatiaText.ServerShuttingDown, exception); }
        }

        public void OnEntityKill(BaseNetworkable entity)
        {
            if (Core == null || entity == null || entity.net == null) return;
            EvlatiaPerf.Mark mark = EvlatiaPerf.Begin();
            try
            {
                ulong id = entity.net.ID.Value;
                // Only entities the core tracks as signs are forwarded; all other kills end here.
                if (!Core.IsTrackedSign(id)) return;
                Core.HandleEntityKilled(id);
            }
            catch (Exception exception) { Host.Fail("killing a tracked entity", exception); }
            finally { EvlatiaPerf.End(PerfArea.EntityKill, mark); }
        }

        public void OnSignUpdated(ISignage signage, BasePlayer player, int textureIndex)
        {
            if (Core == null || signage == null) return;
            EvlatiaPerf.Mark mark = EvlatiaPerf.Begin();
            try
            {
                BaseEntity entity = signage as BaseEntity;
                // Signage that is not a live, networked BaseEntity is ignored.
                if (entity == null || entity.IsDestroyed || entity.net == null) return;
                uint[] crcs = signage.GetTextureCRCs();
                // The index must fall inside the CRC array: with two CRCs, indexes 0 and 1 pass
                // and 2 returns.
                if (crcs == null || textureIndex < 0 || textureIndex >= crcs.Length) return;
                Vector3 position = entity.transform.position;
                // A missing player becomes empty id and name strings, and an owner id of zero
                // becomes an empty string.
                Core.HandleSignUpdated(signage.NetworkID.Value, entity.ShortPrefabName, textureIndex, signage.TextureCount,
                    crcs[textureIndex], (int)signage.FileType,
                    player != null ? player.UserIDString : string.Empty, player != null ? player.displayName : string.Empty,
                    entity.OwnerID != 0 ? entity.OwnerID.ToString() : string.Empty,
                    position.x, position.y, position.z, World.Size);
                // The drain is scheduled only after the core has recorded the update.
                if (signs != null) signs.ScheduleDrain();
            }
            catch (Exception exception) { Host.Fail(EvlatiaText.SignSubmitFailed, exception); }
            finally { EvlatiaPerf.End(PerfArea.Sign, mark); }
        }

        public void OnPluginState(bool loaded, string plugin, string version)
        {
            if (Core == null) return;
            // The failure message is chosen by the loaded flag, so load and unload errors are
            // reported differently.
            try { Core.HandlePluginState(loaded, plugin, version); }
            catch (Exception exception) { Host.Fail(loaded ? EvlatiaText.PluginLoaded : EvlatiaText.PluginUnloaded, exception); }
        }

        public void OnPluginError(string plugin, string message)
        {
            if (Core == null) return;
            // Plugin errors are forwarded without timing; a failure while forwarding goes to
            // Host.Fail.
            try { Core.HandlePluginError(plugin, message); }
            catch (Exception exception) { Host.Fail(EvlatiaText.PluginErrorReport, exception); }
        }
    }
}
