/*
 * Connects the plugin core to the running game server. GameHost is the host the core calls for
 * time, chat, config saves, server commands, server stats and death descriptions, and it feeds the
 * core ticks, console commands and every Unity log line. Event log lines from WriteLine are
 * batched and written on the next tick, or by Tick, with stack traces turned off.
 * GameRelayExecutor runs one console command on the main thread, and GameHost.OnLog hands it the
 * log lines produced during that run before anything is forwarded to the core. GameMapSource reads
 * world facts, landmarks, players and the rendered map image, GameSigns drains sign work one tick
 * at a time and reads or clears sign faces, and CuiBuilder assembles a JSON array of UI elements.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using ConVar;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oxide.Plugins.BelroRaCore;
using UnityEngine;

namespace Oxide.Plugins.BelroRaGame
{
/// <summary>
/// Holds per-instance state (the outbox and its flush flag) and a static reflection cache for the
/// Steam tags. It reaches the game through game.Platform or static game APIs.
/// </summary>
public sealed class GameHost : IEvlatiaHost, IChatModHost
{
    // Passed as the chat colour of an admin's line: the game's admin name colour.
    public const string AdminNameColor = "#af5";
    readonly EvlatiaGame game;
    readonly List<string> outbox = new List<string>();
    /// <summary>
    /// True from the moment a NextTick flush is queued until FlushOutbox starts, so a burst of
    /// WriteLine calls queues only one flush.
    /// </summary>
    bool flushScheduled;
    /// <summary>
    /// Nothing in this class sets it. While it is false, GetSample returns null and
    /// RunServerCommand refuses to run.
    /// </summary>
    public bool ServerReady;
    public string ConfigPath;
    /// <summary>
    /// Passed by ref to SaveReplacingInvalid, so a save can change it.
    /// </summary>
    public bool ConfigFileInvalid;
    static PropertyInfo steamGameTags;
    /// <summary>
    /// Marks that the assembly scan has run, so a property that was not found is not searched for
    /// again.
    /// </summary>
    static bool steamGameTagsLooked;

    /// <summary>
    /// The server's tags: sv_tags first, then the decompressed Steam game tags.
    /// </summary>
    public static string ServerTagsNow()
    {
        var parts = new List<string>();
        // sv_tags is added as one entry even if it holds commas itself.
        if (!string.IsNullOrEmpty(Server.tags)) parts.Add(Server.tags);
        try
        {
            if (!steamGameTagsLooked)
            {
                // Set before scanning, so a lookup that fails or throws is never retried on later
                // calls.
                steamGameTagsLooked = true;
                // looked up by name: only the Steamworks assembly has it
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var type = asm.GetType("Steamworks.SteamServer");
                    if (type == null) continue;
                    steamGameTags = type.GetProperty(
                        "GameTags",
                        BindingFlags.Static | BindingFlags.Public);
                    // The first assembly that has both the type and the property wins.
                    if (steamGameTags != null) break;
                }
            }
            var raw = steamGameTags != null
                ? steamGameTags.GetValue(null, null) as string
                : null;
            // Example: raw "a,,b" splits into "a", "" and "b". The empty piece is skipped and the
            // other two are decompressed one by one after any sv_tags entry.
            if (!string.IsNullOrEmpty(raw))
                foreach (var tag in raw.Split(','))
                    if (tag.Length > 0) parts.Add(ServerTagCompressor.DecompressSingleTag(tag));
        }
        catch (Exception) { }
        // After a reflection or decompression failure, the tags added before the throw are still
        // joined and returned.
        return string.Join(",", parts.ToArray());
    }

    public GameHost(EvlatiaGame game)
    {
        this.game = game;
    }

    /// <summary>
    /// Unix time in seconds, UTC.
    /// </summary>
    public long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public string Framework => game.Platform.Framework;
    public string ServerName => Server.hostname ?? string.Empty;

    public void WriteLine(string line)
    {
        EvlatiaCore core = game.Core;
        // When dev.logEvents is off or the config is missing, lines are dropped rather than
        // queued.
        if (core == null || core.Config == null || core.Config.dev == null || !core.Config.dev.logEvents) return;
        // queue and flush as one block on the next tick
        outbox.Add(line);
        if (flushScheduled) return;
        flushScheduled = true;
        // If NextTick throws, the flag is reset so a later WriteLine can retry. The queued line
        // stays in the outbox, where Tick will flush it.
        try { game.Platform.NextTick(FlushOutbox); }
        catch (Exception) { flushScheduled = false; }
    }

    public void FlushOutbox()
    {
        flushScheduled = false;
        if (outbox.Count == 0) return;
        // The batch is snapshotted and the list emptied before any Debug.Log, so the list is
        // already clear while the lines are written.
        string[] lines = outbox.ToArray();
        outbox.Clear();
        // no stack trace per queued line
        StackTraceLogType previous = Application.GetStackTraceLogType(LogType.Log);
        try
        {
            Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
            foreach (string line in lines) Debug.Log(line);
        }
        finally
        {
            Application.SetStackTraceLogType(LogType.Log, previous);
        }
    }

    public bool SendChat(string steamId, string text)
    {
        // Only connected players in activePlayerList are searched. False means the message was not
        // delivered.
        BasePlayer player = FindOnline(steamId);
        if (player == null) return false;
        player.ChatMessage(text);
        return true;
    }

    public ServerSample GetSample()
    {
        if (!ServerReady) return null;
        ServerSample sample = new ServerSample();
        sample.fps = Performance.report.frameRate;
        sample.ent = BaseNetworkable.serverEntities != null
            ? BaseNetworkable.serverEntities.Count
            : 0;
        sample.memMb = Performance.report.memoryUsageSystem;
        sample.players = BasePlayer.activePlayerList.Count;
        // The cast drops fractional seconds.
        sample.uptimeSec = (long)Time.realtimeSinceStartup;
        // queue lengths come from the connection queue
        ServerMgr mgr = SingletonComponent<ServerMgr>.Instance;
        if (mgr != null && mgr.connectionQueue != null)
        {
            // Queue counts keep their defaults when there is no ServerMgr or connection queue.
            sample.queued = mgr.connectionQueue.Queued;
            sample.joining = mgr.connectionQueue.Joining;
        }
        return sample;
    }

    public void Log(string message)
    {
        game.Platform.Log(message);
    }

    public void Warn(string message)
    {
        game.Platform.Warn(message);
    }

    public void SaveConfig(EvlatiaConfig config)
    {
        EvlatiaConfigFile.SaveReplacingInvalid(ConfigPath, config, ref ConfigFileInvalid);
    }

    public bool RunServerCommand(string command)
    {
        if (!ServerReady) return false;
        // Unlike GameRelayExecutor.Run, this is not Quiet and collects no output. It reports only
        // whether the command was issued.
        ConsoleSystem.Run(ConsoleSystem.Option.Server, command);
        return true;
    }

    public void Fail(string where, Exception ex)
    {
        // Even a failing Warn is swallowed, so Fail can be called from inside catch blocks.
        try { game.Platform.Warn(where + ": " + ex); }
        catch (Exception) { }
    }

    // ---- per-tick relay work ----

    public void FastTick()
    {
        EvlatiaCore core = game.Core;
        if (core == null) return;
        // Exceptions are reported under "poll" and never reach the caller.
        try { core.RelayPump(); }
        catch (Exception ex) { Fail("poll", ex); }
    }

    public void Tick()
    {
        EvlatiaCore core = game.Core;
        if (core == null) return;
        try
        {
            // flush whatever WriteLine queued without a scheduled flush
            if (outbox.Count > 0 && !flushScheduled) FlushOutbox();
            core.Tick();
        }
        catch (Exception ex) { Fail("tick", ex); }
    }

    // ---- console surface ----

    public bool HandleCommand(string name, ConsoleSystem.Arg arg)
    {
        // Every path returns true.
        if (arg == null) return true;
        string who = "server";
        string steamId = "server";
        if (arg.Connection != null)
        {
            // from a player's console only the help command is taken over,
            // and only for auth level 2, running as the calling player
            if (name != "help" || arg.Connection.authLevel < 2U) return true;
            who = string.IsNullOrEmpty(arg.Connection.username)
                ? arg.Connection.userid.ToString()
                : arg.Connection.username;
            // Players are identified as "steam:" plus their id, and the server console as the bare
            // string "server".
            steamId = "steam:" + arg.Connection.userid.ToString();
        }
        string reply;
        // The mark is ended in finally, so the time is recorded under Command even when ExecuteAs
        // throws.
        EvlatiaPerf.Mark mark = EvlatiaPerf.Begin();
        try
        {
            List<string> args = new List<string>();
            if (arg.Args != null)
                foreach (Facepunch.StringView value in arg.Args) args.Add(value.ToString());
            reply = game.Core != null
                ? game.Core.ExecuteAs(name, args.ToArray(), who, steamId)
                : EvlatiaJson.Error("provisioning", "not_ready");
        }
        catch (Exception ex)
        {
            // Only the exception type name reaches the reply, inside a provisioning error.
            reply = EvlatiaJson.Error("provisioning", ex.GetType().Name);
        }
        finally { EvlatiaPerf.End(PerfArea.Command, mark); }
        arg.ReplyWith(reply);
        return true;
    }

    public void DeliverPending(string steamId)
    {
        EvlatiaCore core = game.Core;
        if (core == null) return;
        try { core.DeliverPending(steamId); }
        catch (Exception ex) { Fail("pending", ex); }
    }

    // ---- CONSOLE_MESSAGE capture (main/raw-log thread) ----

    public void Attach()
    {
        // This is the threaded log event, so OnLog can run off the main thread. Its perf area is
        // chosen by mark.Main.
        Application.logMessageReceivedThreaded += OnLog;
    }

    public void Detach()
    {
        Application.logMessageReceivedThreaded -= OnLog;
    }

    void OnLog(string message, string stackTrace, LogType type)
    {
        EvlatiaCore core = game.Core;
        if (core == null) return;
        EvlatiaPerf.Mark mark = EvlatiaPerf.Begin();
        try
        {
            // a relay command's own reply is the result: never re-emitted
            GameRelayExecutor relay = game.Executor;
            // Capture returns true only on the main thread while a relay command runs. Such lines
            // skip OnConsoleLine but still go to the shop hook and to error queuing below.
            bool forRelay = relay != null && relay.Capture(message);
            if (!forRelay && core.ConsoleWanted)
            {
                core.OnConsoleLine(
                    message,
                    type == LogType.Log
                        ? "log"
                        : type == LogType.Warning
                            ? "warning"
                            : "error");
            }
            core.OnShopConsoleLine(message);
            if (type == LogType.Error || type == LogType.Exception)
                core.EnqueueLog(message, type == LogType.Exception ? stackTrace : null);
        }
        catch (Exception) { /* never break the log sink */ }
        finally { EvlatiaPerf.End(mark.Main ? PerfArea.LogHook : PerfArea.LogHookOffThread, mark); }
    }

    public WorldInfo ReadWorld()
    {
        return new WorldInfo
        {
            seed = World.Seed,
            size = World.Size,
            map = string.IsNullOrEmpty(Server.levelurl) ? Server.level : Server.levelurl,
            wipeId = SaveRestore.WipeId,
        };
    }

    public DeathInput DescribeDeath(BasePlayer victim, HitInfo info)
    {
        DeathInput death = new DeathInput();
        death.victimId = victim.UserIDString;
        death.victimName = victim.displayName;
        // The killer is the hit's initiator. Failing that, it is the victim's last attacker, if
        // that entity is not destroyed.
        BaseEntity source = info?.Initiator;
        if (source == null
            && victim.lastAttacker != null
            && !victim.lastAttacker.IsDestroyed)
        {
            source = victim.lastAttacker;
        }
        if (source != null)
        {
            BasePlayer killer = source as BasePlayer;
            // NPC players and non-player sources get no killerId, only killerName from their
            // prefab short name.
            if (killer != null && !killer.IsNpc)
            {
                death.killerId = killer.UserIDString;
                death.killerName = killer.displayName;
            }
            else
            {
                death.killerName = source.ShortPrefabName;
            }
            try
            {
                // self-inflicted damage has no range
                if (source != victim)
                    death.distance = System.Math.Round(
                        Vector3.Distance(victim.transform.position, source.transform.position), 1);
            }
            catch (Exception) { }
        }
        if (info != null)
        {
            try
            {
                // The weapon is, in order of preference, the item shortname, the weapon prefab
                // name, or the majority damage type.
                Item item = info.Weapon != null ? info.Weapon.GetItem() : null;
                if (item != null && item.info != null) death.weapon = item.info.shortname;
                else if (info.WeaponPrefab != null) death.weapon = info.WeaponPrefab.ShortPrefabName;
                else if (info.damageTypes != null) death.weapon = info.damageTypes.GetMajorityDamageType().ToString();

                // bone area first, the bone name otherwise
                if (info.boneArea > 0) death.bodyPart = info.boneArea.ToString();
                else if (!string.IsNullOrEmpty(info.boneName)) death.bodyPart = info.boneName;
            }
            catch (Exception) { }
        }
        else
        {
            // Without HitInfo, the weapon is the name of the victim's last damage type.
            death.weapon = victim.lastDamage.ToString();
        }
        return death;
    }

    // ---- helpers ----

    public static string AddressOf(BasePlayer player)
    {
        if (player == null || player.net == null || player.net.connection == null) return null;
        // Null whenever the player has no network connection.
        return player.net.connection.ipaddress;
    }

    public bool SetChatMute(string steamId, bool on)
    {
        ulong raw;
        // A non-numeric id returns false without any lookup.
        if (!ulong.TryParse(steamId, out raw)) return false;
        BasePlayer player = BasePlayer.FindByID(raw) ?? BasePlayer.FindSleeping(raw);
        // the mute flag is set directly, on sleepers too
        if (player == null || player.HasPlayerFlag(BasePlayer.PlayerFlags.ChatMute) == on) return false;
        player.SetPlayerFlag(BasePlayer.PlayerFlags.ChatMute, on);
        return true;
    }

    static BasePlayer FindOnline(string steamId)
    {
        if (string.IsNullOrEmpty(steamId)) return null;
        foreach (BasePlayer player in BasePlayer.activePlayerList)
        {
            // Ids are compared as strings, and disconnected entries are skipped.
            if (player != null && player.IsConnected && player.UserIDString == steamId) return player;
        }
        return null;
    }
}

