// A stand-in for the game server, not the game: its players, entities, signs and file storage, written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Network
{
    public class Connection
    {
        public BaseNetworkable player;
        public uint authLevel;
        public string username;
        public ulong userid;
        public string ipaddress;
    }

    public class Networkable
    {
        public NetworkableId ID;
        public Connection connection;
    }
}

public readonly struct NetworkableId : IEquatable<NetworkableId>
{
    public readonly ulong Value;
    public NetworkableId(ulong value) { Value = value; }
    public bool Equals(NetworkableId other) => Value == other.Value;
    public override bool Equals(object obj) => obj is NetworkableId n && n.Value == Value;
    public override int GetHashCode() => Value.GetHashCode();
    public override string ToString() => Value.ToString();
}

public class BaseNetworkable : MonoBehaviour
{
    public sealed class EntityRealm
    {
        readonly Dictionary<NetworkableId, BaseNetworkable> byId = new Dictionary<NetworkableId, BaseNetworkable>();
        public int Count => byId.Count;
        public BaseNetworkable Find(NetworkableId id) => byId.TryGetValue(id, out var e) ? e : null;
        public void Add(BaseNetworkable e) { byId[e.net.ID] = e; }
        public void Remove(BaseNetworkable e) { if (e.net != null && Find(e.net.ID) == e) byId.Remove(e.net.ID); }
        public IEnumerable<BaseNetworkable> All => new List<BaseNetworkable>(byId.Values);
        public void Clear() { byId.Clear(); }
    }

    public static EntityRealm serverEntities = new EntityRealm();
    static ulong lastId = 1000;

    public Network.Networkable net;
    public bool IsDestroyed { get; private set; }

    /// Gives the entity a fresh net ID (if it has none) and registers it in serverEntities.
    public void Spawn()
    {
        if (net == null) net = new Network.Networkable { ID = new NetworkableId(++lastId) };
        serverEntities.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Kill()
    {
        if (IsDestroyed) return;
        IsDestroyed = true;
        serverEntities.Remove(this);
        if (this is BasePlayer p) { BasePlayer.activePlayerList.Remove(p); BasePlayer.sleepingPlayerList.Remove(p); }
        if (this is MapMarker m) MapMarker.serverMapMarkers.Remove(m);
        UnityEngine.Debug.Log("Killed " + GetType().Name + " " + (net != null ? net.ID.Value : 0UL));
    }
}

public class BaseEntity : BaseNetworkable
{
    /// The sign RPC's message: who painted, which face, and the image bytes the client sent.
    public class RPCMessage
    {
        public BasePlayer player;
        public int textureIndex;
        public byte[] image;
    }

    public string ShortPrefabName = "entity";
    public ulong OwnerID;
    public BaseEntity parentEntity;
    public int NetworkUpdates;

    public BaseEntity GetParentEntity() => parentEntity;
    /// <summary>
    /// This only counts calls on NetworkUpdates so callers can check that an update was asked for.
    /// The game instead sends the entity's changed state to the clients that see it.
    /// </summary>
    public void SendNetworkUpdate(BasePlayer.NetworkQueue queue) { NetworkUpdates++; }
}

public class BasePlayer : BaseEntity
{
    [Flags]
    public enum PlayerFlags { IsAdmin = 1, Sleeping = 2, Wounded = 4, Connected = 8, ChatMute = 16 }

    public enum NetworkQueue { Update = 0, UpdateDistance = 1 }

    public static List<BasePlayer> activePlayerList = new List<BasePlayer>();
    public static List<BasePlayer> sleepingPlayerList = new List<BasePlayer>();

    public ulong userID;
    public string displayName;
    public ulong currentTeam;
    public float health = 100f;
    public bool IsNpc;
    public PlayerFlags playerFlags;
    public PlayerEyes eyes = new PlayerEyes();
    public BaseEntity lastAttacker;
    public DamageType lastDamage;
    bool dead;

    /// What this player was sent: chat lines (ChatMessage) and UI RPCs (CommunityEntity.ClientRPC).
    public readonly List<string> ChatReceived = new List<string>();
    public readonly List<(string rpc, string payload)> RpcReceived = new List<(string rpc, string payload)>();

    public BasePlayer() { ShortPrefabName = "player"; }

