using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Oxide.Plugins.BelroRaHarmony;
using RustServer;
using Xunit;

namespace BelroRa.Tests
{
    // One stand-in game server per test run, with BelroRa.dll loaded through BelroRaMod as the
    // Harmony mod loader does. The server is process-wide, so every test that uses it is in this collection.
    public sealed class ServerFixture : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "belrora-tests-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Log = new List<string>();
        // The log of the first load and server start, before any test ran.
        public readonly string[] StartLog;

        public ServerFixture()
        {
            ServerHost.SetRoot(Root);
            UnityEngine.Application.logMessageReceivedThreaded += (message, stack, type) => { lock (Log) Log.Add(type + " " + message); };
            Load();
            StartLog = LogLines();
        }

        public void Load()
        {
            ServerHost.LoadMod(typeof(BelroRaMod).Assembly);
            ServerHost.Start();
        }

        public string DataDir => Directory.GetDirectories(Root, "BelroRa", SearchOption.AllDirectories)[0];

        // A server console line, then a frame so the mod's queued work runs.
        public string Run(string line)
        {
            string reply = ServerHost.Run(line) ?? ConsoleSystem.LastError;
            ServerHost.Frame();
            return reply;
        }

        // Runs frames until the condition holds (background work lands on the game thread).
        public void Until(Func<bool> condition, int seconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                ServerHost.Frame();
                Thread.Sleep(10);
            }
        }

        public string[] LogLines() { lock (Log) return Log.ToArray(); }

        public void Dispose()
        {
            ServerHost.Quit();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("server")]
    public sealed class ServerCollection : ICollectionFixture<ServerFixture> { }
}
