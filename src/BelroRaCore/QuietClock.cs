using System;
using System.Globalization;

namespace Oxide.Plugins.BelroRaCore
{
    /// <summary>
    /// Decides whether "now" falls inside a user's configured quiet window in their own local time.
    /// </summary>
    public static class QuietClock
    {
        /// <summary>HH:mm only; seconds or a lone "8" are rejected rather than coerced.</summary>
        public static bool TryParseHm(string s, out int minutes)
        {
            minutes = 0;
            // Exact length 5 with the colon at index 2 rejects "8:00" and "08:00:00".
            if (string.IsNullOrEmpty(s) || s.Length != 5 || s[2] != ':') return false;
            int h;
            // NumberStyles.None refuses signs and whitespace, so "-1:00" and " 8:00" fail.
            if (!int.TryParse(s.Substring(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out h)) return false;
            int m;
            if (!int.TryParse(s.Substring(3, 2), NumberStyles.None, CultureInfo.InvariantCulture, out m)) return false;
            if (h > 23 || m > 59) return false;
            // Minutes since midnight, e.g. "22:30" gives 1350.
            minutes = h * 60 + m;
            return true;
        }

        /// <summary>tz is an IANA zone id; an empty tz leaves the time in UTC.</summary>
        public static DateTime ToLocal(DateTime utc, string tz)
        {
            // Forcing Utc kind keeps the offset lookup from reinterpreting a Local or Unspecified
            // value.
            utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            if (string.IsNullOrEmpty(tz)) return utc;
            return utc + EvlatiaTimeZones.Resolve(tz).OffsetAt(utc);
        }

        /// <summary>UK summer-time offset in hours (0 or 1).</summary>
        public static int LondonOffsetHours(DateTime utc)
            => EvlatiaTimeZones.LondonOffsetHours(utc);

        public static bool IsQuiet(QuietHoursConfig config, DateTime utcNow)
        {
            // A missing or disabled config never silences anything.
            if (config == null || !config.enabled) return false;

            int from;
            int to;
            // A malformed bound disables quiet hours instead of guessing a time.
            if (!TryParseHm(config.from, out from) || !TryParseHm(config.to, out to)) return false;
            if (from == to) return false; // zero-length window is never quiet

            // Both calls use the same inputs, so hour and minute come from one consistent local
            // time.
            int now = ToLocal(utcNow, config.tz).Hour * 60 + ToLocal(utcNow, config.tz).Minute;

            // Same-day window is half-open: quiet at `from`, no longer quiet at `to`.
            if (from < to) return now >= from && now < to;
            // Overnight window wraps midnight, quiet from `from` until `to` the next day. A 22:00->07:00 setting must be quiet at 23:00.
            return now >= from || now < to;
        }
    }
}
