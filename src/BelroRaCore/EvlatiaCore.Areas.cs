using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Oxide.Plugins.BelroRaCore
{
    // Per-area state of the core (bugs, chat moderation, shop/raids/economy, signs, map, sessions)
    // and the small members the area code calls under names of its own.
    public sealed partial class EvlatiaCore
    {
        // ---- Bugs --------------------------------------------------------------------------------------------------

        private BugsFile bugs;
        // Reports per SteamID; rebuilt by BugsLoad, kept in step by IndexAdd/IndexRemove.
        private readonly Dictionary<string, List<BugRecord>> bugIndex = new Dictionary<string, List<BugRecord>>();
        private readonly Dictionary<string, long> bugLastSubmit = new Dictionary<string, long>();
        private readonly Dictionary<string, long> bugLastReply = new Dictionary<string, long>();
        private readonly Dictionary<string, long> lastBugPush = new Dictionary<string, long>();
        private readonly Dictionary<string, Queue<long>> bugPlayerMessages = new Dictionary<string, Queue<long>>();
        private readonly Queue<long> bugRecent = new Queue<long>();
        // Filled from webhook worker threads, drained by PruneBugState on the game thread.
        private readonly ConcurrentQueue<string> bugWebhookErrors = new ConcurrentQueue<string>();
        private long bugWebhookWarnAt, bugNextPruneAt;
        private int bugWebhooksInFlight, bugImportBusy;

        // BugsFile.Repair keeps only the BugMessageKind senders, so these must be the same strings.
        private const string BugFromPlayer = BugMessageKind.Player;
        private static readonly string BugFromServer = BugMessageKind.Admin;

        private string Preview(string text) { return ThreadWhoClip(text); }
        private void AddToBugIndex(BugRecord record) { IndexAdd(record); }
        private static void Prune(Dictionary<string, long> map, long now, long age) { PruneTimestamps(map, now, age); }
        private BugMessage AddMessage(BugRecord record, string from, string who, string text, long now) { return ThreadAdd(record, from, who, text, now); }
        private BugRecord FindBug(int id) { return BugById(id); }
        private static int ParseBugId(string text) { return ParseNumericId(text); }
        private BugConfigDto BugsConfigView() { return BugConfigDto(); }
        private void LogCommand(string line) { AuditUnlessRelayed(line); }
        private void NotifyBug(BugRecord record, string change, string text) { Push(record, change, text); }
        private void FanOut(BugRecord record) { NotifyBugUi(record); }
        private string ActorName() { return Identity(); }
        private BugSummaryDto FillSummary(BugRecord record, BugSummaryDto dto) { return Summary(record, dto); }

        // Drops the timestamps at least `window` seconds old; true when none is left, so the caller can drop the queue.
        private static bool PruneWindow(Queue<long> queue, long now, long window)
        {
            while (queue.Count > 0 && now - queue.Peek() >= window) queue.Dequeue();
            return queue.Count == 0;
        }

        // The hint after a staff reply in chat, the same words BugChat shows under a report.
        private static string ReplyHint(int id)
        {
            return "Reply: /bug " + id.ToString(CultureInfo.InvariantCulture) + " <text>";
        }

        // ---- Chat moderation ---------------------------------------------------------------------------------------

        private ChatModFile chatMod;
        // 50 lines for each of the 200 most recently active players (the examples in ChatHistoryBook's comments).
        private readonly ChatHistoryBook chatHistory = new ChatHistoryBook(50, 200);
        private readonly Dictionary<string, long> muteNoticeAt = new Dictionary<string, long>();
        private long chatModNextPruneAt, chatModLastFaultAt;

        // ---- Shop / raids / economy --------------------------------------------------------------------------------

        private ShopFile shop;
        // Fed from the log thread (OnShopConsoleLine), drained by TickShop.
        private readonly ConcurrentQueue<string> shopConsole = new ConcurrentQueue<string>();
        private int shopConsoleCount, shopBusy;
        private long shopNextScanAt;
        private bool shopFound;
        private readonly Dictionary<string, long> shopSeen = new Dictionary<string, long>();
        // Null while no shop is known.
        private string shopVersion;

        // A null stamp means "nothing known before" to ReadRaids/ReadEconomy.
        private RaidsSnapshot raids;
        private int raidsBusy;
        private long raidsNextCheckAt;
        private string raidsStamp;
        private EconomySnapshot economy;
        private int economyBusy;
        private long economyNextCheckAt;
        private string economyStamp;

        // Scan cadence once the shop is found, the raids cadence (TickShop searches every 120 s until then).
        private const long ShopScanEverySec = 30;
        // How soon the first scan after the shop appears comes: below both cadences, so it is pulled forward.
        private const long ShopFirstScanDelaySec = 10;
        // Bytes read per bundle folder and scan; also the size limit for the raids and economy configs.
        private const long ShopReadPerScan = 1048576;
        // Logs untouched for a week are dropped from the stored offsets.
        private const long ShopFileMaxAgeSec = 7L * 24 * 3600;
        // A log seen for the first time is read only from its last 64 KiB, so 16 new files fit in one scan's budget.
        private const long ShopFirstReadBytes = 65536;

        // Runs on the background thread with ReadRaids' result: the result is applied on the game thread, where
        // raidsBusy is released before the unload check, as ApplyShopScan does.
        private void ApplyRaidsResult(RaidsSnapshot snap, bool unchanged, string stamp)
        {
            PostToGameThread(delegate()
            {
                Interlocked.Exchange(ref raidsBusy, 0);
                if (unloaded) return;
                raidsStamp = stamp;
                // Unchanged keeps the snapshot; otherwise null means the plugin is gone or is not the raids plugin.
                if (!unchanged) raids = snap;
            });
        }

        // Runs on the background thread; the result is applied on the game thread the same way as the raids.
        private void ReadEconomyIfChanged(string root, string stamp)
        {
            string fresh = null;
            bool unchanged = false;
            EconomySnapshot snap = null;
            // The flag is released even when the read throws.
            try { snap = ReadEconomy(root, stamp, out fresh, out unchanged); }
            finally
            {
                PostToGameThread(delegate()
                {
                    Interlocked.Exchange(ref economyBusy, 0);
                    if (unloaded) return;
                    economyStamp = fresh;
                    if (!unchanged) economy = snap;
                });
            }
        }

        // One raid for the log: its grid square, or the rounded position while the world size is unknown.
        private static string RaidsLogLine(RaidsLog raid, double worldSize)
        {
            if (double.IsNaN(raid.x) || double.IsNaN(raid.z)) return "Raid, position unknown";
            if (worldSize > 0) return "Raid at " + MapGrid.Label(raid.x, raid.z, worldSize);
            return "Raid at " + Math.Round(raid.x).ToString(CultureInfo.InvariantCulture) + ", " + Math.Round(raid.z).ToString(CultureInfo.InvariantCulture);
        }

        // ---- Signs -------------------------------------------------------------------------------------------------

        // Never null, so IsTrackedSign and the tick work before LoadSigns replaces it.
        private SignBook signBook = new SignBook();
        private readonly SignDisk signDisk = new SignDisk();
        // Null until LoadSigns; the writers check for it.
        private string signDir;
        private readonly List<int> signsToValidate = new List<int>();
        private bool signsDirty;
        private long signsWrittenAt, nextSignPruneAt;
        // The same chunk size as EvlatiaMap.ChunkBytes and SignLimits: a multiple of 3, so chunks encode without padding.
        private const int SignImageChunkBytes = EvlatiaMap.ChunkBytes;

        // ---- Map ---------------------------------------------------------------------------------------------------

        // Created on first use by the Map property.
        private EvlatiaMap map;

        // ---- Sessions / staff --------------------------------------------------------------------------------------

        private SessionLog sessions = new SessionLog();
        // True only after the session file was read; until then nothing writes it.
        private bool sessionsLoaded;
        private long sessionsWrittenAt;
        // The team page counts the last 30 days, the window the code uses elsewhere for "recent" (country cache, imported reports).
        private const long StaffWindowSec = 30L * 24 * 3600;

        // Writes the built text now; may run on a background thread, so a failure is reported on the game thread.
        private void WriteFile(string path, Func<string> build)
        {
            try { writer.WriteNow(path, build()); }
            catch (Exception e)
            {
                string message = Path.GetFileName(path) + ": " + e.Message;
                PostToGameThread(delegate() { host.Warn("write failed: " + message); });
            }
        }
    }
}
