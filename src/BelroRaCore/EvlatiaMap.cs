/*
 * Keeps one rendered map image of the current world and serves it, along with world info and live
 * player positions, to four console commands. On Attach it reads the cached file in the background
 * and posts the result back; the cache is adopted only if its world size and seed match. Otherwise
 * an automatic render is armed, and Tick starts it once nobody is online. A render runs on the
 * calling thread through the source. Hashing and the file write go to the background delegate, and
 * FinishOk or FinishError is posted back to publish the result. The fields are changed only in the
 * main-thread methods and in callbacks handed to post.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Oxide.Plugins.BelroRaCore
{
    /// <summary>
    /// Moves through the states pending, rendering, ready and error. Only a finished render or a
    /// matching cache file replaces the image that is served.
    /// </summary>
    public sealed class EvlatiaMap
    {
        public const string FileName = "map.json";
        /// <summary>
        /// A multiple of 3 (60000 × 3), so each full chunk encodes to 240000 base64 characters with
        /// no padding. At most 100 chunks gives 18,000,000 bytes, the same cap ReadFile enforces.
        /// </summary>
        public const int ChunkBytes = 180000;
        public const int MaxChunks = 100;
        public const int MaxPlayers = 500;
        public const int MaxMonuments = 300;
        public const int TargetPixels = 2048;
        public const int OceanMargin = 250;
        /// <summary>
        /// Tick adds this to its own t between online-count checks, so t and this value share one
        /// unit.
        /// </summary>
        public const int AutoCheckEverySec = 60;
        public static readonly string[] Commands = { "evlatia.map.world", "evlatia.map.chunk", "evlatia.map.players", "evlatia.map.status" };
        /// <summary>
        /// Matches the lowercase 64-character output of Sha256Hex, so any differently cased hash
        /// fails the format check before the comparison.
        /// </summary>
        private static readonly Regex HashPattern = new Regex("^[0-9a-f]{64}$");
        /// <summary>
        /// One to three digits keeps int.Parse in ChunkJson from overflowing. Indexes past the
        /// image's chunk count are rejected later.
        /// </summary>
        private static readonly Regex IndexPattern = new Regex("^[0-9]{1,3}$");
        private static readonly string[] States = { "online", "dead", "sleeping", "offline" };
        private readonly Func<long> now;
        private readonly Action<Action> post;
        private readonly Action<Action> background;
        private readonly Action<string> warn;
        private readonly Action<string> log;
        private readonly string path;
        private readonly FileWriter writer;
        private IMapSource source;
        private List<MapMonument> monuments;
        /// <summary>
        /// The value -1 means no monuments have been cached. Attach resets it so the next world
        /// request reads them again.
        /// </summary>
        private long monumentsKey = -1;
        private MapImage image;
        private string state = "pending";
        private string renderError;
        /// <summary>
        /// renderQueued lasts from QueueRender until the next Tick. busy lasts from Render until a
        /// Finish call is posted back. loading covers Attach's background cache read.
        /// </summary>
        private bool renderQueued, busy, loading, autoArmed;
        private long nextAutoCheckAt;

        public EvlatiaMap(Func<long> now, Action<Action> post, Action<Action> background,
                      Action<string> warn, Action<string> log, string path, FileWriter writer)
        {
            this.now = now;
            this.post = post;
            this.background = background;
            this.warn = warn;
            this.log = log;
            this.path = path;
            this.writer = writer;
        }

        public static bool IsCommand(string name)
        {
            return Array.IndexOf(Commands, name) >= 0;
        }

        public MapImage Image { get { return image; } }
        public string State { get { return state; } }
        public string RenderError { get { return renderError; } }
        public bool Busy { get { return busy || renderQueued || loading; } }

        /// <summary>
        /// Divides 1548 by the world size and clamps the result to 0.1–0.5. A 4000 world gives
        /// 0.387, a 3000 world gives 0.516, which is clamped to 0.5, and an unknown size uses 0.5.
        /// </summary>
        public static float Scale(long worldSize)
        {
            double s = worldSize > 0 ? 1548.0 / worldSize : 0.5;
            return (float)Math.Max(0.1, Math.Min(0.5, s));
        }

        /// <summary>
        /// Keeps the last path segment and strips a ".prefab" or "_display_name" suffix. It then
        /// title-cases the parts split on '_', '-' and spaces. "assets/x/gas_station_1.prefab"
        /// becomes "Gas Station 1". A token made only of separators yields null.
        /// </summary>
        public static string PrettifyToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            string s = token;
            int slash = s.LastIndexOf('/');
            if (slash >= 0) s = s.Substring(slash + 1);
            if (s.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase))
                s = s.Substring(0, s.Length - 7);
            if (s.EndsWith("_display_name", StringComparison.OrdinalIgnoreCase))
                s = s.Substring(0, s.Length - 13);
            IEnumerable<string> words = s.Split(new[] { '_', '-', ' ' },
                StringSplitOptions.RemoveEmptyEntries).Select(w =>
                char.ToUpperInvariant(w[0]) + w.Substring(1));
            string pretty = string.Join(" ", words);
            return pretty.Length > 0 ? pretty : null;
        }

        public void Attach(IMapSource mapSource)
        {
            source = mapSource;
            monumentsKey = -1;
            loading = true;
            // World size and seed are read here, before the background work. The posted callback
            // then compares the cache against the world as it was at attach time.
            MapWorld world = ReadWorldLogged();
            long size = world != null ? world.worldSize : 0;
            long seed = world != null ? world.seed : 0;
            background(() =>
            {
                MapImage loaded = null;
                string problem = null;
                try { loaded = ReadFile(this.path); }
                catch (Exception e) { problem = EvlatiaText.Clip(e.GetType().Name + ": " + e.Message, 200); }
                post(() =>
                {
                    loading = false;
                    if (problem != null) warn("map render cache unreadable, re-rendering: " + problem);
                    // The cache is only served for the world it was rendered from.
                    if (loaded != null && size > 0 && loaded.WorldSize == size && loaded.Seed == seed)
                    {
                        // A render that finished while the file was loading wins, so the stale
                        // cache does not overwrite it.
                        if (image == null)
                        {
                            image = loaded;
                            // Only pending becomes ready. A state of rendering or error, set by a
                            // status command in the meantime, is kept.
                            if (state == "pending") state = "ready";
                        }
                    }
                    else if (image == null)
                    {
                        // No serveable image yet: arm the automatic render.
                        autoArmed = true;
                        // Zero makes the very next Tick check the online count instead of waiting
                        // a full interval.
                        nextAutoCheckAt = 0;
                    }
                });
            });
        }

        /// <summary>
        /// Returns null when the file is missing and throws InvalidDataException for an oversized,
        /// malformed or mismatched file. The 36,000,000-byte file cap leaves room for the base64 of
        /// an 18,000,000-byte image plus the JSON around it. The stored hash must equal the
        /// recomputed one, and any mime other than PNG is treated as JPEG.
        /// </summary>
        public static MapImage ReadFile(string file)
        {
            if (!File.Exists(file)) return null;
            if (new FileInfo(file).Length > 36000000L)
                throw new InvalidDataException("map file too large");
            MapFileDto dto = EvlatiaJson.Read<MapFileDto>(File.ReadAllText(file));
            if (dto == null || dto.data == null) throw new InvalidDataException("map file malformed");
            byte[] bytes = Convert.FromBase64String(dto.data);
            if (bytes.Length == 0 || bytes.Length > 18000000L) throw new InvalidDataException("map file size out of range");
            string hash = Sha256Hex(bytes);
            if (hash != dto.hash) throw new InvalidDataException("map file hash mismatch");
            return new MapImage
            {
                Bytes = bytes,
                Hash = hash,
                Mime = dto.mime == MapImage.PngMime ? MapImage.PngMime : MapImage.JpegMime,
                Width = dto.width,
                Height = dto.height,
                OceanMargin = dto.oceanMargin,
                WorldSize = dto.worldSize,
                Seed = dto.seed,
                RenderedAt = dto.renderedAt
            };
        }

        /// <summary>
        /// Produces 64 lowercase hex characters, the form HashPattern and ChunkJson compare
        /// against.
        /// </summary>
        public static string Sha256Hex(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(bytes);
                var sb = new System.Text.StringBuilder(64);
                foreach (byte x in h) sb.Append(x.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        // ---- polled state machine (main thread) -------------------------------------

        public void Tick(long t)
        {
            // A queued render runs on the Tick after QueueRender and uses up that Tick. The
            // automatic check only runs while armed, with no image, and when no work is in flight.
            if (source == null) return;
            if (renderQueued) { renderQueued = false; Render(t); return; }
            if (!autoArmed || image != null || busy || loading || t < nextAutoCheckAt) return;
            nextAutoCheckAt = t + AutoCheckEverySec;
            int online;
            // If the count cannot be read, the check is skipped until the next interval, which has
            // already been scheduled.
            try { online = source.OnlineCount(); } catch (System.Exception) { return; }
            if (online != 0) return;   // never render while someone is on
            // Disarming first means the automatic render fires once per Attach. A failed render is
            // not retried automatically.
            autoArmed = false;
            QueueRender();
        }

        /// <summary>
        /// Returns false while a render is queued or running. The status command passes this result
        /// back as its "available" flag.
        /// </summary>
        private bool QueueRender()
        {
            if (renderQueued || busy) return false;
            renderQueued = true;
            state = "rendering";
            renderError = null;
            return true;
        }

        /// <summary>
        /// busy stays true across the background write and is cleared only by the posted FinishOk
        /// or FinishError. Until then a second QueueRender is refused.
        /// </summary>
        private void Render(long t)
        {
            busy = true;
            Stopwatch stopwatch = Stopwatch.StartNew();
            MapRenderResult result;
            MapWorld world;
            try
            {
                world = source.ReadWorld();
                if (world == null || world.worldSize <= 0)
                    throw new InvalidOperationException("terrain unavailable");
                result = source.Render(OceanMargin, Scale(world.worldSize));   // main thread
                if (result == null || result.bytes == null || result.bytes.Length == 0)
                    throw new InvalidOperationException("renderer produced nothing");
                if (result.width <= 0 || result.height <= 0)
                    throw new InvalidOperationException("renderer dimensions invalid");
                // This is a ceiling division. For example, 18,000,001 bytes needs 101 chunks and
                // is rejected.
                if ((result.bytes.Length + (long)ChunkBytes - 1) / ChunkBytes > MaxChunks)
                    throw new InvalidOperationException("image " + result.bytes.Length +
                        " bytes needs more than " + MaxChunks + " chunks");
            }
            catch (Exception e)
            {
                FinishError(EvlatiaText.Clip(e.GetType().Name + ": " + e.Message, 200));
                return;
            }
            // Counts only the source read and render, not the background hashing and write.
            long ms = stopwatch.ElapsedMilliseconds;
            MapImage img = new MapImage
            {
                Bytes = result.bytes,
                Mime = result.mime == MapImage.PngMime ? MapImage.PngMime : MapImage.JpegMime,
                Width = result.width,
                Height = result.height,
                OceanMargin = Math.Max(0, result.oceanMargin),
                WorldSize = world.worldSize,
                Seed = world.seed,
                RenderedAt = t
            };
            // The image is published only through the posted FinishOk. A client therefore never
            // sees an image without a hash, or one whose file write did not complete.
            background(() =>
            {
                try
                {
                    img.Hash = Sha256Hex(img.Bytes);
                    string json = EvlatiaJson.Write(new MapFileDto
                    {
                        hash = img.Hash,
                        mime = img.Mime,
                        width = img.Width,
                        height = img.Height,
                        oceanMargin = img.OceanMargin,
                        worldSize = img.WorldSize,
                        seed = img.Seed,
                        renderedAt = img.RenderedAt,
                        data = Convert.ToBase64String(img.Bytes)
                    });
                    writer.WriteNow(path, json);
                    post(() => FinishOk(img, ms));
                }
                catch (Exception e)
                {
                    string msg = EvlatiaText.Clip(e.GetType().Name + ": " + e.Message, 200);
                    // On a hash or write failure the image field is left alone, so any earlier
                    // image is still served.
                    post(() => FinishError(msg));
                }
            });
        }

        private void FinishOk(MapImage img, long ms)
        {
            busy = false;
            image = img;
            state = "ready";
            renderError = null;
            log("map render ready " + img.Width + "x" + img.Height + " " +
                img.Bytes.Length + "B in " + ms + "ms");
        }

        private void FinishError(string msg)
        {
            busy = false;
            state = "error";
            renderError = msg;
            warn("map render failed: " + msg);
        }

        // ---- world + commands (main thread) -----------------------------------------

        public double WorldSize()
        {
            MapWorld world = ReadWorldLogged();
            return world != null ? world.worldSize : 0.0;
        }

        /// <summary>
        /// Returns null for a missing source, a thrown read, or a size that is not positive. Only
        /// the thrown case is warned about.
        /// </summary>
        private MapWorld ReadWorldLogged()
        {
            if (source == null) return null;
            try
            {
                MapWorld world = source.ReadWorld();
                return world != null && world.worldSize > 0 ? world : null;
            }
            catch (Exception e) { warn("map world read failed: " + e.Message); return null; }
        }

        private MapWorld ReadWorldRequired()
        {
            MapWorld world = ReadWorldLogged();
            if (world == null) throw new CommandError("not_ready", "service starting");
            return world;
        }

        /// <summary>
        /// Each command other than status reads the world on demand. Status queues a render and
        /// reports whether it was accepted. An unknown name throws invalid_request.
        /// </summary>
        public string Execute(string command, string[] args, long t)
        {
            if (command == "evlatia.map.world") return MapInfoJson();
            if (command == "evlatia.map.chunk") return ChunkJson(args);
            if (command == "evlatia.map.players") return PlayersJson(t);
            if (command == "evlatia.map.status")
            {
                if (source == null) throw new CommandError("not_ready", "service starting");
                return EvlatiaJson.Write(new
                {
                    available = QueueRender(),
                    state = "rendering"
                });
            }
            throw new CommandError("invalid_request", "unknown map command " + command);
        }

        /// <summary>World info + monuments. Monuments are re-read only on a new world.</summary>
        private string MapInfoJson()
        {
            MapWorld world = ReadWorldRequired();
            // The world size fills the high bits and the low 32 bits of the seed the rest. A 4500
            // world with seed 12345 gives 4500 × 2^32 + 12345.
            long key = world.worldSize * 4294967296L + (world.seed & 0xFFFFFFFFL);
            if (monuments == null || monumentsKey != key)
            {
                var list = new List<MapMonument>();
                try
                {
                    foreach (MapMonument m in source.ReadMonuments() ?? new List<MapMonument>())
                    {
                        // No more than 300 monuments are kept. Unnamed entries and those with NaN
                        // or infinite coordinates are skipped, and names are clipped to 64
                        // characters.
                        if (list.Count >= MaxMonuments) break;
                        if (m == null || string.IsNullOrEmpty(m.name) ||
                            double.IsNaN(m.x) || double.IsNaN(m.z) ||
                            double.IsInfinity(m.x) || double.IsInfinity(m.z)) continue;
                        list.Add(new MapMonument { name = EvlatiaText.Clip(m.name, 64),
                            x = Math.Round(m.x, 1), z = Math.Round(m.z, 1) });
                    }
                    monuments = list;
                    monumentsKey = key;
                }
                catch (Exception e)
                {
                    warn("map monuments query failed: " + e.Message);
                    monuments = null;   // not cached - retry next request
                }
            }
            // Cell size 146.28571428571428 matches SignGrid. For example, a 4500 world gives 31
            // cells.
            int cells = MapGrid.Size(world.worldSize);
            var dto = new MapInfoDto
            {
                worldSize = world.worldSize,
                seed = world.seed,
                grid = new MapGridDto { cell = MapGrid.CellM, cols = cells, rows = cells },
                monuments = monuments ?? new List<MapMonument>(),
                render = state,
                renderError = state == "error" ? renderError : null
            };
            // The image block appears only when an image exists. Clients use its hash and chunk
            // count to request each chunk.
            if (image != null)
                dto.image = new MapImageMetaDto
                {
                    hash = image.Hash,
                    mime = image.Mime,
                    width = image.Width,
                    height = image.Height,
                    oceanMargin = image.OceanMargin,
                    worldSize = image.WorldSize,
                    bytes = image.Bytes.Length,
                    chunks = image.Chunks,
                    renderedAt = image.RenderedAt
                };
            return EvlatiaJson.Write(dto);
        }

        /// <summary>
        /// Checks run in order: argument format, then an image exists, then the hash matches, then
        /// the index is in range.
        /// </summary>
        private string ChunkJson(string[] args)
        {
            if (args == null || args.Length != 2 || args[0] == null || args[1] == null ||
                !HashPattern.IsMatch(args[0]) || !IndexPattern.IsMatch(args[1]))
                throw new CommandError("invalid_request", "map chunk requires <hash> <index>");
            int index = int.Parse(args[1], CultureInfo.InvariantCulture);
            if (image == null) throw new CommandError("not_ready", "no map image");
            // If a re-render replaced the image mid-download, the old hash no longer matches. The
            // client has to start again from the world info.
            if (args[0] != image.Hash) throw new CommandError("image_changed", "map image changed");
            int total = image.Chunks;
            if (index >= total)
                throw new CommandError("out_of_range",
                    "chunk index " + index + " out of range, total " + total);
            // For a 400,000-byte image, index 2 starts at 360,000 and takes the remaining 40,000
            // bytes, so only the last chunk is short.
            int off = index * ChunkBytes;
            int size = Math.Min(ChunkBytes, image.Bytes.Length - off);
            return EvlatiaJson.Write(new
            {
                hash = image.Hash,
                index,
                total,
                // Already a multiple of 3 bytes: no internal '='.
                data = B64Url.Encode(Bytes.Slice(image.Bytes, off, size))
            });
        }

        private static bool Finite(double d) { return !double.IsNaN(d) && !double.IsInfinity(d); }

        private string PlayersJson(long t)
        {
            // A failed player read becomes an "unavailable" error with the message clipped to 160
            // characters.
            MapWorld world = ReadWorldRequired();   // refuse while the terrain is unavailable
            List<MapPlayer> list;
            try { list = source.ReadPlayers(MaxPlayers) ?? new List<MapPlayer>(); }
            catch (Exception e)
            {
                throw new CommandError("unavailable", "player read failed: " + EvlatiaText.Clip(e.Message, 160));
            }
            var outList = new List<MapPositionDto>();
            foreach (MapPlayer p in list)
            {
                // Entries without a steam id or with non-finite coordinates are skipped before the
                // 500 cap is applied.
                if (p == null || string.IsNullOrEmpty(p.steamId) || !Finite(p.x) || !Finite(p.z))
                    continue;
                if (outList.Count >= MaxPlayers) break;
                // The heading is wrapped into 0–360 and rounded to whole degrees. -90 becomes 270.
                // A non-finite heading becomes 0.
                double heading = Math.Round(Finite(p.heading) ? (p.heading % 360.0 + 360.0) % 360.0 : 0.0, 0,
                    MidpointRounding.AwayFromZero);
                // Rounding can turn 359.6 into 360, which is folded back to 0.
                if (heading >= 360.0) heading = 0.0;
                outList.Add(new MapPositionDto
                {
                    s = EvlatiaText.Clip(p.steamId, 32),
                    n = EvlatiaText.Clip(p.name ?? "", 64),
                    x = Math.Round(p.x, 1, MidpointRounding.AwayFromZero),
                    z = Math.Round(p.z, 1, MidpointRounding.AwayFromZero),
                    r = heading,
                    // Anything unrecognised means "online" - never fail the poll.
                    st = Array.IndexOf(States, p.state) >= 0 ? p.state : "online",
                    h = Finite(p.health) ? Math.Round(Math.Max(0.0, p.health), 1,
                        MidpointRounding.AwayFromZero) : 0.0,
                    t = p.teamId,
                    g = MapGrid.Label(p.x, p.z, world.worldSize),
                    e = p.netId != 0 ? p.netId.ToString() : null
                });
            }
            // The caller's t is echoed back alongside the world size and the position list.
            return EvlatiaJson.Write(new { t, worldSize = world.worldSize, ps = outList });
        }
    }
}
