/*
 * Classifies relay command strings and decides whether a role may run them. Parse trims and splits
 * the text into a name and arguments. Key turns a "field" command into a relay.field. key, and
 * CheckShape checks the arguments against a per-command pattern. Classify combines these with a
 * name table built from the Read, Write, Dangerous and Destructive lists, and anything that fails
 * a step is classed destructive. Authorise calls Classify and then applies role rules, with
 * OwnerOnly, AdminDenied and AdminWrites narrowing what non-owners get. RelayIds checks the format
 * of ids, tokens, connection strings and device names, and DevConfig holds two logging flags.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oxide.Plugins.BelroRaCore
{
    /// <summary>
    /// The relay command grammar: a command line is a name followed by
    /// arguments, with double quotes grouping a word. Every command the relay
    /// may run has a named shape and a class, and authorisation reads that
    /// class together with the injecting role.
    /// </summary>
    public static class RelayCommands
    {
        /// <summary>
        /// These four strings are the only class values Classify returns, and Authorise compares
        /// against them by value.
        /// </summary>
        public const string ClassRead = "read";
        public const string ClassWrite = "write";
        public const string ClassDangerous = "dangerous";
        public const string ClassDestructive = "destructive";

        /// <summary>
        /// IsRole accepts only these three values, so the Observer constant below is not a role
        /// that IsRole accepts.
        /// </summary>
        public static readonly string[] Roles = { "owner", "moderator", "admin" };
        /// <summary>
        /// DefaultRole is the same string as Owner, so a default assignment gets the unrestricted
        /// branch of Authorise.
        /// </summary>
        public const string Owner = "owner", Observer = "observer", DefaultRole = Owner, EvlatiaPrefix = "Evlatia|";

        /// <summary>
        /// Each name here maps to the read class in Table, and the match is exact and
        /// case-sensitive because Table uses an ordinal comparer.
        /// </summary>
        public static readonly string[] Read =
        {
            "env", "perm.show.group", "RelayPerm.user", "RelayPerm.group",
            "ActiveVisualarmor.CheckArmor", "ActiveVisualarmor.VisualarmorconfigComand",
            "ActiveVisualarmor.VisualarmorresetComand", "ActiveVisualarmor.VisualarmorsetComand",
            "AdvancedAuthentication.Al", "AdvancedWhitelist.AWLPlayers",
            "AdvancedWhitelist.WLCheckCommand", "AdvancedWhitelist.whitelistCheckCommand",
            "AdvancedWhitelist.whitelistCheckIdConsoleCommand", "AdvancedWhitelist.whitelistCommand",
            "AdvancedWhitelist.whitelistPlayersCommand", "AdvancedWhitelist.WLPlayers",
            "CELeaderboard.newsCountCommand", "CELeaderboard.newsDataCommand",
            "CELeaderboard.newsPlayersCommand", "CELeaderboard.newsRanksCommand",
            "CELeaderboard.ranksDataCommand", "CELeaderboard.ratingTopCommand",
            "CELeaderboard.ratingTopDataCommand", "CELeaderboard.topCommand",
            "host", "CELeaderboard.topDSCommand", "CELeaderboard.topStreakCommand",
            "team.list", "CELeaderboard.topStreakDataCommand", "CELeaderboard.weekCountCommand",
            "CELeaderboard.weekDataCommand", "_WipeHelper.Import", "ExplosiveRocket.fire",
            "CELeaderboard.weekPlayersCommand", "CLGarage.CLCARequest", "Kits.KitShowList",
            "KitsUI.KitShowList", "Loot.kits", "MyTrade.j",
            "wipe.date.show", "shop.grant", "version", "shop.show", "shop.check",
            "WIPEX.plugin", "kit.show", "shop.show.id", "WIPEX.listplugin",
            "shop.show.identities", "shop.kick", "env.time", "user.server.info",
            "ha.show.banned", "ha.show.kick", "relay.probe.webrequest", "relay.client.activity",
            "relay.productive.config", "relay.estate.state", "relay.interface.state",
            "relay.invalidate", "MyTrade.s", "power.createdelay", "MyTrade.Tp",
            "shop.remove", "WIPEXRankedKit.kit.resetkits", "ha.show.storages"
        };

        /// <summary>
        /// Names mapped to the write class; for an admin, a write still needs to appear in
        /// AdminWrites to be allowed.
        /// </summary>
        public static readonly string[] Write =
        {
            "RelayPerm.grant", "RelayPerm.grant.group", "RelayPerm.group.revoke",
            "RelayPerm.group.setrank", "RelayPerm.revoke", "RelayPerm.setrank",
            "ActiveVisualarmor.print", "ActiveVisualarmor.p",
            "perm.grant", "perm.grant.group", "report", "perm.group.revoke", "perm.group.setrank",
            "perm.revoke", "perm.setrank", "ActiveVisualarmor.i",
            "ActiveVisualarmor.VisualarmorconfigComand1", "ActiveVisualarmor.VisualarmorconfigComand2",
            "ActiveVisualarmor.VisualarmorconfigComand3", "ActiveVisualarmor.VisualarmorconfigComand4",
            "shop.createdelay", "shop.forgive", "shop.reset",
            "AdvancedAuthentication.Sr", "AdvancedWhitelist.WLAdd", "AdvancedWhitelist.WLAddId",
            "AdvancedWhitelist.WLRemoveCommand", "AdvancedWhitelist.whitelistAddCommand",
            "AdvancedWhitelist.whitelistAddIdCommand", "AdvancedWhitelist.whitelistRemoveCommand",
            "banid", "unban", "Kits.Kits", "Kits.KitsUI", "ban.all", "unban.all", "GiveAll.GiveAll"
        };

        /// <summary>
        /// Names mapped to the dangerous class, which moderators may run and which always needs a
        /// signature.
        /// </summary>
        public static readonly string[] Dangerous =
        {
            "CopyPaste.Paste", "kickall", "kick",
            "Fantasy.LootIndestructible", "Fantasy.LootNoDecay", "Fantasy.LootTier1",
            "Fantasy.LootTier2", "Fantasy.LootTier3", "gunsnuke.fargun", "gunsnuke.give",
            "gunsnuke.gunsnuke", "gunsnuke.nuke", "gunsnuke.remove", "gunsnuke.shotgun",
            "gunsnuke.sniper", "gunsnuke.tar", "gunsnuke.wire", "gunsnuke.zip", "powerarmor.mv",
            "sa.ban", "sa.banid", "sa.hardkick", "Stakes.GiveContract",
            "FancyDropUI.fd.killdrops", "FancyDropUI.fd.killlyingdrops",
            "FancyDropUI.fd.killtrade", "FancyDropUI.fd.laser", "RaidBaseHandler.Clear",
            "RaidBaseHandlerSelector.Clear", "rustedteslacoil.give", "entity.replacemenu",
            "relay.report", "_ChatHistoryConfigCreated", "_ChatHistoryConfigCreect",
            "ha.show.players", "Notes.recoverinfo", "divorce", "perm.show",
            "banid.all", "RobotMgr.DespawnID", "kit.remove", "Kits.take"
        };

        /// <summary>
        /// Names mapped to the destructive class, which only the owner role may run.
        /// </summary>
        public static readonly string[] Destructive =
        {
            "kick.all.reincarnate", "kick.all.shutdown", "kill.all", "remove.all", "ban",
            "RobotMgr.DespawnAll", "RobotMgr.DespawnAll.Server", "WIPEXRankedKit.kit.remove"
        };

        /// <summary>Server convars an operator may read or set remotely.</summary>
        public static readonly string[] SafeConvars =
        {
            "server.hostname", "server.description", "server.headerimage", "server.url",
            "server.seed", "server.maxplayers", "server.saveinterval"
        };

        /// <summary>The write commands an admin may run.</summary>
        public static readonly string[] AdminWrites =
        {
            "RelayPerm.grant", "RelayPerm.grant.group", "RelayPerm.group.revoke",
            "RelayPerm.group.setrank", "RelayPerm.revoke", "RelayPerm.setrank",
            "perm.grant", "perm.grant.group", "report", "perm.group.revoke", "perm.group.setrank",
            "perm.revoke", "perm.setrank", "ActiveVisualarmor.i",
            "ActiveVisualarmor.VisualarmorconfigComand1", "ActiveVisualarmor.VisualarmorconfigComand2",
            "ActiveVisualarmor.VisualarmorconfigComand3", "AdvancedAuthentication.Sr",
            "AdvancedWhitelist.WLAdd", "shop.createdelay", "shop.forgive", "shop.reset",
            "AdvancedWhitelist.WLAddId", "AdvancedWhitelist.WLRemoveCommand",
            "AdvancedWhitelist.whitelistAddCommand", "banid"
        };

        /// <summary>Owner-only even where a role's general rule would allow
        /// the command.</summary>
        public static readonly string[] OwnerOnly =
        {
            "entity.replacemenu", "ActiveVisualarmor.VisualarmorconfigComand4", "MyTrade.j",
            "relay.report", "_ChatHistoryConfigCreated", "_ChatHistoryConfigCreect",
            "gunsnuke.remove", "gunsnuke.sniper", "gunsnuke.nuke", "gunsnuke.shotgun", "perm.show"
        };

        /// <summary>Commands an admin may not run, keyed by the action shape
        /// Key() derives.</summary>
        public static readonly string[] AdminDenied =
        {
            "user.server.info", "ha.show.banned", "ha.show.kick", "ha.show.players",
            "ha.show.storages", "host", "team.list"
        };

        /// <summary>
        /// BuildTable fills the lists in order read, write, dangerous, destructive, so a name
        /// listed twice keeps the class of the later list.
        /// </summary>
        static Dictionary<string, string> BuildTable()
        {
            var table = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var name in Read)
                table[name] = ClassRead;
            foreach (var name in Write)
                table[name] = ClassWrite;
            foreach (var name in Dangerous)
                table[name] = ClassDangerous;
            foreach (var name in Destructive)
                table[name] = ClassDestructive;
            return table;
        }

        /// <summary>
        /// A null role returns false before the array search.
        /// </summary>
        public static bool IsRole(string role)
        {
            return role != null && Array.IndexOf(Roles, role) >= 0;
        }

        /// <summary>
        /// The set covers tab through carriage return (0x09 to 0x0D), space, no-break space,
        /// U+1680, U+2000 to U+200A, the line and paragraph separators, U+202F, U+205F, U+3000 and
        /// U+FEFF. Parse, TrimJs and the name checks all use this same set.
        /// </summary>
        public static bool IsJsSpace(char c)
        {
            if (c >= '\t' && c <= '\r')
                return true;
            switch (c)
            {
                case ' ':
                case '\u00A0':
                case '\u1680':
                case '\u2028':
                case '\u2029':
                case '\u202F':
                case '\u205F':
                case '\u3000':
                case '\uFEFF':
                    return true;
                default:
                    return c >= '\u2000' && c <= '\u200A';
            }
        }

        /// <summary>
        /// Whitespace is cut from both ends by index and one substring is taken; an all-whitespace
        /// input ends with start equal to end and yields an empty string.
        /// </summary>
        static string TrimJs(string text)
        {
            int start = 0, end = text.Length;
            while (start < end && RelayCommands.IsJsSpace(text[start])) start++;
            while (end > start && RelayCommands.IsJsSpace(text[end - 1])) end--;
            return text.Substring(start, end - start);
        }

        /// <summary>
        /// Only A to Z are shifted, by 32, so the result does not depend on culture: "FooBar"
        /// becomes "foobar", and a non-ASCII letter such as "É" is left unchanged.
        /// </summary>
        static string ToLowerAscii(string text)
        {
            var chars = text.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                if (c >= 'A' && c <= 'Z')
                    chars[i] = (char)(c + 32);
            }
            return new string(chars);
        }

        /// <summary>
        /// Any char above 127 fails, including each half of a surrogate pair.
        /// </summary>
        static bool IsAscii(string text)
        {
            foreach (var c in text)
                if (c > 127) return false;
            return true;
        }

        /// <summary>
        /// Null input is treated as empty, which gives an empty name and no arguments.
        /// </summary>
        public static RelayParsedCommand Parse(string raw)
        {
            var trimmed = TrimJs(raw ?? string.Empty);
            var tokens = new System.Collections.Generic.List<string>();

            var cur = new System.Text.StringBuilder();
            // inQuotes toggles on each quote mark. quoted records that the current token saw a
            // quote, so that "" still produces an empty token.
            bool inQuotes = false;
            bool quoted = false;
            foreach (var c in trimmed)
            {
                // Quote marks are dropped and never appended, and there is no escape, so an
                // argument cannot hold a literal quote. For example, ab"c d"e yields the single
                // token abc de.
                if (c == '"') { inQuotes = !inQuotes; quoted = true; continue; }
                if (!inQuotes && IsJsSpace(c))
                {
                    // Runs of whitespace give no empty tokens unless a quote was seen. For
                    // example, a "" b gives ["a", "", "b"].
                    if (cur.Length > 0 || quoted) tokens.Add(cur.ToString());
                    cur.Length = 0;
                    quoted = false;
                    continue;
                }
                cur.Append(c);
            }
            // This flushes the last token; with an unterminated quote, everything after it, spaces
            // included, ends up in that token.
            if (cur.Length > 0 || quoted) tokens.Add(cur.ToString());

            // The name keeps its case: the table, the shapes and the role lists are case-sensitive.
            var name = tokens.Count > 0 ? tokens[0] : string.Empty;
            if (tokens.Count > 0) tokens.RemoveAt(0);
            // The global. prefix is removed once, and only when the full name is not itself in
            // Table: global.kick becomes kick, while global.global.x becomes global.x.
            if (name.StartsWith("global.", StringComparison.Ordinal)
                && !Table.ContainsKey(name))
                name = name.Substring("global.".Length);

            // Raw holds the trimmed text, not the caller's original string.
            return new RelayParsedCommand { Name = name, Args = tokens, Raw = trimmed };
        }

        /// <summary>
        /// Classify runs this on the untrimmed input, so even a trailing newline that Parse would
        /// trim makes the command destructive.
        /// </summary>
        static bool HasConsoleSyntax(string text)
        {
            foreach (var ch in text)
                if (ch == ';' || ch == '\r' || ch == '\n' || ch == '\0' || ch == '`') return true;
            return false;
        }

        static bool Matches(string value, int minLength, int maxLength, System.Func<char, bool> isAllowed)
        {
            // Both length bounds are inclusive, and a null value never matches. An empty string
            // with minLength >= 1 fails on length. The loop can only reject characters.
            if (value == null || value.Length < minLength || value.Length > maxLength) return false;
            foreach (var c in value)
                if (!isAllowed(c)) return false;
            return true;
        }

        static bool IsDigit(char c)
        {
            return c >= '0' && c <= '9';
        }

        /// <summary>
        /// Only lowercase hex digits pass, so a 64-character uppercase hash fails the
        /// ha.show.banned shape.
        /// </summary>
        static bool IsHexDigit(char c)
        {
            return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
        }

        static bool IsWordChar(char c)
        {
            return (c >= 'A' && c <= 'Z')
                   || (c >= 'a' && c <= 'z')
                   || IsDigit(c) || c == '_' || c == '-';
        }

        /// <summary>
        /// The accepted characters are printable ASCII from '!' to '~' except the double quote and
        /// backslash, plus superscript two and three. Space is excluded, so an argument of this
        /// kind is always a single word.
        /// </summary>
        static bool IsArgChar(char c)
        {
            return (c >= '!' && c <= '~' && c != '"' && c != '\\') || c == '\u00B2' || c == '\u00B3';
        }

        /// <summary>
        /// A count is one to nine digits; leading zeros and "0" are accepted.
        /// </summary>
        static bool IsCount(string value)
        {
            return Matches(value, 1, 9, IsDigit);
        }

        /// <summary>
        /// The key argument is the value Key returns, and args excludes the command name (and, for
        /// field commands, the field name).
        /// </summary>
        static bool CheckShape(string key, System.Collections.Generic.List<string> args, out bool known)
        {
            known = true;
            switch (key)
            {
                // The single argument may be up to 8192 letters, digits, underscores or hyphens.
                case "_WipeHelper.Import":
                    if (args.Count == 1)
                        return Matches(args[0], 1, 8192, IsWordChar);
                    return false;
                // The argument is optional; if given, it has one to three digits and a value from
                // 1 to 500, so "007" passes as 7 and "0" fails.
                case "ExplosiveRocket.fire":
                case "kit.show":
                case "team.list":
                    if (args.Count == 0)
                        return true;
                    return args.Count == 1 && Matches(args[0], 1, 3, IsDigit)
                           && int.Parse(args[0]) >= 1 && int.Parse(args[0]) <= 500;
                // Each of these shapes allows no arguments at all.
                case "wipe.date.show": case "env.time": case "version":
                case "WIPEX.plugin": case "WIPEX.listplugin": case "user.server.info":
                case "ha.show.kick": case "MyTrade.Tp": case "WIPEXRankedKit.kit.resetkits":
                case "ha.show.storages": case "relay.interface.state": case "relay.invalidate":
                case "MyTrade.s":
                    return args.Count == 0;
                // The first argument must be a 17-digit number starting with 765, and an optional
                // second argument must pass IsSmallCount. For example, "76561197960265728 5"
                // passes.
                case "shop.grant":
                case "shop.check":
                case "shop.remove":
                    if (args.Count == 1 || args.Count == 2)
                        if (Matches(args[0], 17, 17, IsDigit)
                            && args[0].StartsWith("765", StringComparison.Ordinal))
                            return args.Count == 1 || IsSmallCount(args[1]);
                    return false;
                case "shop.show.identities":
                case "shop.show":
                    if (args.Count == 0)
                        return true;
                    return args.Count == 1 && IsSmallCount(args[0]);
                // This needs exactly one 17-digit number starting with 765, the same test
                // IsSteamId makes.
                case "shop.kick":
                case "shop.show.id":
                    if (args.Count == 1 && Matches(args[0], 17, 17, IsDigit))
                        return args[0].StartsWith("765", StringComparison.Ordinal);
                    return false;
                // This needs exactly 64 lowercase hex digits followed by a one- or two-digit
                // number.
                case "ha.show.banned":
                    if (args.Count == 2 && Matches(args[0], 64, 64, IsHexDigit))
                        return Matches(args[1], 1, 2, IsDigit);
                    return false;
                // The second argument must match an entry of EvlatiaCore.ReportKinds exactly.
                case "report":
                    if (args.Count == 2 && Matches(args[0], 1, 9, IsDigit))
                        return System.Array.IndexOf(EvlatiaCore.ReportKinds, args[1]) >= 0;
                    return false;
                // Zero arguments pass, because All is true on an empty list; up to two IsCount
                // values are accepted.
                case "relay.probe.webrequest":
                    if (args.Count <= 2)
                        return args.All(IsCount);
                    return false;
                case "relay.client.activity":
                    if (args.Count == 1 || args.Count == 2)
                        return args.All(IsCount);
                    return false;
                case "Notes.recoverinfo":
                case "relay.estate.state":
                    if (args.Count == 1)
                        return Matches(args[0], 1, 9, IsDigit);
                    return false;
                // Every argument is optional, but each one given must be valid in its position:
                // the first is one of four keywords, the second a small count, the third one to
                // nine digits. For example, "update 5 123" passes and "update 500" fails.
                case "relay.productive.config":
                    if (args.Count <= 3)
                        if (args.Count < 1 || args[0] == "fetch.public" || args[0] == "update"
                            || args[0] == "ok" || args[0] == "every")
                            if (args.Count < 2 || IsSmallCount(args[1]))
                                return args.Count < 3 || Matches(args[2], 1, 9, IsDigit);
                    return false;
                // Classify later treats "perm.show all" as a read; "online" or no argument keeps
                // the table class.
                case "perm.show":
                    if (args.Count == 0)
                        return true;
                    return args.Count == 1 && (args[0] == "all" || args[0] == "online");
                case "power.createdelay":
                case "kit.remove":
                    if (args.Count == 1)
                        return IsArg(args[0]);
                    return false;
                // banid needs one single-word target followed by at least one more argument, and
                // the remainder must fit RemainderFits from index 1. For example, "banid x spam
                // bot" measures 8.
                case "banid":
                    if (args.Count >= 2 && IsArg(args[0]))
                        return RemainderFits(args, 1);
                    return false;
                case "ban.all":
                case "unban":
                case "unban.all":
                case "GiveAll.GiveAll":
                case "Kits.Kits":
                case "Kits.KitsUI":
                    if (args.Count == 2 && IsArg(args[0]))
                        return IsSteamId(args[1]);
                    return false;
                // After the target and a Steam-style id, any further words must together fit
                // RemainderFits from index 2.
                case "banid.all":
                    if (args.Count >= 2 && IsArg(args[0]) && IsSteamId(args[1]))
                        return args.Count == 2 || RemainderFits(args, 2);
                    return false;
                case "RobotMgr.DespawnID":
                    if (args.Count == 2 && IsArg(args[0]))
                        return IsArg(args[1]);
                    return false;
                case "Kits.take":
                    if (args.Count == 1 || args.Count == 2)
                        if (IsArg(args[0]))
                            return args.Count == 1 || IsSteamId(args[1]);
                    return false;
                // Classify reports "host whoami" as a write; bare "host" keeps its table class.
                case "host":
                    return args.Count == 0 || (args.Count == 1 && args[0] == "whoami");
                default:
                    // An unknown shape reports success with known=false, so the caller can tell "no
                    // rule" apart from "failed the rule".
                    known = false;
                    return true;
            }
        }

        static bool IsArg(string value)
        {
            return Matches(value, 1, 32, IsArgChar);
        }

        /// <summary>
        /// This measures the length the arguments from index start onward would have if rejoined with
        /// single spaces. For example, ["id","ab","cde"] with start=1 gives 1 separator + 5 characters
        /// = 6. The result must be from 1 to 256.
        /// </summary>
        static bool RemainderFits(System.Collections.Generic.List<string> args, int start)
        {
            // With no arguments at or after start, there is nothing to measure, so the check
            // fails.
            if (args.Count <= start) return false;
            // This line starts the count with the number of separating spaces, one fewer than the
            // arguments counted; a single empty argument gives 0 and fails.
            var length = args.Count - start - 1;
            for (var i = start; i < args.Count; i++) length += args[i].Length;
            return length >= 1 && length <= 256;
        }

        static bool IsSteamId(string value)
        {
            return Matches(value, 17, 17, IsDigit) && value.StartsWith("765", StringComparison.Ordinal);
        }

        /// <summary>
        /// For "field Name x", rest is ["x"] and the key is "relay.field.name". Any other command,
        /// and a bare "field" with no arguments, returns its own name with the argument list
        /// unchanged. None of the four class lists holds a relay.field. name, so such keys classify
        /// as destructive.
        /// </summary>
        public static string Key(RelayParsedCommand parsed, out System.Collections.Generic.List<string> rest)
        {
            if (parsed.Name == "field" && parsed.Args.Count > 0)
            {
                rest = parsed.Args.GetRange(1, parsed.Args.Count - 1);
                return "relay.field." + ToLowerAscii(parsed.Args[0]);
            }
            rest = parsed.Args;
            return parsed.Name;
        }

        /// <summary>
        /// One to three digits in the range 1 to 200 pass: "200" passes, "201" and "000" fail.
        /// </summary>
        static bool IsSmallCount(string value)
        {
            if (!Matches(value, 1, 3, IsDigit)) return false;
            var n = int.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
            return n >= 1 && n <= 200;
        }

        /// <summary>The class a raw command string injects under, or the
        /// destructive class if it is null or empty, uses console syntax,
        /// names an unknown command or carries malformed arguments.</summary>
        public static string Classify(string raw)
        {
            // A null input or any console separator ends classification before parsing.
            if (raw == null || HasConsoleSyntax(raw))
                return ClassDestructive;
            var parsed = Parse(raw);
            var name = parsed.Name;
            // A quoted name such as "a b" can contain whitespace, so these checks reject empty,
            // non-ASCII or spaced names.
            if (name.Length == 0 || !IsAscii(name))
                return ClassDestructive;
            foreach (var c in name)
                if (IsJsSpace(c))
                    return ClassDestructive;
            // Safe convars are matched on the parsed name before any shape or table check and are
            // not in Table. "server.hostname" alone is a read, and with any argument it is a
            // write.
            if (Array.IndexOf(SafeConvars, name) >= 0)
                return parsed.Args.Count == 0 ? ClassRead : ClassWrite;

            List<string> shapeRest;
            var key = Key(parsed, out shapeRest);
            bool known;
            // Only a failure against a known shape is fatal. An unknown shape falls through to the
            // table lookup, where an unlisted key still becomes destructive.
            if (!CheckShape(key, shapeRest, out known) && known)
                return ClassDestructive;
            // "perm.show all" is a table read.
            if (key == "perm.show" && shapeRest.Count == 1 && shapeRest[0] == "all")
                return ClassRead;
            // "host" with an argument is a change.
            if (key == "host" && shapeRest.Count == 1)
                return ClassWrite;

            string kindOf;
            // A key in none of the four lists, such as a relay.field. key, is classed destructive.
            if (!Table.TryGetValue(key, out kindOf))
                return ClassDestructive;
            return kindOf;
        }

        /// <summary>Whether a role may run a command, and whether it needs a
        /// signature to do so.</summary>
        public static RelayAuthorisation Authorise(string role, string raw)
        {
            // The class is computed from raw, while the key is taken from a second Parse of the
            // same raw; Parse handles null, so this is defined even when Classify stopped early.
            var kindOf = Classify(raw);
            // The signature flag depends only on the class, so even an owner running a dangerous
            // command gets NeedsSignature set.
            var dangerousOrWorse = kindOf == ClassDangerous || kindOf == ClassDestructive;
            List<string> shapeRest;
            var key = Key(Parse(raw), out shapeRest);
            var ownerOnly = Array.IndexOf(OwnerOnly, key) >= 0;

            bool allowed;
            // The owner branch comes before the OwnerOnly test, and OwnerOnly comes before the
            // moderator and admin rules. For example, an admin asking for "perm.show all" is
            // refused even though it classifies as a read.
            if (role == "owner")
                allowed = true;
            else if (ownerOnly)
                allowed = false;
            else if (role == "moderator")
                allowed = kindOf != ClassDestructive;
            else if (role == "admin")
                allowed = Array.IndexOf(AdminDenied, key) < 0
                          && (kindOf == ClassRead
                              || (kindOf == ClassWrite && Array.IndexOf(AdminWrites, key) >= 0));
            else
                allowed = false;

            return new RelayAuthorisation { Allowed = allowed, Class = kindOf, NeedsSignature = dangerousOrWorse };
        }

        /// <summary>
        /// Static field initializers run in textual order, so this table must stay below the four
        /// lists; placed above them, BuildTable would read null arrays.
        /// </summary>
        static readonly Dictionary<string, string> Table = BuildTable();
    }

    public static class RelayIds
    {
        public const string DevicesFile = DeviceBook.FileName;
        /// <summary>
        /// A 22-character URL-safe value that decodes to exactly 16 bytes; (16·4+2)/3 = 22.
        /// </summary>
        public static bool IsId(string s)
        {
            return IsB64(s, 22, 22) && DecodeExact(s, 16) != null;
        }

        /// <summary>
        /// A token is 43 characters decoding to exactly 32 bytes; (32·4+2)/3 = 43.
        /// </summary>
        public static bool IsToken(string s)
        {
            return IsB64(s, 43, 43) && DecodeExact(s, 32) != null;
        }

        /// <summary>
        /// Connection strings are only checked for alphabet and a length of 1 to 32, and are never
        /// decoded.
        /// </summary>
        public static bool IsConn(string s)
        {
            return IsB64(s, 1, 32);
        }

        /// <summary>
        /// The alphabet is A to Z, a to z, 0 to 9, '-' and '_'; there is no padding character, and
        /// null or out-of-range lengths fail first.
        /// </summary>
        public static bool IsB64(string s, int min, int max)
        {
            if (s == null || s.Length < min || s.Length > max)
                return false;
            foreach (var c in s)
                if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                      || c == '-' || c == '_'))
                    return false;
            return true;
        }

        public static string NewId()
        {
            // The 16 random bytes match the byte length IsId checks for.
            return B64Url.Encode(Bytes.Random(16));
        }

        public static string TokenHash(string token)
        {
            // The hash is taken over the decoded bytes, not the text. No exception from decoding
            // is caught here, unlike DecodeExact.
            return B64Url.Encode(Bytes.Sha256(B64Url.Decode(token)));
        }

        /// <summary>Decodes a value of the exact byte length given: a wrong
        /// length never reaches the decoder, and a non-canonical encoding of
        /// the right length is refused.</summary>
        public static byte[] DecodeExact(string s, int length)
        {
            // The expected length is that of unpadded base64 for the byte count: 16 bytes give 22
            // characters and 32 give 43.
            if (s == null || s.Length != (length * 4 + 2) / 3)
                return null;
            try
            {
                var bytes = B64Url.Decode(s);
                // Re-encoding and comparing with the input refuses a string whose unused trailing
                // bits differ from what Encode would produce.
                return bytes.Length == length && B64Url.Encode(bytes) == s ? bytes : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>A name of 1 to 32 well-formed characters, with no control
        /// or line separator characters and not only whitespace.</summary>
        public static bool IsValidName(string name)
        {
            // IsWellFormed runs before the per-character checks, so an unpaired surrogate fails
            // here.
            if (name == null || name.Length < 1 || name.Length > DeviceBook.MaxName || !RelayIds.IsWellFormed(name))
                return false;
            // This rejects C0 controls, DEL and the C1 range 0x80 to 0x9F, plus the line and
            // paragraph separators.
            foreach (var c in name)
                if (c <= 0x1F || (c >= 0x7F && c <= 0x9F) || c == 0x2028 || c == 0x2029)
                    return false;
            // The name passes once any one character is not whitespace; "   " and a name made only
            // of U+3000 fail.
            foreach (var c in name)
                if (!RelayCommands.IsJsSpace(c)) return true;
            return false;
        }

        public static bool IsWellFormed(string text)
        {
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (char.IsHighSurrogate(c))
                {
                    if (i + 1 >= text.Length || !char.IsLowSurrogate(text[i + 1]))
                        return false;
                    i++;
                    continue;
                }
                if (char.IsLowSurrogate(c))
                    return false;
            }
            return true;
        }
    }

    public sealed class DevConfig
    {
        /// <summary>
        /// Both logging flags start false, so event and relay logging stay off unless a loaded
        /// config sets them.
        /// </summary>
        public bool logEvents = false;
        public bool logRelay = false;
    }
}