public sealed class GameRelayExecutor : IRelayExecutor
{
    /// <summary>
    /// Caps the lines kept for one relay command.
    /// </summary>
    const int MaxCapturedLines = 2000;
    /// <summary>
    /// Recorded when the executor is constructed. Run and Capture both compare against it.
    /// </summary>
    readonly int mainThread = Thread.CurrentThread.ManagedThreadId;
    /// <summary>
    /// Non-null only while Run is executing. Capture writes into it.
    /// </summary>
    List<string> capture;

    public string Run(string command)
    {
        if (Thread.CurrentThread.ManagedThreadId != mainThread) throw new System.InvalidOperationException("relay command off the main thread");
        List<string> lines = new List<string>();
        capture = lines;
        // Cleared first so an error left by an earlier command is not reported for this one.
        ConsoleSystem.LastError = null;
        string result;
        try
        {
            // Quiet: the reply must not echo to the server console
            result = ConsoleSystem.Run(ConsoleSystem.Option.Server.Quiet(), command);
        }
        finally { capture = null; }
        // the returned reply replaces its own captured echo
        if (!string.IsNullOrEmpty(result) && lines.Count > 0 && lines[lines.Count - 1] == result)
            lines.RemoveAt(lines.Count - 1);
        if (!string.IsNullOrEmpty(result)) lines.Add(result);
        else if (lines.Count == 0 && !string.IsNullOrEmpty(ConsoleSystem.LastError))
            lines.Add(ConsoleSystem.LastError);
        return string.Join("\n", lines.ToArray());
    }

