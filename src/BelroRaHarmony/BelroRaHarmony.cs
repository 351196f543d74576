/*
 * Hosts the mod inside the Harmony framework. The load hook creates a persistent Unity object
 * carrying ModRunner, starts the EvlatiaGame with a config file and data folder under the server
 * root, and registers the console commands. After that, ModRunner's per-frame Update drives
 * everything: it drains actions queued through ModRunner.Post, which EvlatiaGamePlatform uses for
 * NextTick and After, and calls TryServerInitialized each frame until it reports success. It also
 * re-checks commands once a second, ticks the game each second, and fast-ticks it every tenth of a
 * second while the relay runs. Unload reverses this, removing commands, patches, the game and the
 * runner, then dropping any queued actions.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Oxide.Plugins.BelroRaCore;
using Oxide.Plugins.BelroRaGame;
using HarmonyLib;
using UnityEngine;

namespace Oxide.Plugins.BelroRaHarmony
{
    //note: this is the startup class for the Harmony mod framework.
    public sealed class BelroRaMod : IHarmonyModHooks
    {
        /// <summary>
        /// Called by the Harmony framework once the assembly is loaded; all setup happens in
        /// BelroRaHost.Load.
        /// </summary>
        public void OnLoaded(OnHarmonyModLoadedArgs args)
        {
            BelroRaHost.Load();
        }

        /// <summary>
        /// Called by the Harmony framework on unload; teardown happens in BelroRaHost.Unload.
        /// </summary>
        public void OnUnloaded(OnHarmonyModUnloadedArgs args)
        {
            BelroRaHost.Unload();
        }
    }
}

namespace Oxide.Plugins.BelroRaHarmony
{
    /// <summary>
    /// Static state shared by the hooks, ModRunner, the patches and the updater. Game is null after
    /// Unload, and the shown callers check it for null before use.
    /// </summary>
    internal static class BelroRaHost
    {
        public static EvlatiaGame Game;
        /// <summary>
        /// Holds this default until Load derives the name from the assembly; it is also part of the
        /// Harmony patch id and of the DLL name the updater replaces.
        /// </summary>
        public static string ModName = "BelroRa";

        private static GameObject runnerObject;
        /// <summary>
        /// Lets TryServerInitialized apply the gameplay patches only once per load, and lets Unload
        /// remove them only if they were applied.
        /// </summary>
        private static bool patched;
        /// <summary>
        /// Built on the first EnsureCommands call and reset to null by RemoveCommands, so the next
        /// load rebuilds it.
        /// </summary>
        private static string[] commandNames;
        /// <summary>
        /// Keyed by full name with ordinal comparison; keeping one Command instance per name lets
        /// EnsureCommands and RemoveCommands recognise their own entries in the server index by
        /// reference.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, ConsoleSystem.Command> commands = new System.Collections.Generic.Dictionary<string, ConsoleSystem.Command>(StringComparer.Ordinal);

        private const string BugUiCommand = "evlatia.bugui";

        /// <summary>
        /// Fully resolved parent of Unity's data folder; the config folder, data folder and mod DLL
        /// paths are all built under it.
        /// </summary>
        public static string ServerRoot => Path.GetFullPath(Path.Combine(Application.dataPath, ".."));

        // called from BelroRaMod.OnLoaded
        // initializes the mod, creates the runner, starts the Game instance and registers the console commands



        #region Lifecycle
        public static void Load()
        {
            // Drops everything from the last underscore on, so "BelroRa_abc" becomes
            // "BelroRa". A name with no underscore, or one only at index 0, is kept whole.
            string asmName = typeof(BelroRaHost).Assembly.GetName().Name ?? "BelroRa";
            int lastUnderscore = asmName.LastIndexOf('_');
            ModName = lastUnderscore > 0 ? asmName.Substring(0, lastUnderscore) : asmName;

            // The runner gets its own GameObject that survives scene loads; its Awake records the
            // main-thread id that Post compares against.
            runnerObject = new GameObject("BelroRa");
            UnityEngine.Object.DontDestroyOnLoad(runnerObject);
            runnerObject.AddComponent<ModRunner>();

            string root = ServerRoot;
            string configDir = Path.Combine(root, "harmony", "mod_config");
            // CreateDirectory does not fail when the folder already exists, so repeated loads are
            // fine.
            Directory.CreateDirectory(configDir); 
            Game = new EvlatiaGame(new EvlatiaGamePlatform());
            // A false result from Start is only logged below; commands are still registered.
            bool ok = Game.Start(Path.Combine(configDir, "BelroRaStatusCommand.json"), Path.Combine(root, "harmony", "BelroRa"));

            // If the server's command index does not exist yet, nothing is registered here and
            // ModRunner retries once a second.
            EnsureCommands();
            UnityEngine.Debug.Log("[BelroRa] Harmony Host OnLoaded " + (ok ? "ok" : "failed"));
        }

        // Game's ServerInitialized equivalent: gameplay patches and Game.ServerInitialized
        public static bool TryServerInitialized()
        {
            // While this returns false, ModRunner calls again on the next frame; after the first
            // true it stops calling.
            if (!Rust.Application.isServerStarted)
            {
                return false;
                //wait until server started to do gameplay patches
            }
            if (!patched)
            {
                patched = true;
                // Unload builds the same id string, so UnpatchAll removes only the patches
                // registered here.
                BelroRaPatches.Apply("belrora.harmony." + ModName);
            }
            if (Game != null)
            {
                Game.ServerInitialized();
            }

            return true;
        }

        public static void Unload()
        {
            // Commands are removed before the game stops; a console call arriving while Game is
            // null would otherwise get the not_ready reply from Dispatch.
            RemoveCommands();

            if (patched)
            {
                BelroRaPatches.Remove("belrora.harmony." + ModName);
            }

            patched = false;
            if (Game != null)
            {
                Game.Stop();
            }

            Game = null;
            if (runnerObject != null)
            {
                UnityEngine.Object.Destroy(runnerObject);
            }

            runnerObject = null;
            // The pending list is static and outlives the runner, so it is emptied here to keep
            // actions queued during this load from running under a later one.
            ModRunner.Clear();
        }
        #endregion Lifecycle

        #region Commands

        /// <summary>
        /// Single callback behind every registered command. The updater and bug-UI names are
        /// handled here, and every other name goes to the game's host; until that host exists, the
        /// caller gets a not_ready JSON error.
        /// </summary>
        private static void Dispatch(string fullName, ConsoleSystem.Arg arg)
        {
            if (fullName == BelroRaUpdate.CommandName)
            {
                BelroRaUpdate.Run(arg);
                return;
            }
            if (fullName == BugUiCommand)
            {
                // The bug UI needs a player connection, so calls from the server console or RCon
                // are ignored and get no reply.
                if (Game != null && arg != null && arg.Connection != null)
                {
                    Game.OnBugUi(arg);
                }
                return;
            }
            if (Game != null && Game.Host != null)
            {
                Game.Host.HandleCommand(fullName, arg);
                return;
            }
            if (arg != null)
            {
                arg.ReplyWith(EvlatiaJson.Error("not_ready", "BelroRa is still starting."));
            }
        }
        
        // called in a loop from ModRunner.RunFrame
        //ensures every command has a server-side function so clients don't get unknown commands.
        public static void EnsureCommands()
        {
            // The name list is collected once: the game's own commands plus the updater and bug-UI
            // names.
            if (commandNames == null)
            {
                var names = new System.Collections.Generic.List<string>();
                if (Game != null)
                {
                    names.AddRange(Game.CommandNames);
                }
                names.Add(BelroRaUpdate.CommandName);
                names.Add(BugUiCommand);
                commandNames = names.ToArray();
            }
            System.Collections.Generic.Dictionary<Facepunch.StringView, ConsoleSystem.Command> dict = ConsoleSystem.Index.Server.Dict;
            // The server command index may not exist yet during startup; the next once-a-second
            // call retries.
            if (dict == null)
            {
                return;
            }
            for (int i = 0; i < commandNames.Length; i++)
            {
                string fullName = commandNames[i];
                // Each name gets one Command object for the life of this load, so repeated calls
                // reuse it instead of building a new one.
                if (!commands.TryGetValue(fullName, out var cmd))
                {
                    string captured = fullName;
                    // Splits at the first dot: "evlatia.update" gives Parent "evlatia" and Name "update".
                    // A name without a dot goes under "global".
                    int dot = fullName.IndexOf('.');
                    // Only the bug-UI command is open to ordinary players; every other command is
                    // admin-only.
                    bool clientCallable = fullName == BugUiCommand;
                    cmd = new ConsoleSystem.Command
                    {
                        Name = dot > 0 ? fullName.Substring(dot + 1) : fullName,
                        Parent = dot > 0 ? fullName.Substring(0, dot) : "global",
                        FullName = fullName,
                        ServerAdmin = !clientCallable,
                        ServerUser = clientCallable,
                        Variable = false,
                        Description = "BelroRa",
                        Call = (Action<ConsoleSystem.Arg>)(arg => Dispatch(captured, arg))
                    };
                    commands[fullName] = cmd;
                }
                // The index entry is rewritten when it is missing or holds a different Command
                // object, for example after something else registered the same name; an entry
                // already pointing at this object is left alone.
                if (!dict.TryGetValue((Facepunch.StringView)fullName, out var existing) || existing != cmd)
                {
                    dict[(Facepunch.StringView)fullName] = cmd;
                }
            }
        }

        /// <summary>
        /// Removes only index entries that still point at this mod's Command objects, so a command
        /// registered elsewhere under the same name stays.
        /// </summary>
        private static void RemoveCommands()
        {
            System.Collections.Generic.Dictionary<Facepunch.StringView, ConsoleSystem.Command> dict = ConsoleSystem.Index.Server.Dict;
            foreach (var kv in commands)
            {
                if (dict != null && dict.TryGetValue((Facepunch.StringView)kv.Key, out var cmd) && cmd == kv.Value)
                    dict.Remove((Facepunch.StringView)kv.Key);
            }
            commands.Clear();
            commandNames = null;
        }
        #endregion Commands
    }


    internal sealed class EvlatiaGamePlatform : IGamePlatform
    {
        public string Framework => "harmony";
        public void Log(string message)
        {
            UnityEngine.Debug.Log("[BelroRa] " + message);
        }

        public void Warn(string message)
        {
            UnityEngine.Debug.LogWarning("[BelroRa] " + message);
        }

        public void Error(string message)
        {
            UnityEngine.Debug.LogError("[BelroRa] " + message);
        }

        public void NextTick(Action action)
        {
            ModRunner.Post(action, 0f);
        }

        public void After(float seconds, Action action)
        {
            ModRunner.Post(action, seconds);
        }
    }
}

namespace Oxide.Plugins.BelroRaHarmony
{
    /// <summary>

    /// Pump for Game ticks, queued main-thread work, and delayed retries.
    /// </summary>
    internal sealed class ModRunner : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// At is an absolute realtimeSinceStartup time or, when negative, a delay that RunDue has
        /// not yet turned into one.
        /// </summary>
        struct PendingAction
        {
            public float At;
            public Action Action;
        }
        static readonly object gate = new object();

        /// <summary>
        /// Shared between posting threads and the main thread, and only touched while holding gate.
        /// </summary>
        static System.Collections.Generic.List<PendingAction> pending = new System.Collections.Generic.List<PendingAction>();
        /// <summary>
        /// Mirrors pending.Count so RunFrame can skip RunDue without taking the lock; a stale read
        /// only delays work by a frame.
        /// </summary>
        static volatile int pendingCount = 0;
        readonly System.Collections.Generic.List<PendingAction> due = new System.Collections.Generic.List<PendingAction>();
        /// <summary>
        /// Stays -1 until Awake runs, so until then every Post takes the relative-time path.
        /// </summary>
        static int MainThread = -1;
        /// <summary>
        /// The next realtime at which each periodic step runs; since they start at 0, all three run
        /// on the first frame.
        /// </summary>
        float nextTick;
        float nextFast;
        float nextCommandCheck;
        bool serverReady;

        /// Queues action on the mod's main-thread pump. Negative At marks relative time; RunDue converts it on the main thread.
        public static void Post(Action action, float delay)
        {
            if (action == null)
            {
                return;
            }
            // Example: a delay of 5 posted off the main thread stores -5, while the same delay
            // posted on it at time 100 stores 105. A zero delay off the main thread stores -0,
            // which RunDue does not treat as negative, so it runs at once.
            float at = System.Threading.Thread.CurrentThread.ManagedThreadId == MainThread ? Time.realtimeSinceStartup + delay : -delay;
            lock (gate)
            {
                pending.Add(new PendingAction { At = at, Action = action });
                pendingCount = pending.Count;
            }
        }

        public static void Clear()
        {
            lock (gate)
            {
                pending = new System.Collections.Generic.List<PendingAction>();
                pendingCount = 0;
            }
        }

        void Awake()
        {
            // Awake runs on Unity's main thread, so this id is what Post compares against when
            // choosing absolute or relative timing.
            MainThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
        }

        // each frame: run due queued actions, wait for server start, check command
        void Update()
        {
            EvlatiaPerf.Mark mark = EvlatiaPerf.Begin();
            try
            {
                RunFrame();
            }
            finally
            {
                // The timing is recorded even when RunFrame throws.
                EvlatiaPerf.End(PerfArea.Runner, mark);
            }
        }

        /// Ticks, fast-ticks, queued actions, and Post-backed timers. Each exception is isolated.
        void RunFrame()
        {
            float now = Time.realtimeSinceStartup;
            if (pendingCount > 0)
            {
                RunDue(now);
            }
            if (!serverReady)
            {
                try
                {
                    serverReady = BelroRaHost.TryServerInitialized();
                }
                catch (Exception e)
                {
                    // A throwing initialization is not retried: marking the runner ready stops the
                    // per-frame calls, and the error is logged once.
                    serverReady = true;
                    UnityEngine.Debug.LogError("[BelroRa] Harmony ServerInitialized failed: " + e);
                }
            }
            // Read once per frame. After Unload this is null, and then only the queued actions,
            // the server check and the command check run.
            EvlatiaGame game = BelroRaHost.Game;
            if (now >= nextCommandCheck)
            {
                // Each step is rescheduled from the current time rather than the previous target,
                // so a long frame causes no catch-up runs.
                nextCommandCheck = now + 1f;
                try
                {
                    BelroRaHost.EnsureCommands();
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning("[BelroRa] Harmony status command index check failed: " + e.Message);
                }
            }
            if (game == null)
            {
                return;
            }
            if (now >= nextTick)
            {
                nextTick = now + 1f;
                game.Tick();
            }
            // Fast ticks run only while the game reports its relay as running; the one-second tick
            // runs regardless.
            if (now >= nextFast && game.RelayRunning)
            {
                nextFast = now + 0.1f;
                game.FastTick();
            }
        }

        // swaps out due actions under the gate and runs them unlocked.
        void RunDue(float now)
        {
            due.Clear();
            lock (gate)
            {
                // Walks backwards so RemoveAt does not shift entries still to be visited. A
                // relative entry becomes now minus At the first time the main thread sees it; for
                // example, -5 at now 200 becomes 205.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    PendingAction entry = pending[i];

                    if (entry.At < 0f)
                    {
                        entry.At = now - entry.At;
                        pending[i] = entry;
                    }
                    if (entry.At <= now)
                    {
                        due.Add(entry);
                        pending.RemoveAt(i);
                    }
                }
                pendingCount = pending.Count;
            }
            if (due.Count == 0)
            {
                return;
            }
            EvlatiaPerf.Mark mark = EvlatiaPerf.Begin();
            try
            {
                // due was filled in reverse list order, so iterating it backwards runs the due
                // actions in the order they were posted.
                for (int i = due.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        // Actions run outside the lock, so they may call Post themselves; entries
                        // added that way wait at least until the next frame.
                        due[i].Action();
                    }
                    catch (Exception e)
                    {
                        UnityEngine.Debug.LogWarning("[BelroRa] queued action failed: " + e);
                    }
                }
            }
            finally
            {
                EvlatiaPerf.End(PerfArea.Timers, mark);
                due.Clear();
            }
        }
    }
}
