using System;

namespace Oxide.Plugins.BelroRaCore
{
    /// <summary>A token bucket that starts full and refills at the given rate per second up to its burst.</summary>
    public sealed class RelayBucket
    {
        private readonly double rate, burst;
        private double tokens;
        private long last;
        public RelayBucket(double ratePerSec, double burst, long nowMs)
        {
            rate = ratePerSec;
            this.burst = burst;
            tokens = burst;
            last = nowMs;
        }

        public bool Take(long nowMs)
        {
            // Only a forward clock step refills. An equal or earlier reading adds nothing and
            // leaves last alone.
            if (nowMs > last)
            {
                // Example: at 2 per second, 500 ms adds 1 token, capped at burst.
                tokens = Math.Min(burst, tokens + (nowMs - last) * rate / 1000d);
                last = nowMs;
            }
            if (tokens < 1) return false;
            tokens -= 1;
            return true;
        }
    }

}
