using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Oxide.Plugins.BelroRaCore
{
    /// <summary>
    /// Base32 "Crockford" pairing codes. A 13-byte random input becomes 20 characters over
    /// the unambiguous alphabet "0123456789ABCDEFGHJKMNPQRSTVWXYZ" (no I, L, O, U),
    /// 5 bits per char.
    /// </summary>
    public static class PairingCode
    {
        public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        public const int Length = 20;

        private static readonly byte[] Salt = Encoding.ASCII.GetBytes("belrora/pairing/v1");
        private static readonly byte[] PairIdInfo = Encoding.ASCII.GetBytes("belrora/pair-id/v1");
        private static readonly byte[] PskInfo = Encoding.ASCII.GetBytes("belrora/psk/v1");
        private static readonly Regex CodePattern =
            new Regex(@"\b[0-9A-Za-z](?:[0-9A-Za-z]|[-\s][0-9A-Za-z]){19}\b", RegexOptions.CultureInvariant);

        /// <summary>13 random bytes -> 20 chars.</summary>
        public static string Generate()
        {
            // 13 bytes give 104 bits, enough for the 100 bits that the 20 characters hold.
            return FromBytes(Bytes.Random(13));
        }

        /// <summary>
        /// Deterministic: the same bytes always render the same code, regardless of platform
        /// (pure integer math over a fixed alphabet).
        /// </summary>
        public static string FromBytes(byte[] random)
        {
            if (random == null || random.Length < 13) throw new ArgumentException("need at least 13 bytes");
            var sb = new StringBuilder(Length);
            for (int i = 0; i < Length; i++)
            {
                int bitOff = i * 5, val = 0;
                for (int b = 0; b < 5; b++)
                {
                    int bit = bitOff + b;
                    // The bits are read MSB-first across byte boundaries; 20 chars x 5 bits = 100
                    // bits, so only the top 4 bits of the 13th byte are used.
                    val = (val << 1) | ((random[bit >> 3] >> (7 - (bit & 7))) & 1);
                }
                sb.Append(Alphabet[val]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Canonical 20-char form, or null when the input can't be a code at all (longer than
        /// 64 chars, a control or non-ASCII character other than tab, a character outside the
        /// alphabet, or the wrong length after cleanup): lowercase is uppercased, O->0,
        /// I/L->1 (Crockford aliases), dash/space/tab ignored.
        /// </summary>
        public static string Normalize(string input)
        {
            // This rejects oversized input before the per-character scans, so later loops stay
            // bounded.
            if (input == null || input.Length > 64) return null;       // cheap pre-filter
            foreach (char rawCheck in input)
            {
                if (rawCheck < 0x20 || rawCheck > 0x7e)
                {
                    if (rawCheck != '\t') return null;
                }
            }
            var sb = new StringBuilder(Length);
            foreach (char raw in input)
            {
                char c = raw;
                // Mapping to upper case before the alias checks lets 'o', 'i' and 'l' become 0 and
                // 1 as well.
                if (c >= 'a' && c <= 'z') c = (char)(c - 32);
                if (c == '-' || c == ' ' || c == '\t') continue;
                if (c == 'O') c = '0';
                else if (c == 'I' || c == 'L') c = '1';
                // 'U' stays unmapped and is rejected here, like any other character outside the
                // alphabet.
                if (Alphabet.IndexOf(c) < 0) return null;
                sb.Append(c);
            }
            return sb.Length == Length ? sb.ToString() : null;
        }

        /// <summary>
        /// Replace candidate pairing-code spans with a redaction marker, but only when
        /// MightContainCode finds a candidate in the text.
        /// </summary>
        public static string Redact(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // The quick scan gates the regex; the regex matches 20 alphanumerics, each optionally
            // preceded by a single dash or whitespace, within word boundaries.
            return MightContainCode(text) ? CodePattern.Replace(text, "- [pairing code redacted] -") : text;
        }

        private static bool IsAsciiAlnum(char c) { return (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'); }
        private static bool IsAlphabetChar(char c)
        {
            if (c >= 'a' && c <= 'z') c = (char)(c - 32);
            return IsAsciiAlnum(c) && c != 'I' && c != 'L' && c != 'O' && c != 'U';
        }

        public static bool MightContainCode(string text)
        {
            int n = text.Length, i = 0;
            while (i < n)
            {
                if (!IsAsciiAlnum(text[i])) { i++; continue; }
                int start = i; bool allInAlphabet = true;
                while (i < n && IsAsciiAlnum(text[i])) { if (allInAlphabet && !IsAlphabetChar(text[i])) allInAlphabet = false; i++; }
                // Runs containing I, L, O or U are skipped, although Normalize would accept I, L
                // and O as aliases.
                if (!allInAlphabet) continue;
                int len = i - start;
                // A candidate is either a 20-character run from the alphabet or a 5-character
                // group followed by '-' or whitespace, the separators the regex accepts.
                bool candidate = len == Length || (len == 5 && i < n && (text[i] == '-' || char.IsWhiteSpace(text[i])));
                if (candidate) return true;
            }
            return false;
        }

        /// <summary>
        /// Hyphenated 5x4 display form, or throws on anything that isn't a
        /// 20-char normalized code.
        /// </summary>
        public static string Format(string normalized)
        {
            // Only the length is checked, so characters are not validated; pass the output of
            // Normalize.
            if (normalized == null || normalized.Length != Length) throw new ArgumentException("not a canonical 20-char code");
            return normalized.Substring(0, 5) + "-" + normalized.Substring(5, 5) + "-"
                 + normalized.Substring(10, 5) + "-" + normalized.Substring(15, 5);
        }

        /// <summary>
        /// HKDF-SHA256 derive, RFC 5869:
        /// salt = ASCII("belrora/pairing/v1"), ikm = ASCII(normalized),
        /// pair_id = B64URL(HKDF(info="belrora/pair-id/v1", 16 bytes)),
        /// psk = HKDF(info="belrora/psk/v1", 32 bytes) — both from a single
        /// HKDF-Extract(PRK) + HKDF-Expand(PRK, info).
        /// </summary>
        public static void Derive(string normalized, out string pairId, out byte[] psk)
        {
            if (normalized == null || normalized.Length != Length) throw new ArgumentException("not a canonical 20-char code");
            // Both outputs share one PRK and differ only by info, so pair id and PSK are
            // independent yet fixed for a given code.
            byte[] prk = Hkdf.Extract(Salt, Encoding.ASCII.GetBytes(normalized));
            pairId = B64Url.Encode(Hkdf.Expand(prk, PairIdInfo, 16));
            psk = Hkdf.Expand(prk, PskInfo, 32);
        }
    }
}
