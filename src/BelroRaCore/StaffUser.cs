/*
 * Holds a staff member's Steam ID, display name and role.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oxide.Plugins.BelroRaCore
{
    public sealed class StaffUser
    {
        public string steamId;
        public string name;
        public string role;
    }
}
