using System.Collections.Generic;

namespace Oxide.Plugins.BelroRaCore
{
    /// <summary>Plain output record of a parsed relay command.</summary>
    public sealed class RelayParsedCommand
    {
        /// <summary>
        /// Raw keeps the original text alongside the split Name and Args.
        /// </summary>
        public string Name;
        public List<string> Args;
        public string Raw;
    }

    /// <summary>Authorization verdict for a relayed phone command.</summary>
    public sealed class RelayAuthorisation
    {
        /// <summary>
        /// NeedsSignature is set separately from Allowed.
        /// </summary>
        public bool Allowed;
        public string Class;
        public bool NeedsSignature;
    }
}
