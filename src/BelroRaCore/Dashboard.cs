/*
 * Serializable data shapes for staff, history items, world state and map events, plus the clock
 * math for real time until a given in-game hour. WorldClockMath makes WorldNow.curve's 25 points
 * strictly increasing, maps an hour onto that curve's 0..24 index scale, and turns the gap between
 * two mapped hours into seconds using the day length.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oxide.Plugins.BelroRaCore
{
    public sealed class StaffMemberDto
    {
        public string steamId;
        public string name;
        public string role;
        public bool online;
        /// <summary>
        /// A null lastSeen is still written as an explicit null, not dropped.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Include)] public long? lastSeen;
        public int actions;
        public long? lastActionAt;
    }

    public sealed class StaffActorDto
    {
        public string who;
        public string source;
        public string device;
        public int actions;
        public long lastActionAt;
    }

    public sealed class HistoryItemDto
    {
        /// <summary>
        /// Order puts k and at first in each serialized item.
        /// </summary>
        [JsonProperty(Order = 0)] public string k;
        [JsonProperty(Order = 1)] public long at;
        public long? left;
        public bool? online;
        public string name;
        public string who;
        public string command;
        public string reason;
        public string source;
        public string author;
        public string text;
        public string by;
        [JsonProperty(NullValueHandling = NullValueHandling.Include)] public long? expiresAt;
        public int? id;
        public string dir;
        public string other;
        public string otherName;
        public string kind;
        public string subject;
        public string category;
        public string status;
        public string preview;
        public object entry;

        /// <summary>
        /// Newtonsoft ShouldSerialize convention: expiresAt is written only when k is "ban", and
        /// then even when null.
        /// </summary>
        public bool ShouldSerializeexpiresAt() { return k == "ban"; }
    }

    public sealed class WorldNow
    {
        public string map;
        public long seed;
        public long size;
        public long savedAt;
        public long ramMb;
        public bool hasClock;
        public double hour, sunrise, sunset, dayLengthMin;
        public bool isDay, progress;
        public double[] curve;
    }

    public sealed class MapEventItem
    {
        public string kind, state;
        public double x, z;
    }

    public sealed class MapEventDto
    {
        public string k;
        public double x;
        public double z;
        public string g;
        public string st;
    }

    public static class WorldClockMath
    {
        /// <summary>
        /// Null unless exactly 25 points. Each knot is at least 0.01 above the previous one, and
        /// NaN or infinity takes that minimum, so knots strictly increase from 0 or more: 3, 2, NaN
        /// becomes 3, 3.01, 3.02.
        /// </summary>
        public static double[] Knots(double[] curve)
        {
            if (curve == null || curve.Length != 25) return null;
            var knots = new double[25];
            double prev = -0.01;
            for (int i = 0; i < 25; i++)
            {
                double value = (double.IsNaN(curve[i]) || double.IsInfinity(curve[i])) ? prev + 0.01 : curve[i];
                value = Math.Max(prev + 0.01, value);
                knots[i] = value; prev = value;
            }
            return knots;
        }

        /// <summary>
        /// Returns the segment index plus the fraction through it, clamped to 0..24: knots 0,2,4
        /// and hour 3 give 1.5. Without knots the hour passes through unchanged.
        /// </summary>
        public static double Linear(double[] knots, double hour)
        {
            if (knots == null) return hour;
            if (hour <= knots[0]) return 0;
            for (int i = 0; i < 24; i++)
                if (hour < knots[i + 1]) return i + (hour - knots[i]) / (knots[i + 1] - knots[i]);
            return 24;
        }

        public static long? SecondsUntil(double hour, double target, double dayLengthMin, bool progress, double[] curve)
        {
            if (!progress || dayLengthMin <= 0 || double.IsNaN(hour) || double.IsNaN(target)) return null;
            var knots = Knots(curve);
            var now = Linear(knots, Wrap(hour));
            var dest = Linear(knots, Wrap(target));
            var delta = dest - now;
            // A target at or before now means the next day, so equal hours give 24, not 0.
            if (delta <= 0) delta += 24;
            // Without a curve, hour 6 to 18 in a 60-minute day is 12/24*60*60 = 1800 seconds.
            return (long)Math.Round(delta / 24.0 * dayLengthMin * 60.0);
        }

        private static double Wrap(double hour)
        {
            // -1 becomes 23.
            hour %= 24;
            return hour < 0 ? hour + 24 : hour;
        }
    }
}
