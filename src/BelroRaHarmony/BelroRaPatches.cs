/*
 * Hooks game server methods with Harmony and forwards each event to the current EvlatiaGame.
 * BelroRaPatches.Apply, run once the server has started, finds each target method by name and
 * optional parameter types. It then attaches the Prefix and/or Postfix found on one small static
 * class per hook. Each hook reads BelroRaHost.Game and does nothing when it is null. The chat
 * hooks can stop the server's own handling by returning false, while the death and sign hooks pass
 * a value from prefix to postfix through __state to see what the original call changed.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Facepunch;
using Network;
using Oxide.Plugins.BelroRaGame;
using Oxide.Plugins.BelroRaCore;
using Rust;

namespace Oxide.Plugins.BelroRaHarmony
{
    /// <summary>
    /// Runs as a postfix, so the game is told after BasePlayer.OnPlayerConnected has finished.
    /// </summary>
    internal static class PatchPlayerConnected
    {
        static void Postfix(BasePlayer __instance) {
            EvlatiaGame game = BelroRaHost.Game;
            if(game != null) game.OnPlayerConnected(__instance);
        }
    }

    //player
    internal static class PatchPlayerDisconnected
    {
        /// <summary>
        /// Runs before the server handles the disconnect; if connection.player is not a BasePlayer,
        /// the game gets null along with the reason.
        /// </summary>
        static void Prefix(string strReason, Connection connection)
        {
            EvlatiaGame game = BelroRaHost.Game;
            if (game == null || connection == null)
            {
                return;
            }
            game.OnPlayerDisconnected(connection.player as BasePlayer, strReason);
        }
    }

    // chat
    internal static class PatchChat
    {
        /// <summary>
        /// Returning false skips BroadcastChatMessage, and setting __result to false reports the
        /// message as not broadcast. The server handles the message itself when chat is disabled,
        /// the sender is chat-muted, or the trimmed text starts with / or !, which leaves command
        /// text to PatchBugCommand.
        /// </summary>
        static bool Prefix(ConVar.Chat.ChatChannel targetChannel, ulong userId, string username, string message, BasePlayer player, ref System.Threading.Tasks.ValueTask<bool> __result)
        {
            EvlatiaGame game = BelroRaHost.Game;
            if (game == null || string.IsNullOrEmpty(message)) { return true; }
            if (!ConVar.Chat.enabled) { return true; }
            if (player != null && player.HasPlayerFlag(BasePlayer.PlayerFlags.ChatMute)) { return true; }
            string trimmed = message.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith("/", StringComparison.Ordinal) || trimmed.StartsWith("!", StringComparison.Ordinal)) { return true; }
            // Without a player object, the game receives the user id and name instead; the channel
            // is passed as its integer value.
            bool handled = player != null ? game.OnPlayerChat(player, message, (int)targetChannel) : game.OnPlayerOfflineChat(userId, username, message, (int)targetChannel);
            if (handled)
            {
                __result = new System.Threading.Tasks.ValueTask<bool>(false);
                return false;
            }
            return true;
        }
    }

    internal static class PatchBugCommand
    {
        /// <summary>
        /// Registered at priority 800, above PatchChat's 400 on the same method, so this prefix
        /// runs first and slash commands reach the game before the chat forwarding does.
        /// </summary>
        static bool Prefix(BasePlayer player, ref string message, ref System.Threading.Tasks.ValueTask<bool> __result)
        {
            EvlatiaGame game = BelroRaHost.Game;
            // Messages of 1024 characters or more pass through untouched.
            if (game == null || player == null || string.IsNullOrEmpty(message) || message.Length >= 1024)
            {
                return true;
            }
            string trimmed = message.Trim();
            // The trimmed text must have at least four characters and start with '/': "/bug"
            // qualifies, "/b" does not. The game then decides whether it handled the command.
            if (trimmed.Length < 4 || trimmed[0] != '/' || !game.OnChatCommand(player, trimmed))
            {
                return true;
            }
            message = string.Empty;
            __result = new System.Threading.Tasks.ValueTask<bool>(false);
            return false;
        }
    }

    //player
    internal static class PatchReport
    {
        /// <summary>
        /// Report fields are read by reflection from the UserId, TargetName, TargetId, Subject,
        /// Message and Type properties; a missing property or a non-string value reads as null.
        /// </summary>
        static void Prefix(Facepunch.RCon.LogType type, object obj)
        {
            EvlatiaGame game = BelroRaHost.Game;
            if (game == null || type != Facepunch.RCon.LogType.Report || obj == null)
            {
                return;
            }
            try
            {
                System.Type reportType = obj.GetType();
                System.Func<string, string> readProperty = (string name) => { PropertyInfo property = reportType.GetProperty(name); return property == null ? null : property.GetValue(obj, null) as string; };
                // Reports are dropped when the reporter id does not parse or FindByID finds no
                // player for it.
                if (!ulong.TryParse(readProperty("UserId"), out ulong reporterId)) { return; }
                BasePlayer player = BasePlayer.FindByID(reporterId);
                if (player == null) { return; }
                game.OnPlayerReported(player, readProperty("TargetName"), readProperty("TargetId"), readProperty("Subject"), readProperty("Message"), readProperty("Type"));
            }
            catch (Exception e)
            {
                // The game's handler runs inside the try as well, so an exception from either the
                // reflection or the handler is passed to the host's Fail when a host exists
                // instead of escaping into the RCon broadcast.
                if (game.Host != null) game.Host.Fail("RCon player report hook threw", e);
            }
        }
    }

    //player
    internal static class PatchPlayerDeath
    {
        static void Prefix(BasePlayer __instance, out bool __state)
        {
            // Hits on players already dead are not forwarded; the postfix forwards a hit that
            // found the player alive and left it dead.
            __state = __instance != null && !__instance.IsDead();
        }

        /// <summary>
        /// __instance is not null-checked here because the prefix sets __state to false for a null
        /// instance, and the || stops before IsDead is called.
        /// </summary>
        static void Postfix(BasePlayer __instance, HitInfo info, bool __state)
        {
            EvlatiaGame game = BelroRaHost.Game;
            if (game == null || !__state || !__instance.IsDead())
            {
                return;
            }
            game.OnPlayerDeath(__instance, info);
        }
    }

    //player
    internal static class PatchUserBanned
    {
        /// <summary>
        /// ServerUsers.Set is patched for every group change, but only assignments to Banned are
        /// forwarded, with the id as a decimal string and the expiry unchanged.
        /// </summary>
        static void Postfix(ulong uid, ServerUsers.UserGroup group, string username, string notes, long expiry)
        {
            EvlatiaGame game = BelroRaHost.Game;
            if (game == null || group != ServerUsers.UserGroup.Banned) { return; }
            game.OnUserBanned(username, uid.ToString(), notes, expiry);
        }
    }

    /// <summary>
    /// Save and shutdown are hooked as prefixes, so the game is notified before the server saves or
    /// stops.
    /// </summary>
    internal static class PatchServerSave
    {
        static void Prefix()
        {
            EvlatiaGame game = BelroRaHost.Game;
            if (game != null) { game.OnServerSave(); }
        }
    }

    internal static class PatchServerShutdown
    {
        static void Prefix()
        {
            EvlatiaGame game = BelroRaHost.Game;
            if (game != null) { game.OnServerShutdown(); }
        }
    }

    internal static class PatchEntityKill
    {
        /// <summary>
        /// Entities already destroyed are skipped, so repeated Kill calls on the same entity notify
        /// the game only while it still exists.
        /// </summary>
        static void Prefix(BaseNetworkable __instance)
        {
            EvlatiaGame game = BelroRaHost.Game;
            if (game != null && __instance != null && !__instance.IsDestroyed) { game.OnEntityKill(__instance); }
        }
    }

    //player status

    // Signage path : RPCMessage only names the sending player, so the ISignage CRC cache provides the slots changed by the sign RPC.
    internal static class SignageTextureSnapshot
    {
        /// <summary>
        /// The CRC array is cloned so the snapshot stays fixed even if the sign's own array changes
        /// during the RPC. A null sign or array, or any failure, yields null, which Dispatch treats
        /// as every slot having been empty.
        /// </summary>
        public static uint[] Read(ISignage sign)
        {
            try
            {
                uint[] crcs = sign == null ? null : sign.GetTextureCRCs();
                return crcs == null ? null : (uint[])crcs.Clone();
            }
            catch { return null; }  // ignore CRC-cache failures; signage flow continues
        }

        /// Dispatches a signage update for each texture slot whose CRC changed during the sign RPC.
        /// The pre-cached `before` array indexes slots: one signage entity may have several
        /// texture slots and one RPC can change any subset of them.
        public static void Dispatch(ISignage sign, BaseEntity.RPCMessage msg, uint[] before)
        {
            EvlatiaGame game = BelroRaHost.Game;
            if (game == null || sign == null)
            {
                return;
            }
            uint[] after;
            try { after = sign.GetTextureCRCs(); }
            catch { return; }
            if (after == null)
            {
                return;
            }
            // Only slots that changed to a non-zero CRC are reported, so a slot cleared to 0 is
            // not. Example: before {5, 0} and after {5, 9, 7} reports slots 1 and 2.
            for (int i = 0; i < after.Length; i++)
            {
                // slots beyond the cached array started at 0 (no texture) before this update
                uint was = before != null && i < before.Length ? before[i] : 0;
                if (after[i] != was && after[i] != 0)
                {
                    game.OnSignUpdated(sign, msg.player, i);
                }
            }
        }
    }

    /// <summary>
    /// Signage, PhotoFrame and CarvablePumpkin each get this same prefix/postfix pair, with the
    /// prefix snapshot handed to the postfix through __state.
    /// </summary>
    internal static class PatchSignage
    {
        static void Prefix(Signage __instance, out uint[] __state) { __state = SignageTextureSnapshot.Read(__instance); }
        static void Postfix(Signage __instance, BaseEntity.RPCMessage msg, uint[] __state) { SignageTextureSnapshot.Dispatch(__instance, msg, __state); }
    }

    internal static class PatchPhotoFrame
    {
        static void Prefix(PhotoFrame __instance, out uint[] __state) { __state = SignageTextureSnapshot.Read(__instance); }
        static void Postfix(PhotoFrame __instance, BaseEntity.RPCMessage msg, uint[] __state) { SignageTextureSnapshot.Dispatch(__instance, msg, __state); }
    }

    internal static class PatchPumpkin
    {
        static void Prefix(CarvablePumpkin __instance, out uint[] __state) { __state = SignageTextureSnapshot.Read(__instance); }
        static void Postfix(CarvablePumpkin __instance, BaseEntity.RPCMessage msg, uint[] __state) { SignageTextureSnapshot.Dispatch(__instance, msg, __state); }
    }
}

namespace Oxide.Plugins.BelroRaHarmony
{
    using Network;

    internal static class BelroRaPatches
    {
        /// <summary>
        /// Flags used both to find target methods and to find the private static Prefix and Postfix
        /// methods on the patch classes.
        /// </summary>
        private static readonly BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        // registers gameplay patches, id base + Name tag so unpatching only removes BelroRa's own.
        public static void Apply(string id)
        {
            // Every patch is attached through this one instance, so they all carry the id that
            // Remove later unpatches by.
            global::HarmonyLib.Harmony harmony = new global::HarmonyLib.Harmony(id);
            Patch(harmony, typeof(global::BasePlayer), "OnPlayerConnected", new Type[] { typeof(Connection) }, typeof(PatchPlayerConnected), 400);
            Patch(harmony, typeof(global::ServerMgr), "ClientDisconnected", new Type[] { typeof(string), typeof(Connection) }, typeof(PatchPlayerDisconnected), 400);
            // A null parameter list makes Patch look the method up by name alone through
            // AccessTools.
            Patch(harmony, typeof(global::ConVar.Chat), "BroadcastChatMessage", null, typeof(PatchChat), 400);
            // Targets the same method as PatchChat; the higher priority makes this prefix run
            // before that one.
            Patch(harmony, typeof(global::ConVar.Chat), "BroadcastChatMessage", null, typeof(PatchBugCommand), 800);
            Patch(harmony, typeof(global::Facepunch.RCon), "Broadcast", new Type[] { typeof(global::Facepunch.RCon.LogType), typeof(object) }, typeof(PatchReport), 400);
            Patch(harmony, typeof(global::BasePlayer), "Hurt", new Type[] { typeof(HitInfo) }, typeof(PatchPlayerDeath), 400);
            Patch(harmony, typeof(global::ServerUsers), "Set", new Type[] { typeof(ulong), typeof(ServerUsers.UserGroup), typeof(string), typeof(string), typeof(long) }, typeof(PatchUserBanned), 400);
            Patch(harmony, typeof(global::SaveRestore), "Save", null, typeof(PatchServerSave), 400);
            Patch(harmony, typeof(global::ServerMgr), "SvStop", Type.EmptyTypes, typeof(PatchServerShutdown), 400);
            Patch(harmony, typeof(global::BaseNetworkable), "Kill", null, typeof(PatchEntityKill), 400);
            Patch(harmony, typeof(global::Signage), "RPC_SetSign", null, typeof(PatchSignage), 400);
            Patch(harmony, typeof(global::PhotoFrame), "RPC_SetSign", null, typeof(PatchPhotoFrame), 400);
            Patch(harmony, typeof(global::CarvablePumpkin), "RPC_SetSign", null, typeof(PatchPumpkin), 400);
        }

        /// <summary>
        /// A new Harmony instance with the same id is enough, because UnpatchAll with an id removes
        /// the patches owned by that id. Failures are logged rather than thrown, so Unload carries
        /// on.
        /// </summary>
        public static void Remove(string id)
        { 
            try 
            { 
                new global::HarmonyLib.Harmony(id).UnpatchAll(id); 
            } 
            catch (Exception e) 
            { 
                UnityEngine.Debug.LogWarning("[BelroRa] Harmony UnpatchAll failed: " + e.Message); 
            } 
        }

        /// Applies one prefix/postfix when the runtime method exists; logs a missing method without affecting other patches.
        private static void Patch(global::HarmonyLib.Harmony harmony, Type owner, string methodName, Type[] parameters, Type patchClass, int priority = 400)
        {
            try
            {
                // With explicit parameter types the exact overload is matched; without them,
                // AccessTools.Method looks the method up by name alone.
                MethodBase original = parameters != null ? owner.GetMethod(methodName, Any, null, parameters, null) : global::HarmonyLib.AccessTools.Method(owner, methodName);
                if (original == null)
                {
                    throw new MissingMethodException(owner.Name, methodName);
                }
                MethodInfo prefix = patchClass.GetMethod("Prefix", Any);
                MethodInfo postfix = patchClass.GetMethod("Postfix", Any);
                if (prefix == null && postfix == null)
                {
                    throw new MissingMethodException(patchClass.Name, "Prefix/Postfix");
                }
                // The same priority is given to both the prefix and the postfix, and it orders
                // them against other patches on the same method.
                harmony.Patch(original, prefix: prefix == null ? null : new HarmonyMethod(prefix) { priority = priority }, postfix: postfix == null ? null : new HarmonyMethod(postfix) { priority = priority });
            }
            catch (Exception e)
            {
                // Any failure, including a missing target or patch method, is logged here, and the
                // remaining patches in Apply are still attempted.
                UnityEngine.Debug.LogWarning("[BelroRa] " + owner.Name + "." + methodName + " failed: " + e.Message);
            }
        }
    }
}
