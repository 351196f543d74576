using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Oxide.Plugins.BelroRaCore
{
    public sealed partial class EvlatiaCore
    {
        /// <summary>
        /// How long a successful Steam look-up is served from the cache: six hours. Bans and play
        /// time change slowly, so staff looking at the same player again within a session cost no
        /// part of the 200-per-hour budget, while a new VAC or game ban still shows the same day.
        /// Failures are kept only 600 s.
        /// </summary>
        public const long SteamOkTtlSec = 21600;

        private SteamFile steam;
        private ISteamWorker steamWorker;
        /// <summary>Steam id → when its look-up started; cleared when the result is applied.</summary>
        private readonly Dictionary<string, long> steamInFlight = new Dictionary<string, long>();
        /// <summary>Start times of the look-ups in the last hour, for the 200-per-hour limit.</summary>
        private readonly Queue<long> steamStarts = new Queue<long>();
        /// <summary>
        /// Results handed back on the worker's thread, each as the ReceiveSteam call to make;
        /// DrainSteam runs them on the game thread.
        /// </summary>
        private readonly ConcurrentQueue<Action> steamDone = new ConcurrentQueue<Action>();
        private AvatarBook avatars;

        /// <summary>
        /// Applies the Steam results that arrived since the last tick, then forgets in-flight marks
        /// older than 120 s, which SteamLookup already treats as lost.
        /// </summary>
        private void DrainSteam(long now)
        {
            Action apply;
            while (steamDone.TryDequeue(out apply))
            {
                try { apply(); } catch (Exception e) { host.Warn("steam result failed: " + e.Message); }
            }
            if (steamInFlight.Count > 0)
                foreach (string id in steamInFlight.Where(kv => now - kv.Value >= 120).Select(kv => kv.Key).ToList())
                    steamInFlight.Remove(id);
        }
    }
}