    /// <summary>
    /// Receives a console line while a relay command runs; main thread only.
    /// </summary>
    public bool Capture(string line)
    {
        List<string> target = capture;
        if (target == null || Thread.CurrentThread.ManagedThreadId != mainThread) return false;
        // Past 2000 lines, further lines are dropped but still claimed with true, so they are not
        // forwarded either.
        if (target.Count < MaxCapturedLines) target.Add(line ?? string.Empty);
        return true;
    }
}

/// <summary>
/// Live map facts: the world, TerrainPath's landmarks, online players and
/// the rendered map image.
/// </summary>
public sealed class GameMapSource : IMapSource
{
    /// <summary>
    /// Read by reflection and may be null. ReadMonuments then returns an empty list.
    /// </summary>
    static readonly FieldInfo LandmarksField = typeof(TerrainPath).GetField(
        "Landmarks",
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    public MapWorld ReadWorld()
    {
        try
        {
            MapWorld world = new MapWorld();
            world.worldSize = World.Size;
            world.seed = World.Seed;
            return world;
        }
        catch (Exception) { return null; }
    }

    public int OnlineCount()
    {
        return BasePlayer.activePlayerList.Count;
    }

    public List<MapMonument> ReadMonuments()
    {
        List<MapMonument> monuments = new List<MapMonument>();
        List<LandmarkInfo> landmarks = TerrainMeta.Path != null && LandmarksField != null
            ? LandmarksField.GetValue(TerrainMeta.Path) as List<LandmarkInfo>
            : null;
        if (landmarks == null) return monuments;
        foreach (LandmarkInfo landmark in landmarks)
        {
            try
            {
                if (landmark == null || !landmark.shouldDisplayOnMap) continue;
                string name = null;
                if (landmark.displayPhrase != null)
                {
                    name = landmark.displayPhrase.english;
                    // When the english text is empty, the phrase token is prettified instead.
                    if (string.IsNullOrEmpty(name)) name = EvlatiaMap.PrettifyToken(landmark.displayPhrase.token);
                }
                // Landmarks without any name are skipped, as are hidden ones.
                if (string.IsNullOrEmpty(name)) continue;
                Vector3 position = landmark.transform.position;
                MapMonument monument = new MapMonument();
                monument.name = name.Trim();
                monument.x = position.x;
                monument.z = position.z;
                monuments.Add(monument);
            }
            catch (Exception) { }
        }
        return monuments;
    }

    public List<MapPlayer> ReadPlayers(int max)
    {
        List<MapPlayer> players = new List<MapPlayer>();
        foreach (BasePlayer player in BasePlayer.activePlayerList)
        {
            // Stops at max. A max of zero or less yields an empty list.
            if (players.Count >= max) break;
            try
            {
                if (player == null) continue;
                Vector3 pos = player.transform.position;
                float heading;
                // Yaw in degrees, taken from the eyes if present and from the body transform
                // otherwise or on failure.
                try { heading = player.eyes != null ? player.eyes.rotation.eulerAngles.y : player.transform.eulerAngles.y; }
                catch (Exception) { heading = player.transform.eulerAngles.y; }
                // Checked in order: dead, then wounded, then sleeping, else alive.
                string state = player.IsDead() ? "dead" : player.IsWounded() ? "wounded" : player.IsSleeping() ? "sleeping" : "alive";
                MapPlayer mapPlayer = new MapPlayer();
                mapPlayer.steamId = player.UserIDString;
                mapPlayer.name = player.displayName;
                mapPlayer.x = pos.x;
                mapPlayer.z = pos.z;
                mapPlayer.heading = heading;
                mapPlayer.state = state;
                mapPlayer.health = player.health;
                mapPlayer.teamId = player.currentTeam;
                // 0 when the player has no network object.
                mapPlayer.netId = player.net != null ? player.net.ID.Value : 0UL;
                players.Add(mapPlayer);
            }
            catch (Exception) { }
        }
        return players;
    }

    public MapRenderResult Render(int oceanMargin, float scale)
    {
        // the game's own map image renderer
        int width, height;
        Color ocean;
        byte[] image = MapImageRenderer.Render(
            out width, out height, out ocean, scale, true, false, oceanMargin);
        MapRenderResult result = new MapRenderResult();
        result.bytes = image;
        result.width = width;
        result.height = height;
        // The margin is echoed back with the image size.
        result.oceanMargin = oceanMargin;
        result.mime = "image/png";
        return result;
    }
}

/// <summary>
/// Painted signs on the main thread: read images, check and clear faces.
/// </summary>
public sealed class GameSigns : ISignGame
{
    readonly EvlatiaGame game;
    /// <summary>
    /// Same role as GameHost.flushScheduled: at most one pending Drain at a time.
    /// </summary>
    bool drainScheduled;

