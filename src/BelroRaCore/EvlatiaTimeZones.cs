/*
Maps an IANA zone id to the OS's own clock.

Resolution order:
  1. id as-is       -> exact IANA match where the platform has one
  2. Windows alias  -> Europe/London -> GMT Standard Time
  3. Europe/London  -> fixed UK summer-time rule when neither lookup finds a zone

Result is cached per id. Purely local, no network, no shell-out.
*/
using System;
using System.Collections.Generic;

namespace Oxide.Plugins.BelroRaCore
{
    /// <summary>
    /// Resolves a zone id to an EvlatiaZone tagged with how it was found: a UTC name, a system
    /// lookup of the id, a system lookup of a mapped Windows id, the built-in UK rule, or fallback.
    /// The one-argument Resolve caches its results; the two-argument one takes the lookup function
    /// and caches nothing.
    /// </summary>
    public static class EvlatiaTimeZones
    {
        /// <summary>
        /// Keys compare ignoring case, so "europe/london" maps the same as "Europe/London". Many
        /// ids share one Windows id, so the zone found for them is the shared Windows zone, not a
        /// zone of their own.
        /// </summary>
        private static readonly Dictionary<string, string> WindowsIds =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Europe/London", "GMT Standard Time" },
                { "Europe/Dublin", "GMT Standard Time" },
                { "Europe/Lisbon", "GMT Standard Time" },
                { "Europe/Berlin", "W. Europe Standard Time" },
                { "Europe/Amsterdam", "W. Europe Standard Time" },
                { "Europe/Rome", "W. Europe Standard Time" },
                { "Europe/Oslo", "W. Europe Standard Time" },
                { "Europe/Stockholm", "W. Europe Standard Time" },
                { "Europe/Paris", "W. Europe Standard Time" },
                { "Europe/Madrid", "W. Europe Standard Time" },
                { "Europe/Warsaw", "Central European Standard Time" },
                { "Europe/Prague", "Central European Standard Time" },
                { "Europe/Budapest", "Central European Standard Time" },
                { "Europe/Brussels", "Central European Standard Time" },
                { "Europe/Athens", "GTB Standard Time" },
                { "Europe/Moscow", "Russian Standard Time" },
                { "Europe/Helsinki", "FLE Standard Time" },
                { "Europe/Vilnius", "FLE Standard Time" },
                { "Europe/Riga", "FLE Standard Time" },
                { "Asia/Tokyo", "Tokyo Standard Time" },
                { "Asia/Seoul", "Korea Standard Time" },
                { "Asia/Shanghai", "China Standard Time" },
                { "Asia/Hong_Kong", "China Standard Time" },
                { "Asia/Singapore", "Singapore Standard Time" },
                { "Asia/Kolkata", "India Standard Time" },
                { "Australia/Brisbane", "E. Australia Standard Time" },
                { "Australia/Perth", "W. Australia Standard Time" },
                { "Australia/Adelaide", "Cen. Australia Standard Time" },
                { "Australia/Sydney", "AUS Eastern Standard Time" },
                { "Australia/Melbourne", "AUS Eastern Standard Time" },
                { "Pacific/Auckland", "New Zealand Standard Time" },
                { "America/New_York", "Eastern Standard Time" },
                { "America/Chicago", "Central Standard Time" },
                { "America/Denver", "Mountain Standard Time" },
                { "America/Los_Angeles", "Pacific Standard Time" },
            };

        /// <summary>
        /// Ids in this set resolve as Utc before any system lookup is tried, matched ignoring case.
        /// </summary>
        private static readonly HashSet<string> UtcNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "UTC", "Etc/UTC", "Etc/GMT", "Etc/Zulu", "GMT", "Zulu", "Universal",
            };

        private static readonly object CacheLock = new object();
        /// <summary>
        /// Cache keys compare ordinally, so ids differing only in case get separate entries that
        /// resolve alike. A null id is stored under the empty string.
        /// </summary>
        private static readonly Dictionary<string, EvlatiaZone> Cache = new Dictionary<string, EvlatiaZone>(StringComparer.Ordinal);

        public static EvlatiaZone Resolve(string id)
        {
            string key = id ?? string.Empty;
            // Lookup, resolve and store all happen under one lock, so concurrent first calls for
            // an id resolve it once and every caller gets the same zone object.
            lock (CacheLock)
            {
                EvlatiaZone cached;
                if (Cache.TryGetValue(key, out cached)) return cached;
                EvlatiaZone zone = Resolve(id, DefaultFind);
                Cache[key] = zone;
                return zone;
            }
        }

        public static EvlatiaZone Resolve(string id, Func<string, TimeZoneInfo> findSystem)
        {
            // Null, empty or whitespace ids give Fallback without calling the lookup at all.
            if (string.IsNullOrWhiteSpace(id)) return new EvlatiaZone(id, ZoneSource.Fallback, null);
            if (UtcNames.Contains(id)) return new EvlatiaZone(id, ZoneSource.Utc, null);

            // The id is tried as given first; the Windows alias is tried only when this lookup
            // fails or throws.
            TimeZoneInfo info = TryFind(findSystem, id);
            if (info != null) return new EvlatiaZone(id, ZoneSource.System, info);

            string windowsId;
            if (WindowsIds.TryGetValue(id, out windowsId))
            {
                info = TryFind(findSystem, windowsId);
                if (info != null) return new EvlatiaZone(id, ZoneSource.Windows, info);
            }

            // Reached only when neither lookup found a zone, so London then gets its offset from
            // LondonOffsetHours instead of a TimeZoneInfo.
            if (string.Equals(id, "Europe/London", StringComparison.OrdinalIgnoreCase))
                return new EvlatiaZone(id, ZoneSource.UkRule, null);

            return new EvlatiaZone(id, ZoneSource.Fallback, null);
        }

        /// <summary>
        /// Any exception from the lookup, such as an unknown id, becomes null, so Resolve moves on
        /// to its next step instead of failing.
        /// </summary>
        private static TimeZoneInfo TryFind(Func<string, TimeZoneInfo> find, string name)
        {
            try { return find(name); }
            catch (Exception) { return null; }
        }

        private static TimeZoneInfo DefaultFind(string name) => TimeZoneInfo.FindSystemTimeZoneById(name);

        /// <summary>UK summer time: last Sunday of March to last Sunday of October, switching at 01:00 UTC.</summary>
        public static int LondonOffsetHours(DateTime utc)
        {
            // Both switches fall at 01:00 UTC on the last Sunday of their month. The start is
            // inclusive and the end exclusive, so the instant of the October switch already
            // returns 0.
            DateTime start = LastSundayOfMonth(utc.Year, 3).AddHours(1);
            DateTime end = LastSundayOfMonth(utc.Year, 10).AddHours(1);
            // The year comes from utc itself and the comparison ignores Kind, so the argument is
            // treated as UTC whatever its Kind says.
            return utc >= start && utc < end ? 1 : 0;
        }

        private static DateTime LastSundayOfMonth(int year, int month)
        {
            // Starts from the month's last day at midnight UTC and steps back DayOfWeek days, with
            // Sunday as 0. A last day on a Wednesday (3) moves back three days, and a last day on
            // a Sunday stays put.
            DateTime day = new DateTime(year, month, DateTime.DaysInMonth(year, month), 0, 0, 0, DateTimeKind.Utc);
            return day.AddDays(-(int)day.DayOfWeek);
        }
    }
}
