/*
 * Reads the world's current state and its live map events into plain data objects. ReadWorldNow
 * fills a WorldNow with map identity, seed, size, RAM, save creation time and the in-game clock;
 * any part that cannot be read keeps its default value. ReadEvents walks the server's map markers
 * plus the Bradley spawner and returns at most max items. Its total output counts every recognised
 * event, so total can be larger than the list's length.
 */
using System;
using System.Collections.Generic;
using Oxide.Plugins.BelroRaCore;

namespace Oxide.Plugins.BelroRaGame
{
    /// <summary>
    /// The IWorldGame adapter (calls TOD_Sky / SaveRestore / MapMarker): it only adapts and changes nothing; see IWorldGame for the reasoning.
    /// </summary>
    public sealed class GameWorld : IWorldGame
    {
        public WorldNow ReadWorldNow()
        {
            WorldNow now = new WorldNow();
            // The level URL is used when set; otherwise the level name is used.
            now.map = string.IsNullOrEmpty(ConVar.Server.levelurl) ? ConVar.Server.level : ConVar.Server.levelurl;
            now.seed = World.Seed;
            now.size = World.Size;
            now.ramMb = UnityEngine.SystemInfo.systemMemorySize; // RAM size (MB)
            try
            {
                DateTime created = SaveRestore.SaveCreatedTime;
                // This skips unset or default timestamps such as DateTime.MinValue, whose year is
                // 1.
                if (created.Year > 2000)
                {
                    // Local times are converted; Utc and Unspecified values are both treated as
                    // already in UTC.
                    DateTime createdUtc = created.Kind == DateTimeKind.Local ? created.ToUniversalTime() : DateTime.SpecifyKind(created, DateTimeKind.Utc);
                    // Seconds since the Unix epoch, so 1970-01-01 00:01:00 UTC gives 60.
                    now.savedAt = (long)(createdUtc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                }
            }
            catch (Exception) { /* ignored when reading fails, as it does in a very few environments */ }
            TOD_Sky sky = TOD_Sky.Instance;
            // Without a sky instance, hasClock stays false and the clock fields keep their
            // defaults.
            if (sky != null && sky.Cycle != null)
            {
                now.hasClock = true;
                now.hour = sky.Cycle.Hour;
                now.sunrise = sky.SunriseTime;
                now.sunset = sky.SunsetTime;
                now.isDay = sky.IsDay;
                TOD_Time time = sky.Components != null ? sky.Components.Time : null;
                if (time != null)
                {
                    now.dayLengthMin = time.DayLengthInMinutes;
                    now.progress = time.ProgressTime;
                    if (time.UseTimeCurve && time.TimeCurve != null)
                    {
                        // There are 25 samples, one per hour 0 through 24 inclusive, so the end of
                        // the day is covered too.
                        double[] curve = new double[25];
                        for (int i = 0; i < 25; i++) curve[i] = time.TimeCurve.Evaluate(i);
                        now.curve = curve;
                    }
                }
            }
            return now;
        }

        public List<MapEventItem> ReadEvents(int max, out int total)
        {
            List<MapEventItem> events = new List<MapEventItem>();
            total = 0;
            List<MapMarker> markers = MapMarker.serverMapMarkers;
            for (int i = 0; i < markers.Count; i++)
            {
                MapMarker marker = markers[i];
                // A failure while reading one marker drops only that marker; if it fails before
                // total++ it is not counted either.
                try
                {
                    if (marker == null || marker.IsDestroyed) continue;
                    string kind;
                    switch (marker.appType)
                    {
                        case ProtoBuf.AppMarkerType.CargoShip: kind = qa.vg.QB(); break;
                        case ProtoBuf.AppMarkerType.PatrolHelicopter: kind = qa.vg.Qb(); break;
                        case ProtoBuf.AppMarkerType.CH47: kind = qa.vg.QC(); break;
                        case ProtoBuf.AppMarkerType.Crate: kind = qa.vg.Qc(); break;
                        case ProtoBuf.AppMarkerType.Explosion: kind = qa.vg.QD(); break;
                        // Other marker types are skipped entirely and are not counted in total.
                        default: continue;
                    }
                    // Every recognised marker is counted, even after the list is full.
                    total++;
                    if (events.Count >= max) continue; // past max only counted, no position gathered
                    UnityEngine.Vector3 position = marker.transform.position;
                    MapEventItem item = new MapEventItem { kind = kind, x = position.x, z = position.z };
                    // Only crate markers get a state: fully hacked first, then being hacked,
                    // otherwise the third value. If the parent is not a HackableLockedCrate, state
                    // stays unset.
                    if (kind == qa.vg.Qc())
                    {
                        HackableLockedCrate crate = marker.GetParentEntity() as HackableLockedCrate;
                        if (crate != null) item.state = crate.IsFullyHacked() ? qa.vg.jD() : (crate.IsBeingHacked() ? qa.vg.QE() : qa.vg.Qd());
                    }
                    events.Add(item);
                }
                catch (Exception)
                {
                }
            }
            try
            {
                BradleySpawner spawner = BradleySpawner.singleton;
                BradleyAPC apc = spawner != null ? spawner.spawned : null;
                // The APC is counted only while it is alive and not destroyed. It is checked after
                // all markers, so it is only counted, not listed, when the markers already filled
                // max.
                if (apc != null && !apc.IsDestroyed && apc.IsAlive())
                {
                    total++;
                    if (events.Count < max)
                        events.Add(new MapEventItem { kind = qa.vg.Qe(), x = apc.transform.position.x, z = apc.transform.position.z });
                }
            }
            catch (Exception)
            {
            }
            return events;
        }
    }
}
