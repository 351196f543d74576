// A stand-in for the game server, not the game: the host (mod loader, frame loop, console) and its program.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace RustServer
{
    /// The host's part, usable from Main and from tests in the same process. Call it from one thread (the main thread).
    public static class ServerHost
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double offset;
        static int frames;
        static double fpsAt;
        static int fpsFrames;
        static readonly List<Component> live = new List<Component>();
        static readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();
        static readonly List<IHarmonyModHooks> mods = new List<IHarmonyModHooks>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// Runs before any stand-in type is used: the singletons and the sim.* commands exist from the start.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            SingletonComponent<ServerMgr>.Instance = new ServerMgr();
            Sim.Register();
        }

        /// Seconds since start (Time.realtimeSinceStartup), and frames run (Time.frameCount).
        public static float Now => (float)(clock.Elapsed.TotalSeconds + offset);
        public static int FrameCount => frames;
        public static IReadOnlyList<IHarmonyModHooks> Mods => mods;
        /// The server root: the folder holding RustDedicated_Data (Application.dataPath).
        public static string Root => Path.GetDirectoryName(UnityEngine.Application.dataPath);
        /// True once ServerMgr.SvStop ran (sim.stop); the program then quits.
        public static bool StopRequested => SingletonComponent<ServerMgr>.Instance.Stopped;

        /// Puts the server root at dir: Application.dataPath becomes dir/RustDedicated_Data (created).
        public static void SetRoot(string dir)
        {
            UnityEngine.Application.dataPath = Path.Combine(Path.GetFullPath(dir), "RustDedicated_Data");
            Directory.CreateDirectory(UnityEngine.Application.dataPath);
        }

        /// Moves the clock forward (for timers in tests); it stays monotonic.
        public static void AdvanceTime(float seconds) { if (seconds > 0) offset += seconds; }

        public static void LoadMods(params string[] dllPaths)
        {
            foreach (string path in dllPaths) LoadMod(Assembly.LoadFrom(Path.GetFullPath(path)));
        }

        /// Creates each public non-abstract IHarmonyModHooks type of the assembly and calls OnLoaded; returns how many.
        public static int LoadMod(Assembly asm)
        {
            Directory.CreateDirectory(UnityEngine.Application.dataPath);
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
            int count = 0;
            foreach (Type t in types)
            {
                if (!t.IsClass || t.IsAbstract || !t.IsVisible || !typeof(IHarmonyModHooks).IsAssignableFrom(t)) continue;
                try
                {
                    IHarmonyModHooks hooks = (IHarmonyModHooks)Activator.CreateInstance(t);
                    mods.Add(hooks);
                    count++;
                    UnityEngine.Debug.Log("[harmony] loading " + t.FullName + " from " + asm.GetName().Name);
                    hooks.OnLoaded(new OnHarmonyModLoadedArgs());
                }
                catch (Exception e) { UnityEngine.Debug.LogError("[harmony] " + t.FullName + " failed to load: " + e); }
            }
            if (count == 0) UnityEngine.Debug.LogWarning("[harmony] no IHarmonyModHooks in " + asm.GetName().Name);
            return count;
        }

        /// Runs a first frame, marks the server started (Rust.Application.isServerStarted), and runs one more frame.
        public static void Start()
        {
            Directory.CreateDirectory(UnityEngine.Application.dataPath);
            Frame();
            Rust.Application.isServerStarted = true;
            UnityEngine.Debug.Log("Server started");
            Frame();
        }

        /// One frame: run queued main-thread work, then Update() on each live component.
        public static void Frame()
        {
            frames++;
            for (int n = queue.Count; n > 0 && queue.TryDequeue(out Action a); n--)
            {
                try { a(); }
                catch (Exception e) { UnityEngine.Debug.LogException(e); }
            }
            Component[] now;
            lock (live) { live.RemoveAll(c => c.destroyed); now = live.ToArray(); }
            foreach (Component c in now) if (!c.destroyed) CallMessage(c, "Update");
            double t = Now;
            if (t - fpsAt >= 1.0)
            {
                Performance.report.frameRate = (int)((frames - fpsFrames) / (t - fpsAt));
                Performance.report.memoryUsageSystem = Environment.WorkingSet / (1024 * 1024);
                fpsAt = t; fpsFrames = frames;
            }
        }

        public static void Frames(int count) { for (int i = 0; i < count; i++) Frame(); }

        /// Queues work for the main thread's next frame (safe from any thread).
        public static void Post(Action action) { if (action != null) queue.Enqueue(action); }

        /// Runs a server console line on the calling thread; returns the reply (null: see ConsoleSystem.LastError).
        public static string Run(string line) => ConsoleSystem.Run(ConsoleSystem.Option.Server, line);

        /// OnUnloaded for each loaded mod (last loaded first).
        public static void Quit()
        {
            for (int i = mods.Count - 1; i >= 0; i--)
            {
                try { mods[i].OnUnloaded(new OnHarmonyModUnloadedArgs()); }
                catch (Exception e) { UnityEngine.Debug.LogError("[harmony] " + mods[i].GetType().FullName + " failed to unload: " + e); }
            }
            mods.Clear();
        }

        /// Empties the world (players, entities, files, users, records); keeps mods, commands and the clock.
        public static void ResetWorld()
        {
            BasePlayer.activePlayerList.Clear();
            BasePlayer.sleepingPlayerList.Clear();
            BaseNetworkable.serverEntities.Clear();
            MapMarker.serverMapMarkers.Clear();
            FileStorage.server.Clear();
            ServerUsers.Clear();
            ConVar.Chat.History.Clear();
            Facepunch.RCon.Broadcasts.Clear();
            SingletonComponent<ServerMgr>.Instance.Stopped = false;
        }

        internal static void AddLive(Component c) { lock (live) live.Add(c); }

        /// Calls a Unity message (Awake, Update) by name, public or not; exceptions are logged.
        internal static void CallMessage(Component c, string name)
        {
            MethodInfo m;
            lock (messages)
            {
                if (!messages.TryGetValue((c.GetType(), name), out m))
                {
                    for (Type t = c.GetType(); t != null && m == null; t = t.BaseType)
                        m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    messages[(c.GetType(), name)] = m;
                }
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { UnityEngine.Debug.LogException(e.InnerException ?? e); }
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine("RustServer: a stand-in for the game server, not the game. It takes server console commands on standard input; 'quit' stops it.");
            List<string> dlls = new List<string>();
            string root = Path.Combine(Directory.GetCurrentDirectory(), "server");
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
                else dlls.Add(args[i]);
            }
            ServerHost.SetRoot(root);
            Console.WriteLine("Server root: " + ServerHost.Root);
            if (dlls.Count == 0) Console.WriteLine("No mod DLL given: running without a mod.");
            foreach (string dll in dlls)
            {
                if (!File.Exists(dll)) { Console.WriteLine("Mod DLL not found: " + dll); return 1; }
                ServerHost.LoadMods(dll);
            }
            ServerHost.Start();

            bool quit = false;
            Thread reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    string l = line.Trim();
                    if (l.Length > 0) ServerHost.Post(() => { if (!quit) quit = Handle(l); });
                }
                ServerHost.Post(() => quit = true);
            }) { IsBackground = true, Name = "stdin" };
            reader.Start();

            while (!quit && !ServerHost.StopRequested)
            {
                long start = Environment.TickCount64;
                ServerHost.Frame();
                int rest = 25 - (int)(Environment.TickCount64 - start);
                if (rest > 0) Thread.Sleep(rest);
            }
            ServerHost.Quit();
            Console.WriteLine("Server stopped.");
            return 0;
        }

        /// Runs one console line; returns true for quit. The reply is echoed by ConsoleSystem.Run itself.
        static bool Handle(string line)
        {
            if (line == "quit" || line == "exit") return true;
            string reply = ServerHost.Run(line);
            if (reply == null && ConsoleSystem.LastError != null) Console.WriteLine(ConsoleSystem.LastError);
            return false;
        }
    }
}
