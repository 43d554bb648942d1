/*
 * Surveys the geolocation permissions saved by local browsers and turns them into one check row.
 * Check walks the standard profile folders of four Chromium-family browsers and Firefox, and pairs
 * each folder with the registry policy that ReadPolicy reads. InspectRoot parses each profile into
 * Grants: ChromiumProfile reads the Preferences JSON, while FirefoxProfile reads prefs.js and
 * permissions.sqlite. AddProfile then folds every profile into one shared Survey of counts and
 * detail lines. The Survey is cached for 30 seconds behind a lock. Permission values mean 1 allow,
 * 2 block and 3 ask throughout, and any other value is tallied as unverified.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace GuardDesk {
    internal static class BrowserLocation {
        /// <summary>
        /// Check holds Gate for its whole body, so only one scan runs at a time and cached is read
        /// and replaced only under this lock.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Measures the time since the last scan and is restarted each time cached is replaced,
        /// which drives the 30-second reuse in Check.
        /// </summary>
        private static readonly Stopwatch Age = Stopwatch.StartNew();
        private static Survey cached;

        /// <summary>
        /// Per-profile tallies of saved site rules by value, plus the profile default (3, ask,
        /// unless parsed otherwise) and a global off switch that only FirefoxProfile sets.
        /// </summary>
        internal sealed class Grants {
            internal int Allow;
            internal int Block;
            internal int Ask;
            internal int Unknown;
            internal int Default = 3;
            internal bool LocationDisabled;
        }

        /// <summary>
        /// Default 0 means no policy default. Allow and Block count listed sites, and Unknown
        /// counts unreadable or invalid entries. BlocksNewRequestsOnly is set for Firefox, where
        /// AddProfile still lets saved allow rules grant location under a block default.
        /// </summary>
        internal sealed class Policy {
            internal int Default;
            internal int Allow;
            internal int Block;
            internal int Unknown;
            internal bool BlocksNewRequestsOnly;
        }

        /// <summary>
        /// Profiles counts every profile folded in across all browsers. Allowed counts the profiles
        /// judged to grant location. Partial counts profiles, folders or limits that could not be
        /// fully verified. Details gets one line per such event, in scan order.
        /// </summary>
        internal sealed class Survey {
            internal int Profiles;
            internal int Allowed;
            internal int Partial;
            internal readonly List<string> Details = new List<string>();
        }

        /// <summary>
        /// These imports bind to the winsqlite3 library that ships with Windows, and only
        /// FirefoxProfile calls them. If the DLL or an entry point is missing, InspectRoot catches
        /// the error and records a partial read for that profile.
        /// </summary>
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_open_v2(byte[] name, out IntPtr db, int flags, IntPtr vfs);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_close(IntPtr db);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int sqlite3_prepare16_v2(IntPtr db, string sql, int len, out IntPtr statement, IntPtr tail);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_step(IntPtr stmt);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_column_int(IntPtr stmt, int column);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern long sqlite3_column_int64(IntPtr stmt, int column);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_finalize(IntPtr stmt);

        /// <summary>
        /// Expects the reader at '{' and passes each key to read, which must consume exactly that
        /// key's value before the next comma or '}'. An empty object never calls read.
        /// </summary>
        private static void Fields(OriginalEnvironment.Reader json, Action<string> read) {
            json.Require('{');
            if (json.Take('}')) return;
            do { var key = json.String(true, 16384); json.Require(':'); read(key); } while (json.Take(','));
            json.Require('}');
        }

        private static int Permission(OriginalEnvironment.Reader r) {
            if (r.Next() == '{') {
                var approximate = -1; var precise = -1;
                Fields(r, k => {
                    if (k == "approximate") approximate = r.Integer();
                    else if (k == "precise") precise = r.Integer();
                    else r.Skip(0);
                });
                // In the object form, a missing part or a part outside 1..3 gives -1. Either part
                // at 1 gives 1, both at 2 give 2, and the rest give 3. For example, approximate 2
                // with precise 3 gives 3, and approximate 1 with precise 2 gives 1.
                if (approximate < 1 || approximate > 3 || precise < 1 || precise > 3) return -1;
                if (approximate == 1 || precise == 1) return 1;
                return approximate == 2 && precise == 2 ? 2 : 3;
            }
            // A bare number is returned unchecked, so callers must judge its range. Any other
            // value is skipped and yields -1.
            if (r.Next() >= '0' && r.Next() <= '9') return r.Integer();
            r.Skip(0);
            return -1;
        }

        /// <summary>
        /// Reads only profile.default_content_setting_values and
        /// profile.content_settings.exceptions and skips everything else. Site exceptions from the
        /// plain list and the with-options list are gathered in separate maps. Those maps are
        /// merged so that the options list wins, and the result is counted into Grants. now decides
        /// which expiring exceptions still count.
        /// </summary>
        internal static Grants ChromiumProfile(string text, DateTime now) {
            var g = new Grants();
            var legacy = new Dictionary<string, int>();
            var modern = new Dictionary<string, int>();
            var json = new OriginalEnvironment.Reader(new StringReader(text), 80);
            int? oldDefault = null, newDefault = null;
            Fields(json, top => {
                if (top != "profile") {
                    json.Skip(0);
                    return;
                }
                Fields(json, pref => {
                    if (pref == "default_content_setting_values") {
                        // Modern geolocation is the enforced Chromium projection.
                        Fields(json, k => {
                            if (k == "geolocation") oldDefault = Permission(json);
                            else if (k == "geolocation_with_options") newDefault = Permission(json);
                            else json.Skip(0);
                        });
                        return;
                    }
                    if (pref != "content_settings") {
                        json.Skip(0);
                        return;
                    }
                    Fields(json, k => {
                        if (k != "exceptions") {
                            json.Skip(0);
                            return;
                        }
                        Fields(json, kind => {
                            // Chromium can contain both typed lists for one axis. The site-setting
                            // UI and privacy evaluation use options; that list wins on conflict.
                            var map = kind == "geolocation" ? legacy : kind == "geolocation_with_options" ? modern : null;
                            if (map == null) {
                                json.Skip(0);
                                return;
                            }
                            Fields(json, site => {
                                // Caps each list at 2048 sites: the 2049th site throws
                                // FormatException, and InspectRoot then reports the profile as not
                                // fully read.
                                if (map.Count >= 2048) throw new FormatException();
                                var expiry = 0L; var setting = -1;
                                Fields(json, field => {
                                    if (field == "setting") setting = Permission(json);
                                    else if (field == "expiration") {
                                        // A non-numeric expiration throws rather than being
                                        // treated as never expiring.
                                        if (!long.TryParse(json.String(true, 24), NumberStyles.None, CultureInfo.InvariantCulture, out expiry)) {
                                            throw new FormatException();
                                        }
                                    } else json.Skip(0);
                                });
                                // An expiration of 0 keeps the site. Otherwise the expiration is
                                // compared with now expressed as microseconds since 1601
                                // (file-time ticks divided by 10), and expired sites are dropped.
                                // A site with no setting field is kept as -1 and later tallied as
                                // Unknown.
                                if (expiry == 0 || expiry > now.ToFileTimeUtc() / 10) map[site] = setting;
                            });
                        });
                    });
                });
            });
            // Any content after the top-level object rejects the whole file.
            if (json.Next() != -1) throw new FormatException();
            // The with-options default wins over the plain one. If neither is present, or the
            // stored value is 0, the default is ask (3). For example, plain 1 with options 2 gives
            // Default 2, and the next check adds one Unknown.
            g.Default = newDefault ?? oldDefault ?? 3;
            if (g.Default == 0) g.Default = 3;
            // A default outside 1..3 is kept as read, so DefaultLabel later shows it as unknown.
            if (g.Default < 1 || g.Default > 3) g.Unknown++;
            if (oldDefault != null && newDefault != null && (oldDefault.Value != newDefault.Value
                                                             || oldDefault.HasValue != newDefault.HasValue)) {
                g.Unknown++; // defaults disagree; use modern side
            }
            // Options entries overwrite plain entries for the same site, and a differing value
            // adds one Unknown. For example, plain A = 1 with options A = 2 counts A once as
            // Block, plus Unknown 1.
            foreach (var kv in modern) {
                int old;
                if (legacy.TryGetValue(kv.Key, out old) && old != kv.Value) g.Unknown++;
                legacy[kv.Key] = kv.Value; // replicate the conflict resolver
            }
            foreach (var v in legacy.Values) Count(g, v);
            return g;
        }
        /// <summary>
        /// Any value other than 1, 2 or 3, including the -1 from Permission, counts as Unknown.
        /// </summary>
        private static void Count(Grants g, int v) { if (v == 1) g.Allow++; else if (v == 2) g.Block++; else if (v == 3) g.Ask++; else g.Unknown++; }
        private static string DefaultLabel(int n) { switch (n) { case 3: return "询问"; case 2: return "禁止"; case 1: return "允许"; default: return "未知"; } }

        /// <summary>
        /// A policy default overrides the profile default. A profile or policy unknown marks the
        /// profile partial, but it is still counted and may still count as granting.
        /// </summary>
        internal static void AddProfile(Survey survey, string browser, Grants g, Policy policy) {
            var effective = policy.Default != 0 ? policy.Default : g.Default;
            // Grants location unless it is switched off globally. Otherwise a grant needs one of
            // three things: an effective allow default, a policy-listed allowed site, or saved
            // allow rules that still apply because there is no policy default or the Firefox
            // block-new-requests policy is in force. For example, a Chrome policy default of 2
            // with three saved allow rules is not a grant, and the line notes that the rules are
            // limited. Firefox with BlockNewRequests=1 and one allow rule is a grant.
            var grant = !g.LocationDisabled && (effective == 1 || policy.Allow > 0
                        || ((policy.Default == 0 || policy.BlocksNewRequestsOnly) && g.Allow > 0));
            if (grant) survey.Allowed++;
            if (g.Unknown + policy.Unknown > 0) survey.Partial++;
            // Incremented before the summary is built, so each line shows the profile's 1-based
            // index across all browsers, not within one browser.
            survey.Profiles++;

            var summary = browser + " 配置 " + survey.Profiles + "：默认" + DefaultLabel(effective)
                          + (policy.Default == 0 ? "" : "（组织策略）")
                          + "；保存的站点规则：允许 " + g.Allow + "、禁止 " + g.Block + "、询问 " + g.Ask;
            if (g.LocationDisabled) summary += "；浏览器已保存全局关闭定位";
            if (policy.Default != 0 && g.Allow > 0 && !policy.BlocksNewRequestsOnly) {
                summary += "（用户规则受组织策略限制）";
            }
            if (policy.Allow + policy.Block > 0) {
                summary += "；组织站点规则：允许 " + policy.Allow + "、禁止 " + policy.Block;
            }
            if (g.Unknown + policy.Unknown > 0) summary += "；部分权限未核实";
            survey.Details.Add(summary + "。");
        }

        /// <summary>
        /// Reads the key under HKCU, then HKLM. List counts add up across both hives, but a valid
        /// HKLM default replaces an HKCU one. Chromium defaults 1..3 are used as they are. For
        /// Firefox, BlockNewRequests 1 maps to block (2) and 0 maps to ask (3). Any other value
        /// adds Unknown.
        /// </summary>
        private static Policy ReadPolicy(string key, bool firefox) {
            var policy = new Policy { BlocksNewRequestsOnly = firefox };
            foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine }) {
                try {
                    using (var policies = hive.OpenSubKey("SOFTWARE\\Policies\\" + key)) {
                        if (policies == null) continue;
                        var value = policies.GetValue(firefox ? "BlockNewRequests" : "DefaultGeolocationSetting");
                        if (value != null) {
                            int n;
                            if (int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out n)
                                && (firefox ? n == 0 || n == 1 : n >= 1 && n <= 3)) {
                                policy.Default = firefox ? (n == 1 ? 2 : 3) : n;
                            } else policy.Unknown++;
                        }
                        foreach (var name in firefox ? new[] { "Allow", "Block" } : new[] {
                            "GeolocationAllowedForUrls", "PreciseGeolocationAllowedForUrls",
                            "ApproximateGeolocationAllowedForUrls", "GeolocationBlockedForUrls" }) {
                            using (var list = policies.OpenSubKey(name)) {
                                if (list == null) continue;
                                var entries = list.GetValueNames();
                                // Counts only value names that are integers without a leading zero
                                // and that hold a non-blank string. For example, "1" and "2"
                                // count, but "01" or an empty "3" do not.
                                int count = entries.Count(n => Regex.IsMatch(n, "^[1-9]\\d*$") && !string.IsNullOrWhiteSpace(list.GetValue(n) as string));
                                // Lists whose names contain "Block" add to Block. Every allowed
                                // list, including the precise and approximate ones, adds to Allow.
                                if (name.Contains("Block")) policy.Block += count; else policy.Allow += count;
                            }
                        }
                    }
                } catch (Exception e) {
                    // A read error marks only this hive as unverified, and the other hive is still
                    // read.
                    if (!MetadataFiles.ReadError(e)) throw;
                    policy.Unknown++;
                }
            }
            return policy;
        }

        /// <summary>
        /// Firefox profiles are found as folders that hold prefs.js. Chromium profiles are found as
        /// folders named Default, Profile N or Guest Profile.
        /// </summary>
        private static void InspectRoot(Survey survey, string root, string name, Policy policy, bool firefox) {
            try {
                if (!MetadataFiles.Exists(root, true)) return;
                var profiles = Directory.EnumerateDirectories(root)
                    .Where(path => firefox ? File.Exists(Path.Combine(path, "prefs.js")) : Regex.IsMatch(Path.GetFileName(path), "^(Default|Profile \\d+|Guest Profile)$"))
                    .Take(33).ToList();
                if (profiles.Count > 32) {
                    survey.Partial++;
                    survey.Details.Add(name + " 配置数超过读取上限。");
                }
                foreach (var profile in profiles.Take(32)) {
                    try {
                        var grants = firefox ? FirefoxProfile(profile)
                            : ChromiumProfile(MetadataFiles.Text(Path.Combine(profile, "Preferences"), 8_388_608), DateTime.UtcNow);
                        AddProfile(survey, name, grants, policy);
                    } catch (Exception e) {
                        // A failing profile, including one that fails because winsqlite3 is
                        // missing, becomes one partial line while the remaining profiles are still
                        // read. Other exceptions propagate.
                        if (!MetadataFiles.ReadError(e) && !(e is DllNotFoundException) && !(e is EntryPointNotFoundException)) throw;
                        survey.Partial++;
                        survey.Details.Add(name + " 有一份配置未能完整读取。");
                    }
                }
            } catch (Exception e) {
                if (!MetadataFiles.ReadError(e)) throw;
                survey.Partial++; survey.Details.Add(name + " 配置目录未能读取。");
            }
        }

        /// <summary>
        /// Rescans only when nothing is cached or the cache is at least 30 seconds old. Callers
        /// that arrive during a scan wait on Gate and then reuse its result. windows is copied into
        /// Detail as given.
        /// </summary>
        internal static CheckResult Check(string local, string roaming, string windows) {
            Survey s;
            lock (Gate) {
                if (cached == null || Age.ElapsedMilliseconds >= 30000) {
                    s = new Survey();
                    // Each row lists the display name, the data folder under local, and the
                    // registry policy key.
                    var roots = new[] {
                        new[] { "Edge", "Microsoft\\Edge", "Microsoft\\Edge" },
                        new[] { "Chrome", "Google\\Chrome", "Google\\Chrome" },
                        new[] { "Brave", "BraveSoftware\\Brave-Browser", "BraveSoftware\\Brave" },
                        new[] { "Chromium", "Chromium", "Chromium" } };
                    foreach (var app in roots) {
                        InspectRoot(s, Path.Combine(local, app[1], "User Data"), app[0], ReadPolicy(app[2], false), false);
                    }
                    InspectRoot(s, Path.Combine(roaming, "Mozilla\\Firefox\\Profiles"), "Firefox",
                        ReadPolicy("Mozilla\\Firefox\\Permissions\\Location", true), true);
                    cached = s; Age.Restart();
                } else s = cached;
            }
            // Any granting profile gives warn. Otherwise, no readable profile or any partial one
            // gives unknown, and only a complete scan gives ok. The partial note is appended even
            // when the state is warn.
            var state = s.Allowed > 0 ? "warn" : s.Profiles == 0 || s.Partial > 0 ? "unknown" : "ok";
            var value = s.Allowed > 0 ? s.Allowed + " 份浏览器配置有定位允许设置"
                        : s.Profiles == 0 ? "未取得可读的浏览器配置" : "已查 " + s.Profiles + " 份浏览器配置，未见定位允许设置";
            if (s.Partial > 0) value += " · 部分范围未核实";
            return new CheckResult {
                Id = "sys.location.apps", Group = "时区与语言", Name = "浏览器定位权限", State = state,
                Value = value, UnknownReason = state == "unknown" ? "权限范围待确认" : null,
                Detail = value + "。Windows：" + windows + "。\n" + string.Join("\n", s.Details.ToArray())
                + "\n范围为本机标准配置目录的已保存授权与 Windows 组织策略。临时会话授权、自定义目录、云策略和浏览器实际定位请求未观测。",
                Advice = "可在浏览器的网站权限页核对默认行为和定位例外。" };
        }

        /// <summary>
        /// Reads prefs.js for the global switch and the default, then reads geo rows from
        /// permissions.sqlite. A user.js file adds one Unknown because its settings are not parsed
        /// here.
        /// </summary>
        internal static Grants FirefoxProfile(string dir) {
            var g = new Grants();
            var prefs = MetadataFiles.Text(Path.Combine(dir, "prefs.js"), 2_097_152);
            if (MetadataFiles.Exists(Path.Combine(dir, "user.js"), false)) g.Unknown++;
            var loc = Regex.Matches(prefs, "(?m)^\\s*user_pref\\(\"geo\\.enabled\",\\s*(true|false)\\s*\\);");
            // When a pref is set more than once, the last matching user_pref line wins. A default
            // of 0 means ask, as in ChromiumProfile.
            g.LocationDisabled = loc.Count > 0 && loc[loc.Count - 1].Groups[1].Value == "false";
            var def = Regex.Matches(prefs, "(?m)^\\s*user_pref\\(\"permissions\\.default\\.geo\",\\s*(\\d+)\\s*\\);");
            if (def.Count > 0) {
                int n = int.Parse(def[def.Count - 1].Groups[1].Value, CultureInfo.InvariantCulture);
                g.Default = n == 0 ? 3 : n;
                if (g.Default < 1 || g.Default > 3) g.Unknown++;
            }
            var db = Path.Combine(dir, "permissions.sqlite");
            if (!MetadataFiles.Exists(db, false)) return g;
            var wal = db + "-wal"; var journal = db + "-journal";
            // The database is left unqueried if it is over 16 MiB or has a non-empty WAL or
            // journal. An immutable read would ignore changes held in those files.
            if (new FileInfo(db).Length > 16_777_216
                || (MetadataFiles.Exists(wal, false) && new FileInfo(wal).Length > 0)
                || (MetadataFiles.Exists(journal, false) && new FileInfo(journal).Length > 0)) {
                g.Unknown++;
                return g;
            }
            IntPtr conn = IntPtr.Zero; IntPtr stmt = IntPtr.Zero;
            // The last write time is compared again after closing. A change, or a WAL that
            // appeared meanwhile, throws IOException so that counts from a shifting file are not
            // used.
            var sourceFingerprint = File.GetLastWriteTimeUtc(db);
            try {
                // immutable=1 lets SQLite read without locking. Together with mode=ro and the
                // read-only flag, the file is only read.
                var uri = new Uri(db).AbsoluteUri + "?immutable=1&mode=ro";
                const int flags = 0x00000001 | 0x00000040; // SQLITE_OPEN_READONLY | _URI
                if (sqlite3_open_v2(Encoding.UTF8.GetBytes(uri + "\0"), out conn, flags, IntPtr.Zero) != 0
                    || sqlite3_prepare16_v2(conn, "SELECT permission,expireType,expireTime FROM moz_perms WHERE type='geo' LIMIT 513", -1, out stmt, IntPtr.Zero) != 0) {
                    throw new IOException("Permission database unavailable");
                }
                int rc;
                int rows = 0;
                // 100 is SQLITE_ROW and 101 is SQLITE_DONE.
                while ((rc = sqlite3_step(stmt)) == 100) {
                    if (++rows > 512) {
                        g.Unknown++;
                        break;
                    }
                    var expire = sqlite3_column_int(stmt, 1);
                    // A row with expireType 2 is skipped once its expireTime, in Unix
                    // milliseconds, is at or before now. Types 0, 2 and 3 are counted by
                    // permission value, and every other type adds Unknown.
                    if (expire == 2 && sqlite3_column_int64(stmt, 2) <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) continue;
                    switch (expire) {
                        case 0: case 2: case 3:
                            Count(g, sqlite3_column_int(stmt, 0));
                            break;
                        default:
                            g.Unknown++;
                            break;
                    }
                }
                // Ending on an error code instead of SQLITE_DONE adds Unknown. After the cap
                // break, rc is still 100 and the cap has already added its Unknown.
                if (rc != 101 && rows <= 512) g.Unknown++;
            } finally {
                // The statement is finalized before the connection closes, and both steps also run
                // when an exception is thrown.
                if (stmt != IntPtr.Zero) sqlite3_finalize(stmt);
                if (conn != IntPtr.Zero) sqlite3_close(conn);
            }
            if (sourceFingerprint != File.GetLastWriteTimeUtc(db)
                || (MetadataFiles.Exists(wal, false) && new FileInfo(wal).Length > 0)) {
                throw new IOException("Permission database changed");
            }
            return g;
        }
    }
}
