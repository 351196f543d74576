/*
 * Measures how long, and where the runtime allows, how many bytes, the plugin's own code paths
 * take, keyed by a fixed list of area names. Callers bracket work with Begin and End, and End's
 * area value indexes Names and the counter arrays. Start records the calling thread as the main
 * thread and takes a frame counter, then Reset opens a fresh window. Snapshot turns that window's
 * counts into milliseconds, per-frame and percentage figures. Per-area counters use Interlocked so
 * any thread may record, while Begin and End change depth, mainTicks and mainAlloc only for
 * main-thread calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Oxide.Plugins.BelroRaCore
{
    // Report shapes.
    public sealed class PerfAreaDto
    {
        public long calls;
        public double totalMs;
        public double maxMs;
        public double avgUs;
        public double? allocKb; // null when the host has no per-thread counter
    }

    public sealed class PerfReport
    {
        public double sinceSec;
        public long? frames;
        public double mainMs;
        public double? perFrameUs;
        public double mainPct;
        public double? mainAllocKb;
        public Dictionary<string, PerfAreaDto> perArea;
    }

    // Cost accounting for the plugin's own hot paths.
    //
    // Every Begin()/End() pair is two Stopwatch.GetTimestamp() reads plus a few Interlocked calls into fixed arrays and
    // allocates nothing. Only the outermost call on the main thread counts towards mainTicks/mainAlloc.
    public static class EvlatiaPerf
    {
        /// <summary>
        /// Position i names PerfArea value i, because End indexes by (int)area and Snapshot labels
        /// index i with Names[i]. A new area needs its name at the matching position.
        /// </summary>
        public static readonly string[] Names = new string[]
        {
            "runner", "timers", "tick", "tick.store",
            "relay.pump", "relay.command", "hook.OnServerCommand", "hook.OnLog", "hook.OnLog.offThread",
            "hook.OnPlayerChat", "hook.OnPlayerCommand", "hook.OnPlayerDeath", "hook.OnEntityKill", "hook.OnSignUpdated",
            "sign.drain", "hook.OnPlayerConnected", "hook.OnPlayerDisconnected", "report",
            "ban", "hook.OnServerSave", "bug.ui"
        };

        /// <summary>
        /// The per-area arrays are all sized from Names. ticks are Stopwatch units and allocBytes
        /// are bytes.
        /// </summary>
        private static readonly long[] calls = new long[Names.Length];
        private static readonly long[] ticks = new long[Names.Length];
        private static readonly long[] maxTicks = new long[Names.Length];
        private static readonly long[] allocBytes = new long[Names.Length];
        /// <summary>
        /// These count only outermost main-thread calls, so time in nested areas is not counted
        /// twice.
        /// </summary>
        private static long mainTicks;
        private static long mainAlloc;
        /// <summary>
        /// Start of the current window, which Reset moves and Snapshot measures from.
        /// </summary>
        private static long sinceTs = Stopwatch.GetTimestamp();
        private static long frameBase;
        /// <summary>
        /// -1 until Start, so before then no thread counts as main.
        /// </summary>
        private static int mainThread = -1;
        /// <summary>
        /// Nesting level of open main-thread marks.
        /// </summary>
        private static int depth;
        private static Func<long> frameCounter;

        // Captured once; null when the runtime has no live per-thread allocation counter, and every allocation column
        // then reads null, never a guessed number.
        private static readonly Func<long> threadAlloc = ResolveThreadAlloc();

        public static bool CountsAllocations { get { return threadAlloc != null; } }

        /// <summary>
        /// Must be called on the main thread, and it also clears every counter.
        /// </summary>
        public static void Start(Func<long> frames)
        {
            mainThread = Thread.CurrentThread.ManagedThreadId;
            frameCounter = frames;
            Reset();
        }

        public static void Stop()
        {
            mainThread = -1;
            frameCounter = null;
            depth = 0;
        }

        public struct Mark
        {
            internal long Ts;
            internal long Alloc;
            internal bool Main;
            /// <summary>
            /// Top is true only for the outermost main-thread Begin. End adds to the main totals
            /// only when it is set.
            /// </summary>
            internal bool Top;
        }

        public static Mark Begin()
        {
            Mark mark = new Mark();
            mark.Main = Thread.CurrentThread.ManagedThreadId == mainThread;
            mark.Top = mark.Main && depth == 0;
            if (mark.Main) depth++;
            // The allocation counter is read before the timestamp here and after it in End, so the
            // counter reads stay outside the timed span.
            mark.Alloc = threadAlloc != null ? threadAlloc() : 0;
            mark.Ts = Stopwatch.GetTimestamp();
            return mark;
        }

        public static void End(PerfArea area, Mark mark)
        {
            long elapsedTicks = Stopwatch.GetTimestamp() - mark.Ts;
            long allocated = threadAlloc != null ? threadAlloc() - mark.Alloc : 0;
            int i = (int)area;
            Interlocked.Increment(ref calls[i]);
            Interlocked.Add(ref ticks[i], elapsedTicks);
            if (allocated > 0) Interlocked.Add(ref allocBytes[i], allocated);
            long seen;
            // This compare-and-swap loop raises maxTicks only when this call took longer. It
            // retries when another thread changed the value between the read and the swap.
            while (elapsedTicks > (seen = Interlocked.Read(ref maxTicks[i])) && Interlocked.CompareExchange(ref maxTicks[i], elapsedTicks, seen) != seen) { }

            // Off-thread calls stop after the per-area counters.
            if (!mark.Main) return;
            // The guard keeps depth from going negative when Stop cleared it while a call was
            // open.
            if (depth > 0) depth--;
            if (mark.Top)
            {
                mainTicks += elapsedTicks;
                if (allocated > 0) mainAlloc += allocated;
            }
        }

        public static void Reset()
        {
            for (int i = 0; i < Names.Length; i++)
            {
                Interlocked.Exchange(ref calls[i], 0);
                Interlocked.Exchange(ref ticks[i], 0);
                Interlocked.Exchange(ref maxTicks[i], 0);
                Interlocked.Exchange(ref allocBytes[i], 0);
            }
            mainTicks = 0;
            mainAlloc = 0;
            sinceTs = Stopwatch.GetTimestamp();
            // The frame count is read now so Snapshot reports frames since this reset.
            frameBase = ReadFrameCounter();
        }

        private static long ReadFrameCounter()
        {
            Func<long> counter = frameCounter;
            if (counter == null) return 0;
            // A throwing counter reads as 0 instead of breaking Reset or Snapshot.
            try { return counter(); } catch (Exception) { return 0; }
        }

        private static double ToMs(long ticks)
        {
            return Math.Round(ticks * 1000.0 / Stopwatch.Frequency, 3);
        }

        public static PerfReport Snapshot()
        {
            double elapsed = (Stopwatch.GetTimestamp() - sinceTs) / (double)Stopwatch.Frequency;
            // Frames are null when Start gave no counter. Math.Max keeps a counter that moved
            // backwards from giving a negative count.
            long? frames = frameCounter != null ? Math.Max(0, ReadFrameCounter() - frameBase) : (long?)null;

            PerfReport report = new PerfReport();
            report.sinceSec = Math.Round(elapsed, 1);
            report.frames = frames;
            report.mainMs = ToMs(mainTicks);
            // Example: 0.5 s of main-thread time over 1000 frames gives 500 µs per frame. Zero
            // frames gives null rather than a division by zero.
            report.perFrameUs = frames.HasValue && frames.Value > 0
                ? (double?)Math.Round(mainTicks * 1000000.0 / Stopwatch.Frequency / frames.Value, 2) : null;
            // Share of wall time as a percentage: 0.5 s of main ticks over a 100 s window gives
            // 0.5.
            report.mainPct = elapsed > 0 ? Math.Round(mainTicks * 100.0 / Stopwatch.Frequency / elapsed, 4) : 0;
            report.mainAllocKb = threadAlloc != null ? (double?)Math.Round(mainAlloc / 1024.0, 1) : null;
            report.perArea = new Dictionary<string, PerfAreaDto>();

            for (int i = 0; i < Names.Length; i++)
            {
                long callCount = Interlocked.Read(ref calls[i]);
                // Areas never called are left out of perArea.
                if (callCount == 0) continue;
                long totalTicks = Interlocked.Read(ref ticks[i]);
                PerfAreaDto area = new PerfAreaDto();
                area.calls = callCount;
                area.totalMs = ToMs(totalTicks);
                area.maxMs = ToMs(maxTicks[i]);
                // Example: 30 ms total over 1000 calls gives avgUs 30.
                area.avgUs = Math.Round(totalTicks * 1000000.0 / Stopwatch.Frequency / callCount, 2);
                area.allocKb = threadAlloc != null ? (double?)Math.Round(Interlocked.Read(ref allocBytes[i]) / 1024.0, 1) : null;
                report.perArea[Names[i]] = area;
            }
            return report;
        }

        private static Func<long> ResolveThreadAlloc()
        {
            try
            {
                // Looks up a public static parameterless method by name and accepts it only if it
                // returns long. Any exception in the probe yields null.
                System.Reflection.MethodInfo method = typeof(GC).GetMethod("GetAllocatedBytesForCurrentThread",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, Type.EmptyTypes, null);
                if (method == null || method.ReturnType != typeof(long)) return null;
                var counter = (Func<long>)Delegate.CreateDelegate(typeof(Func<long>), method);
                // A counter that does not move across an allocation is treated as unsupported.
                long before = counter();
                // KeepAlive keeps the 4096-byte probe from being optimised away, so a working
                // counter must rise across it.
                GC.KeepAlive(new byte[4096]);
                return counter() - before > 0 ? counter : null;
            }
            catch (Exception) { return null; }
        }
    }
}
