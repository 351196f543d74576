/*
 * Works out which Oxide plugin a log message came from and rate-limits how often each one is
 * reported. MightMatch is a quick substring screen. TryParse tries a list of regexes on the
 * message, then plugin frames in the stack trace, and normalises the captured name with CleanName.
 * Allow, the only instance method, keeps per-plugin and per-message timestamps in plain
 * dictionaries with no locking, and suppresses repeats inside their windows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Oxide.Plugins.BelroRaCore
{
    /// <summary>
    /// Pure message matching, no Oxide dependency.
    /// </summary>
    public sealed class PluginErrorDetector
    {
        /// <summary>
        /// Both windows are in seconds, and Allow subtracts timestamps directly, so its now must be
        /// in seconds too.
        /// </summary>
        public const int PerPluginSec = 60;
        public const int SameMessageSec = 600;

        /// <summary>
        /// Keyed by plugin name. lastByMessage is keyed by the plugin plus the first 80 characters
        /// of the message.
        /// </summary>
        private readonly Dictionary<string, long> lastByPlugin = new Dictionary<string, long>();
        private readonly Dictionary<string, long> lastByMessage = new Dictionary<string, long>();

        /// <summary>
        /// Cheap guard before the full parse. Might over-match, fine.
        /// </summary>
        public static bool MightMatch(string condition, string stack)
        {
            // A stack naming any Oxide.Plugins frame passes whatever the message says, matched
            // ignoring case. Otherwise the message must contain one of the phrases below.
            if (!string.IsNullOrEmpty(stack) && stack.IndexOf("oxide.plugins.", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (string.IsNullOrEmpty(condition)) return false;
            return condition.IndexOf("Failed to call hook", StringComparison.Ordinal) >= 0
                || condition.IndexOf("Exception while", StringComparison.OrdinalIgnoreCase) >= 0
                || condition.IndexOf("Error while", StringComparison.OrdinalIgnoreCase) >= 0
                || condition.IndexOf("Could not load plugin", StringComparison.OrdinalIgnoreCase) >= 0
                || condition.IndexOf("NullReferenceException", StringComparison.OrdinalIgnoreCase) >= 0
                || condition.IndexOf(" at Oxide.", StringComparison.Ordinal) >= 0
                || (condition.IndexOf("PLUGIN_ERROR_MARKER", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Tried in order, and the first match wins, so the specific hook and load shapes are
        /// checked before the broad alternation. Each pattern captures the name in group "p", which
        /// stops lazily at the first delimiter its suffix or lookahead allows. For example, "Print
        /// File: Foo.cs" matches only the sixth pattern, which captures "Foo".
        /// </summary>
        private static readonly Regex[] Patterns =
        {
            new Regex(@"Exception while resolving hook '(?<p>[A-Za-z0-9_.+ ()-]+?)\+"),
            new Regex(@"Could not load plugin '(?<p>[A-Za-z0-9_.+ ()-]+?)(?=[@\./])"),
            new Regex(@"Failed to call hook '(?<p>[A-Za-z0-9_.+ ()-]+?)\s+\("),
            new Regex(@"(?:An exception occurred while performing|The Bootstrap '|An exception occurred when creating the\s+|Exception while prototyping |Could not load plugin '|while executing the method|Loaded plugin |Exception while trying to load plugin |Plugin '|Failed to load extension )(?<p>[A-Za-z0-9_.+ ()-]+?)(?=\s+(?:plugin|failed|has no\b|or one of|extension|v?[\d]))"),
            new Regex(@"Exception while trying to load plugin items of (?:type )?(?<p>\S+)"),
            new Regex(@"Print File:\s*(?<p>[A-Za-z0-9_.+-]+)\.cs"),
            new Regex(@"Assembly compile failed:\s+.*?/(?<p>[A-Za-z0-9_.+-]+)\.cs\(\d+"),
            new Regex(@"(?:Handles:|Failed on)\s+(?:Hook onto\s+)?(?<p>[A-Za-z0-9_.+-]+)\.(?=[A-Za-z0-9$]+\()"),
            new Regex(@"Hook: (?<p>[A-Za-z0-9_.+-]+)\."),
        };

        /// <summary>
        /// Matches frames of the form "at Oxide.Plugins.Name.". A "+" is allowed in the name so
        /// nested type names are kept whole.
        /// </summary>
        private static readonly Regex StackPlugin = new Regex(@"at Oxide\.Plugins\.(?<p>[A-Za-z0-9_+]+)\.");
        /// <summary>
        /// Strips a trailing version that follows whitespace, such as " v1.2.3" or " 2.0".
        /// </summary>
        private static readonly Regex VersionSuffix = new Regex(@"\s+v?\d[\w.+-]*$");

        /// <summary>
        /// Pulls the plugin name from known log line shapes, falling back to the stack trace.
        /// </summary>
        public static bool TryParse(string condition, string stack, out string plugin, out string message)
        {
            plugin = null;
            message = null;
            if (string.IsNullOrEmpty(condition)) return false;
            // Messages starting with EvlatiaCommands.Prefix are never parsed.
            if (condition.StartsWith(EvlatiaCommands.Prefix, StringComparison.Ordinal)) return false;

            foreach (var pattern in Patterns)
            {
                var match = pattern.Match(condition);
                if (match.Success)
                {
                    plugin = CleanName(match.Groups["p"].Value);
                    break;
                }
            }
            // Used only when no pattern matched. The first frame in stack order that does not name
            // BelroRaCore is taken, so that plugin's own frames are skipped.
            if (plugin == null && !string.IsNullOrEmpty(stack))
            {
                foreach (Match match in StackPlugin.Matches(stack))
                {
                    var candidate = match.Groups["p"].Value;
                    if (candidate != "BelroRaCore") { plugin = candidate; break; }
                }
            }
            // A pattern match whose name cleans down to an empty string also counts as no match.
            if (string.IsNullOrEmpty(plugin)) return false;

            // The reported message is the first line of condition, clipped to 300 characters.
            message = EvlatiaText.Clip(EvlatiaText.FirstLine(condition), 300);
            return true;
        }

        /// <summary>
        /// Plain mod names: path, .cs extension and version suffix are stripped.
        /// </summary>
        public static string CleanName(string raw)
        {
            // Null becomes empty. Example: "plugins/Foo v1.2.cs" loses its path to give "Foo
            // v1.2.cs", loses ".cs" to give "Foo v1.2", then loses its version to give "Foo". The
            // result is clipped to 64 characters.
            string name = (raw ?? string.Empty).Trim();
            int slash = Math.Max(name.LastIndexOf('/'), name.LastIndexOf('\\'));
            if (slash >= 0) name = name.Substring(slash + 1);
            if (name.EndsWith(".cs", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 3);
            name = VersionSuffix.Replace(name, string.Empty);
            return EvlatiaText.Clip(name.Trim(), 64);
        }

        /// <summary>Same plugin once a minute, same message once per ten minutes, at most.</summary>
        public bool Allow(string plugin, string message, long now)
        {
            string key = plugin + "|" + EvlatiaText.Clip(message, 80);
            long last;
            // The plugin window is checked first, and a rejected call updates neither timestamp,
            // so suppression counts from the last allowed report. Example: allowed at 100, a call
            // at 150 is refused (50 < 60), and a different message at 160 passes. The same message
            // as at 100 is refused until 700.
            if (lastByPlugin.TryGetValue(plugin, out last) && now - last < PerPluginSec) return false;
            if (lastByMessage.TryGetValue(key, out last) && now - last < SameMessageSec) return false;
            lastByPlugin[plugin] = now;
            lastByMessage[key] = now;

            // Once more than 500 message keys exist, entries at least 600 s old are dropped, since
            // they can no longer suppress anything.
            if (lastByMessage.Count > 500)
            {
                foreach (string staleKey in lastByMessage.Where(kv => now - kv.Value >= SameMessageSec).Select(kv => kv.Key).ToList())
                    lastByMessage.Remove(staleKey);
            }
            return true;
        }
    }
}