    public GameSigns(EvlatiaGame game)
    {
        this.game = game;
    }

    public void ScheduleDrain()
    {
        EvlatiaCore core = game.Core;
        // A drain is scheduled only when the core reports sign work pending.
        if (drainScheduled || core == null || !core.SignsDrainPending) return;
        drainScheduled = true;
        try { game.Platform.NextTick(Drain); }
        catch (Exception) { drainScheduled = false; }
    }

    public void Drain()
    {
        // Cleared first, so ScheduleDrain inside this call can queue the next tick.
        drainScheduled = false;
        EvlatiaCore core = game.Core;
        if (core == null) return;
        EvlatiaPerf.Mark mark = EvlatiaPerf.Begin();
        try
        {
            // When DrainSigns returns true, another tick is queued, so the work is spread across
            // ticks.
            if (core.DrainSigns()) ScheduleDrain();
        }
        catch (Exception ex)
        {
            if (game.Host != null) game.Host.Fail("sign_drain", ex);
        }
        finally { EvlatiaPerf.End(PerfArea.SignDrain, mark); }
    }

    static BaseNetworkable Find(ulong entityId)
    {
        if (BaseNetworkable.serverEntities == null) return null;
        BaseNetworkable entity = BaseNetworkable.serverEntities.Find(new NetworkableId(entityId));
        // Destroyed entities are treated as absent.
        return entity == null || entity.IsDestroyed ? null : entity;
    }

