using System.Collections.Generic;
using Newtonsoft.Json;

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
        /// <summary>
        /// The subscription carries both keys a VAPID push is encrypted to. Derived, never stored.
        /// </summary>
        [JsonIgnore] public bool vapidConfigured => !string.IsNullOrEmpty(p256dh) && !string.IsNullOrEmpty(auth);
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
        /// The raw VAPID private key (the state file's vapidPrivate, decoded), set when the state is
        /// loaded so the export can carry it. It lives in the state file and is not written here.
        /// </summary>
        [JsonIgnore] public byte[] vapidPrivateRaw;

        /// <summary>
        /// Validate a freshly loaded file.
        /// </summary>
        public void Repair()
        {
            if (subs == null) subs = new List<PushSubscriptionRecord>();
            // Entries without an endpoint cannot be delivered and are dropped on load.
            subs.RemoveAll(sub => sub == null || string.IsNullOrEmpty(sub.endpoint));
            if (held == null) held = new Dictionary<string, HeldPush>();
            foreach (string kind in System.Linq.Enumerable.ToList(held.Keys))
            {
                // Keys are copied first because removing while enumerating the dictionary would
                // throw.
                if (!PushKinds.IsValid(kind) || held[kind] == null || held[kind].latest == null) held.Remove(kind);
            }
        }

        public const int MaxSubscriptions = 50;
    }
}
