/*
 * Turns game hooks such as chat, connects, reports, deaths, bans, plugin errors and health samples
 * into entries in an event log, and many of them also into push notifications. EmitEvent appends
 * each entry, writes it to the host as a prefixed line and forwards it to the relay; Notify then
 * drops, holds or hands the push on according to per-kind config and quiet hours. Tick does the
 * periodic work in a fixed order: it drains the main-thread queue, where push results come back,
 * samples health, releases held digests, prunes, and lets the store persist every file flagged
 * with MarkDirty. Rate-limit dictionaries keyed by player id, push.held and push.subs are shared
 * across these paths. Unload sets the unloaded flag first, so later emits and ticks do nothing
 * before the final flush.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oxide.Plugins.BelroRaCore
{
    public sealed partial class EvlatiaCore
    {
        /// <summary>
        /// Serializes the in-memory object behind one DataFile to JSON. State is built from the
        /// event log's Ceiling, and Bugs calls BugFeed() and then invokes the delegate it returns.
        /// Any value not listed, including Events and Players, reaches the default case and throws.
        /// </summary>
        private string Snapshot(DataFile file)
        {
            switch (file)
            {
                case DataFile.State: return BuildStateJson(events.Ceiling);
                case DataFile.Reports: return EvlatiaJson.Write(reports);
                case DataFile.Audit: return EvlatiaJson.Write(audit);
                case DataFile.Push: return EvlatiaJson.Write(push);
                case DataFile.Steam: return EvlatiaJson.Write(steam);
                case DataFile.Avatars: return EvlatiaJson.Write(avatars.File);
                case DataFile.ChatMod: return ChatModJson();
                case DataFile.Shop: return EvlatiaJson.Write(shop);
                case DataFile.Bugs: return BugFeed()();
                default: throw new ArgumentOutOfRangeException("file");
            }
        }

        /// <summary>
        /// Only flags the file. The write happens later, in store.Tick or store.FlushAll.
        /// </summary>
        private void MarkDirty(DataFile file) { store.MarkDirty(file); }

        /// <summary>Bytes on disk under the data directory; served from a cache kept fresh off-thread.</summary>
        private long DataDirectoryBytes(long now)
        {
            // Starts a fresh measurement only when at least 30 seconds have passed and no other
            // measurement holds the busy flag, which the CompareExchange claims by moving it from
            // 0 to 1. For example, with dataBytesAt at 65 and now at 100, 35 ≥ 30 starts one. The
            // caller always gets the cached value, which may be from an earlier run.
            if (now - dataBytesAt >= 30 && Interlocked.CompareExchange(ref dataBytesBusy, 1, 0) == 0)
            {
                // Stamped before the background run starts, so calls within the next 30 seconds
                // skip straight to the cached read.
                dataBytesAt = now;
                RunInBackground(MeasureDataBytes);
            }
            // Interlocked.Read keeps the 64-bit value from being read half-written while the
            // background measurement stores it.
            return Interlocked.Read(ref dataBytes);
        }

        #region Event log

        /// <summary>
        /// Returns the sequence number of the stored event, or 0 when the core is inactive or
        /// unloaded. Callers pass that value straight on to Notify. Heartbeats leave the Events
        /// file unflagged, so heartbeats alone never rewrite it, but State is flagged on every
        /// event.
        /// </summary>
        private long EmitEvent(string type, object data)
        {
            if (!Active || unloaded) return 0;
            StoredEvent stored = events.Append(type, host.Now, data);
            if (type != "server.heartbeat") MarkDirty(DataFile.Events);
            MarkDirty(DataFile.State);
            try
            {
                // Each event goes out as one line prefixed "Evlatia|1|" and then its JSON. A failed
                // write is only warned about, and the event stays in the log.
                string line = "Evlatia|1|" + stored.Json;
                host.WriteLine(line);
            }
            catch (Exception e)
            {
                host.Warn("event emit failed: " + e.Message);
            }
            // Relay failures are swallowed so that emitting an event never throws into the game
            // hook that called it.
            try { relay.OnEvent(stored.Json); } catch (Exception) { }
            return stored.Seq;
        }

        #endregion

        #region Lifecycle

        public void EmitHello()
        {
            EmitEvent("server.hello", new HelloData
            {
                version = EvlatiaData.ProtocolVersion,
                protocol = EvlatiaInfo.Protocol,
                framework = host.Framework ?? "oxide",
                epoch = state.epoch
            });
        }

        /// <summary>
        /// Each subsystem runs in this order, and most are wrapped so that one failure only logs a
        /// warning and the rest of the tick still runs.
        /// </summary>
        public void Tick()
        {
            if (!Active || unloaded) return;
            long now = host.Now;

            Action unit;
            int budget = 200;
            // At most 200 queued units run per tick. The budget is checked before dequeuing, so
            // any excess stays queued for the next tick.
            while (budget-- > 0 && mainQueue.TryDequeue(out unit))
            {
                try { unit(); } catch (Exception e) { host.Warn("tick unit failed: " + e.Message); }
            }
            DrainDetectedLogs(now);
            DrainSteam(now);
            PruneBugState(now);
            Expire(now);

            try { avatars.Tick(now, config.steamApiKey); }
            catch (Exception e) { host.Warn("avatar tick failed: " + e.Message); }

            // Health is sampled at most once every 5 seconds of host time.
            if (now >= nextSampleAt)
            {
                nextSampleAt = now + 5;
                SampleAndAlert(now);
            }

            TickChatMod(now);

            try { collapser.Tick(now, PushJobs); }
            catch (Exception e) { host.Warn("collapser drain failed: " + e.Message); }

            // Digests held over quiet hours are checked for release every 30 seconds.
            if (now >= nextHeldCheckAt)
            {
                nextHeldCheckAt = now + 30;
                ReleaseHeldDigests(now);
            }

            // Pruning runs once a minute. The hourly player prune sits inside it, so it only fires
            // on a minute pass at least 3600 seconds after the previous one.
            if (now >= nextPruneAt)
            {
                nextPruneAt = now + 60;
                // Each Prune returns how many entries it removed, and the matching file is flagged
                // only when something was removed.
                if (events.Prune(now) > 0) MarkDirty(DataFile.Events);
                if (steam.Prune(now) > 0) MarkDirty(DataFile.Steam);
                if (avatars.File.Prune(now) > 0) MarkDirty(DataFile.Avatars);
                if (now >= nextPlayerPruneAt)
                {
                    nextPlayerPruneAt = now + 3600;
                    if (players.Prune(now) > 0) MarkDirty(DataFile.Players);
                }
                // The prune ages match or exceed the windows that read these maps: 60 seconds for
                // auto-replies and keyword pushes, 300 seconds for report and watched pushes. A
                // missing entry counts as allowed, so pruning never changes a throttle decision.
                PruneTimestamps(lastAutoReply, now, 3600);
                PruneTimestamps(lastKeywordPush, now, 3600);
                PruneTimestamps(lastReportPush, now, 300);
                PruneTimestamps(lastWatchedPush, now, 300);
                // Drops a reporter's bucket once every timestamp in it is at least an hour old. An
                // empty queue also satisfies All and is dropped. ToList copies the matches first
                // so the dictionary can be changed inside the loop.
                foreach (KeyValuePair<string, Queue<long>> bucket
                         in reportsByReporter.Where(entry => entry.Value.All(ts => now - ts >= 3600)).ToList())
                {
                    reportsByReporter.Remove(bucket.Key);
                }
            }

            try { relay.Tick(); }
            catch (Exception e) { host.Warn("relay tick failed: " + e.Message); }

            TickRaids(now);
            TickEconomy(now);
            TickShop(now);
            TickSigns(now);
            TickMap(now);
            WriteSessionsIfDue(now);
            PruneReplyGuards(now);

            EvlatiaPerf.Mark mark = EvlatiaPerf.Begin();
            // The finally block closes the perf mark even if the store throws.
            try { store.Tick(now, SnapshotOf); }
            finally { EvlatiaPerf.End(PerfArea.TickStore, mark); }

            string failedPath;
            string message;
            // A failed write flags its path dirty again, so the store retries it on a later tick
            // instead of losing the change.
            while (writer.TryTakeError(out failedPath, out message))
            {
                store.MarkDirtyPath(failedPath);
                host.Warn("persist failed: " + message + " — will retry later");
            }
        }

        private static void PruneTimestamps(Dictionary<string, long> map, long now, long age)
        {
            if (map.Count == 0) return;
            // The keys are copied with ToList before any removal, because removing from a
            // Dictionary while enumerating it throws.
            foreach (string key in map.Where(entry => now - entry.Value >= age).Select(entry => entry.Key).ToList())
            {
                map.Remove(key);
            }
        }

        /// <summary>
        /// Always records the current world and flags State. It only emits a wipe event and
        /// notification when WorldInfo.IsWipe reports a change from the previous world.
        /// </summary>
        public void CheckWorld(WorldInfo current)
        {
            if (!Active || current == null) return;
            WorldInfo previous = state.world;
            state.world = current;
            MarkDirty(DataFile.State);
            if (!WorldInfo.IsWipe(previous, current)) return;

            long seq = EmitEvent("server.wipe", new WipeData
            {
                seed = current.seed,
                size = current.size,
                map = current.map
            });
            // With a null collapse key, Notify collapses this push on its url, "/server".
            Notify("wipe", "Map wiped",
                "New map " + (current.map ?? "oxide") + ", size " + current.size.ToString() + ", seed " + current.seed.ToString() + ".",
                "/server", seq, null, true);
        }

        /// <summary>
        /// Runs once, because the unloaded flag is set before anything else. Setting it first makes
        /// EmitEvent and Tick return early during teardown. State is flagged before StopWatchers,
        /// FlushPending and the final FlushAll, so the released reservation is part of what gets
        /// written.
        /// </summary>
        public void Unload()
        {
            if (!Active || unloaded) return;
            unloaded = true;
            try { relay.Stop(); }
            catch (Exception e) { host.Warn("relay stop failed: " + e.Message); }
            events.ReleaseReservation();
            MarkDirty(DataFile.State);
            StopWatchers();
            FlushPending();
            store.FlushAll(host.Now, SnapshotOf, true);
        }

        /// <summary>
        /// There is no unloaded check here. After Unload, EmitEvent returns 0, but the signs,
        /// sessions, store and relay are still flushed, with the store flushed in its non-final
        /// mode.
        /// </summary>
        public void HandleSave()
        {
            if (!Active) return;
            EmitEvent("server.save", new EmptyData());
            SaveSignsAndSessions(host.Now);
            store.FlushAll(host.Now, SnapshotOf, false);
            relay.Flush();
        }

        /// <summary>
        /// Emits the shutdown event and queues the "going offline" push while the core is still
        /// live. It then waits on the push worker, bounded by 3000, before Unload stops everything.
        /// </summary>
        public void HandleShutdown()
        {
            if (!Active || unloaded) return;
            long seq = EmitEvent("server.shutdown", new EmptyData());
            string serverName = host.ServerName;
            Notify(PushKinds.Down, "Server shutting down",
                (string.IsNullOrEmpty(serverName) ? "The server" : EvlatiaText.Clip(serverName, 64)) + " is going offline.",
                "/server", seq, null, true);
            // Bounded wait so that a stuck push cannot hold up the shutdown indefinitely.
            pushWorker.WaitIdle(3000);
            Unload();
        }

        #endregion

        #region Health

        /// <summary>
        /// A null sample skips both alert evaluation and the heartbeat. Because this only runs on
        /// 5-second samples, a heartbeat goes out on the first sample at least 30 seconds after the
        /// previous one.
        /// </summary>
        private void SampleAndAlert(long now)
        {
            ServerSample sample = host.GetSample();
            if (sample == null) return;

            foreach (AlertData alert in alerts.Evaluate(now, sample, config.thresholds))
            {
                RaiseAlert(alert);
            }

            if (now >= nextHeartbeatAt)
            {
                nextHeartbeatAt = now + 30;
                EmitEvent("server.heartbeat", new HeartbeatData
                {
                    fps = Math.Round(sample.fps, 1),
                    ent = sample.ent,
                    memMb = sample.memMb,
                    players = sample.players,
                    queued = sample.queued,
                    joining = sample.joining,
                    uptimeSec = sample.uptimeSec,
                    version = EvlatiaData.ProtocolVersion
                });
            }
        }

        /// <summary>
        /// Each alert becomes one event and one "health" push. The collapse key "alert:" plus the
        /// kind lets repeats of the same alert kind collapse, while different kinds stay separate.
        /// For example, an fps value of 12.34 is shown as "12.3".
        /// </summary>
        private void RaiseAlert(AlertData alert)
        {
            long seq = EmitEvent("server.alert", alert);
            string title;
            string body;
            switch (alert.kind)
            {
                case "fps":
                    title = "Low server FPS";
                    body = "FPS at " + alert.value.ToString("0.0", CultureInfo.InvariantCulture) + " for " + EvlatiaText.Duration(alert.forSec)
                           + " (threshold " + alert.threshold.ToString("0.0", CultureInfo.InvariantCulture) + ")";
                    break;
                case "memory":
                    title = "High memory use";
                    body = alert.value.ToString("0", CultureInfo.InvariantCulture) + " MB (limit "
                           + alert.threshold.ToString("0", CultureInfo.InvariantCulture) + ")";
                    break;
                case "entities":
                    title = "Entity count high";
                    body = alert.value.ToString("0", CultureInfo.InvariantCulture) + " entities (limit "
                           + alert.threshold.ToString("0", CultureInfo.InvariantCulture) + "), consider a cleanup";
                    break;
                default:
                    title = "Server alert";
                    body = alert.value.ToString("0.##", CultureInfo.InvariantCulture) + " sustained for " + EvlatiaText.Duration(alert.forSec) + ".";
                    break;
            }
            Notify("health", title, body, "/server", seq, "alert:" + alert.kind, true);
        }

        #endregion

        #region Players

        /// <summary>
        /// Returns the new report id, or 0 when the report is rejected for an inactive core, a
        /// reporter id that fails IsDigits, or the hourly limit. The limit is a sliding window per
        /// reporter. With stamps at 100 and 200 and now at 3750, the first is 3650 seconds old and
        /// is dropped, while the second (3550) still counts toward ReportsPerReporterPerHour.
        /// </summary>
        public int HandleReport(string reporterId, string reporterName, string targetId, string targetName, string subject, string message, string kind, ReportPosition at = null)
        {
            if (!Active || !EvlatiaText.IsDigits(reporterId, 20)) return 0;
            long now = host.Now;

            Queue<long> bucket;
            if (!reportsByReporter.TryGetValue(reporterId, out bucket))
            {
                reportsByReporter[reporterId] = bucket = new Queue<long>();
            }
            while (bucket.Count > 0 && now - bucket.Peek() >= 3600) bucket.Dequeue();
            if (bucket.Count >= ReportsPerReporterPerHour) return 0;
            bucket.Enqueue(now);

            ReportRecord record = new ReportRecord
            {
                id = reports.nextId++,
                ts = now,
                reporterId = reporterId,
                reporterName = EvlatiaText.Clip(reporterName, 128),
                targetId = EvlatiaText.Clip(targetId, 32),
                targetName = EvlatiaText.Clip(targetName, 128),
                subject = EvlatiaText.Clip(subject, 200),
                message = EvlatiaText.Clip(message, 1400),
                kind = EvlatiaText.Clip(kind, 32),
                at = SanitizePosition(at)
            };
            reports.reports.Add(record);
            // When over the cap, the earliest report already marked read is evicted first. If no
            // report has been read, the report at index 0, the oldest added, is evicted instead.
            while (reports.reports.Count > ReportsFile.MaxReports)
            {
                int index = reports.reports.FindIndex(r => r.read);
                reports.reports.RemoveAt(index >= 0 ? index : 0);
            }
            MarkDirty(DataFile.Reports);

            // The reporter's record is created if missing. The target is counted only if already
            // known, since Get is used rather than GetOrCreate. Players is flagged either way.
            players.GetOrCreate(reporterId).reportsFiled++;
            PlayerRecord target = EvlatiaText.IsDigits(record.targetId, 20) ? players.Get(record.targetId) : null;
            if (target != null)
            {
                target.reportsAgainst++;
                players.Changed(record.targetId);
            }
            MarkDirty(DataFile.Players);

            long seq = EmitEvent("report", new ReportData
            {
                id = record.id,
                reporterId = record.reporterId,
                reporterName = record.reporterName,
                targetId = record.targetId,
                targetName = record.targetName,
                subject = record.subject,
                message = record.message,
                kind = record.kind
            });

            // The display name falls back from targetName to targetId and then to "oxide".
            string who = record.targetName.Length > 0 ? record.targetName : record.targetId.Length > 0 ? record.targetId : "oxide";
            string what = record.subject.Length > 0 ? record.subject : record.message;
            // Allow is evaluated before Notify is entered, so it stamps the reporter's 300-second
            // window even when report pushes are disabled. While the window is closed, send is
            // false and the push is not handed to the collapser.
            Notify("report", "Report: " + who, record.reporterName + ": " + what, "/reports/" + record.id.ToString(), seq,
                record.targetId.Length > 0 ? record.targetId : who, Allow(lastReportPush, reporterId, now, 300));

            ReplyConfig reply = config.replyToReporter;
            // Auto-replies go out at most once per 60 seconds per reporter, checked directly
            // rather than through Allow.
            if (reply.enabled && !string.IsNullOrEmpty(reply.text))
            {
                long last;
                if (!lastAutoReply.TryGetValue(reporterId, out last) || now - last >= 60)
                {
                    lastAutoReply[reporterId] = now;
                    host.SendChat(reporterId, reply.text);
                }
            }
            return record.id;
        }

        /// <summary>
        /// Returns null when either coordinate is NaN or infinite, so the report is stored with no
        /// position. Otherwise each coordinate is rounded to one decimal, away from zero, so 12.25
        /// becomes 12.3 and -12.25 becomes -12.3, and g is clipped to 8 characters.
        /// </summary>
        private static ReportPosition SanitizePosition(ReportPosition at)
        {
            if (at == null || double.IsNaN(at.x) || double.IsInfinity(at.x) || double.IsNaN(at.z) || double.IsInfinity(at.z)) return null;
            return new ReportPosition
            {
                x = Math.Round(at.x, 1, MidpointRounding.AwayFromZero),
                z = Math.Round(at.z, 1, MidpointRounding.AwayFromZero),
                g = EvlatiaText.Clip(at.g ?? string.Empty, 8)
            };
        }

        public long HandleChat(string userId, string name, int channel, string message, string color = null)
        {
            if (!Active || !EvlatiaText.IsDigits(userId, 20)) return 0;
            string text = EvlatiaText.Clip(message, 1000);

            // The relay gets the clipped chat line only while it is running, before keyword
            // matching, with a default color of "#ffffff" when none is given.
            if (relay.Running)
            {
                JObject line = new JObject
                {
                    { "channel", channel },
                    { "message", text },
                    { "userId", userId },
                    { "name", name ?? string.Empty },
                    { "color", color ?? "#ffffff" },
                    { "ts", host.Now }
                };
                try { relay.OnChat(line.ToString(Formatting.None)); } catch (Exception) { }
            }

            // Returns null when no configured keyword matches, and the event is then stored with a
            // null keyword.
            string keyword = KeywordMatcher.Match(text, config.keywords);
            long seq = EmitEvent("chat", new ChatData
            {
                userId = userId,
                name = EvlatiaText.Clip(name, 128),
                channel = channel,
                message = text,
                keyword = keyword
            });

            if (keyword != null)
            {
                long now = host.Now;
                long last;
                // A keyword push goes out at most once per 60 seconds per user. Later matches
                // inside that window still emit chat events but push nothing.
                if (!lastKeywordPush.TryGetValue(userId, out last) || now - last >= 60)
                {
                    lastKeywordPush[userId] = now;
                    Notify("keyword", "Keyword \"" + keyword + "\" in chat", EvlatiaText.Clip(name, 64) + ": " + text, "/players/" + userId, seq, null, true);
                }
            }
            return seq;
        }

        /// <summary>
        /// The address is normalized and hashed with ipSalt, and only the hash is stored with the
        /// player and emitted. The watched-join push uses the guard key id plus ":join", so it is
        /// throttled separately from the leave push.
        /// </summary>
        public void HandleConnect(string id, string name, string address)
        {
            if (!Active || !EvlatiaText.IsDigits(id, 20)) return;
            long now = host.Now;
            string ip = EvlatiaText.NormalizeIp(address);
            string ipHash = IpHasher.Hash(ipSalt, ip);
            ConnectResult result = players.Connect(id, name, ipHash, now);
            TrackSession(id, now, false);
            UpdateCountryFromSteam(id, ip, now);
            MarkDirty(DataFile.Players);
            avatars.Request(id, now);
            ReapplyChatMute(id);

            long seq = EmitEvent("player.connect", new ConnectData
            {
                userId = id,
                name = EvlatiaText.Clip(name, 128),
                ipHash = ipHash,
                watched = result.Watched,
                firstTime = result.FirstTime
            });
            if (result.Watched)
            {
                Notify("watched", EvlatiaText.Clip(name, 64) + " joined", result.FirstTime ? "First visit" : "Back online",
                    "/players/" + id, seq, null, Allow(lastWatchedPush, id + ":join", now, 300));
            }
        }

        /// <summary>
        /// Performs the same player bookkeeping as HandleConnect, passing true to TrackSession, but
        /// emits no event and sends no push.
        /// </summary>
        public void MarkOnline(string id, string name, string address)
        {
            if (!Active || !EvlatiaText.IsDigits(id, 20)) return;
            string ip = EvlatiaText.NormalizeIp(address);
            players.MarkOnline(id, name, IpHasher.Hash(ipSalt, ip), host.Now);
            TrackSession(id, host.Now, true);
            UpdateCountryFromSteam(id, ip, host.Now);
            ReapplyChatMute(id);
            MarkDirty(DataFile.Players);
            avatars.Request(id, host.Now);
        }

        /// <summary>
        /// players.Disconnect returns the session length in seconds and reports through watched
        /// whether this player is on the watch list. Leave pushes use their own ":leave" key in the
        /// 300-second guard.
        /// </summary>
        public void HandleDisconnect(string id, string name, string reason)
        {
            if (!Active || !EvlatiaText.IsDigits(id, 20)) return;
            bool watched;
            long now = host.Now;
            long sessionSec = players.Disconnect(id, name, now, out watched);
            EndSession(id, now);
            MarkDirty(DataFile.Players);

            long seq = EmitEvent("player.disconnect", new DisconnectData
            {
                userId = id,
                name = EvlatiaText.Clip(name, 128),
                reason = EvlatiaText.Clip(reason, 200),
                watched = watched,
                sessionSec = sessionSec
            });
            if (watched)
            {
                Notify("watched", EvlatiaText.Clip(name, 64) + " left", "Session " + EvlatiaText.Duration(sessionSec) + ".",
                    "/players/" + id, seq, null, Allow(lastWatchedPush, id + ":leave", now, 300));
            }
        }

        public bool HasPendingMessages(string id)
        {
            PlayerRecord record = players != null ? players.Get(id) : null;
            // Because && binds tighter than ||, this reads as (the record has pending messages) ||
            // NoticesWaiting(id). Notices are therefore checked even when there is no record.
            return record != null && record.pending.Count > 0 || NoticesWaiting(id);
        }

        /// <summary>
        /// Notices are sent first, then stored messages in order. A stored message is removed only
        /// after SendChat succeeds, and the loop stops at the first failure, leaving the rest for a
        /// later call. The returned count includes notices.
        /// </summary>
        public int DeliverPending(string id)
        {
            int delivered = TrySendNotices(id);
            PlayerRecord record = players != null ? players.Get(id) : null;
            if (record == null || record.pending.Count == 0) return delivered;

            while (record.pending.Count > 0 && host.SendChat(id, FormatReply(record.pending[0].text)))
            {
                record.pending.RemoveAt(0);
                delivered++;
            }
            if (delivered > 0)
            {
                players.Changed(id);
                MarkDirty(DataFile.Players);
            }
            return delivered;
        }

        public static string FormatReply(string text)
        {
            return "[Staff] " + text;
        }

        /// <summary>
        /// An empty victim id is ignored. A victim id that fails IsDigits still produces an event
        /// but no death count. A kill is counted only when the killer id passes IsDigits and
        /// differs from the victim's.
        /// </summary>
        public void HandleDeath(DeathInput death)
        {
            if (!Active || death == null || string.IsNullOrEmpty(death.victimId)) return;
            if (EvlatiaText.IsDigits(death.victimId, 20)) players.GetOrCreate(death.victimId).deaths++;
            if (EvlatiaText.IsDigits(death.killerId, 20) && death.killerId != death.victimId) players.GetOrCreate(death.killerId).kills++;
            MarkDirty(DataFile.Players);

            EmitEvent("player.death", new DeathData
            {
                victimId = death.victimId,
                victimName = EvlatiaText.Clip(death.victimName, 128),
                killerId = death.killerId,
                killerName = death.killerName == null ? null : EvlatiaText.Clip(death.killerName, 128),
                weapon = death.weapon == null ? null : EvlatiaText.Clip(death.weapon, 64),
                distance = death.distance,
                bodyPart = death.bodyPart == null ? null : EvlatiaText.Clip(death.bodyPart, 32)
            });
        }

        public void HandleBan(string name, string id, string reason, long expiry)
        {
            if (!Active || !EvlatiaText.IsDigits(id, 20)) return;
            // A missing name or the literal "Unknown" falls back to the last name on the player
            // record, and to an empty string when there is no record. The push title then falls
            // back to the id.
            string display = !string.IsNullOrEmpty(name) && name != "Unknown"
                ? name
                : players.Get(id) != null ? players.Get(id).LastName() : string.Empty;
            // An expiry of zero or below is stored as null and reported as a permanent ban.
            long? expires = expiry <= 0 ? (long?)null : expiry;

            long seq = EmitEvent("ban", new BanData
            {
                userId = id,
                name = EvlatiaText.Clip(display, 128),
                reason = EvlatiaText.Clip(reason, 300),
                expires = expires
            });
            string body = (string.IsNullOrEmpty(reason) ? "No reason given" : EvlatiaText.Clip(reason, 120))
                          + (expires.HasValue ? " (temporary)" : " (permanent)");
            Notify("ban", "Banned: " + (display.Length > 0 ? EvlatiaText.Clip(display, 64) : id), body, "/players/" + id, seq, null, true);
        }

        #endregion

        #region Plugins

        public void HandlePluginState(bool loadedState, string plugin, string version)
        {
            if (!Active || string.IsNullOrEmpty(plugin)) return;
            EmitEvent(loadedState ? "plugin.loaded" : "plugin.unloaded", new PluginStateData
            {
                plugin = EvlatiaText.Clip(plugin, 64),
                version = string.IsNullOrEmpty(version) ? null : EvlatiaText.Clip(version, 32)
            });
        }

        /// <summary>
        /// The plugin name is cleaned and the message cut to its first line and 300 characters
        /// before errors.Allow decides. A rejected error emits nothing. The push collapses per
        /// plugin name.
        /// </summary>
        public void HandlePluginError(string plugin, string message)
        {
            if (!Active || string.IsNullOrEmpty(plugin)) return;
            plugin = PluginErrorDetector.CleanName(plugin);
            message = EvlatiaText.Clip(EvlatiaText.FirstLine(message), 300);
            if (!errors.Allow(plugin, message, host.Now)) return;

            long seq = EmitEvent("plugin.error", new PluginErrorData { plugin = plugin, message = message });
            Notify(PushKinds.PluginError, "Plugin error: " + plugin, message, "/plugins", seq, plugin, true);
        }

        /// <summary>
        /// MightMatch is a cheap filter on the raw log. Full parsing is deferred to
        /// DrainDetectedLogs during Tick.
        /// </summary>
        public void EnqueueLog(string condition, string stack)
        {
            if (!PluginErrorDetector.MightMatch(condition, stack)) return;
            // The counter is incremented before the capacity check and backed out when over 200.
            // Concurrent callers therefore cannot push the queue past the cap between checking and
            // enqueuing.
            if (Interlocked.Increment(ref logQueueCount) > 200)
            {
                Interlocked.Decrement(ref logQueueCount);
                return;
            }
            logQueue.Enqueue(new KeyValuePair<string, string>(condition, stack == null ? null : EvlatiaText.Clip(stack, 4000)));
        }

        /// <summary>
        /// Handles at most 50 logs per tick. The counter is decremented for every dequeued entry,
        /// including those that do not parse, so space is freed for new logs.
        /// </summary>
        private void DrainDetectedLogs(long now)
        {
            KeyValuePair<string, string> entry;
            int budget = 50;
            while (budget-- > 0 && logQueue.TryDequeue(out entry))
            {
                Interlocked.Decrement(ref logQueueCount);
                string plugin;
                string message;
                if (PluginErrorDetector.TryParse(entry.Key, entry.Value, out plugin, out message))
                {
                    HandlePluginError(plugin, message);
                }
            }
        }

        #endregion

        #region Push

        /// <summary>
        /// Returns false while the key is within its window. Only an allowed call records the time,
        /// so the window runs from the last allowed push. With a window of 300 and a last push at
        /// 1000, now=1299 returns false, and now=1300 returns true and stores 1300.
        /// </summary>
        private static bool Allow(Dictionary<string, long> guard, string key, long now, long window)
        {
            long last;
            if (guard.TryGetValue(key, out last) && now - last < window) return false;
            guard[key] = now;
            return true;
        }

        /// <summary>
        /// A kind that is missing from config.push or set to false is dropped before anything else,
        /// including holding. During quiet hours every kind except Down and PluginError is held:
        /// the count rises and only the latest payload per kind is kept. The send flag is not
        /// checked on that path, so throttled pushes still count toward the digest.
        /// </summary>
        private void Notify(string kind, string title, string body, string url, long seq, string collapseKey = null, bool send = true)
        {
            bool enabled;
            if (!config.push.TryGetValue(kind, out enabled) || !enabled) return;

            PushPayload payload = new PushPayload
            {
                v = 1,
                seq = seq,
                kind = kind,
                title = EvlatiaText.Clip(title, 80),
                body = EvlatiaText.Clip(body, 240),
                url = url,
                server = EvlatiaText.Clip(host.ServerName, 64)
            };

            if (kind != PushKinds.Down && kind != PushKinds.PluginError && QuietClock.IsQuiet(config.quietHours, UtcNow()))
            {
                HeldPush held;
                if (!push.held.TryGetValue(kind, out held))
                {
                    push.held[kind] = held = new HeldPush();
                }
                held.count++;
                held.latest = payload;
                MarkDirty(DataFile.Push);
                return;
            }

            if (send)
            {
                // With no explicit collapse key, pushes to the same url collapse together.
                collapser.Offer(payload, collapseKey ?? url, host.Now, PushJobs);
            }
        }

        /// <summary>
        /// Quiet hours follow the host clock in Unix seconds, read as UTC.
        /// </summary>
        private DateTime UtcNow()
        {
            return DateTimeOffset.FromUnixTimeSeconds(host.Now).UtcDateTime;
        }

        /// <summary>
        /// Does nothing while quiet hours still apply. Afterward, each held kind produces one push.
        /// When more than one was held, a summary replaces it, such as 4 held reports becoming "4
        /// reports during quiet hours" with the latest title and body in the clipped text. Digests
        /// go straight to subscribers without the collapser and without force, so each subscriber's
        /// kind filter and backoff still apply. All held entries are cleared afterward.
        /// </summary>
        private void ReleaseHeldDigests(long now)
        {
            if (push.held.Count == 0 || QuietClock.IsQuiet(config.quietHours, UtcNow())) return;

            foreach (KeyValuePair<string, HeldPush> entry in push.held.ToList())
            {
                PushPayload payload = entry.Value.latest;
                if (entry.Value.count > 1)
                {
                    payload = new PushPayload
                    {
                        v = 1,
                        seq = payload.seq,
                        kind = payload.kind,
                        url = payload.url,
                        server = payload.server,
                        title = entry.Value.count.ToString() + " " + KindLabel(entry.Key) + " during quiet hours",
                        body = EvlatiaText.Clip("Latest: " + payload.title + " — " + payload.body, 240)
                    };
                }
                SendToSubscribers(payload, null, false, null, entry.Value.count);
            }
            push.held.Clear();
            MarkDirty(DataFile.Push);
        }

        private static string KindLabel(string kind)
        {
            switch (kind)
            {
                case "report": return "reports";
                case "keyword": return "keyword hits";
                case "watched": return "watched-player alerts";
                case "health": return "health alerts";
                case "ban": return "bans";
                case "wipe": return "wipes";
                case "bug": return "bug reports";
                default: return "alerts";
            }
        }

        /// <summary>
        /// Returns how many jobs were queued. A given endpoint limits delivery to that subscriber.
        /// Force bypasses both the kind filter and the backoff, which skips a subscriber that has 3
        /// or more failures and whose last failure was under 600 seconds ago. Subscribers whose
        /// keys fail to decode are skipped and not counted. ToList copies the list, so result
        /// handling cannot change it during the loop.
        /// </summary>
        private int SendToSubscribers(PushPayload payload, string endpoint, bool force, string collapseKey = null, int count = 1)
        {
            int unread = reports.Unread;
            int sent = 0;
            long now = host.Now;
            foreach (PushSubscriptionRecord sub in push.subs.ToList())
            {
                if (endpoint != null && sub.endpoint != endpoint) continue;
                if (!force && sub.kinds != null && !sub.kinds.Contains(payload.kind)) continue;
                if (!force && sub.failures >= 3 && now - sub.lastFailAt < 600) continue;

                byte[] body = Encoding.UTF8.GetBytes(IosPushPayload.Build(payload, sub, count, unread, collapseKey));
                PushJob job = BuildJob(sub, body, payload.kind);
                if (job != null)
                {
                    // Replaces the kind-only topic that BuildJob set with one derived from the
                    // kind and the collapse key or url.
                    job.Topic = IosPushPayload.Topic(payload.kind, collapseKey ?? payload.url);
                    pushWorker.Enqueue(job);
                    sent++;
                }
            }
            return sent;
        }

        /// <summary>
        /// Returns null when either stored key is not valid base64url. Urgency is high only for
        /// report and Down pushes, and every job has a one-hour TTL.
        /// </summary>
        private PushJob BuildJob(PushSubscriptionRecord sub, byte[] payload, string kind)
        {
            byte[] p256dh;
            byte[] auth;
            try
            {
                p256dh = B64Url.Decode(sub.p256dh);
                auth = B64Url.Decode(sub.auth);
            }
            catch (FormatException)
            {
                return null;
            }

            PushJob job = new PushJob
            {
                Endpoint = sub.endpoint,
                P256dh = p256dh,
                Auth = auth,
                Payload = payload,
                Topic = kind,
                Urgency = kind == "report" || kind == PushKinds.Down ? "high" : "normal",
                Ttl = 3600,
                Vapid = vapid,
                Subject = config.vapidSubject
            };
            // Results are queued onto mainQueue, so OnPushResult runs inside Tick's drain rather
            // than in the callback's own context.
            job.Done = result => mainQueue.Enqueue(() => OnPushResult(job, result));
            return job;
        }

        /// <summary>
        /// The subscriber is looked up by endpoint, so a result for one removed in the meantime is
        /// ignored. Success resets both counters. A 401 or 403 raises refused, and the third in a
        /// row drops the subscriber; any other status resets refused. A non-final 401 or 403 falls
        /// through to the gone and failure handling below.
        /// </summary>
        private void OnPushResult(PushJob job, PushResult result)
        {
            PushSubscriptionRecord sub = push.subs.FirstOrDefault(s => s.endpoint == job.Endpoint);
            if (sub == null) return;
            long now = host.Now;

            if (result.Ok)
            {
                sub.lastOkAt = now;
                sub.failures = 0;
                sub.refused = 0;
                MarkDirty(DataFile.Push);
                return;
            }

            if (result.Status == 401 || result.Status == 403)
            {
                sub.refused++;
                if (sub.refused >= 3)
                {
                    push.subs.Remove(sub);
                    MarkDirty(DataFile.Push);
                    host.Warn("Push subscription " + sub.label + " refused " + sub.refused.ToString() + " times (last HTTP "
                              + result.Status.ToString() + "), dropped");
                    return;
                }
            }
            else
            {
                sub.refused = 0;
            }

            if (result.Gone)
            {
                push.subs.Remove(sub);
                MarkDirty(DataFile.Push);
                host.Log("Push subscription " + sub.label + " gone (HTTP " + result.Status.ToString() + "), dropped.");
                return;
            }

            // failures and lastFailAt drive the 600-second backoff in SendToSubscribers.
            sub.failures++;
            sub.lastFailAt = now;
            MarkDirty(DataFile.Push);

            // A retryable failure is retried once, 30 seconds later. Attempt becomes 1, so a
            // second failure of the same job goes on to the warning.
            if (result.Retryable && job.Attempt == 0)
            {
                job.Attempt = 1;
                retries.Add(new KeyValuePair<long, PushJob>(now + 30, job));
                return;
            }

            host.Warn("Push to " + sub.label + " failed: "
                      + (result.Status == 0 ? "no response" : "HTTP " + result.Status.ToString())
                      + (string.IsNullOrEmpty(result.Error) ? "" : " " + result.Error));
        }

        #endregion
    }
}
