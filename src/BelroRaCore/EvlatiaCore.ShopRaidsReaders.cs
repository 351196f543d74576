/*
 * Gathers shop purchase records and raid-limit data written by other server plugins, from console
 * lines and from files under the server root. Console lines go into a queue capped by an
 * Interlocked counter and are drained a batch at a time on each tick. Periodic shop scans run on a
 * pool thread against a snapshot of per-file read offsets, and their result goes through
 * PostToGameThread to ApplyShopScan, which updates the version, offsets and entries. Parsed
 * entries are deduplicated per player and text within 300 seconds and capped at 5000. Raid data is
 * re-read only when a stamp built from file sizes and write times changes, and a busy flag keeps
 * one scan of each kind in flight.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Oxide.Plugins.BelroRaCore
{
    public sealed partial class EvlatiaCore
    {
        /// <summary>
        /// Integer tokens are cast directly. A Float is accepted only when it is whole and its
        /// magnitude is below 1e15, so 42.0 gives 42. Both 42.5 and any other token type throw a
        /// CommandError that carries the name.
        /// </summary>
        private static long ReadLong(Newtonsoft.Json.Linq.JToken token, string name)
        {
            if (token.Type == Newtonsoft.Json.Linq.JTokenType.Integer)
                return (long)token;
            if (token.Type == Newtonsoft.Json.Linq.JTokenType.Float)
            {
                var v = (double)token;
                if (Math.Floor(v) == v && Math.Abs(v) < 1e15) return (long)v;
            }
            throw new CommandError(qa.vg.Bi(), name + qa.vg.hC());
        }

        public ShopFile Shop => shop;
        /// <summary>
        /// A version becomes known in one of three ways: on load when entries exist, from a scan
        /// that finds the plugin, or when the first entry is added.
        /// </summary>
        public bool ShopPresent => shopVersion != null;

        private void LoadShop()
        {
            // A missing file is replaced by a fresh ShopFile from the factory, and a Repair that
            // reports changes marks the data dirty.
            shop = store.Load(DataFile.Shop, EvlatiaJson.Read<ShopFile>, () => new ShopFile());
            if (shop.Repair(this))
                this.MarkDirty(DataFile.Shop);
            // The version is restored only when stored entries exist, and an empty stored version
            // is replaced by a fixed fallback string.
            if (shop.entries.Count > 0) shopVersion = string.IsNullOrEmpty(shop.version) ? qa.vg.bm() : shop.version;
        }

        public void OnShopConsoleLine(string text)
        {
            // Lines over 2000 characters are rejected, which is the same cap the file scan and
            // ParseShopLine use.
            if (text == null || text.Length > 2000) return;
            // A line must start with one marker and contain a second one. The file scan filters on
            // that second marker too.
            if (!text.StartsWith(qa.vg.hz(), StringComparison.Ordinal)
                || text.IndexOf(qa.vg.bN(), StringComparison.Ordinal) < 0) return;
            // The counter is incremented first and undone on overflow, so at most 200 lines wait
            // at once. A 201st line raises the count to 201, is decremented back to 200 and
            // dropped.
            if (Interlocked.Increment(ref shopConsoleCount) > 200) { Interlocked.Decrement(ref shopConsoleCount); return; }
            shopConsole.Enqueue(text);
        }

        private void TickShop(long now)
        {
            if (shop == null) return;
            string line;
            // At most DefaultBatchSize queued lines are drained per tick, which bounds the work
            // done in one tick; the rest wait for later ticks.
            int linesLeft = DefaultBatchSize;
            while (linesLeft-- > 0 && shopConsole.TryDequeue(out line))
            {
                // Each dequeue is paired with a decrement so the counter keeps matching the queue
                // length that OnShopConsoleLine checks.
                Interlocked.Decrement(ref shopConsoleCount);
                ShopAdd(line, now);
            }
            // No scan starts before it is due, without a server root, or while the previous one is
            // still running. CompareExchange sets shopBusy to 1 only if it was 0.
            if (now < shopNextScanAt || string.IsNullOrEmpty(ServerRoot)
                || Interlocked.CompareExchange(ref shopBusy, 1, 0) != 0) return;
            // Scans repeat every ShopScanEverySec once the plugin has been found, and every 120
            // seconds while it has not.
            shopNextScanAt = now + (shopFound ? ShopScanEverySec : 120);
            // The snapshot is taken before going to the pool: after that nothing on the pool thread reads these dictionaries.
            string root = ServerRoot;
            var offsets = new Dictionary<string, long>(shop.files);
            // The finally block posts ApplyShopScan even when ScanShop throws, passing a null
            // scan. ApplyShopScan clears shopBusy, so a failed scan does not block later ones.
            RunInBackground(delegate() { ShopScan scan = null; try { scan = ScanShop(root, offsets, now); } finally { PostToGameThread(delegate() { ApplyShopScan(scan); }); } });
        }

        /// <summary>
        /// The cache value is the seed of length and write ticks followed by the version. While the
        /// file is unchanged the cached remainder is returned, and an empty remainder means no
        /// version was found. A missing file returns null.
        /// </summary>
        public static string MeventShopVersion(string path)
        {
            var file = new FileInfo(path);
            if (!file.Exists) return null;
            var seed = file.Length + qa.vg.cg() + file.LastWriteTimeUtc.Ticks + qa.vg.dF();
            if (shopInfoCache.TryGetValue(path, out var cached) && cached.StartsWith(seed, StringComparison.Ordinal))
            {
                var rest = cached.Substring(seed.Length);
                return rest.Length > 0 ? rest : null;
            }
            var found = ReadShopInfoVersion(path);
            // Appending a null version leaves just the seed, so an unsuccessful read is cached as
            // well.
            shopInfoCache[path] = seed + found;
            return found;
        }

        private static string ReadShopInfoVersion(string path)
        {
            return ReadPluginVersion(path, ShopInfo);
        }

        /// <summary>
        /// Runs on a pool thread and touches only its arguments and the files. It returns an empty
        /// scan when neither bundle holds the plugin, which ApplyShopScan reads as not installed.
        /// </summary>
        public static ShopScan ScanShop(string root, Dictionary<string, long> offsets, long now)
        {
            var scan = new ShopScan();
            foreach (var bundle in new[] { qa.vg.IA(), qa.vg.Ia() })
            {
                // The first bundle that yields a version wins. Exceptions are swallowed so that
                // one unreadable bundle does not abort the check of the other.
                try { scan.version = scan.version ?? MeventShopVersion(Path.Combine(root, bundle, qa.vg.IB(), qa.vg.Ib())); }
                catch (Exception) { }
            }
            if (scan.version == null) return scan;
            foreach (var bundle in new[] { qa.vg.IA(), qa.vg.Ia() })
            {
                var baseDir = Path.Combine(root, bundle, qa.vg.IC());
                var dir = Path.Combine(baseDir, qa.vg.Ic());
                if (!Directory.Exists(dir)) dir = Path.Combine(baseDir, qa.vg.ID());
                if (!Directory.Exists(dir)) continue;
                // The byte budget is per bundle and is shared by all files in that bundle's log
                // folder.
                long budget = ShopReadPerScan;
                foreach (var file in Directory.EnumerateFiles(dir, qa.vg.Id(), SearchOption.TopDirectoryOnly))
                {
                    var relative = file.Substring(baseDir.Length);
                    if (!ShopLogFile.IsMatch(Path.GetFileName(file))) continue;
                    var info = new FileInfo(file);
                    var written = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds();
                    // Files not written within ShopFileMaxAgeSec are skipped before their offset
                    // is recorded, so they leave shop.files once the scan is applied.
                    if (now - written > ShopFileMaxAgeSec) continue;
                    // The key is the bundle plus the relative path with backslashes turned into
                    // forward slashes, so the same file gets the same key on every platform.
                    var key = bundle + relative.Replace('\\', '/');
                    if (!offsets.TryGetValue(key, out var offset))
                        offset = Math.Max(0L, info.Length - ShopFirstReadBytes);
                    // A stored offset past the file's end means the file shrank or was replaced,
                    // so reading restarts at 0.
                    if (offset > info.Length) offset = 0;
                    // The offset is recorded even when nothing is read, which keeps the file
                    // tracked.
                    scan.offsets[key] = offset;
                    if (offset == info.Length || budget <= 0) continue;
                    var want = Math.Min(info.Length - offset, budget);
                    var buffer = new byte[want];
                    int got = 0;
                    // Sharing ReadWrite and Delete lets the writing plugin keep the file open, or
                    // remove it, while it is being read.
                    using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        stream.Seek(offset, SeekOrigin.Begin);
                        // Read may return fewer bytes than asked for, so the loop repeats until
                        // the buffer is full or the end of the file is reached.
                        while (got < want)
                        {
                            int read = stream.Read(buffer, got, (int)want - got);
                            if (read <= 0) break;
                            got += read;
                        }
                    }
                    // Only whole lines are consumed. If the last newline among 100 bytes read is
                    // at index 89, the offset advances by 90 and the 10 trailing bytes are read
                    // again on the next scan.
                    int end = Array.LastIndexOf(buffer, (byte)'\n', Math.Max(0, got - 1));
                    // With no newline the offset stays where it was and the partial line is
                    // retried later.
                    if (end < 0) continue;
                    int start = 0;
                    // On a file's first read from mid-file, the leading bytes up to the first
                    // newline are a fragment of an earlier line and are skipped.
                    if (offset > 0 && !offsets.ContainsKey(key))
                        start = Array.IndexOf(buffer, (byte)'\n', 0, end + 1) + 1;
                    // The budget shrinks by the bytes consumed, not by the bytes read.
                    budget -= end + 1;
                    scan.offsets[key] = offset + end + 1;
                    // Splitting after the final newline leaves an empty last part, which the
                    // length check below discards.
                    foreach (var part in Encoding.UTF8.GetString(buffer, start, end + 1 - start).Split('\n'))
                    {
                        var text = part.TrimEnd('\r');
                        // Each kept line is stamped with the file's write time. ApplyShopScan caps
                        // that at now, and ParseShopLine replaces it with any timestamp found in
                        // the line itself.
                        if (text.Length > 0 && text.Length <= 2000 && text.IndexOf(qa.vg.bN(), StringComparison.Ordinal) >= 0)
                            scan.lines.Add(new KeyValuePair<long, string>(written, text));
                    }
                }
            }
            return scan;
        }

        private void ApplyShopScan(ShopScan result)
        {
            // The busy flag is cleared before the unload and null checks, so a failed or late scan
            // still allows the next one.
            Interlocked.Exchange(ref shopBusy, 0);
            if (unloaded || result == null) return;
            var now = host.Now;
            // Seen keys are pruned using the same 300-second window that ShopAdd uses for
            // deduplication.
            PruneTimestamps(shopSeen, now, 300);
            bool installed = result.version != null;
            if (installed && result.version != shop.version)
            {
                shop.version = result.version;
                this.MarkDirty(DataFile.Shop);
            }
            if (installed) shopVersion = result.version;
            // The first time the plugin is found, the next scan is pulled forward to at most
            // ShopFirstScanDelaySec away. If the plugin disappears after having been found, the
            // version survives only when stored entries exist.
            if (installed && !shopFound) shopNextScanAt = Math.Min(shopNextScanAt, now + ShopFirstScanDelaySec);
            else if (shopFound)
                shopVersion = shop.entries.Count > 0 ? shopVersion : null;
            shopFound = installed;
            // The result's offsets replace shop.files wholesale. Any difference in count, key or
            // value marks the data dirty, and files the scan no longer saw are dropped.
            bool changed = result.offsets.Count != shop.files.Count
                || result.offsets.Any(delegate(KeyValuePair<string, long> kv)
                    { return !shop.files.TryGetValue(kv.Key, out var was) || was != kv.Value; });
            shop.files = result.offsets;
            // Capping each line's time at now keeps a file write time in the future from dating an
            // entry ahead.
            foreach (var line in result.lines) ShopAdd(line.Value, Math.Min(now, line.Key));
            if (changed) this.MarkDirty(DataFile.Shop);
        }

        /// <summary>
        /// Returns false when the line does not parse or is a duplicate. Otherwise it stores the
        /// entry and marks the data dirty.
        /// </summary>
        public bool ShopAdd(string raw, long at)
        {
            var entry = ParseShopLine(raw, at, ItemName);
            if (entry == null) return false;
            var now = host.Now;
            // The key joins the player id and the line text. The same purchase seen once on the
            // console and again in a log file within 300 seconds is stored once.
            if (shopSeen.TryGetValue(entry.steamId + qa.vg.dF() + entry.text, out var prev) && now - prev < 300) return false;
            shopSeen[entry.steamId + qa.vg.dF() + entry.text] = now;
            // The first stored entry marks the shop as present even before any scan has found the
            // plugin.
            if (shopVersion == null) shopVersion = shop.version ?? qa.vg.bm();
            shop.entries.Add(entry);
            // Only the newest 5000 entries are kept, and the oldest are removed from the front. At
            // 5001 entries, one is removed.
            if (shop.entries.Count > 5000) shop.entries.RemoveRange(0, shop.entries.Count - 5000);
            this.MarkDirty(DataFile.Shop);
            return true;
        }

        /// <summary>
        /// Tries three forms in order: a transfer between two players, a strict trade pattern, then
        /// a looser trade pattern. It returns null when none match.
        /// </summary>
        public static ShopEntry ParseShopLine(string raw, long at, Func<string, string> itemName = null)
        {
            if (string.IsNullOrEmpty(raw) || raw.Length > 2000) return null;
            var text = ShopPrefix.Replace(raw, string.Empty).Trim();
            // The timestamp is read from the raw line rather than from the prefix-stripped text.
            var stamp = ShopLineTime(raw);
            if (stamp.HasValue) at = stamp.Value;
            var transfer = ShopTransferLine.Match(text);
            if (transfer.Success)
            {
                // A transfer whose sender and receiver are the same id is rejected.
                if (transfer.Groups[qa.vg.gc()].Value == transfer.Groups[qa.vg.IE()].Value) return null;
                return new ShopEntry
                {
                    at = at, steamId = transfer.Groups[qa.vg.gc()].Value, kind = qa.vg.Ie(),
                    text = EvlatiaText.Clip(text, 300), playerName = EvlatiaText.Clip(transfer.Groups[qa.vg.Fd()].Value, 64),
                    other = transfer.Groups[qa.vg.IE()].Value, otherName = EvlatiaText.Clip(transfer.Groups[qa.vg.IF()].Value, 64),
                    price = ShopPrice(transfer.Groups[qa.vg.If()].Value)
                };
            }
            var m = ShopTrade.Match(text);
            string who, nick, price;
            if (m.Success)
            {
                who = m.Groups[qa.vg.IG()].Value; nick = m.Groups[qa.vg.Fd()].Value; price = m.Groups[qa.vg.Ig()].Value;
            }
            else
            {
                m = ShopTradeLoose.Match(text);
                if (!m.Success) return null;
                who = m.Groups[qa.vg.IH()].Value;
                nick = Regex.Replace(m.Groups[qa.vg.Ih()].Value.Trim(), qa.vg.II(), string.Empty);
                var p = ShopLoosePrice.Match(m.Groups[qa.vg.IH()].Value);
                // A trailing colon, either ASCII or full-width, is trimmed from the loose price.
                price = p.Success ? p.Value.TrimEnd(':', '：') : string.Empty;
            }
            // The entry counts as money when the purchased type contains any of four markers.
            // Three are matched case-insensitively and one with an ordinal Contains.
            var isMoney = who.IndexOf(qa.vg.Ii(), StringComparison.OrdinalIgnoreCase) >= 0
                || who.IndexOf(qa.vg.IJ(), StringComparison.OrdinalIgnoreCase) >= 0 || who.Contains(qa.vg.Ij())
                || who.IndexOf(qa.vg.IK(), StringComparison.OrdinalIgnoreCase) >= 0;
            int.TryParse(m.Groups[qa.vg.dt()].Value, out var count);
            // A missing, unparsable or non-positive count becomes 1.
            if (count < 1) count = 1;
            var e = new ShopEntry
            {
                at = at, steamId = m.Groups[qa.vg.gc()].Value, kind = isMoney ? qa.vg.IJ() : qa.vg.Ik(),
                text = EvlatiaText.Clip(text, 300), playerName = EvlatiaText.Clip(nick, 64),
                price = price.Length > 0 ? ShopPrice(price) : null,
                item = new ShopItemInfo { type = m.Groups[qa.vg.IL()].Value.ToLowerInvariant(), count = count }
            };
            if (long.TryParse(m.Groups[qa.vg.Il()].Value, out var itemId)) e.item.id = itemId;
            var name = m.Groups[qa.vg.IM()].Value.Trim();
            var type = e.item.type;
            if (type == qa.vg.Im())
            {
                // For this item type the name holds the amount, short name, skin id and an
                // optional display name.
                var itemMatch = ShopItemPart.Match(name);
                if (!itemMatch.Success)
                {
                    e.item.title = EvlatiaText.Clip(name, 64);
                }
                else
                {
                    int.TryParse(itemMatch.Groups[qa.vg.If()].Value, out var amount);
                    e.item.shortName = itemMatch.Groups[qa.vg.IN()].Value;
                    // A skin id of 0 leaves the skin unset.
                    if (ulong.TryParse(itemMatch.Groups[qa.vg.In()].Value, out var skinId) && skinId != 0)
                        e.item.skin = skinId.ToString(CultureInfo.InvariantCulture);
                    // The per-unit amount (at least 1) is multiplied by count as a long. An amount
                    // of 1000 with a count of 3 gives 3000.
                    e.item.amount = (long)Math.Max(1, amount) * count;
                    var shownName = itemMatch.Groups[qa.vg.IO()].Value.Trim();
                    string resolvedName = null;
                    // The resolver is called only when the line shows no name, and any exception
                    // it throws is ignored. The title falls back to the short name.
                    if (shownName.Length == 0 && itemName != null)
                    {
                        try { resolvedName = itemName(e.item.shortName); } catch (Exception) { }
                    }
                    e.item.title = EvlatiaText.Clip(
                        shownName.Length > 0 ? shownName
                            : (!string.IsNullOrEmpty(resolvedName) ? resolvedName : e.item.shortName), 64);
                }
            }
            else if (type == qa.vg.DQ())
            {
                var plugin = ShopPluginPart.Match(name);
                e.item.title = EvlatiaText.Clip(plugin.Success && plugin.Groups[qa.vg.DQ()].Value.Length > 0
                    ? plugin.Groups[qa.vg.DQ()].Value : qa.vg.Io(), 64);
                // For plugin rows, the amount is the per-row figure times count, but only when
                // that figure is a positive integer.
                if (plugin.Success && int.TryParse(plugin.Groups[qa.vg.If()].Value, out var perRow) && perRow > 0)
                    e.item.amount = (long)perRow * count;
            }
            else
            {
                e.item.title = EvlatiaText.Clip(name.Length > 0 ? name : e.item.type, 64);
            }
            // An entry with no amount set by any branch takes count as its amount.
            if (e.item.amount == 0) e.item.amount = count;
            return e;
        }

        /// <summary>
        /// The captured stamp must match an exact format. It is read as local wall-clock time and
        /// returned as Unix seconds, or null when it is absent or fails to parse.
        /// </summary>
        public static long? ShopLineTime(string raw)
        {
            var m = ShopStamp.Match(raw);
            if (!m.Success || !DateTime.TryParseExact(m.Groups[qa.vg.cf()].Value, qa.vg.IP(),
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var stamp)) return null;
            return new DateTimeOffset(stamp).ToUnixTimeSeconds();
        }

        public static string ShopPrice(string s)
        {
            s = s.Trim();
            // A trailing '$' is removed only when the rest already contains '$', '%' or a
            // character above 0x100. "$5 $" becomes "$5", while "5$" is left unchanged.
            if (s.Length > 1 && s[s.Length - 1] == '$')
            {
                var head = s.Substring(0, s.Length - 1).TrimEnd();
                if (head.IndexOf('$') >= 0 || head.Any(delegate(char c) { return c == '%' || c > 0x100; })) s = head;
            }
            return EvlatiaText.Clip(s, 32);
        }

        private string ShopQuery(string path, string[] seg, long now)
        {
            // Unknown paths return null.
            if (path == qa.vg.Ip())
            {
                bool installed = shopVersion != null;
                // "first" and "last" come from the ends of the list, which is in insertion order
                // rather than sorted by time.
                return EvlatiaJson.Write(new
                {
                    installed = installed,
                    version = installed ? qa.vg.ID() + (shopVersion.Length > 0 ? qa.vg.Cq() + shopVersion : qa.vg.bm()) + qa.vg.IR() : null,
                    logged = shop.entries.Count, first = shop.entries.Count > 0 ? (long?)shop.entries[0].at : null,
                    last = shop.entries.Count > 0 ? (long?)shop.entries[shop.entries.Count - 1].at : null
                });
            }
            if (path == qa.vg.IQ())
            {
                // Requested counts are clamped to the range 1..200 and default to
                // DefaultBatchSize.
                var count = ParseInt(Arg(seg, 0), qa.vg.GY(), DefaultBatchSize, 1, 200);
                return EvlatiaJson.Write(new { list = this.ShopHistory(null, count) });
            }
            if (path == qa.vg.Iq())
            {
                // The player id comes from the first segment and the limit from the second.
                string id = RequireSteamId(Arg(seg, 0));
                var limit = ParseInt(Arg(seg, 1), qa.vg.GY(), DefaultBatchSize, 1, 200);
                return EvlatiaJson.Write(new { steamId = id, list = this.ShopHistory(id, limit) });
            }
            return null;
        }

        /// <summary>
        /// Walks from the newest entry back and stops once the limit is reached. The filter matches
        /// a player on either side of a transfer. Names shown come from the stored player record
        /// when it has a non-empty last name, and from the logged name otherwise.
        /// </summary>
        private List<ShopEntryView> ShopHistory(string playerFilter, int limit)
        {
            var list = new List<ShopEntryView>();
            for (int k = shop.entries.Count - 1; k >= 0 && list.Count < limit; k--)
            {
                var entry = shop.entries[k];
                if (playerFilter != null && entry.steamId != playerFilter && entry.other != playerFilter) continue;
                var account = players.Get(entry.steamId);
                var nick = account != null && account.LastName().Length > 0 ? account.LastName() : entry.playerName;
                var other = entry.otherName;
                if (entry.other != null)
                {
                    var otherAccount = players.Get(entry.other);
                    if (otherAccount != null && otherAccount.LastName().Length > 0) other = otherAccount.LastName();
                }
                list.Add(new ShopEntryView
                {
                    at = entry.at, steamId = entry.steamId, name = nick, other = entry.other,
                    otherName = entry.other != null ? other : null,
                    kind = entry.kind, text = entry.text, price = entry.price, item = entry.item
                });
            }
            return list;
        }

        private void TickRaids(long now)
        {
            if (now < raidsNextCheckAt || string.IsNullOrEmpty(ServerRoot)) return;
            if (Interlocked.CompareExchange(ref raidsBusy, 1, 0) != 0) return;
            // Raid data is checked every 30 seconds once a snapshot exists, and every 120 seconds
            // otherwise.
            raidsNextCheckAt = now + (raids != null ? 30 : 120);
            string root = ServerRoot;
            string stamp = raidsStamp;
            // Unlike the shop scan, ApplyRaidsResult is called from the pool thread itself. It
            // sits in a finally block so it runs even when ReadRaids throws.
            RunInBackground(delegate() { RaidsSnapshot snap = null; string newStamp = null; bool unchanged = false; try { snap = ReadRaids(root, stamp, out newStamp, out unchanged); } finally { ApplyRaidsResult(snap, unchanged, newStamp); } });
        }

        /// <summary>
        /// Bundles are checked in order, and the first one holding the plugin decides the result. A
        /// matching stamp returns null with unchanged set. A plugin with no readable version
        /// returns null with unchanged false.
        /// </summary>
        public static RaidsSnapshot ReadRaids(string root, string oldStamp, out string stamp, out bool unchanged)
        {
            stamp = null; unchanged = false;
            foreach (var bundle in new[] { qa.vg.IA(), qa.vg.Ia() })
            {
                var plugin = Path.Combine(root, bundle, qa.vg.IB(), qa.vg.Ir());
                var data = Path.Combine(root, bundle, qa.vg.dZ(), qa.vg.IS(), qa.vg.Is());
                var cfg = Path.Combine(root, bundle, bundle == qa.vg.IA() ? qa.vg.It() : qa.vg.IT(), qa.vg.IU());
                var pluginFile = new FileInfo(plugin);
                if (!pluginFile.Exists) continue;
                var dataFile = new FileInfo(data);
                var configFile = new FileInfo(cfg);
                // The stamp joins each file's length and write ticks, and a fixed marker stands in
                // for a missing data or config file. Creating, deleting or rewriting any of the
                // three files changes the stamp.
                stamp = bundle + qa.vg.dF() + pluginFile.Length + qa.vg.cg() + pluginFile.LastWriteTimeUtc.Ticks + qa.vg.dF()
                    + (dataFile.Exists ? dataFile.Length + qa.vg.cg() + dataFile.LastWriteTimeUtc.Ticks : qa.vg.Bw()) + qa.vg.dF()
                    + (configFile.Exists ? configFile.Length + qa.vg.cg() + configFile.LastWriteTimeUtc.Ticks : qa.vg.Bw());
                if (stamp == oldStamp) { unchanged = true; return null; }
                var version = ReadPluginVersion(plugin, RaidsInfo);
                if (version == null) return null;
                // The limit defaults to 3 unless the config holds an integer for it.
                var snap = new RaidsSnapshot { version = version, limit = 3 };
                // The config is parsed only when it is smaller than ShopReadPerScan bytes. At most
                // 24 string reset times are taken, each clipped to 8 characters.
                if (configFile.Exists && configFile.Length < ShopReadPerScan)
                {
                    var configJson = EvlatiaJson.Parse(File.ReadAllText(cfg)) as JObject;
                    if (configJson != null)
                    {
                        if (configJson[qa.vg.Iu()] != null && configJson[qa.vg.Iu()].Type == JTokenType.Integer) snap.limit = (int)configJson[qa.vg.Iu()];
                        var times = configJson[qa.vg.IV()] as JArray;
                        if (times != null) foreach (var t in times.Take(24)) if (t.Type == JTokenType.String) snap.resetTimes.Add(EvlatiaText.Clip((string)t, 8));
                    }
                }
                // The data file is read only up to 32 MiB.
                if (dataFile.Exists && dataFile.Length <= 32L * 1024 * 1024)
                {
                    snap.updatedAt = new DateTimeOffset(dataFile.LastWriteTimeUtc).ToUnixTimeSeconds();
                    ReadRaidsData(File.ReadAllText(data), snap);
                }
                return snap;
            }
            // With no plugin in any bundle, unchanged is true only if there was no previous stamp
            // either. A plugin that disappears is therefore reported once as a change.
            if (oldStamp == null) unchanged = true;
            return null;
        }

        /// <summary>
        /// Each property of the written map is a SteamID64 holding an array of log ids. "used"
        /// counts every id, including ids with no matching log. Players are capped at 20000 in that
        /// map.
        /// </summary>
        public static void ReadRaidsData(string json, RaidsSnapshot snap)
        {
            var root = EvlatiaJson.Parse(json) as JObject;
            if (root == null) return;
            snap.lastResetAt = ReadTime(root[qa.vg.Iv()]);
            var logs = root[qa.vg.IW()] as JObject;
            var written = root[qa.vg.Iw()] as JObject;
            if (written != null) foreach (var p in written.Properties())
            {
                if (!EvlatiaText.IsSteamId64(p.Name) || snap.players.Count >= 20000) continue;
                var logIds = p.Value as JArray;
                var entry = new RaidsPlayer { used = logIds != null ? logIds.Count : 0 };
                if (logIds != null && logs != null)
                {
                    foreach (var logId in logIds)
                    {
                        // A null id is replaced with a fixed key rather than used as an index.
                        var log = logs[(string)logId ?? qa.vg.bm()] as JObject;
                        if (log == null) continue;
                        ReadPosition(log[qa.vg.IX()], out var lx, out var lz);
                        entry.log.Add(new RaidsLog { at = ReadTime(log[qa.vg.Ix()]), x = lx, z = lz });
                    }
                    // Logs are kept newest first and trimmed to PerPlayerListLimit entries.
                    entry.log = entry.log.OrderByDescending(delegate(RaidsLog l) { return l.at; })
                        .Take(PerPlayerListLimit).ToList();
                }
                snap.players[p.Name] = entry;
            }
            var bonus = root[qa.vg.IY()] as JObject;
            // Bonus values also create entries for players who have no written logs.
            if (bonus != null) foreach (var p in bonus.Properties())
            {
                if (!EvlatiaText.IsSteamId64(p.Name) || p.Value.Type != JTokenType.Integer) continue;
                if (!snap.players.TryGetValue(p.Name, out var entry)) snap.players[p.Name] = entry = new RaidsPlayer();
                entry.bonus = (int)p.Value;
            }
        }

        /// <summary>
        /// Date tokens may arrive as DateTimeOffset or DateTime. An unspecified kind is treated as
        /// local time. Years before 2000 count as unset, and an ArgumentException during conversion
        /// yields null.
        /// </summary>
        private static long? ReadTime(JToken token)
        {
            if (token == null) return null;
            try
            {
                if (token.Type == JTokenType.Date)
                {
                    var value = ((JValue)token).Value;
                    if (value is DateTimeOffset offset) return offset.Year >= 2000 ? offset.ToUnixTimeSeconds() : (long?)null;
                    var stamp = (DateTime)value;
                    if (stamp.Year < 2000) return null;
                    return new DateTimeOffset(stamp.Kind == DateTimeKind.Unspecified
                        ? DateTime.SpecifyKind(stamp, DateTimeKind.Local) : stamp).ToUnixTimeSeconds();
                }
                if (token.Type == JTokenType.String
                    && DateTimeOffset.TryParse((string)token, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeLocal, out var moment) && moment.Year >= 2000)
                    return moment.ToUnixTimeSeconds();
            }
            catch (ArgumentException) { }
            return null;
        }

        /// <summary>
        /// Both coordinates start as NaN. An object supplies numeric x and z properties. A string
        /// such as "(1.5, 2, 3)" must split into exactly three parts, taking the first and third. A
        /// part that fails to parse becomes 0, not NaN.
        /// </summary>
        private static void ReadPosition(JToken token, out double x, out double z)
        {
            x = z = double.NaN;
            var point = token as JObject;
            if (point != null)
            {
                if (point[qa.vg.Iy()] != null && (point[qa.vg.Iy()].Type == JTokenType.Float || point[qa.vg.Iy()].Type == JTokenType.Integer))
                    x = (double)point[qa.vg.Iy()];
                if (point[qa.vg.IZ()] != null && (point[qa.vg.IZ()].Type == JTokenType.Float || point[qa.vg.IZ()].Type == JTokenType.Integer))
                    z = (double)point[qa.vg.IZ()];
                return;
            }
            if (token != null && token.Type == JTokenType.String)
            {
                var parts = ((string)token).Trim('(', ')', ' ').Split(',');
                if (parts.Length == 3)
                {
                    double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x);
                    double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z);
                }
            }
        }
    }
}
