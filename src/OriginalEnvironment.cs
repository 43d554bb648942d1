/*
 * Imports environment settings from another program's JSON config file into a copy of the current
 * Options, validating each recognised field. Merge streams the file through the nested Reader and
 * hands each known key to ReadField, which uses List for array fields. Unknown keys are skipped,
 * and the copy is returned only after the whole object has parsed; ChangedCount then compares it
 * with the original. Any parse, encoding or range error becomes an InvalidDataException, and
 * because edits go only to the copy, the caller's Options stay as they were.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Path = System.IO.Path;

namespace GuardDesk
{
    // 导入读取的是原版写出的配置。安全字段沿用同一份校验器；
    // 任一字段无效则整体中止，保持全有或全无。
    internal static class OriginalEnvironment
    {
        /// <summary>
        /// Only these keys are read; any other key's value is parsed and discarded by Reader.Skip,
        /// so an unknown field fails the import only if it is malformed JSON.
        /// </summary>
        private static readonly HashSet<string> Fields = new HashSet<string>(StringComparer.Ordinal)
        {
            "exit_ips", "allowed_countries", "utc_offset_hours", "locale_lang",
            "interval_seconds", "paused", "gateway_mode", "autostart",
        };
        /// <summary>
        /// Resolved on each access against the current user's local application data folder.
        /// </summary>
        internal static string DefaultPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "gallebex-guard", "config.json"); } }
        internal static Options Merge(string path, Options current, out int changed)
        {
            // Set to zero first so it has a defined value when an exception escapes; on success it
            // holds ChangedCount of current versus the returned copy.
            changed = 0;
            Options next = current.Copy();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            // 只共享读取与删除权限，读取期间其他进程不能改写该文件。
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            {
                // Empty files and files over 262144 bytes are rejected before any decoding starts.
                if (stream.Length == 0 || stream.Length > 262144)
                    throw new InvalidDataException("原版配置文件为空或超过读取上限。");
                // The throwing UTF-8 decoder turns invalid bytes into DecoderFallbackException,
                // caught below; BOM detection is off, so a leading BOM arrives as a U+FEFF
                // character.
                using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true), false))
                {
                    Reader json = new Reader(reader);
                    try
                    {
                        // Drops that U+FEFF character, because Reader.Next skips only JSON
                        // whitespace and would otherwise see it as an unexpected token.
                        if (reader.Peek() == '\uFEFF') reader.Read();
                        json.Require('{');
                        if (!json.Take('}'))
                        {
                            do
                            {
                                string key = json.String(true);
                                json.Require(':');
                                // continue in a do-while jumps to the while test, so after
                                // skipping an unknown value the loop still expects a comma or the
                                // closing brace.
                                if (!Fields.Contains(key)) { json.Skip(0); continue; }
                                // A repeated known key fails the whole import even when both
                                // values are identical; repeated unknown keys are not tracked.
                                if (!seen.Add(key)) throw new InvalidDataException("原版配置存在重复字段：" + key + "。");
                                // The InvalidDataException raised here is not a FormatException,
                                // so the outer handler lets the field-specific message pass
                                // through unchanged.
                                try { ReadField(next, json, key); }
                                catch (FormatException) { throw new InvalidDataException("原版配置字段格式或范围无效：" + key + "。"); }
                            } while (json.Take(','));
                            json.Require('}');
                        }
                        // Only whitespace may follow the closing brace; any further character,
                        // such as a second object, fails the import.
                        if (json.Next() != -1) throw new FormatException();
                    }
                    catch (FormatException) { throw new InvalidDataException("原版配置不是完整的 JSON 对象。"); }
                    catch (DecoderFallbackException) { throw new InvalidDataException("原版配置的 UTF-8 编码无效。"); }
                }
            }
            // An object with no recognised keys, including {}, is an error rather than an empty
            // merge.
            if (seen.Count == 0) throw new InvalidDataException("原版配置中没有可导入的环境设置。");
            changed = ChangedCount(current, next);
            return next;
        }
        /// <summary>
        /// Counts settings rather than properties: the address list and its first entry count
        /// together as one, so the result ranges from 0 to 8.
        /// </summary>
        internal static int ChangedCount(Options before, Options after)
        {
            int count = 0;
            if (before.ExpectedIps != after.ExpectedIps || before.ExpectedIp != after.ExpectedIp) count++;
            if (before.AllowedCountries != after.AllowedCountries) count++;
            if (before.ExpectedUtc != after.ExpectedUtc) count++;
            if (before.LanguagePrefix != after.LanguagePrefix) count++;
            if (before.Interval != after.Interval) count++;
            if (before.Automatic != after.Automatic) count++;
            if (before.GatewayMode != after.GatewayMode) count++;
            if (before.StartAtLogin != after.StartAtLogin) count++;
            return count;
        }
        /// <summary>
        /// Returns the de-duplicated values in first-seen order; an empty array yields an empty
        /// result, which the caller stores as a cleared setting.
        /// </summary>
        private static string[] List(Reader json, bool addresses)
        {
            List<string> values = new List<string>();
            json.Require('[');
            if (json.Take(']')) return values.ToArray();
            do
            {
                string value = json.String(true).Trim();
                if (addresses)
                {
                    string canonical;
                    // Each address is replaced by its canonical form from Options.TryAddress, so
                    // entries that canonicalise to the same text collapse into one below.
                    if (!Options.TryAddress(value, out canonical) || canonical.Length == 0) throw new FormatException();
                    value = canonical;
                }
                else
                {
                    // Country codes are trimmed and upper-cased before the check, so ["us", " US
                    // "] becomes the single entry "US".
                    value = value.ToUpperInvariant();
                    if (!NetworkAudit.IsCountryCode(value)) throw new FormatException();
                }
                if (!values.Contains(value)) values.Add(value);
                // The 128 limit counts entries after de-duplication; country lists have no count
                // limit here.
                if (addresses && values.Count > 128) throw new FormatException();
            } while (json.Take(','));
            json.Require(']');
            return values.ToArray();
        }
        /// <summary>
        /// Reads JSON straight from a TextReader with Peek and Read, building no document tree;
        /// callers drive it token by token, and syntax errors surface as FormatException.
        /// </summary>
        internal sealed class Reader
        {
            private readonly TextReader input;
            private readonly int maxDepth;
            internal Reader(TextReader input, int maxDepth = 64) { this.input = input; this.maxDepth = maxDepth; }
            /// <summary>
            /// Skips only the four JSON whitespace characters and returns the next character
            /// without consuming it, or -1 at end of input.
            /// </summary>
            internal int Next() { while (input.Peek() == ' ' || input.Peek() == '\t' || input.Peek() == '\r' || input.Peek() == '\n') input.Read(); return input.Peek(); }
            /// <summary>
            /// Consumes the character only when it matches, so a failed Take leaves the input in
            /// place for another check.
            /// </summary>
            internal bool Take(char c) { if (Next() != c) return false; input.Read(); return true; }
            internal void Require(char c) { if (!Take(c)) throw new FormatException(); }
            private void Literal(string value) { foreach (char c in value) if (input.Read() != c) throw new FormatException(); }
            internal bool Boolean()
            {
                // Any value starting with 't' must spell true; anything else must spell false, so
                // null or a number here fails inside Literal.
                if (Next() == 't') { Literal("true"); return true; }
                Literal("false");
                return false;
            }
            /// <summary>
            /// With capture false, characters are validated but not stored, which is how Skip
            /// passes over keys and string values; maxLength counts decoded characters, not raw
            /// escapes.
            /// </summary>
            internal string String(bool capture, int maxLength = Int32.MaxValue)
            {
                Require('"');
                StringBuilder value = capture ? new StringBuilder() : null;
                for (int c = input.Read(); c != '"'; c = input.Read())
                {
                    // End of input reads as -1, which is also below 0x20, so an unterminated
                    // string fails here just like a raw control character.
                    if (c < 0x20) throw new FormatException();
                    if (c == '\\')
                    {
                        c = input.Read();
                        switch (c)
                        {
                            case '"': case '\\': case '/': break;
                            case 'b': c = '\b'; break;
                            case 'f': c = '\f'; break;
                            case 'n': c = '\n'; break;
                            case 'r': c = '\r'; break;
                            case 't': c = '\t'; break;
                            case 'u':
                                c = 0;
                                for (int i = 0; i < 4; i++)
                                {
                                    int v = input.Read();
                                    if (v < 0 || !Uri.IsHexDigit((char)v)) throw new FormatException();
                                    c = c * 16 + Uri.FromHex((char)v);
                                }
                                break;
                            default: throw new FormatException();
                        }
                    }
                    if (capture) { if (value.Length >= maxLength) throw new FormatException(); value.Append((char)c); }
                }
                return capture ? value.ToString() : null;
            }
            private static bool Digit(int c) { return c >= '0' && c <= '9'; }
            private void ReadChar(StringBuilder value) { char c = (char)input.Read(); if (value != null) value.Append(c); }
            private void Digits(StringBuilder value)
            {
                if (!Digit(input.Peek())) throw new FormatException();
                do ReadChar(value); while (Digit(input.Peek()));
            }
            /// <summary>
            /// Follows the JSON number grammar: optional minus, a lone 0 or a digit run, optional
            /// fraction, optional signed exponent. For "012" only the 0 is consumed, so 12 fails at
            /// the caller's next expected token; with value null the characters are consumed
            /// without being kept.
            /// </summary>
            private void Number(StringBuilder value)
            {
                if (Next() == '-') ReadChar(value);
                if (input.Peek() == '0') ReadChar(value); else Digits(value);
                if (input.Peek() == '.') { ReadChar(value); Digits(value); }
                if (input.Peek() == 'e' || input.Peek() == 'E')
                {
                    ReadChar(value);
                    if (input.Peek() == '-' || input.Peek() == '+') ReadChar(value);
                    Digits(value);
                }
            }
            internal int Integer()
            {
                StringBuilder value = new StringBuilder();
                Number(value);
                int result;
                // Only a leading sign is allowed, so valid JSON numbers such as 1.0 or 1e2, and
                // values outside the Int32 range, fail as FormatException.
                if (!Int32.TryParse(value.ToString(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out result)) throw new FormatException();
                return result;
            }
            internal void Skip(int depth)
            {
                // Each nested object or array adds one level, so exceeding maxDepth bounds
                // recursion; a character that starts no other value falls to Number, which throws
                // unless a digit follows.
                if (depth > maxDepth) throw new FormatException();
                switch (Next())
                {
                    case '{': input.Read(); if (Take('}')) return; do { String(false); Require(':'); Skip(depth + 1); } while (Take(',')); Require('}'); return;
                    case '[': input.Read(); if (Take(']')) return; do Skip(depth + 1); while (Take(',')); Require(']'); return;
                    case '"': String(false); return;
                    case 't': Literal("true"); return;
                    case 'f': Literal("false"); return;
                    case 'n': Literal("null"); return;
                    default: Number(null); return;
                }
            }
        }
        /// <summary>
        /// Accepts a 2–8 letter primary tag followed by any number of hyphenated 1–8 character
        /// alphanumeric subtags, such as zh-CN or en.
        /// </summary>
        private static readonly Regex Language = new Regex(@"\A[A-Za-z]{2,8}(?:-[A-Za-z0-9]{1,8})*\z", RegexOptions.CultureInvariant);
        private static void ReadField(Options next, Reader json, string key)
        {
            switch (key)
            {
                case "exit_ips":
                    {
                        string[] values = List(json, true);
                        // Entries are stored newline-separated, and the first is also kept as the
                        // single expected address; an empty array clears both.
                        next.ExpectedIps = String.Join("\n", values);
                        next.ExpectedIp = values.Length == 0 ? "" : values[0];
                        break;
                    }
                case "allowed_countries": next.AllowedCountries = String.Join(",", List(json, false)); break;
                case "utc_offset_hours":
                    {
                        int offset = json.Integer();
                        // Accepts whole hours from -14 to 14, plus -24 as one extra allowed value.
                        if (offset != -24 && (offset < -14 || offset > 14)) throw new FormatException();
                        next.ExpectedUtc = offset.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
                case "locale_lang":
                    {
                        string value = json.String(true).Trim();
                        // An empty string is allowed and clears the prefix; otherwise at most 64
                        // characters that match Language.
                        if (value.Length > 64 || (value.Length > 0 && !Language.IsMatch(value))) throw new FormatException();
                        next.LanguagePrefix = value;
                        break;
                    }
                case "interval_seconds":
                    {
                        int value = json.Integer();
                        if (!Options.IsValidInterval(value)) throw new FormatException();
                        next.Interval = value;
                        break;
                    }
                // The file stores whether checks are paused, while Options stores whether they run
                // automatically, hence the negation.
                case "paused": next.Automatic = !json.Boolean(); break;
                case "gateway_mode": next.GatewayMode = json.Boolean(); break;
                case "autostart": next.StartAtLogin = json.Boolean(); break;
            }
        }
    }
}
