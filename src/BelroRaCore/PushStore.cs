using System.Collections.Generic;

namespace Oxide.Plugins.BelroRaCore
{
    /// <summary>One stored push subscription.</summary>
    public sealed class PushSubscriptionRecord
    {
        public string endpoint;
        public string p256dh;
        public string auth;
        public string label = "";
        /// <summary>
        /// Notification kinds this subscription accepts.
        /// </summary>
        public List<string> kinds;
        public long createdAt;
        public long lastOkAt;
        public int failures;
        public string @base;
        public string server;
        public long lastFailAt;
        public int refused;
    }

    /// <summary>A held signal: the newest payload and how many were held.</summary>
    public sealed class HeldPush
    {
        public int count;
        public PushPayload latest;
    }

    /// <summary>The stored push file.</summary>
    public sealed class PushFile
    {
        public int v = 1;
        public List<PushSubscriptionRecord> subs = new List<PushSubscriptionRecord>();

        public Dictionary<string, HeldPush> held = new Dictionary<string, HeldPush>();

        /// <summary>
        /// Validate a freshly loaded file.
        /// </summary>
        public void Repair()
        {
            if (subs == null) subs = new List<PushSubscriptionRecord>();
            // Entries without an endpoint cannot be delivered and are dropped on load.
            subs.RemoveAll(a => a == null || string.IsNullOrEmpty(a.endpoint));
            if (held == null) held = new Dictionary<string, HeldPush>();
            foreach (string k in System.Linq.Enumerable.ToList(held.Keys))
            {
                // Keys are copied first because removing while enumerating the dictionary would
                // throw.
                if (!PushKinds.IsValid(k) || held[k] == null || held[k].latest == null) held.Remove(k);
            }
        }

        public const int MaxSubscriptions = 50;
    }
}
