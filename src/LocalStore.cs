/*
 * Keeps the app's settings and event log as XML files in one directory. Each read goes through
 * Read, which refuses DTDs and oversized documents; on any failure it records the file name and
 * exception type in ReadErrors and returns the caller's default. ReadOptions then normalizes the
 * loaded values. Each write goes through a uniquely named temp file that is flushed and then
 * swapped over the target. Before an import, BackupSettingsForImport copies the current settings
 * aside.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace GuardDesk {
    internal enum HttpHop { Unknown, SystemProxy, NoHttpProxy }
    internal enum LocalV6 {
        Unknown,
        NoSource,
        NoSourceAndNoRoute,
        NoSourceWithRoute,
        NoMatchingRoute,
        Routed,
        OnlyLocalRoutes
    }
    internal sealed class LocalStore {
        private readonly string directory;
        internal LocalStore(string directory) { this.directory = directory; }
        internal bool HasSavedOptions {
            get { return File.Exists(Path.Combine(directory, "settings.xml")); }
        }
        /// <summary>
        /// Reads settings.xml as NavigationAppearance, so only the theme and compact-navigation
        /// values are taken. The other Options members keep whatever a new Options sets.
        /// </summary>
        internal Options ReadNavigationAppearance() {
            var saved = Read<NavigationAppearance>("settings.xml", new NavigationAppearance());
            return new Options { Theme = NormalizeTheme(saved.Theme), CompactNavigation = saved.CompactNavigation };
        }
        /// <summary>
        /// The match is case-sensitive, so null, "Light" or any other value becomes "system".
        /// </summary>
        private static string NormalizeTheme(string value) {
            return value == "light" || value == "dark" ? value : "system";
        }
        internal Options ReadOptions() {
            var options = Read("settings.xml", new Options());
            if (!Options.IsValidInterval(options.Interval)) options.Interval = 60;
            options.Theme = NormalizeTheme(options.Theme);
            string expectedIp;
            // An address that TryAddress rejects is cleared to "" and is not kept as stored.
            options.ExpectedIp = Options.TryAddress(options.ExpectedIp, out expectedIp) ? expectedIp : "";
            string expectedIps;
            // When ExpectedIps is blank, the already-normalized single ExpectedIp seeds the list.
            options.ExpectedIps = Options.TryAddresses(
                string.IsNullOrWhiteSpace(options.ExpectedIps) ? options.ExpectedIp : options.ExpectedIps,
                out expectedIps
            ) ? expectedIps : "";
            // This runs before the scope is forced to 2. A file saved with scope 1 loses PublicIp
            // and AutoCloseOnMismatch, while one saved with scope 2 or higher keeps them.
            if (options.NetworkScope < 2) {
                options.PublicIp = false;
                options.AutoCloseOnMismatch = false;
            }
            options.NetworkScope = 2;
            return options;
        }
        internal List<GuardEvent> ReadEvents() {
            var entries = Read("events.xml", new List<GuardEvent>());
            // Drops null items and entries whose Title did not deserialize.
            entries.RemoveAll(x => x == null || x.Title == null);
            Trim(entries);
            return entries;
        }
        /// <summary>
        /// Keeps the first 200 in their current order. For example, 250 entries remove 50 starting
        /// at index 200.
        /// </summary>
        internal static void Trim(List<GuardEvent> entries) {
            if (entries.Count > 200) entries.RemoveRange(200, entries.Count - 200);
        }
        // 本地记录是非密钥数据；读取时拒绝 DTD/超大文档，避免编辑得到的巨大条目导致启动内存峰值。
        internal readonly List<string> ReadErrors = new List<string>();
        /// <summary>
        /// Returns the same fallback instance when the file is missing, unreadable, or deserializes
        /// to null. ReadErrors keeps growing across calls and is never cleared here.
        /// </summary>
        private T Read<T>(string name, T fallback) where T : class {
            var path = Path.Combine(directory, name);
            if (!File.Exists(path)) return fallback;
            try {
                var settings = new XmlReaderSettings {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = 2000000
                };
                using (var reader = XmlReader.Create(path, settings))
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader) ?? fallback;
            } catch (Exception ex) {
                // 配置损坏只影响这一份本地文件；不能记录原始 XML 内容，避免泄露其他本地信息。
                ReadErrors.Add(name + " 读取失败，本次使用默认值（" + ex.GetType().Name + "）。");
                return fallback;
            }
        }
        internal void WriteOptions(Options options) {
            // Changes the caller's object as well as what is saved.
            options.NetworkScope = 2;
            Write("settings.xml", options);
        }
        internal void WriteEvents(List<GuardEvent> events) { Write("events.xml", events); }
        // 导入是高风险环境同步：先保留旧状态，再替换。
        internal string BackupSettingsForImport() {
            var settings = Path.Combine(directory, "settings.xml");
            if (!File.Exists(settings)) return null;
            var backups = Path.Combine(directory, "backups");
            Directory.CreateDirectory(backups);
            // The UTC stamp goes down to 100-nanosecond ticks. Because overwrite is false, a name
            // collision throws instead of replacing an earlier backup.
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff", CultureInfo.InvariantCulture);
            var target = Path.Combine(backups, "before-environment-sync-" + stamp + ".xml");
            File.Copy(settings, target, false);
            return target;
        }
        private void Write<T>(string name, T value) {
            Directory.CreateDirectory(directory);
            var file = Path.Combine(directory, name);
            // The temp name is unique per write. CreateNew makes opening fail rather than reuse an
            // existing file.
            var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    new XmlSerializer(typeof(T)).Serialize(stream, value);
                    // Flushing to disk before the swap keeps the target from being replaced by
                    // unwritten data.
                    stream.Flush(true);
                }
                // File.Replace needs an existing target, so a first save uses Move. The finally
                // block removes the temp file only if a failure left it behind.
                if (File.Exists(file)) File.Replace(temp, file, null);
                else File.Move(temp, file);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
