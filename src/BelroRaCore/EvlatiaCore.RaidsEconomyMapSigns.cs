/*
 * Holds the raid, economy, map, sign and bug-report parts of the plugin core. The command handlers
 * each take a subcommand and its arguments and return a JSON string; bad input throws
 * CommandError, and unknown raid or economy subcommands return null. TickEconomy only schedules
 * ReadEconomy in the background, guarded by the economyBusy flag and a change stamp. Sign state
 * lives in signBook, signDisk, signsDirty and signsWrittenAt: LoadSigns builds the book, TickSigns
 * checks queued records in batches, drains pending image reads, prunes and writes the index when
 * dirty. Bug reports sit in bugs.reports with a per-steamId bugIndex, and every change goes
 * through BugTouch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Oxide.Plugins.BelroRaCore
{
    public sealed partial class EvlatiaCore
    {
        // ---- Raids -------------------------------------------------------------------------------------------------

        // NextRaidsReset finds the earliest configured reset instant, in epoch seconds, strictly after `nowLocal`.
        public static long? NextRaidsReset(IEnumerable<string> times, DateTimeOffset nowLocal)
        {
            // Stays null when no entry parses, so an empty or fully malformed list gives no next
            // reset. Example: at 14:30 with "06:00" and "18:00", the candidates are 18:00 today
            // and 06:00 tomorrow, and 18:00 today wins.
            long? best = null;
            foreach (string time in times)
            {
                TimeSpan parsed;
                // Only "h:mm" or "hh:mm" is accepted, such as "6:30" or "06:30"; anything else,
                // including a seconds part, is skipped rather than failing the whole list.
                if (!TimeSpan.TryParseExact(time, new[] { "h\\:mm", "hh\\:mm" }, CultureInfo.InvariantCulture, out parsed)) continue;
                // A time of 24 hours or more is dropped so the candidate stays on nowLocal's own
                // date before the one-day shift.
                if (parsed.TotalHours >= 24) continue;
                DateTimeOffset candidate = new DateTimeOffset(nowLocal.Date + parsed, nowLocal.Offset);
                // The comparison is strict, so a reset that falls exactly on nowLocal moves to the
                // next day.
                if (candidate <= nowLocal) candidate = candidate.AddDays(1);
                long secs = candidate.ToUnixTimeSeconds();
                if (best == null || secs < best.Value) best = secs;
            }
            return best;
        }

        // status | player id | all [limit]
        object RaidsPlayerView(string steamId, RaidsPlayer player, double worldSize, bool withLog)
        {
            // rec may be null for a player with no record; the name is then null, as it is for an
            // empty last name.
            PlayerRecord rec = players.Get(steamId);
            // Remaining is clamped at zero. With limit 3, bonus 1 and 5 used, it shows 0, not -1.
            int remaining = Math.Max(0, raids.limit + player.bonus - player.used);
            object log = null;
            if (withLog)
                log = player.log.Select(e => new { at = e.at > 0 ? e.at : null, text = RaidsLogLine(e, worldSize) }).ToList();
            // seen is the timestamp of the first log entry, and null when the log is empty.
            return new
            {
                steamId,
                name = rec != null && rec.LastName().Length > 0 ? rec.LastName() : null,
                online = players.IsOnline(steamId),
                used = player.used,
                bonus = player.bonus,
                remaining,
                seen = player.log.Count > 0 ? player.log[0].at : null,
                log
            };
        }

        /// <summary>
        /// Returns null for any subcommand it does not know, leaving the caller to decide what that
        /// means.
        /// </summary>
        string RaidsCommand(string sub, string[] args, long nowSecs)
        {
            if (sub == "status")
            {
                if (raids == null) return EvlatiaJson.Write(new { imported = false });
                // nextResetAt is computed from the server's local clock at request time and is
                // null when no configured time parses.
                return EvlatiaJson.Write(new
                {
                    imported = true,
                    version = raids.version + " (per reset)",
                    limit = raids.limit,
                    resetTimes = raids.resetTimes,
                    nextResetAt = NextRaidsReset(raids.resetTimes, DateTimeOffset.Now),
                    lastResetAt = raids.lastResetAt,
                    updatedAt = raids.updatedAt,
                    players = raids.players.Count
                });
            }
            if (sub == "all")
            {
                // The limit argument is read before the upload check, with default 200 and bounds
                // 1 to 500.
                int limit = IntArg(Arg(args, 0), "limit", 200, 1, 500);
                if (raids == null) throw new CommandError("bad_request", "No upload has arrived from the game yet.");
                // Only players with at least one raid used are listed, fewest remaining first.
                // Remaining is not clamped here, so with limit 3, a player at 5 used and 0 bonus
                // (-2) comes before one at 3 used (0). Ties go to the newer first log timestamp.
                IEnumerable<KeyValuePair<string, RaidsPlayer>> ordered = raids.players.Where(kv => kv.Value.used > 0)
                    .OrderBy(kv => raids.limit + kv.Value.bonus - kv.Value.used)
                    .ThenByDescending(kv => kv.Value.log.Count > 0 ? kv.Value.log[0].at : 0);
                // Listing rows carry no log and use world size 0.
                return EvlatiaJson.Write(new { limit = raids.limit, all = ordered.Take(limit).Select(kv => RaidsPlayerView(kv.Key, kv.Value, 0, false)).ToList() });
            }
            if (sub == "player")
            {
                // The id is checked before the upload check, so a malformed id errors even when no
                // upload has arrived.
                string id = SteamIdArg(Arg(args, 0));
                if (raids == null) throw new CommandError("bad_request", "No upload has arrived from the game yet.");
                RaidsPlayer player;
                // A player absent from the upload is reported from a new RaidsPlayer instead of
                // raising an error.
                if (!raids.players.TryGetValue(id, out player)) player = new RaidsPlayer();
                // Reads the map field, not the Map property, so a query never creates the map;
                // without one the world size passed is 0.
                return EvlatiaJson.Write(RaidsPlayerView(id, player, map != null ? map.WorldSize() : 0, true));
            }
            return null;
        }

        // Reads the head of a plugin file and returns its version, or null when it is not the plugin `info` describes.
        public static string ReadPluginVersion(string path, Regex info)
        {
            if (!File.Exists(path)) return null;
            // Only the first 16384 characters are read, so the info pattern must match inside that
            // head; a match without a "version" group yields an empty string.
            char[] buffer = new char[16384];
            int read;
            // The share flags let the file be read while another process has it open for writing
            // or deleting.
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                // ReadBlock fills the buffer or stops at end of file, so read is the real length
                // used below.
                read = reader.ReadBlock(buffer, 0, buffer.Length);
            }
            Match match = info.Match(new string(buffer, 0, read));
            if (!match.Success) return null;
            return match.Groups["version"].Value;
        }

        // ---- Economy -----------------------------------------------------------------------------------------------

        // Runs on the game thread but only schedules: the economy files are checked once a minute (every two minutes while
        // nothing is known), and the reading itself runs in the background.
        void TickEconomy(long now)
        {
            // Nothing happens before the next check time or while the server root is unknown.
            if (now < economyNextCheckAt || string.IsNullOrEmpty(ServerRoot)) return;
            // Sets economyBusy from 0 to 1 atomically; if a previous read still holds it, this
            // tick returns without moving the check time.
            if (Interlocked.CompareExchange(ref economyBusy, 1, 0) != 0) return;
            // The next check is 60 seconds away once a snapshot exists, and 120 seconds while none
            // does.
            economyNextCheckAt = now + (economy != null ? 60 : 120);
            // The root and stamp are copied into locals so the background read works from this
            // tick's values.
            string root = ServerRoot, stamp = economyStamp;
            RunInBackground(() => ReadEconomyIfChanged(root, stamp));
        }

        /// <summary>
        /// stamp and unchanged are always assigned first, so every return path leaves both outputs
        /// defined.
        /// </summary>
        public static EconomySnapshot ReadEconomy(string root, string oldStamp, out string stamp, out bool unchanged)
        {
            stamp = null;
            unchanged = false;
            // The first directory whose detection file exists decides the result; carbon is only
            // tried when oxide has none.
            foreach (string dir in new[] { "oxide", "carbon" })
            {
                string detectionPath = Path.Combine(root, dir, "config", "Carbon-Economics.json");
                string balancesPath = Path.Combine(root, dir, "data", "Economics.json");
                // Under carbon the config path is the same file as the balances path, because both
                // resolve to data/Economics.json.
                string configPath = Path.Combine(root, dir, dir == "oxide" ? "config" : "data", "Economics.json");

                FileInfo detectionFile = new FileInfo(detectionPath);
                if (!detectionFile.Exists) continue;

                // Cheap staleness check before any parsing: sizes and write times of the three files.
                FileInfo configFile = new FileInfo(configPath), balancesFile = new FileInfo(balancesPath);
                // The stamp joins the directory and the lengths and write ticks of the three
                // files, with "-" for a missing one. Example: "oxide:2048:T:-:-" when only the
                // detection file exists.
                stamp = dir + ":" + detectionFile.Length + ":" + detectionFile.LastWriteTimeUtc.Ticks + ":" +
                    (balancesFile.Exists ? balancesFile.Length + ":" + balancesFile.LastWriteTimeUtc.Ticks : "-") + ":" +
                    (configFile.Exists ? configFile.Length + ":" + configFile.LastWriteTimeUtc.Ticks : "-");
                // A matching stamp skips all parsing and reports unchanged with no snapshot.
                if (stamp == oldStamp) { unchanged = true; return null; }

                string version = ReadPluginVersion(detectionPath, EconomyInfo);
                // The stamp is already set here, so a non-economy detection file is still
                // remembered and not re-read until it changes.
                if (version == null) return null;   // the detection file there is not the economy plugin
                // Starting balance defaults to 1000 when the config is absent, too large or has no
                // numeric value.
                EconomySnapshot snap = new EconomySnapshot { version = version, startingBalance = 1000 };

                // The config carries the starting balance.
                if (configFile.Exists && configFile.Length < ShopReadPerScan)
                {
                    // Parse output that is not a JSON object leaves cfg null, and the default
                    // stays.
                    JObject cfg = EvlatiaJson.Parse(File.ReadAllText(configPath)) as JObject;
                    JToken start = cfg != null ? cfg["StartingBalance"] : null;
                    // Only numeric tokens count; a quoted "500" is ignored.
                    if (start != null && (start.Type == JTokenType.Float || start.Type == JTokenType.Integer)) snap.startingBalance = (double)start;
                }

                // The balance map is one flat object mapping SteamId64 to a number.
                if (balancesFile.Exists && balancesFile.Length <= 32L * 1048576)
                {
                    // updatedAt comes from the balances file's write time and is set even if
                    // parsing then finds no balances.
                    snap.updatedAt = new DateTimeOffset(balancesFile.LastWriteTimeUtc).ToUnixTimeSeconds();
                    JObject balancesJson = EvlatiaJson.Parse(File.ReadAllText(balancesPath)) as JObject;
                    // Balances are expected under a top-level "Balances" object; any other shape
                    // leaves the map empty.
                    JObject balances = balancesJson != null ? balancesJson["Balances"] as JObject : null;
                    if (balances != null)
                    {
                        foreach (JProperty p in balances.Properties())
                        {
                            // Keys that are not SteamId64 strings are skipped and do not count
                            // toward the cap.
                            if (!EvlatiaText.IsSteamId64(p.Name)) continue;
                            if (p.Value.Type != JTokenType.Float && p.Value.Type != JTokenType.Integer) continue;
                            double bal = (double)p.Value;
                            // NaN and infinite values are left out so that sums and orderings stay
                            // numeric.
                            if (double.IsNaN(bal) || double.IsInfinity(bal)) continue;
                            snap.balances[p.Name] = bal;
                            // The map is capped so a malformed file cannot grow it without bound.
                            if (snap.balances.Count >= 100000) break;
                        }
                    }
                }
                // A snapshot is returned even when no balance survived filtering.
                return snap;
            }
            // Neither plugin is there: that is "unchanged" only when nothing was known before.
            if (oldStamp == null) unchanged = true;
            // With a previous stamp, the stamp stays null and unchanged stays false, so an economy
            // that has disappeared is reported as a change.
            return null;
        }

        object BalanceView(string steamId, double balance)
        {
            PlayerRecord rec = players.Get(steamId);
            // The balance is rounded to two decimals for display, so 10.126 is shown as 10.13.
            return new { steamId, name = rec != null && rec.LastName().Length > 0 ? rec.LastName() : null, online = players.IsOnline(steamId), balance = Math.Round(balance, 2) };
        }

        string EconomyCommand(string sub, string[] args, long nowSecs)
        {
            if (sub == "status")
            {
                if (economy == null) return EvlatiaJson.Write(new { imported = false });
                // total sums every stored balance before rounding, so it is not a sum of rounded
                // values.
                return EvlatiaJson.Write(new { imported = true, version = economy.version + " (Balances)", startingBalance = economy.startingBalance,
                    updatedAt = economy.updatedAt, accounts = economy.balances.Count, total = Math.Round(economy.balances.Values.Sum(), 2) });
            }
            if (sub == "top")
            {
                // Limit defaults to DefaultBatchSize and is bounded 1 to 200.
                int limit = IntArg(Arg(args, 0), "limit", DefaultBatchSize, 1, 200);
                if (economy == null) throw new CommandError("bad_request", "No upload has arrived from the game yet.");
                return EvlatiaJson.Write(new
                {
                    startingBalance = economy.startingBalance,
                    top = economy.balances.OrderByDescending(kv => kv.Value).Take(limit).Select(kv => BalanceView(kv.Key, kv.Value)).ToList()
                });
            }
            if (sub == "balance")
            {
                string id = SteamIdArg(Arg(args, 0));
                if (economy == null) throw new CommandError("bad_request", "No upload has arrived from the game yet.");
                // A player with no account yet gets the starting balance and no place.
                double balance;
                // exists tells the client whether the player has a real account or is being shown
                // the starting balance.
                bool exists = economy.balances.TryGetValue(id, out balance);
                if (!exists) balance = economy.startingBalance;
                // Place counts accounts strictly richer plus one, so ties share a place: with 500,
                // 300 and 300, both 300 accounts are place 2. A player with no account gets 0.
                int place = exists ? economy.balances.Count(kv => kv.Value > balance) + 1 : 0;
                return EvlatiaJson.Write(new { steamId = id, balance = Math.Round(balance, 2), exists, place, accounts = economy.balances.Count, updatedAt = economy.updatedAt });
            }
            return null;
        }

        // ---- Map ---------------------------------------------------------------------------------------------------

        public EvlatiaMap Map
        {
            get
            {
                if (map == null)
                {
                    // With a synchronous writer, background work runs inline on the calling
                    // thread.
                    Action<Action> background = writer.Synchronous ? (Action<Action>)(a => a()) : RunInBackground;
                    // The map is created lazily on first access and cached in a file next to the
                    // state file.
                    map = new EvlatiaMap(HostNowSeconds, PostToGameThread, background, WarnThroughHost, LogThroughHost, Path.Combine(Path.GetDirectoryName(store.PathOf(DataFile.State)), EvlatiaMap.FileName), writer);
                }
                // Later calls return the cached instance; only this getter creates the map.
                return map;
            }
        }

        public void AttachMap(IMapSource source)
        {
            // Ignored while the core is inactive or when no source is given.
            if (!Active || source == null) return;
            try
            {
                // Goes through the property, so the first attach also creates the map.
                Map.Attach(source);
            }
            catch (Exception e)
            {
                // A failed start is only warned about; the map object stays created.
                host.Warn("Map capture failed to start: " + e.Message);
            }
        }

        void TickMap(long now)
        {
            // Ticking never creates the map; it does nothing until AttachMap or the Map property
            // has built one.
            if (map == null) return;
            try
            {
                map.Tick(now);
            }
            catch (Exception e)
            {
                // Failures are caught each tick, so one crash does not stop later ticks from
                // running.
                host.Warn("Map capture crashed: " + e.Message);
            }
        }

        // ---- Signs -------------------------------------------------------------------------------------------------

        public ISignGame SignGame { get { return signGame; } set { signGame = value; } }
        public SignBook Signs { get { return signBook; } }
        public SignDisk SignDisk { get { return signDisk; } }
        public SignStats SignStats { get { return signBook.Stats; } }
        public string SignDir { get { return signDir; } }
        /// <summary>
        /// True while image reads are still queued in the book.
        /// </summary>
        public bool SignsDrainPending { get { return signBook.PendingCount > 0; } }

        string SignIndexPath { get { return Path.Combine(signDir, "index.json"); } }

        void LoadSigns(long now)
        {
            try
            {
                // The disk helper follows the writer's synchronous mode, so in that mode image I/O
                // runs inline too.
                signDisk.Synchronous = writer.Synchronous;
                // Images live in an "images" directory next to the state file, created if absent.
                signDir = Path.Combine(Path.GetDirectoryName(store.PathOf(DataFile.State)), "images");
                Directory.CreateDirectory(signDir);

                // A damaged index is replaced by an empty one AFTER being moved aside, stamped so repeated failures cannot
                // overwrite each other's evidence. Image files still present on disk are swept by the boot task below.
                SignIndexFile loaded = null;
                string indexPath = SignIndexPath;
                if (File.Exists(indexPath))
                {
                    try { loaded = EvlatiaJson.Read<SignIndexFile>(File.ReadAllText(indexPath)); }
                    catch (Exception e)
                    {
                        host.Warn("Signs: index is damaged (" + e.Message + "); starting empty");
                        // The move suffix is UTC time to the second; a failed move is ignored and
                        // startup goes on empty.
                        try { File.Move(indexPath, indexPath + ".damaged-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss")); } catch (Exception) { }
                    }
                }
                signBook = new SignBook();
                // A missing or damaged index adopts an empty index file, so the book is never
                // built from null.
                signBook.Adopt(loaded ?? new SignIndexFile());
                // The file hooks are attached after Adopt and before Prune and EnforceTotal, so
                // those two calls can reach the disk through them.
                signBook.WriteFile = WriteImage;
                signBook.DeleteFile = DeleteSignImage;
                // Pruning and the total limit run before the wanted and stored lists are built, so
                // files of records dropped here are not in keep and get swept.
                signBook.Prune(now);
                signBook.EnforceTotal();

                // The boot task sweeps leftover image files, reads the stored images back (ApplyLoaded on the main
                // thread) and rewrites the ones this run still needs.
                List<KeyValuePair<int, string>> wanted = signBook.Records.Where(r => r.Data != null)
                    .Select(r => new KeyValuePair<int, string>(r.id, r.Ext)).ToList();
                // SignImageFileOf gives each on-disk record its id and file path; the path is read
                // back below.
                List<KeyValuePair<int, string>> stored = signBook.Records.Where(r => r.OnDisk).Select(SignImageFileOf).ToList();
                // Every id that either needs writing or is already stored is kept; all other image
                // files are swept.
                HashSet<int> keep = new HashSet<int>(wanted.Select(w => w.Key).Concat(stored.Select(s => s.Key)));
                // The directory is copied to a local for the background closure.
                string dir = signDir;
                signDisk.Run(() =>
                {
                    signDisk.Sweep(dir, keep);
                    foreach (var s in stored)
                    {
                        // A file that has vanished is passed as null data rather than skipped, so
                        // the record still gets an answer.
                        byte[] data = File.Exists(s.Value) ? File.ReadAllBytes(s.Value) : null;
                        // Loaded bytes are handed to the book through the game-thread queue, not
                        // applied from the background task.
                        EnqueueForGameThread(() => signBook.ApplyLoaded(s.Key, data));
                    }
                    foreach (var w in wanted)
                    {
                        string path = Path.Combine(dir, w.Key.ToString(CultureInfo.InvariantCulture) + w.Value);
                        // An existing file is left alone; only missing images are rewritten.
                        if (File.Exists(path)) continue;
                        // A failed write is counted as a skipped disk write and not retried here.
                        if (!signDisk.Write(path, signBook.Find(w.Key).Data))
                        {
                            signBook.Stats.DiskSkipped++;
                        }
                    }
                }, 0);

                // Counting from boot delays the first throttled index write by the interval.
                signsWrittenAt = now;
            }
            catch (Exception e)
            {
                host.Warn("Signs: boot scan failed: " + e.Message);
                signBook = new SignBook();   // an inert book beats a null the tick methods would then throw on constantly
            }
        }

        void WriteImage(SignEntry entry)
        {
            // Does nothing before LoadSigns has set the directory or when the entry holds no
            // bytes.
            if (signDir == null || entry.Data == null) return;
            // A file already on disk is deleted by id before the new one is written.
            if (entry.OnDisk) signDisk.Delete(signDir, entry.id);
            if (signDisk.Write(Path.Combine(signDir, entry.id.ToString(CultureInfo.InvariantCulture) + entry.Ext), entry.Data))
            {
                // OnDisk is set only after a successful write; a failure counts as DiskSkipped
                // instead.
                entry.OnDisk = true;
                return;
            }
            signBook.Stats.DiskSkipped++;
        }

        void WriteSignIndex(long now, bool immediate)
        {
            if (signDir == null) return;
            // The dirty flag and write time are reset before the JSON is built, so changes made
            // afterwards mark the index dirty again.
            signsDirty = false;
            signsWrittenAt = now;
            string json = EvlatiaJson.Write(signBook.ToFile());
            if (immediate)
            {
                // Immediate mode uses WriteNow, which FlushSigns relies on at shutdown.
                writer.WriteNow(SignIndexPath, json);
                return;
            }
            writer.Write(SignIndexPath, json);
        }

        // Once the server is up, every active record is checked against its live sign, a batch per tick.
        public void SignsServerReady()
        {
            if (!Active) return;
            // Clearing first means a repeated ready signal rebuilds the queue instead of adding
            // duplicates.
            signsToValidate.Clear();
            foreach (SignEntry entry in signBook.Records)
            {
                // Only records in the "active" state are queued for checking.
                if (entry.state == "active") signsToValidate.Add(entry.id);
            }
        }

        void TickSigns(long now)
        {
            try
            {
                // The queue waits until a sign game is available and is not dropped in the
                // meantime.
                if (signsToValidate.Count > 0 && SignGame != null)
                {
                    // At most DefaultBatchSize records are checked per tick.
                    int count = Math.Min(DefaultBatchSize, signsToValidate.Count);
                    for (int i = 0; i < count; i++)
                    {
                        SignEntry entry = signBook.Find(signsToValidate[i]);
                        if (entry == null || entry.state != "active") continue;
                        // CurrentCrc returns -2 when entities are not ready, -1 when the sign is
                        // gone, and otherwise the face's current crc.
                        long live = SignGame.CurrentCrc(entry.EntityKey, entry.face);
                        // A record skipped as not ready is still removed by RemoveRange below and
                        // is not retried.
                        if (live == -2) continue;
                        if (live == -1)
                        {
                            // The whole entity is marked killed, which may touch other faces of
                            // the same sign.
                            signBook.EntityKilled(entry.EntityKey, now);
                            signsDirty = true;
                        }
                        else if (live != entry.crc)
                        {
                            signBook.SetState(entry, "replaced", now);
                            signsDirty = true;
                        }
                        else if (entry.image == "missing")
                        {
                            // The sign still shows the recorded image but the bytes were never
                            // captured, so a read is queued.
                            signBook.QueueRead(entry);
                        }
                    }
                    // The checked slice is removed from the front whatever each outcome was.
                    signsToValidate.RemoveRange(0, count);
                }
                // Draining runs on every tick, whether or not there were records to check.
                DrainSigns();
                if (now >= nextSignPruneAt)
                {
                    // Pruning runs at most once every 60 seconds; the index is dirtied only if
                    // something was removed.
                    nextSignPruneAt = now + 60;
                    if (signBook.Prune(now) > 0) signsDirty = true;
                }
                // Dirty index writes are throttled to one per SignLimits.IndexEverySec seconds.
                if (signsDirty && now - signsWrittenAt >= SignLimits.IndexEverySec) WriteSignIndex(now, false);
                string error;
                while (signDisk.TryTakeError(out error)) host.Warn("Signs: disk error: " + error);
            }
            catch (Exception e)
            {
                // One warning per failed tick; state changed before the failure stays in place.
                host.Warn("Signs: tick failed: " + e.Message);
            }
        }

        void SaveSigns(long now)
        {
            try
            {
                // Unlike the tick, a save writes a dirty index without waiting for the throttle
                // interval.
                if (signsDirty) WriteSignIndex(now, false);
            }
            catch (Exception e)
            {
                host.Warn("Signs: save failed: " + e.Message);
            }
        }

        void FlushSigns()
        {
            try
            {
                if (signDir == null) return;
                // Writes the index at once, whether dirty or not.
                WriteSignIndex(host.Now, true);
                // A false result from WaitIdle means image writes were still queued when the wait
                // ended.
                if (!signDisk.WaitIdle(2000)) host.Warn("Signs: image writes still pending at shutdown");
            }
            catch (Exception e)
            {
                host.Warn("Signs: save failed: " + e.Message);
            }
        }

        // Called when a sign's image appears or changes.
        public void HandleSignUpdated(ulong entityId, string prefab, int face, int faces, uint crc, int fileType,
            string painterId, string painterName, string ownerId, double x, double y, double z, double worldSize)
        {
            // Entity id 0 and negative faces are ignored.
            if (!Active || entityId == 0 || face < 0) return;
            signBook.Update(entityId, prefab, face, faces, crc, fileType, painterId, painterName, ownerId, x, y, z, worldSize, host.Now);
            // Any update marks the index dirty; the write itself waits for the tick throttle or a
            // save.
            signsDirty = true;
        }

        public bool IsTrackedSign(ulong entityId) { return signBook.IsTracked(entityId); }

        public void HandleEntityKilled(ulong entityId)
        {
            if (!Active) return;
            // The index is dirtied only when the kill touched at least one record.
            if (signBook.EntityKilled(entityId, host.Now) > 0) signsDirty = true;
        }

        // One bounded chunk of read-through per call: at most four images or 4 MB.
        public bool DrainSigns()
        {
            if (!Active || SignGame == null || signBook.PendingCount == 0) return false;
            Stopwatch sw = Stopwatch.StartNew();
            int n = 0;
            long bytes = 0;
            // Bytes are added after each read, so the last read may push the total past
            // BytesPerDrain, and with work pending at least one read happens.
            while (n < SignLimits.ReadsPerDrain && bytes < SignLimits.BytesPerDrain)
            {
                SignEntry entry = signBook.NextPending();
                if (entry == null) break;
                ReadThrough(entry);
                n++;
                bytes += entry.bytes;
            }
            // The time spent on this chunk is kept in the stats.
            signBook.Stats.LastDrainMs = sw.Elapsed.TotalMilliseconds;
            // True tells the caller more reads remain for a later call.
            return signBook.PendingCount > 0;
        }

        void ReadThrough(SignEntry entry)
        {
            byte[] data = null;
            // A read that throws is treated like a read that returned nothing.
            try { data = SignGame.ReadImage(entry.EntityKey, entry.crc, entry.face, entry.fileType); }
            catch (Exception e) { host.Warn("Signs: read-through threw: " + e.Message); }
            // The result, null included, always goes to ApplyRead and marks the index dirty.
            signBook.ApplyRead(entry, data);
            signsDirty = true;
        }

        // images [limit] [after] | image id [offset] | clear id
        string SignCommand(string sub, string[] args, long now)
        {
            if (sub == "images")
            {
                // Page size defaults to SignLimits.PageDefault and is capped at
                // SignLimits.PageMax.
                int limit = IntArg(Arg(args, 0), "limit", SignLimits.PageDefault, 1, SignLimits.PageMax);
                // With no after argument the cursor is int.MaxValue, so listing starts at the
                // newest record.
                int after = IntArg(Arg(args, 1), "after", int.MaxValue, 1, int.MaxValue);
                IList<SignEntry> records = signBook.Records;
                List<SignRecordDto> items = new List<SignRecordDto>();
                // Records are walked from the end backwards, and ids at or above the cursor are
                // skipped, so the listing treats later positions as newer ids.
                int i = records.Count - 1;
                while (i >= 0 && records[i].id >= after) i--;
                while (i >= 0 && items.Count < limit) { items.Add(records[i].ToWire()); i--; }
                // The cursor only names a record THIS listing actually returned, and is null when nothing older is left.
                int? next = items.Count > 0 && i >= 0 ? (int?)items[items.Count - 1].id : null;
                // Example: ids 1 to 10 with limit 3 return 10, 9 and 8 with next 8; passing
                // after=8 then returns 7, 6 and 5.
                return EvlatiaJson.Write(new SignListDto { signs = items, total = records.Count, next = next, imageBytes = signBook.TotalBytes });
            }

            // Omitted offset means the first chunk.
            if (sub == "image")
            {
                // The sign id is required and must be at least 1.
                int id = IntArg(RequiredArg(args, 0, "sign id"), "sign id", 0, 1, int.MaxValue);
                int offset = IntArg(Arg(args, 1), "offset", 0, 0, 100000);
                SignEntry entry = signBook.Find(id);
                if (entry == null) throw new CommandError("bad_request", "No sign image with id " + id);
                // An image state of "shown" is reported as "missing" in this message.
                if (entry.Data == null) throw new CommandError("bad_request", "That sign has no image (it was never painted, the game did not serve it, or it is too large to store): " +
                    (entry.image == "shown" ? "missing" : entry.image));
                // This is a ceiling division with a floor of one chunk: with chunk size C, a
                // length of 2.5·C gives 3 chunks.
                int chunks = Math.Max(1, (entry.Data.Length + SignImageChunkBytes - 1) / SignImageChunkBytes);
                if (offset >= chunks) throw new CommandError("invalid", "Offset " + offset + " is beyond the image's chunk count of " + chunks);
                int start = offset * SignImageChunkBytes;
                // Only the last chunk can be shorter, holding whatever remains after the full
                // chunks.
                int take = Math.Min(SignImageChunkBytes, entry.Data.Length - start);
                return EvlatiaJson.Write(new
                {
                    id = entry.id,
                    offset,
                    chunks,
                    contentType = entry.contentType,
                    totalBytes = entry.Data.Length,
                    crc = entry.crc,
                    data = B64Url.Encode(Bytes.Slice(entry.Data, start, take))
                });
            }

            // Unknown subcommands throw here, unlike the raid and economy handlers, which return
            // null.
            if (sub != "clear") throw new CommandError("invalid", "Unknown subcommand: " + sub);

            int cid = IntArg(RequiredArg(args, 0, "sign id"), "sign id", 0, 1, int.MaxValue);
            SignEntry found = signBook.Find(cid);
            if (found == null) throw new CommandError("bad_request", "No sign image with id " + cid);
            // Only active records can be cleared; the error names their current state.
            if (found.state != "active") throw new CommandError("bad_request", "Sign " + cid + " is already " + found.state);
            if (SignGame == null) throw new CommandError("busy", "Oxide is not ready to touch signs yet.");

            // Clearing validates against the live sign: only a face that still shows the recorded image is cleared.
            long live = SignGame.CurrentCrc(found.EntityKey, found.face);
            // The entities are not ready yet, so the command reports busy and nothing is changed.
            if (live == -2) throw new CommandError("busy", "Entity system not ready.");
            if (live == -1)
            {
                // A vanished sign is recorded as killed, and the index is dirtied before the error
                // is thrown.
                signBook.EntityKilled(found.EntityKey, now);
                signsDirty = true;
                throw new CommandError("bad_request", "Sign " + cid + " no longer exists (it was destroyed).");
            }
            if (live != found.crc)
            {
                // A repainted face moves the record to "replaced" and is left untouched in the
                // game.
                signBook.SetState(found, "replaced", now);
                signsDirty = true;
                throw new CommandError("bad_request", "Sign " + cid + " was painted over since it was recorded; nothing was changed.");
            }

            // The painting is about to be destroyed: an image that was never captured is read now, before clearing.
            if (found.image == "missing") ReadThrough(found);

            // A failed ClearFace is treated like a destroyed sign.
            if (!SignGame.ClearFace(found.EntityKey, found.face))
            {
                signBook.EntityKilled(found.EntityKey, now);
                signsDirty = true;
                throw new CommandError("bad_request", "Sign " + cid + " no longer exists (it was destroyed).");
            }
            // The state changes first, then the clear time and actor are stamped on the record.
            signBook.SetState(found, "cleared", now);
            found.clearedAt = now;
            found.clearedBy = "admin";
            signsDirty = true;
            // The audit entry names the painter, the grid and both ids, so the cleared image can
            // be traced later.
            LogAudit("admin", "sign " + found.entityId + " face " + found.face + " (evlatia id " + found.id + ") painted by "
                + found.painterName + "/" + found.painterId + " grid " + found.grid + " was forgotten; prefab and position unchanged", "audit", "signs", null);
            return EvlatiaJson.Write(new { cleared = true, id = found.id, entityId = found.entityId, state = "cleared" });
        }

        // ---- Bugs --------------------------------------------------------------------------------------------------

        public BugsFile Bugs { get { return bugs; } }
        /// <summary>
        /// Null when the bug file has not been loaded yet.
        /// </summary>
        public BugSettings CurrentBugSettings { get { return bugs == null ? null : bugs.settings; } }

        void BugsLoad()
        {
            // A missing file becomes a new BugsFile through the factory.
            bugs = store.Load(DataFile.Bugs, EvlatiaJson.Read<BugsFile>, () => new BugsFile());
            // Repair runs before indexing, so the index is built from the repaired records.
            bugs.Repair();
            // Clearing first lets a reload rebuild the index without duplicate rows.
            bugIndex.Clear();
            foreach (BugRecord record in bugs.reports) IndexAdd(record);
        }

        void IndexAdd(BugRecord record)
        {
            List<BugRecord> rows;
            // A player's list is created on their first report.
            if (!bugIndex.TryGetValue(record.steamId, out rows)) bugIndex[record.steamId] = rows = new List<BugRecord>();
            rows.Add(record);
        }

        void IndexRemove(BugRecord record)
        {
            List<BugRecord> rows;
            if (!bugIndex.TryGetValue(record.steamId, out rows)) return;
            rows.Remove(record);
            // Empty lists are dropped, so the index keys only players who have reports.
            if (rows.Count == 0) bugIndex.Remove(record.steamId);
        }

        // Every mutation of a bug record goes through here, so the cached serialization never outlives the record.
        void BugTouch(BugRecord record, long now)
        {
            // Dropping the cache makes the next BugFeed serialize this record again.
            record.Cached = null;
            // updatedAt never moves backwards, even if now is earlier than the stored time.
            record.updatedAt = Math.Max(record.updatedAt, now);
            // Every touch saves the bug file.
            Save(DataFile.Bugs);
        }

        // Wire image of the whole report table, built from each record's cached serialization (see BugRecord.Cached).
        // The returned function joins the head and the record objects into one document.
        Func<string> BugFeed()
        {
            // Records without a cache are serialized now; the closure later only joins strings
            // already built.
            string[] parts = new string[bugs.reports.Count];
            for (int i = 0; i < parts.Length; i++)
            {
                BugRecord record = bugs.reports[i];
                if (record.Cached == null) record.Cached = EvlatiaJson.Write(record);
                parts[i] = record.Cached;
            }
            string head = "{\"nextId\":" + bugs.nextId.ToString(CultureInfo.InvariantCulture) +
                ",\"reportBugImported\":" + (bugs.reportBugImported ? "true" : "false") +
                ",\"settings\":" + EvlatiaJson.Write(bugs.settings) + ",\"reports\":";
            // The closure captures the head and parts array built now, so changes made after
            // BugFeed returns do not show in its output.
            return () => head + "[" + string.Join(",\n", parts) + "]}";
        }

        BugRecord BugById(int id)
        {
            // The binary search requires reports to be sorted by ascending id; it returns null
            // when the id is absent.
            List<BugRecord> rows = bugs.reports;
            int lo = 0, hi = rows.Count - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1, midId = rows[mid].id;
                if (midId == id) return rows[mid];
                if (midId < id) lo = mid + 1;
                else hi = mid - 1;
            }
            return null;
        }

        BugMessage ThreadAdd(BugRecord record, string by, string who, string text, long now)
        {
            // The message takes the record's current nextMsg and advances it; the sender name is
            // clipped to BugLimits.WhoMax.
            BugMessage msg = new BugMessage { id = record.nextMsg++, at = now, @from = by, who = EvlatiaText.Clip(who ?? String.Empty, BugLimits.WhoMax), text = text };
            // Messages from the inquirer start as undelivered.
            if (by == "inquirer") msg.delivered = false;
            record.thread.Add(msg);
            while (record.thread.Count > BugLimits.MaxMessages) record.thread.RemoveAt(1);
            // Touching clears the cached serialization and saves the file along with the new
            // message.
            BugTouch(record, now);
            return msg;
        }

        /// <summary>
        /// Clips a name to 160 characters, treating null as empty.
        /// </summary>
        static string ThreadWhoClip(string name) { return EvlatiaText.Clip(name ?? String.Empty, 160); }
    }
}
