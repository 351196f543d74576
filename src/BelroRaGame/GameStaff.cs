/*
 * Gathers server owners, then moderators, from ServerUsers into one list of StaffUser records,
 * each tagged with a role string, stopping once the list holds max entries.
 */
using System.Collections.Generic;
using Oxide.Plugins.BelroRaCore;

namespace Oxide.Plugins.BelroRaGame
{
    /// <summary>
    /// The IStaffGame adapter (calls ServerUsers): it only adapts and changes nothing; see IStaffGame for the reasoning.
    /// </summary>
    public sealed class GameStaff : IStaffGame
    {
        public List<StaffUser> ReadStaff(int max)
        {
            List<StaffUser> staff = new List<StaffUser>();
            // Owners are appended first, so when the cap is reached moderators are the ones left
            // out.
            Append(staff, ServerUsers.GetAll(ServerUsers.UserGroup.Owner), qa.vg.KE(), max);
            Append(staff, ServerUsers.GetAll(ServerUsers.UserGroup.Moderator), qa.vg.Kk(), max);
            return staff;
        }

        private static void Append(List<StaffUser> staff, IEnumerable<ServerUsers.User> users, string role, int max)
        {
            foreach (ServerUsers.User user in users)
            {
                // The cap is checked before each add, so a max of zero or less returns an empty
                // list.
                if (staff.Count >= max) return;
                // Null users and zero Steam IDs are skipped and take no slot.
                if (user == null || user.steamid == 0) continue;
                staff.Add(new StaffUser { steamId = user.steamid.ToString(), name = user.username, role = role });
            }
        }
    }
}
