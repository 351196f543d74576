// A stand-in for the game server, not the game: world facts, users, saving, the map image and time of day, written from the mod's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ProtoBuf
{
    public enum AppMarkerType { Undefined = 0, Explosion = 1, CH47 = 2, CargoShip = 3, Crate = 4, PatrolHelicopter = 5 }
}

public static class World
{
    public static uint Seed = 12345;
    public static uint Size = 3000;
}

public static class SaveRestore
{
    public static string WipeId = Guid.NewGuid().ToString("N");
    public static DateTime SaveCreatedTime = DateTime.UtcNow;
    public static int SaveCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Save(bool andWait)
    {
        SaveCount++;
        UnityEngine.Debug.Log("Saved " + BaseNetworkable.serverEntities.Count + " entities");
        return true;
    }
}

public static class ServerUsers
{
    public enum UserGroup { None = 0, Owner = 1, Moderator = 2, Banned = 3 }

    public class User
    {
        public ulong steamid;
        public UserGroup group;
        public string username, notes;
        public long expiry;
    }

    static readonly Dictionary<ulong, User> users = new Dictionary<ulong, User>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Set(ulong uid, UserGroup group, string username, string notes, long expiry)
    {
        if (group == UserGroup.None) users.Remove(uid);
        else users[uid] = new User { steamid = uid, group = group, username = username, notes = notes, expiry = expiry };
        UnityEngine.Debug.Log("User " + uid + " (" + username + ") is now " + group + (string.IsNullOrEmpty(notes) ? "" : ": " + notes));
    }

    public static User Get(ulong uid) => users.TryGetValue(uid, out User u) ? u : null;

    public static List<User> GetAll(UserGroup group)
    {
        List<User> list = new List<User>();
        foreach (User u in users.Values) if (u.group == group) list.Add(u);
        return list;
    }

    public static void Clear() { users.Clear(); }
}

public static class ServerTagCompressor
{
    /// The stand-in's tags are never compressed.
    public static string DecompressSingleTag(string tag) => tag;
}

public class SingletonComponent<T>
{
    public static T Instance;
}

public class ConnectionQueue
{
    public int Queued, Joining;
}

public class ServerMgr
{
    public ConnectionQueue connectionQueue = new ConnectionQueue();
    public bool Stopped;

    /// The player is saved as a sleeper: off the active list and without a connection.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClientDisconnected(string strReason, Network.Connection connection)
    {
        BasePlayer p = connection != null ? connection.player as BasePlayer : null;
        if (p == null) return;
        BasePlayer.activePlayerList.Remove(p);
        p.SetPlayerFlag(BasePlayer.PlayerFlags.Connected, false);
        p.SetPlayerFlag(BasePlayer.PlayerFlags.Sleeping, true);
        p.net.connection = null;
        connection.player = null;
        if (!p.IsDestroyed && !BasePlayer.sleepingPlayerList.Contains(p)) BasePlayer.sleepingPlayerList.Add(p);
        UnityEngine.Debug.Log(p.displayName + "[" + p.userID + "] disconnected: " + strReason);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SvStop()
    {
        Stopped = true;
        UnityEngine.Debug.Log("Server is stopping");
    }
}

public static class TerrainMeta
{
    public static TerrainPath Path = new TerrainPath();
}

public class TerrainPath
{
    public List<LandmarkInfo> Landmarks = new List<LandmarkInfo>
    {
        LandmarkInfo.At("lighthouse", "Lighthouse", 700f, 900f),
        LandmarkInfo.At("gas_station", null, -400f, 250f),
    };
}

public class LandmarkInfo : MonoBehaviour
{
    public bool shouldDisplayOnMap = true;
    public Phrase displayPhrase;

    public static LandmarkInfo At(string token, string english, float x, float z)
    {
        LandmarkInfo l = new LandmarkInfo { displayPhrase = new Phrase(token, english) };
        l.transform.position = new Vector3(x, 10f, z);
        return l;
    }
}

public static class MapImageRenderer
{
    /// A flat land-coloured square of the world's size on an ocean border, as PNG bytes.
    public static byte[] Render(out int width, out int height, out Color background, float scale, bool lossy, bool transparent, int oceanMargin)
    {
        int land = (int)(World.Size * scale);
        width = height = land + 2 * oceanMargin;
        background = new Color(0.20f, 0.36f, 0.47f, 1f);
        int lo = oceanMargin, hi = oceanMargin + land;
        return RustServer.Png.Encode(width, height, (x, y) => x >= lo && x < hi && y >= lo && y < hi ? 0x6E7F4Au : 0x335C78u);
    }
}

public class TOD_Sky
{
    public static TOD_Sky Instance = new TOD_Sky();
    public TOD_CycleParameters Cycle = new TOD_CycleParameters();
    public TOD_Components Components = new TOD_Components();
    public float SunriseTime = 7f, SunsetTime = 19.5f;
    public bool IsDay => Cycle.Hour >= SunriseTime && Cycle.Hour < SunsetTime;
}

public class TOD_CycleParameters { public float Hour = 12f; }

public class TOD_Components { public TOD_Time Time = new TOD_Time(); }

public class TOD_Time
{
    public float DayLengthInMinutes = 45f;
    public bool ProgressTime = true;
    public bool UseTimeCurve;
    public AnimationCurve TimeCurve = new AnimationCurve(new[] { 0f, 24f }, new[] { 0f, 24f });
}

namespace RustServer
{
    /// A minimal PNG writer (8-bit RGB, no filtering) and the CRC-32 it needs.
    public static class Png
    {
        static readonly uint[] table = MakeTable();

        static uint[] MakeTable()
        {
            uint[] t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }

        public static uint Crc32(byte[] data, int offset, int count)
        {
            uint c = 0xFFFFFFFFu;
            for (int i = offset; i < offset + count; i++) c = table[(c ^ data[i]) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }

        /// rgb(x, y) gives 0xRRGGBB for each pixel.
        public static byte[] Encode(int width, int height, Func<int, int, uint> rgb)
        {
            MemoryStream idat = new MemoryStream();
            using (ZLibStream z = new ZLibStream(idat, CompressionLevel.Fastest, true))
            {
                byte[] row = new byte[1 + width * 3];
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        uint c = rgb(x, y);
                        row[1 + x * 3] = (byte)(c >> 16); row[2 + x * 3] = (byte)(c >> 8); row[3 + x * 3] = (byte)c;
                    }
                    z.Write(row, 0, row.Length);
                }
            }
            MemoryStream png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            byte[] ihdr = new byte[13];
            BigEndian(ihdr, 0, (uint)width); BigEndian(ihdr, 4, (uint)height);
            ihdr[8] = 8; ihdr[9] = 2; // 8 bits, RGB
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", idat.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] buf = new byte[12 + data.Length];
            BigEndian(buf, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) buf[4 + i] = (byte)type[i];
            Buffer.BlockCopy(data, 0, buf, 8, data.Length);
            BigEndian(buf, 8 + data.Length, Crc32(buf, 4, 4 + data.Length));
            s.Write(buf, 0, buf.Length);
        }

        static void BigEndian(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }
    }
}