    public byte[] ReadImage(ulong entityId, uint crc, int face, int fileType)
    {
        // A crc of 0 means an empty face, and a negative face is invalid. Both return null.
        if (crc == 0 || face < 0) return null;
        try
        {
            return FileStorage.server.Get(crc, (FileStorage.Type)fileType, new NetworkableId(entityId), (uint)face);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Returns -1 when the entity is not a sign, 0 when the face is out of range or empty, -2 on an
    /// exception, and the face's crc otherwise.
    /// </summary>
    public long CurrentCrc(ulong entityId, int face)
    {
        try
        {
            ISignage sign = Find(entityId) as ISignage;
            if (sign == null) return -1;
            uint[] crcs = sign.GetTextureCRCs();
            if (crcs == null || face < 0 || face >= crcs.Length) return 0;
            return crcs[face];
        }
        catch (Exception) { return -2; }
    }

    public bool ClearFace(ulong entityId, int face)
    {
        BaseNetworkable raw = Find(entityId);
        ISignage sign = raw as ISignage;
        if (sign == null) return false;
        Signage signage = raw as Signage;
        if (signage != null)
        {
            uint[] current = signage.GetTextureCRCs();
            if (current == null || face < 0 || face >= current.Length) return false;
            uint oldCrc = current[face];
            // The stored file is removed only if the face had one.
            if (oldCrc != 0)
                FileStorage.server.RemoveExact(
                    oldCrc, signage.FileType, signage.net.ID, (uint)face);
            // Copied so the entity's own array is only changed through SetTextureCRCs.
            uint[] next = (uint[])current.Clone();
            next[face] = 0;
            signage.SetTextureCRCs(next);
            // Sends the cleared face to clients.
            signage.SendNetworkUpdate(BasePlayer.NetworkQueue.Update);
            return true;
        }
        // browser-content entities clear themselves
        IUGCBrowserEntity ugc = raw as IUGCBrowserEntity;
        if (ugc != null)
        {
            ugc.ClearContent();
            return true;
        }
        // any other sign gets a fresh all-zero array of the same length;
        // GetTextureCRCs hands out the entity's own array: never zero that one
        uint[] kept = sign.GetTextureCRCs();
        if (kept == null) return false;
        sign.SetTextureCRCs(new uint[kept.Length]);
        return true;
    }
}

/// <summary>
/// Builds CUI component JSON.
/// </summary>
public sealed class CuiBuilder
{
    public const string Bold = "robotocondensed-bold.ttf";
    public const string Regular = "robotocondensed-regular.ttf";
    // Client RPCs that add a CUI JSON list and destroy a named element.
    public const string AddUiRpc = "AddUI";
    public const string DestroyUiRpc = "DestroyUI";
    public const string ScrimMaterial = "assets/content/ui/uibackgroundblur-ingamemenu.mat";
    // The RectTransform keys Rect() and Fill() write, and the anchor of the screen centre.
    public const string AnchorMinKey = "anchormin";
    public const string AnchorMaxKey = "anchormax";
    public const string OffsetMinKey = "offsetmin";
    public const string OffsetMaxKey = "offsetmax";
    public const string Centre = "0.5 0.5";
    // Prefix of element names generated outside the builder.
    public const string NamePrefix = "evlatia.bug.n";

    /// <summary>
    /// Every element added by this builder, in order. Json serialises them as one array.
    /// </summary>
    readonly JArray elements = new JArray();
    int counter;
    /// <summary>
    /// counter numbers names within one builder. serial is shared by all builders through
    /// Interlocked, so two builders never produce the same generated name.
    /// </summary>
    static int serial;

    /// <summary>
    /// Pixel box anchored at the parent's top-left, with y growing downward. Example: x=10, y=20,
    /// w=100, h=30 gives offsetmin "10 -50" and offsetmax "110 -20".
    /// </summary>
    public static JObject Rect(float x, float y, float w, float h)
    {
        return new JObject
        {
            ["type"] = "RectTransform",
            ["anchormin"] = "0 1",
            ["anchormax"] = "0 1",
            ["offsetmin"] = Coord(x) + " " + Coord(-(y + h)),
            ["offsetmax"] = Coord(x + w) + " " + Coord(-y),
        };
    }

    public static JObject Fill()
    {
        return new JObject { ["type"] = "RectTransform", ["anchormin"] = "0 0", ["anchormax"] = "1 1" };
    }

    static string Coord(float v)
    {
        // At most one decimal, invariant culture. For example 12.34 becomes "12.3" and 5 becomes
        // "5".
        return v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
    }

    public JObject Add(string name, string parent, params JObject[] components)
    {
        // Components keep the order given.
        JObject element = new JObject { ["name"] = name, ["parent"] = parent, ["components"] = new JArray((object[])components) };
        elements.Add(element);
        return element;
    }

    public void Panel(string name, string parent, string color, JObject rect, string outline = null)
    {
        JObject image = new JObject { ["type"] = "UnityEngine.UI.Image", ["color"] = color };
        if (outline == null)
            Add(name, parent, image, rect);
        else
            Add(name, parent, image, rect, Outline(outline));
    }

    public static JObject Outline(string color)
    {
        return new JObject { ["type"] = "UnityEngine.UI.Outline", ["color"] = color, ["distance"] = "1 -1" };
    }

    public static JObject Text(string text, int size, string color, string align, bool bold = false)
    {
        return new JObject
        {
            ["type"] = "UnityEngine.UI.Text",
            ["text"] = text ?? string.Empty,
            ["fontSize"] = size,
            ["font"] = bold ? Bold : Regular,
            ["align"] = align,
            ["color"] = color,
        };
    }

    public void Label(string parent, string text, int size, string color, string align, JObject rect, bool bold = false, string name = null)
    {
        Add(name ?? NextName(), parent, Text(text, size, color, align, bold), rect);
    }

    public void Button(string parent, string command, string fill, string label, int size, string textColor, JObject rect, string outline = null, string name = null)
    {
        string elementName = name ?? NextName();
        JObject button = new JObject { ["type"] = "UnityEngine.UI.Button", ["command"] = command, ["color"] = fill };
        if (outline == null)
            Add(elementName, parent, button, rect);
        else
            Add(elementName, parent, button, rect, Outline(outline));
        // The label is a child element filling the button, bold and centred. An empty label adds
        // no child.
        if (!string.IsNullOrEmpty(label))
            Add(NextName(), elementName, Text(label, size, textColor, "MiddleCenter", true), Fill());
    }

    public void Input(string name, string parent, string text, int size, string color, int limit, string command, JObject rect, bool multiLine)
    {
        JObject input = new JObject
        {
            ["type"] = "UnityEngine.UI.InputField",
            ["text"] = text ?? string.Empty,
            ["fontSize"] = size,
            ["font"] = Regular,
            ["align"] = multiLine ? "UpperLeft" : "MiddleLeft",
            ["color"] = color,
            ["characterLimit"] = limit,
            ["command"] = command,
            ["needsKeyboard"] = true,
            ["lineType"] = multiLine ? "MultiLineNewline" : "SingleLine",
        };
        Add(name, parent, input, rect);
    }

    string NextName()
    {
        // Example: the third name from a builder when serial reaches 17 is "lbl_3_17".
        return "lbl_" + (++counter).ToString(System.Globalization.CultureInfo.InvariantCulture) + "_"
            + Interlocked.Increment(ref serial).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public string Json()
    {
        // Compact JSON without whitespace.
        return elements.ToString(Formatting.None);
    }
}
}