    public string UserIDString => userID.ToString();
    public bool IsConnected => net != null && net.connection != null;
    public bool IsAdmin => HasPlayerFlag(PlayerFlags.IsAdmin);
    public bool IsDead() => dead;
    public bool IsSleeping() => HasPlayerFlag(PlayerFlags.Sleeping);
    public bool IsWounded() => !dead && HasPlayerFlag(PlayerFlags.Wounded);
    public bool HasPlayerFlag(PlayerFlags f) => (playerFlags & f) == f;
    public void SetPlayerFlag(PlayerFlags f, bool on) { playerFlags = on ? playerFlags | f : playerFlags & ~f; }
    public void Respawn() { dead = false; health = 100f; }

    public static BasePlayer FindByID(ulong id) => activePlayerList.Find(p => p != null && p.userID == id);
    public static BasePlayer FindSleeping(ulong id) => sleepingPlayerList.Find(p => p != null && p.userID == id);

    public void ChatMessage(string msg)
    {
        ChatReceived.Add(msg);
        System.Console.WriteLine("[to " + displayName + "] " + msg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerConnected(Network.Connection connection)
    {
        connection.player = this;
        net.connection = connection;
        SetPlayerFlag(PlayerFlags.Sleeping, false);
        SetPlayerFlag(PlayerFlags.Connected, true);
        UnityEngine.Debug.Log(displayName + "[" + userID + "] joined from " + connection.ipaddress);
    }

    /// The hit's damage comes off health; the player dies when it reaches 0 (the stand-in has no armour or wounded state).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(HitInfo info)
    {
        if (dead) return;
        health -= info != null && info.damageTypes != null ? info.damageTypes.Total() : health;
        lastAttacker = info != null ? info.Initiator : null;
        lastDamage = info != null && info.damageTypes != null ? info.damageTypes.GetMajorityDamageType() : DamageType.Generic;
        if (health > 0f) return;
        dead = true;
        health = 0f;
        UnityEngine.Debug.Log(displayName + "[" + userID + "] was killed by " + (lastAttacker is BasePlayer k ? k.displayName : lastAttacker != null ? lastAttacker.ShortPrefabName : lastDamage.ToString()));
    }
}

public class PlayerEyes { public Quaternion rotation; }

public class HitInfo
{
    public BaseEntity Initiator;
    public WeaponEntity Weapon;
    public BaseEntity WeaponPrefab;
    public DamageTypeList damageTypes;
    public int boneArea;
    public string boneName;
}

public class WeaponEntity : BaseEntity
{
    public Item item;
    public Item GetItem() => item;
}

public enum DamageType { Generic, Bullet, Slash, Stab, Blunt, Bite, Explosion, Fall, Suicide }

public class DamageTypeList
{
    public DamageType majority;
    public float total;
    public DamageType GetMajorityDamageType() => majority;
    public float Total() => total;
}

public class Phrase
{
    public string token, english;
    public Phrase(string token, string english) { this.token = token; this.english = english; }
}

public class Item { public ItemDefinition info; }

public class ItemDefinition
{
    public string shortname;
    public Phrase displayName;
}

public static class ItemManager
{
    static readonly Dictionary<string, string> names = new Dictionary<string, string>
    {
        ["rifle.ak"] = "Assault Rifle", ["rifle.bolt"] = "Bolt Action Rifle", ["pistol.revolver"] = "Revolver",
        ["smg.thompson"] = "Thompson", ["shotgun.pump"] = "Pump Shotgun", ["bow.hunting"] = "Hunting Bow",
        ["knife.combat"] = "Combat Knife", ["rock"] = "Rock", ["wood"] = "Wood", ["stones"] = "Stones",
    };

    public static ItemDefinition FindItemDefinition(string shortname)
    {
        // Only the ten shortnames listed above resolve here. Any other shortname gives null,
        // although the game defines many more items.
        if (shortname == null || !names.TryGetValue(shortname, out string english)) return null;
        return new ItemDefinition { shortname = shortname, displayName = new Phrase(shortname, english) };
    }
}

public interface ISignage
{
    uint[] GetTextureCRCs();
    void SetTextureCRCs(uint[] crcs);
    NetworkableId NetworkID { get; }
    int TextureCount { get; }
    FileStorage.Type FileType { get; }
}

public interface IUGCBrowserEntity { void ClearContent(); }

public class Signage : RustServer.PaintableEntity, ISignage
{
    public Signage() : base("sign.wooden.small", 1) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetSign(RPCMessage msg) { Paint(msg); }
}

public class PhotoFrame : RustServer.PaintableEntity, ISignage
{
    public PhotoFrame() : base("photoframe.portrait", 1) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetSign(RPCMessage msg) { Paint(msg); }
}

public class CarvablePumpkin : RustServer.PaintableEntity, ISignage
{
    public CarvablePumpkin() : base("carvable.pumpkin", 1) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetSign(RPCMessage msg) { Paint(msg); }
}

namespace RustServer
{
    /// What the three sign kinds share; each still declares its own RPC_SetSign.
    public abstract class PaintableEntity : BaseEntity
    {
        uint[] textureIds;

        protected PaintableEntity(string prefab, int faces) { ShortPrefabName = prefab; textureIds = new uint[faces]; }

        public NetworkableId NetworkID => net.ID;
        public int TextureCount => textureIds.Length;
        public FileStorage.Type FileType => FileStorage.Type.png;
        public uint[] GetTextureCRCs() => textureIds;
        public void SetTextureCRCs(uint[] crcs) { textureIds = crcs; }

        /// Stores the painted image for the face and points the face at its crc.
        protected void Paint(RPCMessage msg)
        {
            if (msg == null || msg.image == null || msg.textureIndex < 0 || msg.textureIndex >= textureIds.Length) return;
            textureIds[msg.textureIndex] = FileStorage.server.Store(msg.image, FileType, net.ID, (uint)msg.textureIndex);
            SendNetworkUpdate(BasePlayer.NetworkQueue.Update);
        }
    }
}

public class FileStorage
{
    public enum Type { png = 0, jpg = 1, ogg = 2 }

    public static FileStorage server = new FileStorage();
    readonly Dictionary<(uint, Type, NetworkableId, uint), byte[]> files = new Dictionary<(uint, Type, NetworkableId, uint), byte[]>();

    public int Count { get { lock (files) return files.Count; } }

    /// Stores a copy of the bytes; the crc is their CRC-32.
    public uint Store(byte[] data, Type type, NetworkableId entity, uint face)
    {
        uint crc = RustServer.Png.Crc32(data, 0, data.Length);
        lock (files) files[(crc, type, entity, face)] = (byte[])data.Clone();
        return crc;
    }

    public byte[] Get(uint crc, Type type, NetworkableId entity, uint face)
    {
        lock (files) return files.TryGetValue((crc, type, entity, face), out byte[] d) ? d : null;
    }

    public void RemoveExact(uint crc, Type type, NetworkableId entity, uint face)
    {
        lock (files) files.Remove((crc, type, entity, face));
    }

    public void Clear() { lock (files) files.Clear(); }
}

public struct RpcTarget
{
    public string Function;
    public BasePlayer Target;
    public static RpcTarget Player(string function, BasePlayer player) => new RpcTarget { Function = function, Target = player };
}

public class CommunityEntity : BaseEntity
{
    public static CommunityEntity ServerInstance = new CommunityEntity();

    /// Records the call on the target player and prints it (payload cut to 160 characters).
    public void ClientRPC(RpcTarget target, string payload)
    {
        if (target.Target == null) return;
        target.Target.RpcReceived.Add((target.Function, payload));
        string shown = payload == null ? "" : payload.Length > 160 ? payload.Substring(0, 160) + "..." : payload;
        System.Console.WriteLine("[rpc to " + target.Target.displayName + "] " + target.Function + " " + shown);
    }
}

public class MapMarker : BaseEntity
{
    public static List<MapMarker> serverMapMarkers = new List<MapMarker>();
    public ProtoBuf.AppMarkerType appType;
}

public class HackableLockedCrate : BaseEntity
{
    public bool hacking, hacked;
    public bool IsFullyHacked() => hacked;
    public bool IsBeingHacked() => hacking && !hacked;
}

public class BradleySpawner
{
    public static BradleySpawner singleton = new BradleySpawner();
    public BradleyAPC spawned;
}

public class BradleyAPC : BaseEntity
{
    public float health = 1000f;
    public bool IsAlive() => !IsDestroyed && health > 0f;
}
