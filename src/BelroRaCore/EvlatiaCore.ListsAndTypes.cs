/*
 * Holds the command-name tables, the regexes that parse shop, raids and economy text, small
 * helpers that pass work, time and logging through the host, the two world commands, and the data
 * types that are stored or serialized. The world commands accept no arguments, read the game
 * through WorldGame, and turn a failed or empty read into a CommandError before writing JSON with
 * EvlatiaJson. ChatHistoryBook keeps a fixed-size ring of chat lines per player and evicts the
 * player least recently written to. The Repair methods normalise loaded data in place, and
 * ShopFile.Repair reports whether it changed anything.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;

namespace Oxide.Plugins.BelroRaCore
{
    public sealed partial class EvlatiaCore
    {
        /// <summary>
        /// Contains every name in BugCommandNames, StaffCommandNames and WorldCommandNames, so a
        /// name in those subsets is also found here.
        /// </summary>
        public static readonly string[] Commands =
        {
            qa.vg.Gh(), qa.vg.GI(), qa.vg.GJ(), qa.vg.Gj(), qa.vg.GM(), qa.vg.Gm(), qa.vg.Go(), qa.vg.GK(), qa.vg.Gn(),
            qa.vg.KS(), qa.vg.Ks(), qa.vg.KT(), qa.vg.Kt(), qa.vg.Gk(), qa.vg.GQ(), qa.vg.GP(), qa.vg.Gq(),
            qa.vg.GR(), qa.vg.Gr(), qa.vg.GT(), qa.vg.Gi(), qa.vg.GN(), qa.vg.GL(), qa.vg.Gt(), qa.vg.GO(),
            qa.vg.GU(), qa.vg.Gu(), qa.vg.GV(), qa.vg.GS(), qa.vg.Gp(), qa.vg.Gw(), qa.vg.Gv(), qa.vg.hP(),
            qa.vg.hp(), qa.vg.hQ(), qa.vg.hq(), qa.vg.hR(), qa.vg.Ip(), qa.vg.IQ(), qa.vg.Iq(), qa.vg.ia(),
            qa.vg.iB(), qa.vg.ib(), qa.vg.@if(), qa.vg.iG(), qa.vg.ig(), qa.vg.iQ(), qa.vg.iq(), qa.vg.iR(),
            qa.vg.jf(), qa.vg.jg(), qa.vg.jH(), qa.vg.jG(), qa.vg.jh(), qa.vg.jJ(), qa.vg.ji(), qa.vg.jI(), qa.vg.jj(),
            qa.vg.KI(), qa.vg.Ki(), qa.vg.KO(), qa.vg.Ko(),
            qa.vg.KU(), qa.vg.Ku(), qa.vg.KV(), qa.vg.Kv(), qa.vg.KW(), qa.vg.Kw()
        };
        public static readonly string[] DeviceCommands =
        {
            "evlatia.relay.pair","evlatia.relay.unpair","evlatia.relay.device.list","evlatia.relay.device.setRole","evlatia.relay.device.revoke","evlatia.relay.device.approve"
        };
        public static readonly string[] DebugCommands = { "reset-connection", "reconnect", "net-stats" };
        /// <summary>
        /// Matches "-name" or "-name=value". The name starts with a letter and is at most 49
        /// characters. The value group takes everything after the first '=', so "-limit=5" gives
        /// name "limit" and value "5", and "-a=" gives an empty value. "--x" fails because the
        /// second character must be a letter.
        /// </summary>
        private static readonly Regex FlagPattern = new Regex(@"^-([A-Za-z][A-Za-z0-9_-]{0,48})(?:=(.*))?$");
        private static readonly string[] ConfigKeys =
        {
            "push","quietHours","keywords","thresholds","replyToReporter","vapidSubject","steamApiKey","relay"
        };
        public static readonly string[] ReportKinds =
        {
            "player_report","support","question","bug","suggestion","ban_appeal","unban_appeal","other"
        };
        /// <summary>
        /// Always matches, possibly with an empty match. It takes any run of bracketed tags and the
        /// spaces after them, so for "[12:00] [Shop] Bob bought" the match is "[12:00] [Shop] ".
        /// </summary>
        private static readonly Regex ShopPrefix = new Regex(@"^(?:\[[^\]]+\]\s*)*");
        /// <summary>
        /// The item may be written as "x3 Name" or "Name x3". Both forms share the count and item
        /// groups, so only one of them ever matches. The groups carry the names ParseShopLine reads.
        /// </summary>
        private static readonly Regex ShopTrade = new Regex(@"^(?<" + qa.vg.Fd() + @">.+?)\s+(?:bought|purchased)\s+(?:(?:x(?<" + qa.vg.dt() + @">\d+)\s+(?<" + qa.vg.IM() + @">.+?))|(?<" + qa.vg.IM() + @">.+?)(?:\s+x(?<" + qa.vg.dt() + @">\d+))?)\s+(?:for|from|sold by)\s+(?<" + qa.vg.IG() + @">.+?)\s+for\s+(?<" + qa.vg.Ig() + @">.+)$");
        /// <summary>
        /// Handles failed purchases. Unlike ShopTrade, only "from" separates the item from the
        /// seller. For "Bob tried to buy Wood x10 from Ann for $50", buyer is Bob, item is Wood,
        /// count is 10, seller is Ann and price is "$50".
        /// </summary>
        private static readonly Regex ShopTradeLoose = new Regex(@"^(?<buyer>.+?)\s+(?:tried to buy|attempted to buy)\s+(?:(?:x(?<count>\d+)\s+(?<item>.+?))|(?<item>.+?)(?:\s+x(?<count>\d+))?)\s+from\s+(?<seller>.+?)\s+for\s+(?<price>.+)$");
        /// <summary>
        /// Requires a leading '$'. "$1,250.50 Scrap" gives amount "1,250.50" and currency "Scrap".
        /// Separators stay in the amount text.
        /// </summary>
        private static readonly Regex ShopLoosePrice = new Regex(@"^\$(?<amount>[0-9][0-9.,]*)(?:\s+(?<currency>.+))?$");
        /// <summary>
        /// The second alternative also matches an empty string, so every input matches. "x3 Rifle"
        /// and "Rifle x3" both give name "Rifle" and count "3". An empty input matches with the
        /// name group unset.
        /// </summary>
        private static readonly Regex ShopItemPart = new Regex(@"^(?:x(?<count>\d+)\s+)?(?<name>.+?)(?:\s+x(?<count>\d+))?$|^(?<name>.+)?$");
        /// <summary>
        /// The trailing count is required here, so "Rifle x3" matches and plain "Rifle" does not.
        /// </summary>
        private static readonly Regex ShopPluginPart = new Regex(@"^(?<name>.+?)\s+x(?<count>\d+)$");
        /// <summary>
        /// Both buyer and seller ids must be exactly 17 digits. A free trade matches without the
        /// amount and currency groups. It is tried on the text after ShopPrefix, so a leading
        /// "[stamp]" is already gone.
        /// </summary>
        private static readonly Regex ShopTransferLine = new Regex(@"^(?<" + qa.vg.Fd() + @">.+?)\s+\((?<" + qa.vg.gc() + @">\d{17})\)\s+(?<action>purchased|cancelled|failed)(?:\s+(?<count>\d+)x?)?\s+(?<item>.+?)\s+\((?<itemId>\d+)\)(?:\s+from\s+(?<" + qa.vg.IF() + @">.+?)\s+\((?<" + qa.vg.IE() + @">\d{17})\))?\s+for\s+(?:(?<" + qa.vg.If() + @">[0-9][0-9.,]*)\s+(?<currency>[^,]+)|(?:free|for\s+free))");
        /// <summary>
        /// Case-insensitive. The name must begin with one of the listed words and end in .log,
        /// .ndjson or .txt. "Trade-history.ndjson" matches, but "myshop.log" does not.
        /// </summary>
        private static readonly Regex ShopLogFile = new Regex(@"^(?:shop|trade|buy|purchase|transaction)[\w.-]*\.(?:log|ndjson|txt)$", RegexOptions.IgnoreCase);
        // The version group is the one ReadPluginVersion reads.
        private static readonly Regex ShopInfo = new Regex(@"^info-(?<version>(?<id>\d+)-(?<start>\d+)-(?<end>\d+))$");
        private static readonly ConcurrentDictionary<string, string> shopInfoCache = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Checks only the digit counts and separators, not the ranges, so a month of 13 or an hour
        /// of 99 still matches.
        /// </summary>
        private static readonly Regex ShopStamp = new Regex(@"^(?<year>\d{4})\.(?<month>\d{2})\.(?<day>\d{2})_(?<hour>\d{2})-(?<minute>\d{2})-(?<second>\d{2})$");
        /// <summary>
        /// Anchored, with single spaces, so "Raids limit 2/5" gives used 2 and limit 5. Any extra
        /// text fails.
        /// </summary>
        private static readonly Regex RaidsInfo = new Regex(@"^Raids limit (?<used>\d+)/(?<limit>\d+)$");
        /// <summary>
        /// Accepts an optional minus sign and an optional decimal part. "-12.5" matches, while
        /// "+4", "1e3" and "1,000" do not.
        /// </summary>
        private static readonly Regex EconomyInfo = new Regex(@"^(?<balance>-?\d+(?:\.\d+)?)$");

        public static readonly string[] BugCommandNames =
        {
            qa.vg.jf(), qa.vg.jg(), qa.vg.jH(), qa.vg.jG(), qa.vg.jh(), qa.vg.jJ(), qa.vg.ji(), qa.vg.jj()
        };

        private static readonly string[] BugConfigKeys =
        {
            qa.vg.Hg(), qa.vg.Kb(), qa.vg.kg(), qa.vg.kH(), qa.vg.kh(), qa.vg.kI(),
            qa.vg.ki(), qa.vg.kJ(), qa.vg.kj(), qa.vg.Ka(), qa.vg.jz(), qa.vg.KA()
        };

        public static readonly string[] StaffCommandNames = { qa.vg.KI(), qa.vg.Ki() };

        /// <summary>
        /// These are exactly the two names that WorldCommand recognises.
        /// </summary>
        public static readonly string[] WorldCommandNames = { qa.vg.KO(), qa.vg.Ko() };

        /// <summary>
        /// Does the same as EnqueueForGameThread. The work is only queued on mainQueue and is not
        /// run by this call.
        /// </summary>
        private void PostToGameThread(System.Action work)
        {
            mainQueue.Enqueue(work);
        }

        /// <summary>
        /// Returns the same value as CurrentHostSeconds.
        /// </summary>
        private long HostNowSeconds()
        {
            return host.Now;
        }

        private void MarkAvatarsDirty()
        {
            this.MarkDirty(DataFile.Avatars);
        }

        /// <summary>
        /// The finally block clears dataBytesBusy even when TotalBytes throws, so the busy flag
        /// cannot stay set after a failed measurement. Interlocked writes keep these long values
        /// whole for readers on other threads.
        /// </summary>
        private void MeasureDataBytes()
        {
            try
            {
                Interlocked.Exchange(ref dataBytes, store.TotalBytes());
            }
            finally
            {
                Interlocked.Exchange(ref dataBytesBusy, 0);
            }
        }

        /// <summary>
        /// True when the file has never been recorded or its recorded offset differs. If files
        /// holds "a.log" at 100, then ("a.log", 100) gives false and ("a.log", 120) gives true.
        /// </summary>
        private bool ShopFileNeedsScan(KeyValuePair<string, long> fileOffset)
        {
            long recordedOffset;
            return !shop.files.TryGetValue(fileOffset.Key, out recordedOffset) || recordedOffset != fileOffset.Value;
        }

        /// <summary>
        /// Clamped at zero. With a limit of 3, a bonus of 1 and 5 used, 3+1-5 = -1, so the result
        /// is 0.
        /// </summary>
        private int RaidsRemaining(KeyValuePair<string, RaidsPlayer> player)
        {
            return Math.Max(0, raids.limit + player.Value.bonus - player.Value.used);
        }

        private object RaidsPlayerViewOf(KeyValuePair<string, RaidsPlayer> player)
        {
            return this.RaidsPlayerView(player.Key, player.Value, 0d, false);
        }

        private object BalanceViewOf(KeyValuePair<string, double> balance)
        {
            return this.BalanceView(balance.Key, balance.Value);
        }

        /// <summary>
        /// Returns null when the command is neither world name. Any argument at all makes a
        /// recognised command throw instead of being ignored.
        /// </summary>
        private string WorldCommand(string command, string[] args, long now)
        {
            if (command == qa.vg.KO())
            {
                if (args.Length != 0)
                {
                    throw new CommandError(qa.vg.Bi(), qa.vg.KP());
                }
                return this.WorldSnapshotJson(now);
            }
            if (command == qa.vg.Ko())
            {
                if (args.Length != 0)
                {
                    throw new CommandError(qa.vg.Bi(), qa.vg.Kp());
                }
                return this.WorldEventsJson(now);
            }
            return null;
        }

        private long CurrentHostSeconds()
        {
            return this.host.Now;
        }

        private void EnqueueForGameThread(Action work)
        {
            this.mainQueue.Enqueue(work);
        }

        private void WarnThroughHost(string message)
        {
            this.host.Warn(message);
        }

        private void LogThroughHost(string message)
        {
            this.host.Log(message);
        }

        /// <summary>
        /// Midpoints round away from zero rather than to even. 0.25 at 1 digit gives 0.3 rather
        /// than 0.2, and 2.5 at 0 digits gives 3.
        /// </summary>
        private static double RoundAwayFromZero(double value, int digits)
        {
            return Math.Round(value, digits, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Reports a world snapshot at time now. A missing world or a size of 0 or less is an error
        /// rather than an empty result. The clock object is included only when the game reports one
        /// with a finite hour; otherwise it is written as null.
        /// </summary>
        private string WorldSnapshotJson(long now)
        {
            WorldNow world = null;
            // A null WorldGame leaves world null, which is then reported by the same error as a
            // bad size.
            if (WorldGame != null)
            {
                try
                {
                    world = WorldGame.ReadWorldNow();
                }
                catch (Exception ex)
                {
                    // Only the first 160 characters of the exception message go into the error
                    // text.
                    throw new CommandError(qa.vg.aS(), qa.vg.KQ() + EvlatiaText.Clip(ex.Message, 160));
                }
            }
            if (world == null || world.size <= 0)
            {
                throw new CommandError(qa.vg.Kq(), qa.vg.KR());
            }
            object clock = null;
            if (world.hasClock && !double.IsNaN(world.hour) && !double.IsInfinity(world.hour))
            {
                clock = new
                {
                    hour = RoundAwayFromZero(world.hour, 3),
                    sunrise = RoundAwayFromZero(world.sunrise, 3),
                    sunset = RoundAwayFromZero(world.sunset, 3),
                    is_day = world.isDay,
                    day_length_min = RoundAwayFromZero(world.dayLengthMin, 2),
                    sunrise_in = WorldClockMath.SecondsUntil(world.hour, world.sunrise, world.dayLengthMin, world.progress, world.curve),
                    sunset_in = WorldClockMath.SecondsUntil(world.hour, world.sunset, world.dayLengthMin, world.progress, world.curve)
                };
            }
            // A null map becomes an empty string clipped to 128 characters. A savedAt or ramMb of
            // 0 or less is written as null rather than 0.
            return EvlatiaJson.Write(new
            {
                t = now,
                map = EvlatiaText.Clip(world.map ?? string.Empty, 128),
                seed = world.seed,
                size = world.size,
                frozen_at = world.savedAt > 0 ? (long?)world.savedAt : null,
                ram_mb = world.ramMb > 0 ? (long?)world.ramMb : null,
                clock = clock
            });
        }

        private string WorldEventsJson(long now)
        {
            // The size comes from Map, not from WorldGame, and it is checked before the game is
            // asked for events.
            double worldSize = Map.WorldSize();
            if ((WorldGame == null || worldSize <= 0.0))
            {
                throw new CommandError(qa.vg.Kq(), qa.vg.KR());
            }
            List<MapEventItem> gameEvents;
            int reportedCount;
            try
            {
                // At most 64 events are requested. A null list is treated as empty, so the output
                // is then an empty array.
                gameEvents = WorldGame.ReadEvents(64, out reportedCount) ?? new List<MapEventItem>();
            }
            catch (Exception ex)
            {
                throw new CommandError(qa.vg.aS(), qa.vg.Kr() + EvlatiaText.Clip(ex.Message, 160));
            }
            // Drops null items, items with no kind, and items whose x or z is NaN or infinite.
            // Take(64) still caps the output if the game returns more than it was asked for.
            List<MapEventDto> shownEvents = (from item in gameEvents
                                       where item != null && item.kind != null && item.kind.Length > 0 && !double.IsNaN(item.x) && !double.IsNaN(item.z) && !double.IsInfinity(item.x) && !double.IsInfinity(item.z)
                                       select new MapEventDto
                                       {
                                           k = item.kind,
                                           x = RoundAwayFromZero(item.x, 1),
                                           z = RoundAwayFromZero(item.z, 1),
                                           g = MapGrid.Label(item.x, item.z, worldSize),
                                           st = item.state
                                       }).Take(64).ToList();
            // truncated compares the reported count with the list as returned, before filtering.
            // If the game reports 80 and returns 64, it is true, but items dropped by the filter
            // never set it. world_size is cast to long, dropping any fraction.
            return EvlatiaJson.Write(new
            {
                t = now,
                world_size = (long)worldSize,
                events = shownEvents,
                truncated = reportedCount > gameEvents.Count
            });
        }

        private void DeleteSignImage(int id)
        {
            signDisk.Delete(signDir, id);
        }

        private KeyValuePair<int, string> SignImageFileOf(SignEntry entry)
        {
            // Uses an invariant culture so the id digits do not depend on locale. Ext is appended
            // directly, so id 42 with ".png" gives signDir/42.png.
            return new KeyValuePair<int, string>(entry.id, Path.Combine(signDir, entry.id.ToString(CultureInfo.InvariantCulture) + entry.Ext));
        }

        private BugSummaryDto SummaryOf(BugRecord record)
        {
            return Summary(record, null);
        }

        /// <summary>
        /// Building is true while neither Blob nor Error is set. Both fields are volatile, so a
        /// result stored on one thread is seen by readers on another.
        /// </summary>
        private sealed class ReadTask
        {
            public string Id;
            public volatile byte[] Blob;
            public volatile string Error;
            public long At;
            public bool Building
            {
                get { return Blob == null && Error == null; }
            }
        }

        public sealed class ChatModFile
        {
            public int v = 1;
            public List<ChatMute> mutes = new List<ChatMute>();

            /// <summary>
            /// Invalid ids are removed first, then duplicates, keeping the first mute for each
            /// steamId. Null text fields become empty strings. The cap removes from the front,
            /// keeping the last 5000 in list order.
            /// </summary>
            public void Repair()
            {
                if (mutes == null)
                {
                    mutes = new List<ChatMute>();
                }
                mutes.RemoveAll(m => m == null || !EvlatiaText.IsSteamId64(m.steamId));
                HashSet<string> seen = new HashSet<string>();
                mutes.RemoveAll(m => !seen.Add(m.steamId));
                foreach (ChatMute m in mutes)
                {
                    if (m.name == null)
                    {
                        m.name = string.Empty;
                    }
                    if (m.reason == null)
                    {
                        m.reason = string.Empty;
                    }
                    if (m.by == null)
                    {
                        m.by = string.Empty;
                    }
                }
                if (mutes.Count > 5000)
                {
                    mutes.RemoveRange(0, mutes.Count - 5000);
                }
            }
        }

        public sealed class ChatMute
        {
            public string steamId;
            public string name;
            public string reason;
            public string by;
            public long ts;
            /// <summary>
            /// Written as null even when the serializer settings omit nulls, so the key is always
            /// present.
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Include)] public long? expiresAt;
            public bool native;
        }

        public sealed class ChatLine { public long ts; public int channel; public string message; public string action; }

        public sealed class MutedData
        {
            public string userId;
            public string name;
            public string reason;
            public string by;
            [JsonProperty(NullValueHandling = NullValueHandling.Include)] public long? expiresAt;
            public string change;
        }

        /// <summary>
        /// index finds a player's node in order, and order holds the most recently written player
        /// at the front. heads holds the next slot to write in each player's ring.
        /// </summary>
        public sealed class ChatHistoryBook
        {
            private readonly int perPlayer;
            private readonly int maxPlayers;
            private readonly Dictionary<string, LinkedListNode<KeyValuePair<string, ChatLine[]>>> index = new Dictionary<string, LinkedListNode<KeyValuePair<string, ChatLine[]>>>();
            private readonly Dictionary<string, int> heads = new Dictionary<string, int>();
            private readonly LinkedList<KeyValuePair<string, ChatLine[]>> order = new LinkedList<KeyValuePair<string, ChatLine[]>>();

            public ChatHistoryBook(int perPlayer, int maxPlayers)
            {
                this.perPlayer = perPlayer;
                this.maxPlayers = maxPlayers;
            }

            public int Players
            {
                get { return index.Count; }
            }

            public void Add(string id, ChatLine line)
            {
                LinkedListNode<KeyValuePair<string, ChatLine[]>> node;
                if (index.TryGetValue(id, out node))
                {
                    order.Remove(node);
                }
                else
                {
                    // A new player gets an empty ring of perPlayer slots with writing starting at
                    // slot 0.
                    node = new LinkedListNode<KeyValuePair<string, ChatLine[]>>(new KeyValuePair<string, ChatLine[]>(id, new ChatLine[perPlayer]));
                    index[id] = node;
                    heads[id] = 0;
                    // Runs before the new node is added to order, so eviction removes only older
                    // players. With maxPlayers 2 and A then B stored, adding C evicts A.
                    while (index.Count > maxPlayers)
                    {
                        string oldest = order.Last.Value.Key;
                        order.RemoveLast();
                        index.Remove(oldest);
                        heads.Remove(oldest);
                    }
                }
                order.AddFirst(node);
                int head = heads[id];
                node.Value.Value[head] = line;
                // Wraps the write position, so once the ring is full the oldest line is
                // overwritten. With perPlayer 3, head 2 becomes 0.
                heads[id] = (head + 1) % perPlayer;
            }

            public List<ChatLine> Get(string id, int limit)
            {
                List<ChatLine> result = new List<ChatLine>();
                LinkedListNode<KeyValuePair<string, ChatLine[]>> node;
                if (!index.TryGetValue(id, out node))
                {
                    return result;
                }
                ChatLine[] ring = node.Value.Value;
                int head = heads[id];
                for (int back = 1; back <= perPlayer && result.Count < limit; back++)
                {
                    ChatLine line = ring[(head - back + perPlayer) % perPlayer];
                    if (line == null)
                    {
                        break;
                    }
                    result.Add(line);
                }
                return result;
            }
        }

        public sealed class ShopScan
        {
            public string version;
            public Dictionary<string, long> offsets = new Dictionary<string, long>();
            public List<KeyValuePair<long, string>> lines = new List<KeyValuePair<long, string>>();
        }

        public sealed class ShopFile
        {
            public string version;
            public int v = 2;
            public List<ShopEntry> entries = new List<ShopEntry>();
            public Dictionary<string, long> files = new Dictionary<string, long>();

            /// <summary>
            /// Bad entries are first set to null and then removed in one pass. An entry from before
            /// version 2, or one with no item outside the excluded kind, is rebuilt by
            /// ParseShopLine, using the core's ItemName when a core is given. A null result from
            /// that reparse is removed as well.
            /// </summary>
            public bool Repair(EvlatiaCore core)
            {
                if (entries == null)
                {
                    entries = new List<ShopEntry>();
                }
                if (files == null)
                {
                    files = new Dictionary<string, long>();
                }
                int before = entries.Count;
                bool reparsed = false;
                for (int i = 0; i < entries.Count; i++)
                {
                    ShopEntry entry = entries[i];
                    if (entry == null || !EvlatiaText.IsSteamId64(entry.steamId) || string.IsNullOrEmpty(entry.text))
                    {
                        entries[i] = null;
                    }
                    else if (this.v < 2 || (entry.item == null && entry.kind != qa.vg.Ie()))
                    {
                        entries[i] = ParseShopLine(entry.text, entry.at, core != null ? core.ItemName : null);
                        reparsed = true;
                    }
                }
                entries.RemoveAll(e => e == null);
                // Removes from the front, keeping the last 5000 entries in list order.
                if (entries.Count > 5000)
                {
                    entries.RemoveRange(0, entries.Count - 5000);
                }
                // Reports a change when anything was reparsed, the count dropped, or the stored
                // version was not 2. The version is then set to 2 so the next load skips the
                // version-based reparse.
                bool changed = reparsed || entries.Count != before || this.v != 2;
                this.v = 2;
                return changed;
            }
        }

        public sealed class ShopItemInfo
        {
            public string type;
            public long id;
            public string title;
            public string shortName;
            public string skin;
            public long amount;
            public int count = 1;
        }

        public sealed class ShopEntry
        {
            public long at;
            public string steamId;
            public string kind;
            public string text;
            public string playerName;
            public string other;
            public string otherName;
            public string price;
            public ShopItemInfo item;
        }

        public sealed class ShopEntryView
        {
            public long at;
            public string steamId;
            public string kind;
            public string text;
            /// <summary>
            /// The name key is written even when it is null.
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Include)] public string name;
            public string other;
            public string otherName;
            public string price;
            public ShopItemInfo item;
        }

        public sealed class RaidsSnapshot
        {
            public string version;
            public int limit;
            public long? lastResetAt;
            public long updatedAt;
            public List<string> resetTimes = new List<string>();
            public Dictionary<string, RaidsPlayer> players = new Dictionary<string, RaidsPlayer>();
        }

        public sealed class RaidsPlayer
        {
            public int used;
            public int bonus;
            public List<RaidsLog> log = new List<RaidsLog>();
        }

        public sealed class RaidsLog
        {
            public long? at;
            public double x;
            public double z;
        }

        public sealed class EconomySnapshot
        {
            public string version;
            public double startingBalance;
            public long updatedAt;
            public Dictionary<string, double> balances = new Dictionary<string, double>();
        }
    }
}
