using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Oxide.Plugins.BelroRaCore
{
    /// <summary>One painted-sign record, as the ring and the file hold it.</summary>
    public sealed class SignEntry
    {
        public int id;
        public string entityId, prefab, type;
        public int face, faces;
        public string painterId, painterName, ownerId;
        public long ts;
        public string grid;
        public double[] pos;
        public uint crc;
        public string state;
        public string image;               // null when there is none
        public long bytes;
        public string contentType;         // null when there is no image
        public int? width, height;         // null when not sniffed
        public long? clearedAt;
        public string clearedBy;
        public int fileType;
        public long destroyedAt;
        [Newtonsoft.Json.JsonIgnore]
        public ulong EntityKey;            // EntityUid of entityId
        [Newtonsoft.Json.JsonIgnore]
        public byte[] Data;                // body; null once dropped or not yet loaded
        [Newtonsoft.Json.JsonIgnore]
        public bool OnDisk;                // images/id.png (or .jpg) exists
        public string Ext { get { return contentType == MapImage.JpegMime ? ".jpg" : ".png"; } }
        public SignRecordDto ToWire()
        {
            return new SignRecordDto {
                id = id, entityId = entityId, prefab = prefab, type = type, face = face, faces = faces,
                painterId = painterId, painterName = painterName, ownerId = ownerId, ts = ts, grid = grid,
                pos = pos, crc = crc, state = state, image = image, bytes = bytes,
                contentType = contentType, width = width, height = height,
                clearedAt = clearedAt, clearedBy = clearedBy };
        }
    }

    public sealed class SignRecordDto
    {
        public int id;
        public string entityId, prefab, type;
        public int face, faces;
        public string painterId, painterName, ownerId;
        public long ts;
        public string grid;
        public double[] pos;
        public uint crc;
        public string state, image;
        public long bytes;
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string contentType;
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public int? width, height;
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public long? clearedAt;
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string clearedBy;
    }

    public sealed class SignListDto
    {
        public List<SignRecordDto> signs;
        public int total;
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public int? next;
        public long imageBytes;
    }

    public sealed class SignIndexFile
    {
        public int v = 1;
        public int nextId = 1;
        public List<SignEntry> records = new List<SignEntry>();
    }

    public sealed class SignStats
    {
        public long Reads, ReadBytes, Dropped, Evicted, DiskSkipped;
        public double LastDrainMs;
    }

    public static class SignImages
    {
        /// <summary>
        /// Detects PNG or JPEG by magic bytes. Returns true with a content type even when the
        /// dimensions could not be read, which leaves them null.
        /// </summary>
        public static bool Sniff(byte[] data, out SignImageInfo info)
        {
            info = default(SignImageInfo);
            if (data == null) return false;
            if (data.Length >= 8)
            {
                bool png = true;
                for (int i = 0; i < PngMagic.Length; i++)
                    if (data[i] != PngMagic[i]) { png = false; break; }
                if (png)
                {
                    info.ContentType = MapImage.PngMime;
                    // IHDR begins at 16: a 13-byte chunk, then width and height as big-endian uint32.
                    // Require the chunk to actually be IHDR before trusting them.
                    if (data.Length >= 24 && data[12] == 0x49 && data[13] == 0x48 && data[14] == 0x44 && data[15] == 0x52)
                    {
                        info.Width = BeInt(data, 16);
                        info.Height = BeInt(data, 20);
                    }
                    return true;
                }
            }
            if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
            {
                info.ContentType = MapImage.JpegMime;
                int i = 2;
                while (i + 3 < data.Length)
                {
                    // Walks marker segments until a start-of-frame segment. Scanning stops at the
                    // scan start, the end of image, or any malformed byte, and leaves the size
                    // unset.
                    if (data[i] != 0xFF) break;
                    byte marker = data[i + 1];
                    if (marker == 0xFF) { i++; continue; }
                    // These markers carry no length field, so they advance by only the two marker
                    // bytes.
                    if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { i += 2; continue; }
                    if (marker == 0xD9 || marker == 0xDA) break;
                    int len = (data[i + 2] << 8) | data[i + 3];
                    if (len < 2) break;
                    // SOF markers C0 to CF, excluding C4, C8 and CC, which share the range but are
                    // not frames. The frame gives height before width.
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        if (i + 8 >= data.Length) break;
                        info.Height = (data[i + 5] << 8) | data[i + 6];
                        info.Width = (data[i + 7] << 8) | data[i + 8];
                        break;
                    }
                    i += 2 + len;
                }
                return true;
            }
            return false;
        }

        private static int? BeInt(byte[] bytes, int at)
        {
            long value = (((long)bytes[at]) << 24) | (((long)bytes[at + 1]) << 16) | (((long)bytes[at + 2]) << 8) | bytes[at + 3];
            // Values above int.MaxValue become null, which is treated as unknown.
            return value <= int.MaxValue ? (int?)value : null;
        }

        private static readonly byte[] PngMagic = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static string TypeOf(string prefab)
        {
            string p = (prefab ?? string.Empty).ToLowerInvariant();
            // Order matters: a prefab matching several words takes the first type checked.
            if (p.Contains("large")) return "large_sign";
            if (p.Contains("led") || p.Contains("neon")) return "neon";
            if (p.Contains("hanging")) return "hanging";
            if (p.Contains("post")) return "post";
            if (p.Contains("town")) return "town";
            if (p.Contains("wood")) return "wood";
            return "other";
        }
    }

    /// <summary>Grid square label (letters for the column, a number for the row) of a world position.</summary>
    public static class SignGrid
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        public static string Square(double x, double z, double worldSize)
        {
            if (!(worldSize > 0) || double.IsNaN(x) || double.IsInfinity(x) ||
                double.IsNaN(z) || double.IsInfinity(z)) return string.Empty;
            // The map's grid (MapGrid): fixed cells, the last one partial.
            int cells = MapGrid.Size(worldSize);
            double cell = MapGrid.CellM;
            double half = worldSize / 2.0;
            // Positions outside the map return empty. The Min calls keep the far edge (x == half)
            // inside the last cell.
            if (x < -half || x > half || z < -half || z > half) return string.Empty;
            int col = Math.Min(cells - 1, (int)Math.Floor((x + half) / cell));
            // Rows count down from the top edge, so z = half is row 0.
            int row = Math.Min(cells - 1, (int)Math.Floor((half - z) / cell));
            string letters = string.Empty;
            // Bijective base-26: column 0 is A, 25 is Z, 26 is AA and 27 is AB.
            for (int n = col + 1; n > 0; n /= 26)
            {
                n -= 1;
                letters = Alphabet[n % 26] + letters;
            }
            return letters + row.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// All sign disk I/O runs on one ordered background queue. Every queued operation carries its byte
    /// charge until it is done.
    /// </summary>
    public sealed class SignDisk
    {
        private readonly object gate = new object();
        private readonly Queue<KeyValuePair<long, Action>> ops = new Queue<KeyValuePair<long, Action>>();
        private readonly ConcurrentQueue<string> errors = new ConcurrentQueue<string>();
        private bool running;
        private long queuedBytes;
        /// <summary>Runs operations on the calling thread instead of the ThreadPool.</summary>
        public bool Synchronous;
        public long QueuedBytes { get { lock (gate) return queuedBytes; } }
        public bool TryTakeError(out string error) { return errors.TryDequeue(out error); }

        /// <summary>
        /// Queues writing the bytes to a file. Writing goes through a temporary file and a move, so a crash
        /// cannot leave a half-written file. A write that would push the queued bytes over the limit is not
        /// queued and returns false; the caller decides its retry fate.
        /// </summary>
        public bool Write(string path, byte[] data)
        {
            lock (gate)
            {
                // The 64 MiB check is made outside the enqueue lock, so concurrent callers can
                // slightly exceed it. It only bounds memory held by pending writes.
                if (queuedBytes + data.Length > SignLimits.MaxDiskQueueBytes) return false;
            }
            Run(() =>
            {
                string tmp = path + ".tmp";
                File.WriteAllBytes(tmp, data);
                // File.Move will not overwrite on .NET Framework, so the old file is deleted
                // first. A crash in between leaves only the .tmp file.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }, data.Length);
            return true;
        }

        /// <summary>Removes both image files and the sidecars of a sign id (0 bytes charged).</summary>
        public void Delete(string dir, int id)
        {
            Run(() =>
            {
                string[] exts = { ".png", ".jpg", ".cfg", ".cfg.bak" };
                for (int i = 0; i < exts.Length; i++)
                {
                    string file = Path.Combine(dir, id.ToString(CultureInfo.InvariantCulture) + exts[i]);
                    if (File.Exists(file)) File.Delete(file);
                }
            }, 0);
        }

        public void Run(Action op, long bytes)
        {
            // Synchronous mode skips the queue and byte accounting, and reports errors the same
            // way.
            if (Synchronous) { RunCatching(op); return; }
            lock (gate)
            {
                ops.Enqueue(new KeyValuePair<long, Action>(bytes, op));
                queuedBytes += bytes;
                // At most one drain loop runs at a time, which keeps operations in queue order.
                if (running) return;
                running = true;
            }
            try { ThreadPool.QueueUserWorkItem(_ => Drain()); }
            catch (Exception e)
            {
                // When the pool rejects the work, the op stays queued and its bytes stay charged.
                // The next Run starts a drain that handles it.
                lock (gate) running = false;
                errors.Enqueue(e.Message);
            }
        }

        private void RunCatching(Action op)
        {
            try { op(); }
            catch (Exception e) { errors.Enqueue(e.GetType().Name + ": " + e.Message); }
        }

        private void Drain()
        {
            while (true)
            {
                KeyValuePair<long, Action> pending;
                lock (gate)
                {
                    if (ops.Count == 0) { running = false; return; }
                    pending = ops.Dequeue();
                }
                // The charge is released only once the operation is done: "queued" means everything the
                // disk has been handed and not yet finished.
                RunCatching(pending.Value);
                // Released even when the op threw, because RunCatching swallows and records the
                // failure.
                lock (gate) queuedBytes -= pending.Key;
            }
        }

        /// <summary>
        /// Deletes the files of sign ids not in keep, and the .tmp files an interrupted write left
        /// behind. Only names that start with an id and a dot are touched, so the index stays. Runs
        /// on the calling thread; LoadSigns calls it from inside Run, before any write of this run.
        /// </summary>
        public void Sweep(string dir, HashSet<int> keep)
        {
            foreach (string file in Directory.GetFiles(dir))
            {
                string name = Path.GetFileName(file);
                int dot = name.IndexOf('.');
                int id;
                if (dot <= 0 || !int.TryParse(name.Substring(0, dot), NumberStyles.None, CultureInfo.InvariantCulture, out id)) continue;
                if (!keep.Contains(id) || name.EndsWith(".tmp", StringComparison.Ordinal)) File.Delete(file);
            }
        }

        /// <summary>Blocks until the queue is drained (or the timeout passes).</summary>
        public bool WaitIdle(int timeoutMs)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (true)
            {
                // Idle requires both conditions. running is cleared under the same lock that
                // observes an empty queue.
                lock (gate) { if (!running && ops.Count == 0) return true; }
                if (sw.ElapsedMilliseconds > timeoutMs) return false;
                Thread.Sleep(2);
            }
        }
    }
}
