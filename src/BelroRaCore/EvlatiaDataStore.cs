using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Oxide.Plugins.BelroRaCore
{
    // ---- FileWriter: per-path keyed latest-wins, serialized off-thread --------------------
    public sealed class FileWriter
    {
        /// <summary>
        /// Guards the pending map, the lock table and the running flag; per-path locks are always
        /// taken before this one, never after.
        /// </summary>
        private readonly object gate = new object();
        private readonly Dictionary<string, object> locks = new Dictionary<string, object>();
        /// <summary>
        /// Only the newest build closure per path is kept, so repeated writes to one file collapse
        /// into a single disk write.
        /// </summary>
        private readonly Dictionary<string, Func<string>> pending = new Dictionary<string, Func<string>>();
        private readonly ConcurrentQueue<KeyValuePair<string, string>> errors = new ConcurrentQueue<KeyValuePair<string, string>>();
        /// <summary>
        /// True while a Drain is queued or running, so at most one background drain exists at a
        /// time.
        /// </summary>
        private bool running;
        public bool Synchronous;

        public void Write(string path, string content)
        {
            Write(path, () => content);
        }

        public void Write(string path, Func<string> build)
        {
            // Synchronous mode builds and writes on the calling thread and skips the queue
            // entirely.
            if (Synchronous) { WriteNow(path, build()); return; }
            lock (gate)
            {
                pending[path] = build;
                // A drain is already active and will pick this path up before it stops.
                if (running) return;
                running = true;
            }
            // Queued outside the gate so the pool thread never waits on a lock the caller still
            // holds.
            ThreadPool.QueueUserWorkItem(_ => Drain());
        }

        private object LockFor(string path)
        {
            lock (gate)
            {
                object pathLock;
                // Lock objects are created once per path and never removed, so the table grows
                // with the number of distinct paths.
                if (!locks.TryGetValue(path, out pathLock)) locks[path] = pathLock = new object();
                return pathLock;
            }
        }

        private void WriteKey(string path)
        {
            // The per-path lock keeps a background write and a WriteNow of the same file from
            // interleaving.
            lock (LockFor(path))
            {
                Func<string> build;
                lock (gate)
                {
                    // Another writer already took this key (Flush, Drain or WriteNow), so there is
                    // nothing left to do.
                    if (!pending.TryGetValue(path, out build)) return;
                    pending.Remove(path);
                }
                // The closure runs here, on the writing thread, not when Write was called; its
                // failure is queued as an error rather than thrown.
                try { AtomicFile.Write(path, build()); }
                catch (Exception ex) { errors.Enqueue(new KeyValuePair<string, string>(path, Path.GetFileName(path) + ": " + ex.Message)); }
            }
        }

        public void WriteNow(string path, string content)
        {
            lock (LockFor(path))
            {
                // Drops any queued older content so a stale background write cannot land after
                // this one.
                lock (gate) { pending.Remove(path); }
                AtomicFile.Write(path, content);
            }
        }

        public void Flush()
        {
            List<string> keys;
            lock (gate) { keys = pending.Keys.ToList(); }
            // Runs on the caller's thread alongside any active Drain; WriteKey's take-and-remove
            // ensures each pending entry is written once.
            foreach (var path in keys) WriteKey(path);
        }

        public bool TryTakeError(out string error)
        {
            string path;
            return TryTakeError(out path, out error);
        }

        public bool TryTakeError(out string path, out string error)
        {
            KeyValuePair<string, string> entry;
            bool ok = errors.TryDequeue(out entry);
            path = entry.Key;
            error = entry.Value;
            return ok;
        }

        private void Drain()
        {
            while (true)
            {
                string key;
                lock (gate)
                {
                    // Clearing running under the same lock that Write checks means a new write
                    // either finds the drain alive or starts a new one.
                    if (pending.Count == 0) { running = false; return; }
                    key = pending.Keys.First();
                }
                WriteKey(key);
            }
        }
    }

    // ---- EvlatiaDataStore: owns the data directory and every known EVLATIA file -------------------
    public sealed class EvlatiaDataStore
    {
        private static readonly string[] Names = { "state.json", "players.json", "report.json", "bans.json", "events.json", "fleet.json", "playerstats.json", "names.json", "chat.json", "server.json", "catch.json" };
        // Minimum seconds between two writes of the same file.
        private static readonly int[] MinInterval = { 30, 60, 60, 120, 30, 10, 10, 300, 10, 10, 10 };
        // Read retries for a file that is briefly locked.
        public const int ReadAttempts = 5;
        public const int ReadRetryMs = 200;

        private readonly string dir;
        private readonly FileWriter writer;
        private readonly Action<string> warn;
        private readonly bool[] dirty = new bool[Names.Length];
        private readonly long[] lastWrite = new long[Names.Length];

        public EvlatiaDataStore(string dir, FileWriter writer, Action<string> warn)
        {
            this.dir = dir;
            this.writer = writer;
            this.warn = warn;
            Directory.CreateDirectory(dir);
        }

        /// <summary>Full path for a known file.</summary>
        public string PathOf(DataFile file)
        {
            return Path.Combine(dir, Names[(int)file]);
        }

        /// <summary>
        /// Whole-file read with retry: ~1s of sleeps tolerating the FileShare.Read window in
        /// which ReadAllText briefly denies open. Null when there is nothing to read.
        /// </summary>
        public string ReadText(DataFile file)
        {
            string path = PathOf(file);
            for (int attempt = 1; ; attempt++)
            {
                // Checked on every attempt, because a file that vanishes between retries counts as
                // nothing to read.
                if (!File.Exists(path)) return null;
                try
                {
                    return File.ReadAllText(path);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // Five attempts with four sleeps of 200 ms in between add up to about 0.8 s of
                    // waiting before the error is rethrown.
                    if (attempt < ReadAttempts) { Thread.Sleep(ReadRetryMs); continue; }
                    warn("EVLATIA: cannot read " + Names[(int)file] + " (locked) - " + e.Message + "; state NOT reset");
                    throw;
                }
            }
        }

        /// <summary>
        /// Corrupt-file recovery: an empty or unparseable file is moved aside in place
        /// (name.json → name.json.corrupt-yyyyMMddHHmmss) with a warning and replaced by
        /// fallback()'s defaults. A file locked past ReadText's retries propagates.
        /// </summary>
        public T Load<T>(DataFile file, Func<string, T> parse, Func<T> fallback) where T : class
        {
            string raw = ReadText(file);
            // A missing file is normal on first start and is not moved aside.
            if (raw == null) return fallback();
            if (string.IsNullOrWhiteSpace(raw))
            {
                warn(Names[(int)file] + " empty - starting fresh");
                Reset(file);
                return fallback();
            }
            try
            {
                var loaded = parse(raw);
                // A parser that returns null is handled like one that throws: the file is moved
                // aside and defaults are used.
                if (loaded != null) return loaded;
            }
            catch (Exception ex)
            {
                warn(Names[(int)file] + " unreadable (" + ex.Message + ") - moving aside, starting fresh");
            }
            Reset(file);
            return fallback();
        }

        private void Reset(DataFile file)
        {
            // The UTC timestamp suffix keeps earlier corrupt copies from colliding, at one-second
            // resolution.
            try { File.Move(PathOf(file), PathOf(file) + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss")); }
            catch (Exception) { /* could not move aside: just overwrite it on the next save */ }
        }

        public void MarkDirty(DataFile file)
        {
            dirty[(int)file] = true;
        }

        /// <summary>Mark the file behind <paramref name="path"/> dirty if known; false if unknown.</summary>
        public bool MarkDirtyPath(string path)
        {
            for (int i = 0; i < Names.Length; i++)
                if (string.Equals(PathOf((DataFile)i), path, StringComparison.Ordinal))
                {
                    dirty[i] = true;
                    return true;
                }
            return false;
        }

        public bool IsDirty(DataFile file)
        {
            return dirty[(int)file];
        }

        /// <summary>Immediate write of one file.</summary>
        public void WriteNow(DataFile file, string content, long now)
        {
            // Clears the file's dirty flag and restarts its interval so Tick does not write the
            // same content again right away.
            dirty[(int)file] = false;
            lastWrite[(int)file] = now;
            writer.WriteNow(PathOf(file), content);
        }

        /// <summary>
        /// Writes every dirty file whose minimum interval has elapsed. serialize(file) is called
        /// now and returns the build closure handed to the background writer.
        /// </summary>
        public void Tick(long now, Func<DataFile, Func<string>> serialize)
        {
            for (int i = 0; i < Names.Length; i++)
                if (dirty[i] && now - lastWrite[i] >= MinInterval[i])
                    Save((DataFile)i, now, serialize, false);
        }

        /// <summary>Saves every dirty file; synchronously when <paramref name="sync"/> is set.</summary>
        public void FlushAll(long now, Func<DataFile, Func<string>> serialize, bool sync)
        {
            for (int i = 0; i < Names.Length; i++)
                if (dirty[i]) Save((DataFile)i, now, serialize, sync);
            // Also writes anything queued earlier by Tick that a drain has not yet written.
            if (sync) writer.Flush();
        }

        private void Save(DataFile file, long now, Func<DataFile, Func<string>> serialize, bool sync)
        {
            int i = (int)file;
            Func<string> build;
            try
            {
                build = serialize(file);
            }
            catch (Exception ex)
            {
                // Leave dirty+lastWrite alone: retry on the next tick.
                warn("EVLATIA: serialize failed for " + Names[i] + ": " + ex.Message);
                return;
            }
            // Cleared before the write, so a MarkDirty during a background write queues another
            // save instead of being lost.
            dirty[i] = false;
            lastWrite[i] = now;
            try
            {
                // In async mode a later build or disk failure goes to the writer's error queue and
                // does not re-set dirty here.
                if (sync) writer.WriteNow(PathOf(file), build()); else writer.Write(PathOf(file), build);
            }
            catch (Exception ex)
            {
                // Only failures thrown on this thread re-mark the file dirty.
                dirty[i] = true;
                warn("EVLATIA: save failed for " + Names[i] + ": " + ex.Message);
            }
        }

        /// <summary>Approximate on-disk size of every known file (missing files count 0).</summary>
        public long TotalBytes()
        {
            long total = 0;
            foreach (var name in Names)
            {
                try
                {
                    var fi = new FileInfo(Path.Combine(dir, name));
                    if (fi.Exists) total += fi.Length;
                }
                catch (Exception) { /* unreadable: ignore */ }
            }
            return total;
        }
    }

    // ---- StateFile: shape of state.json ------------------------------------------------------
    // seq       : last event sequence handed out
    // seqCeiling: inclusive upper bound already persisted — blocks of 10000 are reserved ahead
    //             so a crash can never reuse a sequence
    public sealed class StateFile
    {
        public int v = 1;
        public long seq;
        public long seqCeiling;
        public string ipSalt;
        public string vapidPrivate;
        public string vapidPublic;
        public WorldInfo world;
        public string epoch;
    }
}
