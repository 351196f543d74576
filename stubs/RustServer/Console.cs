// A stand-in for the game server, not the game: its console, chat, RCon and convars, written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace Facepunch
{
    /// A console-name key with value equality over its text.
    public readonly struct StringView : IEquatable<StringView>
    {
        readonly string text;
        public StringView(string text) { this.text = text ?? string.Empty; }
        public static explicit operator StringView(string s) => new StringView(s);
        public bool Equals(StringView other) => string.Equals(ToString(), other.ToString(), StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is StringView v && Equals(v);
        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(ToString());
        public override string ToString() => text ?? string.Empty;
    }

    public static class RCon
    {
        public enum LogType { Generic = 0, Error = 1, Warning = 2, Chat = 3, Report = 4 }

        /// What was broadcast to RCon clients, as "Type: text".
        public static readonly List<string> Broadcasts = new List<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Broadcast(LogType type, object obj)
        {
            string line = type + ": " + Describe(obj);
            Broadcasts.Add(line);
            Console.WriteLine("[rcon] " + line);
        }

        static string Describe(object obj)
        {
            if (obj == null) return "null";
            if (obj is string s) return s;
            StringBuilder b = new StringBuilder("{");
            foreach (var p in obj.GetType().GetProperties())
                b.Append(b.Length > 1 ? ", " : "").Append(p.Name).Append('=').Append(p.GetValue(obj));
            return b.Append('}').ToString();
        }
    }
}

public static class ConsoleSystem
{
    /// Set on a failed Run (unknown command, refused, or a command that threw).
    public static string LastError;

    public struct Option
    {
        public bool IsQuiet;
        public Network.Connection Connection;
        public static Option Server => new Option();
        public Option Quiet() { Option o = this; o.IsQuiet = true; return o; }
        public Option FromConnection(Network.Connection connection) { Option o = this; o.Connection = connection; return o; }
    }

    public static class Index
    {
        public static class Server
        {
            public static Dictionary<Facepunch.StringView, Command> Dict = new Dictionary<Facepunch.StringView, Command>();
        }
    }

    public class Command
    {
        public string Name, Parent, FullName, Description;
        public bool ServerAdmin, ServerUser, Variable;
        public Action<Arg> Call;
    }

    public class Arg
    {
        public Network.Connection Connection;
        public Facepunch.StringView[] Args = new Facepunch.StringView[0];
        public string FullString = string.Empty;
        public string Reply;

        public void ReplyWith(string text) { Reply = text; }

        public string GetString(int i, string fallback = null) => Args != null && i < Args.Length ? Args[i].ToString() : fallback;
        public ulong GetULong(int i) => ulong.TryParse(GetString(i), out ulong v) ? v : 0UL;
        public float GetFloat(int i, float fallback) => float.TryParse(GetString(i), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : fallback;
        /// The argument text after the first n arguments.
        public string RestFrom(int n)
        {
            string s = FullString.Trim();
            for (int k = 0; k < n && s.Length > 0; k++)
            {
                int end = s[0] == '"' ? s.IndexOf('"', 1) + 1 : s.IndexOf(' ');
                s = end <= 0 || end >= s.Length ? string.Empty : s.Substring(end).TrimStart();
            }
            return s.Length > 1 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;
        }
    }

    /// Runs "name args..." synchronously on the calling thread and returns the reply (null if none or on failure).
    public static string Run(Option options, string command)
    {
        LastError = null;
        string line = (command ?? string.Empty).Trim();
        int space = line.IndexOf(' ');
        string name = space < 0 ? line : line.Substring(0, space);
        string rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
        Command cmd = null;
        var dict = Index.Server.Dict;
        if (name.Length > 0 && dict != null && !dict.TryGetValue((Facepunch.StringView)name, out cmd))
            dict.TryGetValue((Facepunch.StringView)name.ToLowerInvariant(), out cmd);
        if (cmd == null || cmd.Call == null)
        {
            LastError = "Unknown command: " + name;
            return null;
        }
        Network.Connection c = options.Connection;
        if (c != null && !cmd.ServerUser && !(cmd.ServerAdmin && c.authLevel > 0))
        {
            LastError = "Permission denied: " + name;
            return null;
        }
        Arg arg = new Arg { Connection = c, FullString = rest, Args = Split(rest) };
        try { cmd.Call(arg); }
        catch (Exception e)
        {
            LastError = name + " failed: " + e.Message;
            UnityEngine.Debug.LogException(e);
            return null;
        }
        if (!options.IsQuiet && !string.IsNullOrEmpty(arg.Reply)) UnityEngine.Debug.Log(arg.Reply);
        return arg.Reply;
    }

    /// Whitespace-separated arguments; double quotes group words and are removed.
    public static Facepunch.StringView[] Split(string text)
    {
        List<Facepunch.StringView> list = new List<Facepunch.StringView>();
        StringBuilder cur = new StringBuilder();
        bool quoted = false, any = false;
        foreach (char ch in text ?? string.Empty)
        {
            if (ch == '"') { quoted = !quoted; any = true; }
            else if (char.IsWhiteSpace(ch) && !quoted)
            {
                if (any) list.Add(new Facepunch.StringView(cur.ToString()));
                cur.Clear(); any = false;
            }
            else { cur.Append(ch); any = true; }
        }
        if (any) list.Add(new Facepunch.StringView(cur.ToString()));
        return list.ToArray();
    }
}

namespace ConVar
{
    public static class Chat
    {
        public enum ChatChannel { Global = 0, Team = 1, Server = 2, Local = 3 }

        public static bool enabled = true;

        /// Chat lines the server broadcast, as "[channel] name: text".
        public static readonly List<string> History = new List<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ValueTask<bool> BroadcastChatMessage(ChatChannel targetChannel, ulong userId, string username, string message, BasePlayer player)
        {
            if (!enabled || string.IsNullOrEmpty(message)) return new ValueTask<bool>(false);
            // The game drops the line of a player who has its chat-mute flag.
            if (player != null && player.HasPlayerFlag(BasePlayer.PlayerFlags.ChatMute)) return new ValueTask<bool>(false);
            string line = "[" + targetChannel + "] " + username + ": " + message;
            History.Add(line);
            UnityEngine.Debug.Log("[chat] " + line);
            return new ValueTask<bool>(true);
        }
    }

    public static class Server
    {
        public static string hostname = "Stand-in Server";
        public static string tags = "standin";
        public static string level = "Procedural Map";
        public static string levelurl = string.Empty;
    }
}

public static class Performance
{
    public sealed class Report
    {
        public int frameRate;
        public long memoryUsageSystem;
    }

    /// Refreshed by the frame loop.
    public static Report report = new Report();
}
