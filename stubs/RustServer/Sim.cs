// A stand-in for the game server, not the game: the sim.* console commands that play the players' part by calling the patched game methods.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace RustServer
{
    /// The F7 report as RCon.Broadcast gets it: each property holds what its name says.
    public sealed class PlayerReport
    {
        public string UserId { get; set; }
        public string TargetId { get; set; }
        public string TargetName { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
        public string Type { get; set; }
    }

    internal static class Sim
    {
        static int spawned;

        static void Add(string name, Action<ConsoleSystem.Arg> call)
        {
            ConsoleSystem.Index.Server.Dict[(Facepunch.StringView)("sim." + name)] = new ConsoleSystem.Command
            { Name = name, Parent = "sim", FullName = "sim." + name, ServerAdmin = true, Description = "stand-in", Call = call };
        }

        static BasePlayer Find(ulong id) => BasePlayer.FindByID(id) ?? BasePlayer.FindSleeping(id);

        internal static void Register()
        {
            // The game's server.tags convar (sv_tags): "server.tags modded" sets it, "server.tags" shows it.
            ConsoleSystem.Index.Server.Dict[(Facepunch.StringView)"server.tags"] = new ConsoleSystem.Command
            {
                Name = "tags", Parent = "server", FullName = "server.tags", ServerAdmin = true, Variable = true, Description = "stand-in convar",
                Call = a => { if (a.Args.Length > 0) ConVar.Server.tags = a.RestFrom(0); a.ReplyWith("server.tags: \"" + ConVar.Server.tags + "\""); }
            };
            Add("connect", Connect);
            Add("admin", a =>
            {
                BasePlayer p = Find(a.GetULong(0));
                if (p == null) { a.ReplyWith("usage: sim.admin <steamid> [authLevel]"); return; }
                uint level = (uint)a.GetFloat(1, 2f);
                p.SetPlayerFlag(BasePlayer.PlayerFlags.IsAdmin, level > 0);
                if (p.IsConnected) p.net.connection.authLevel = level;
                a.ReplyWith(p.displayName + " authLevel " + level);
            });
            Add("chat", a =>
            {
                ulong id = a.GetULong(0);
                string text = a.RestFrom(1);
                if (id == 0 || text.Length == 0) { a.ReplyWith("usage: sim.chat <steamid> <text...>"); return; }
                BasePlayer p = BasePlayer.FindByID(id);
                string name = p != null ? p.displayName : Find(id)?.displayName ?? id.ToString();
                bool sent = ConVar.Chat.BroadcastChatMessage(ConVar.Chat.ChatChannel.Global, id, name, text, p).Result;
                a.ReplyWith("chat " + (sent ? "broadcast" : "not broadcast"));
            });
            Add("report", a =>
            {
                if (a.Args.Length < 6) { a.ReplyWith("usage: sim.report <reporterId> <targetSteamId> <targetName> <subject> <type> <message...>"); return; }
                PlayerReport r = new PlayerReport
                {
                    UserId = a.GetString(0), TargetId = a.GetString(1), TargetName = a.GetString(2),
                    Subject = a.GetString(3), Type = a.GetString(4), Message = a.RestFrom(5),
                };
                Facepunch.RCon.Broadcast(Facepunch.RCon.LogType.Report, r);
                a.ReplyWith("report sent");
            });
            Add("hurt", Hurt);
            Add("disconnect", a =>
            {
                BasePlayer p = BasePlayer.FindByID(a.GetULong(0));
                if (p == null || !p.IsConnected) { a.ReplyWith("usage: sim.disconnect <steamid of an online player> [reason...]"); return; }
                string reason = a.RestFrom(1);
                SingletonComponent<ServerMgr>.Instance.ClientDisconnected(reason.Length > 0 ? reason : "Disconnected", p.net.connection);
                a.ReplyWith(p.displayName + " disconnected (sleeping)");
            });
            Add("sleep", a =>
            {
                BasePlayer p = BasePlayer.FindByID(a.GetULong(0));
                if (p == null) { a.ReplyWith("usage: sim.sleep <steamid of an online player>"); return; }
                p.SetPlayerFlag(BasePlayer.PlayerFlags.Sleeping, true);
                a.ReplyWith(p.displayName + " is sleeping");
            });
            Add("ban", a =>
            {
                ulong id = a.GetULong(0);
                if (id == 0 || a.Args.Length < 3) { a.ReplyWith("usage: sim.ban <steamid> <name> <reason> [expiry]"); return; }
                ServerUsers.Set(id, ServerUsers.UserGroup.Banned, a.GetString(1), a.GetString(2), long.TryParse(a.GetString(3), out long exp) ? exp : -1L);
                a.ReplyWith(a.GetString(1) + " banned");
            });
            Add("sign", Sign);
            Add("kill", a =>
            {
                BaseNetworkable e = BaseNetworkable.serverEntities.Find(new NetworkableId(a.GetULong(0)));
                if (e == null) { a.ReplyWith("no entity " + a.GetString(0)); return; }
                e.Kill();
                a.ReplyWith("killed " + a.GetString(0));
            });
            Add("save", a => a.ReplyWith(SaveRestore.Save(true) ? "saved" : "save failed"));
            Add("stop", a => { SingletonComponent<ServerMgr>.Instance.SvStop(); a.ReplyWith("server stopping"); });
            Add("players", a =>
            {
                StringBuilder b = new StringBuilder();
                List<BasePlayer> all = new List<BasePlayer>(BasePlayer.activePlayerList);
                all.AddRange(BasePlayer.sleepingPlayerList);
                foreach (BasePlayer p in all)
                    b.Append(p.UserIDString).Append(' ').Append(p.displayName)
                     .Append(p.IsConnected ? " online" : " offline").Append(p.IsSleeping() ? " sleeping" : "").Append(p.IsDead() ? " dead" : "")
                     .Append(p.IsAdmin ? " admin" : "").Append(p.HasPlayerFlag(BasePlayer.PlayerFlags.ChatMute) ? " muted" : "")
                     .Append(" net ").Append(p.net.ID.Value).Append(p.IsConnected ? " ip " + p.net.connection.ipaddress : "")
                     .Append(" at ").Append(p.transform.position).Append('\n');
                a.ReplyWith(all.Count + " player(s)\n" + b.ToString().TrimEnd());
            });
            Add("client", a =>
            {
                BasePlayer p = BasePlayer.FindByID(a.GetULong(0));
                if (p == null || !p.IsConnected) { a.ReplyWith("usage: sim.client <steamid of an online player> <command line>"); return; }
                string reply = ConsoleSystem.Run(ConsoleSystem.Option.Server.Quiet().FromConnection(p.net.connection), a.RestFrom(1));
                a.ReplyWith("client " + p.displayName + ": " + (reply ?? ConsoleSystem.LastError ?? "(no reply)"));
            });
            Add("chatlog", a =>
            {
                BasePlayer p = Find(a.GetULong(0));
                a.ReplyWith(p == null ? "no such player" : p.ChatReceived.Count == 0 ? "(no messages)" : string.Join("\n", p.ChatReceived));
            });
            Add("ui", a =>
            {
                BasePlayer p = Find(a.GetULong(0));
                if (p == null) { a.ReplyWith("no such player"); return; }
                List<string> lines = p.RpcReceived.ConvertAll(r => r.rpc + " " + r.payload);
                a.ReplyWith(lines.Count == 0 ? "(no ui)" : string.Join("\n", lines));
            });
        }

        /// sim.connect <steamid64> <name> [ip]: a new player, or a sleeper waking up.
        static void Connect(ConsoleSystem.Arg a)
        {
            ulong id = a.GetULong(0);
            string name = a.GetString(1);
            if (id == 0 || name == null) { a.ReplyWith("usage: sim.connect <steamid64> <name> [ip]"); return; }
            if (BasePlayer.FindByID(id) != null) { a.ReplyWith(name + " is already connected"); return; }
            BasePlayer p = BasePlayer.FindSleeping(id);
            if (p == null)
            {
                p = new BasePlayer { userID = id };
                p.transform.position = new Vector3(100f + 25f * spawned++, 5f, 200f);
                p.Spawn();
            }
            p.displayName = name;
            BasePlayer.sleepingPlayerList.Remove(p);
            Network.Connection c = new Network.Connection { userid = id, username = name, ipaddress = a.GetString(2, "127.0.0.1"), authLevel = p.IsAdmin ? 2u : 0u, player = p };
            p.net.connection = c;
            BasePlayer.activePlayerList.Add(p);
            p.OnPlayerConnected(c);
            a.ReplyWith(name + " connected (" + id + ", net " + p.net.ID.Value + ")");
        }

        /// sim.hurt <victimId> <attackerId|npc:prefab> [weapon shortname] [distance] [bone] [damage, 100 by default]
        static void Hurt(ConsoleSystem.Arg a)
        {
            BasePlayer victim = Find(a.GetULong(0));
            string who = a.GetString(1, "");
            if (victim == null) { a.ReplyWith("usage: sim.hurt <victimId> <attackerId|npc:prefab> [weapon] [distance] [bone] [damage]"); return; }
            BaseEntity attacker = who.StartsWith("npc:") ? new BaseEntity { ShortPrefabName = who.Substring(4) } : Find(ulong.TryParse(who, out ulong k) ? k : 0);
            HitInfo info = new HitInfo { Initiator = attacker, damageTypes = new DamageTypeList { majority = DamageType.Generic, total = a.GetFloat(5, 100f) } };
            string weapon = a.GetString(2);
            if (!string.IsNullOrEmpty(weapon) && weapon != "-")
            {
                ItemDefinition def = ItemManager.FindItemDefinition(weapon) ?? new ItemDefinition { shortname = weapon };
                info.Weapon = new WeaponEntity { ShortPrefabName = weapon, item = new Item { info = def } };
                info.damageTypes.majority = DamageType.Bullet;
            }
            if (attacker != null && attacker != victim)
            {
                Vector3 v = victim.transform.position;
                attacker.transform.position = new Vector3(v.x + a.GetFloat(3, 10f), v.y, v.z);
            }
            string bone = a.GetString(4);
            if (int.TryParse(bone, out int area)) info.boneArea = area; else info.boneName = bone;
            victim.Hurt(info);
            a.ReplyWith(victim.displayName + (victim.IsDead() ? " is dead" : " is alive"));
        }

        /// sim.sign <steamid> <sign|frame|pumpkin> [imagefile|png|garbage] [x z]  or  sim.sign <steamid> repaint <entityId> [image]
        static void Sign(ConsoleSystem.Arg a)
        {
            BasePlayer p = Find(a.GetULong(0));
            string kind = a.GetString(1, "");
            if (p == null || kind.Length == 0) { a.ReplyWith("usage: sim.sign <steamid> <sign|frame|pumpkin> [imagefile|png|garbage] [x z] | sim.sign <steamid> repaint <entityId> [image]"); return; }
            PaintableEntity e;
            string image;
            if (kind == "repaint")
            {
                e = BaseNetworkable.serverEntities.Find(new NetworkableId(a.GetULong(2))) as PaintableEntity;
                image = a.GetString(3);
                if (e == null || e.IsDestroyed) { a.ReplyWith("no sign " + a.GetString(2)); return; }
            }
            else
            {
                bool xzOnly = a.Args.Length == 4 && !float.IsNaN(a.GetFloat(2, float.NaN));
                image = xzOnly ? null : a.GetString(2);
                int at = xzOnly ? 2 : 3;
                Vector3 pos = p.transform.position;
                pos = new Vector3(a.GetFloat(at, pos.x), pos.y, a.GetFloat(at + 1, pos.z));
                Type type = kind == "sign" ? typeof(Signage) : kind == "frame" ? typeof(PhotoFrame) : kind == "pumpkin" ? typeof(CarvablePumpkin) : null;
                if (type == null) { a.ReplyWith("kind must be sign, frame or pumpkin"); return; }
                e = null;
                foreach (BaseNetworkable n in BaseNetworkable.serverEntities.All)
                    if (n.GetType() == type && ((BaseEntity)n).OwnerID == p.userID && Vector3.Distance(n.transform.position, pos) < 0.5f) e = (PaintableEntity)n;
                if (e == null)
                {
                    e = (PaintableEntity)Activator.CreateInstance(type);
                    e.OwnerID = p.userID;
                    e.transform.position = pos;
                    e.Spawn();
                }
            }
            BaseEntity.RPCMessage msg = new BaseEntity.RPCMessage { player = p, textureIndex = 0, image = ImageBytes(image) };
            if (e is Signage s) s.RPC_SetSign(msg);
            else if (e is PhotoFrame f) f.RPC_SetSign(msg);
            else if (e is CarvablePumpkin k) k.RPC_SetSign(msg);
            a.ReplyWith(e.ShortPrefabName + " " + e.net.ID.Value + " painted by " + p.displayName + ", crc " + e.GetTextureCRCs()[0]);
        }

        /// "png" (or nothing): a small PNG of a random colour; "garbage": random bytes; anything else: a file's bytes.
        static byte[] ImageBytes(string image)
        {
            Random r = Random.Shared;
            if (string.IsNullOrEmpty(image) || image == "png")
            {
                uint colour = (uint)r.Next(0x1000000);
                return Png.Encode(16, 16, (x, y) => colour);
            }
            if (image == "garbage")
            {
                byte[] junk = new byte[64];
                r.NextBytes(junk);
                return junk;
            }
            return File.ReadAllBytes(image);
        }
    }
}
