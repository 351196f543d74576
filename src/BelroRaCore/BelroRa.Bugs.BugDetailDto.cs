using System.Collections.Generic;
using Newtonsoft.Json;

namespace Oxide.Plugins.BelroRaCore
{
    /// <summary>A report with its whole thread.</summary>
public sealed class BugDetailDto : BugSummaryDto
    {
        /// <summary>
        /// The Order values put the thread and online flag after the inherited summary fields when
        /// serialised.
        /// </summary>
        [JsonProperty(Order = 1)] public List<BugMessage> thread;
        [JsonProperty(Order = 2)] public bool online;
    }

    /// <summary>The settings row only.</summary>
    public sealed class BugConfigDto
    {
        public bool enabled;
        public List<string> categories;   // the operator's vocabulary
        public int cooldownSec;
        public int minLength;
        public int maxLength;
        public string hint;
        public string rewardCommand;
        public int rewardAmount;
        public string rewardNotice;
        /// <summary>Presence only — the URL itself is not sent.</summary>
        public bool webhookSet;
        public bool windowActive;
    }

    /// <summary>Webhook POST body.</summary>
public sealed class BugEventData
    {
        public int id;
        public string steamId;
        public string name;
        public string change;
        /// <summary>
        /// The status after the change, so a receiver does not need to apply the change to know it.
        /// </summary>
        public string status;    // the status after the change
        public string category;
        public string preview;
    }
}
