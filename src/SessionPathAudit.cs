/*
 * Scans a sessions folder for live session records. It confirms each one by comparing the recorded
 * process start time with the start time of the running process that has that ID. It then counts
 * working directories that contain CJK ideographs or whose Git config names a remote on a .cn or
 * listed regional host. Inspect takes the start-time lookup as a parameter; AddTo caches one
 * result per root for five seconds under a lock and writes the counts into a check result. Inputs
 * that cannot be read raise the Unverified or GitUnknown counters instead of failing the check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;

namespace GuardDesk
{
    /// <summary>
    /// Audits Gallebex Code's own session metadata and its project Git remotes.
    /// This layer reports local indicators; it does not claim they were transmitted.
    /// </summary>
    internal static class SessionPathAudit
    {
        /// <summary>
        /// Matches ideographs in the CJK blocks of the basic plane and, through surrogate pairs, in
        /// the supplementary planes.
        /// </summary>
        private static readonly Regex Han = new Regex(@"[\u3400-\u4dbf\u4e00-\u9fff\uf900-\ufaff]|[\ud840-\ud88f][\udc00-\udfff]", RegexOptions.CultureInvariant);
                /// <summary>
                /// Gate guards cached, cachedRoot and Age, which all AddTo callers share.
                /// </summary>
                private static readonly Object Gate = new Object();
        private static readonly Stopwatch Age = Stopwatch.StartNew();
        private static Findings cached;
        private static String cachedRoot;
        internal sealed class Findings
        {
            internal Int32 Active;
            internal Int32 Chinese;
            internal Int32 RegionalRemote;
            internal Int32 Unverified;
            internal Int32 GitUnknown;
        }

        /// <summary>
        /// Returns the start time as UTC file time when the process exists and has the expected
        /// name. Returns -1 when the process is another program or its details cannot be read, and
        /// null when no process has that ID or it has exited.
        /// </summary>
        private static Int64? StartOfGallebex(Int32 pid)
        {
            try
            {
                using (Process candidate = Process.GetProcessById(pid))
                    return String.Equals(candidate.ProcessName, "gallebex", StringComparison.OrdinalIgnoreCase)
                        ? candidate.StartTime.ToFileTimeUtc() : -1L;
            }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
            catch (System.ComponentModel.Win32Exception) { return -1L; }
        }

        internal static Findings Inspect(String root, Func<Int32, Int64?> processStart)
        {
            Findings result = new Findings();
            HashSet<String> visited = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
            try
            {
                String sessions = Path.Combine(root, "sessions");
                if (!MetadataFiles.Exists(sessions, true)) return result;
                // Taking 257 detects an overflow without enumerating the rest of the folder; the
                // overflow counts once as Unverified, and only 256 files are examined.
                String[] files = Directory.EnumerateFiles(sessions, "*.json").Take(257).ToArray();
                if (files.Length > 256) result.Unverified += 1;
                foreach (String file in files.Take(256))
                {
                    Int32 pid;
                    // Only names made of plain decimal digits for a positive number qualify, since
                    // NumberStyles.None allows no sign or spaces; other files are skipped without
                    // being counted.
                    if (!Int32.TryParse(Path.GetFileNameWithoutExtension(file), NumberStyles.None, CultureInfo.InvariantCulture, out pid)
                        || pid <= 0) continue;
                    Int64? current = processStart(pid);
                    // null means no live process, so the stale record is ignored; a negative value
                    // means the process cannot be confirmed.
                    if (!current.HasValue) continue;
                    if (current.Value < 0) { result.Unverified += 1; continue; }
                    try
                    {
                        Byte[] raw = MetadataFiles.Read(file, 65_536);
                        int offset = raw.Length >= 3 && raw[0] == 0xef && raw[1] == 0xbb && raw[2] == 0xbf ? 3 : 0;
                        Session session;
                        using (MemoryStream stream = new MemoryStream(raw, offset, raw.Length - offset, false))
                            session = (Session)new DataContractJsonSerializer(typeof(Session)).ReadObject(stream);
                        // A record whose pid differs from its file name, or that has no working
                        // directory, is counted as Unverified.
                        if (session == null || session.Pid != pid || String.IsNullOrWhiteSpace(session.Cwd))
                        { result.Unverified += 1; continue; }
                        Int64 recordedStart;
                        if (!Int64.TryParse(session.ProcessStart, NumberStyles.None, CultureInfo.InvariantCulture, out recordedStart))
                        { result.Unverified += 1; continue; }
                        if (current.Value != recordedStart) continue; // The PID has been reused.
                        result.Active += 1;
                        if (Han.IsMatch(session.Cwd)) result.Chinese += 1;
                        // Every matching session counts toward Active and Chinese, but the Git
                        // check runs once per directory, compared without regard to case.
                        if (!visited.Add(session.Cwd)) continue;
                        // A Git read failure counts as GitUnknown and still keeps the session; any
                        // exception outside ReadError propagates.
                        try { if (RegionalRemote(session.Cwd)) result.RegionalRemote += 1; }
                        catch (Exception ex) { if (!MetadataFiles.ReadError(ex)) throw; result.GitUnknown += 1; }
                    }
                    catch (Exception ex) { if (!MetadataFiles.ReadError(ex)) throw; result.Unverified += 1; }
                }
            }
            catch (Exception ex) { if (!MetadataFiles.ReadError(ex)) throw; result.Unverified += 1; }
            return result;
        }

        [DataContract]
        private sealed class Session
        {
            [DataMember(Name = "pid")] public Int32 Pid { get; set; }
            [DataMember(Name = "cwd")] public String Cwd { get; set; }
            [DataMember(Name = "procStart")] public String ProcessStart { get; set; }
        }

        /// <summary>
        /// Walks up from cwd for at most 24 levels to the nearest .git. A .git file is followed
        /// through its gitdir line and then commondir to the directory that holds config. Only that
        /// repository is judged: the result is true on the first matching url or pushurl in a
        /// remote section, otherwise false. An include or includeIf section throws, because the
        /// files it names are not read.
        /// </summary>
        internal static Boolean RegionalRemote(String cwd)
        {
            if (!MetadataFiles.Exists(cwd, true)) throw new IOException("Working directory unavailable");
            DirectoryInfo directory = new DirectoryInfo(cwd);
            for (Int32 depth = 0; directory != null && depth < 24; depth++, directory = directory.Parent)
            {
                String dotGit = Path.Combine(directory.FullName, ".git");
                FileAttributes attributes;
                // A missing .git moves the walk to the parent; other errors propagate.
                try { attributes = File.GetAttributes(dotGit); }
                catch (FileNotFoundException) { continue; }
                catch (DirectoryNotFoundException) { continue; }
                if ((attributes & FileAttributes.Directory) == 0)
                {
                    String text = MetadataFiles.Text(dotGit, 4_096).Trim();
                    if (!text.StartsWith("gitdir: ", StringComparison.Ordinal)) throw new FormatException();
                    // Substring(8) drops the "gitdir: " prefix; Combine and GetFullPath resolve
                    // both absolute and relative targets.
                    dotGit = Path.GetFullPath(Path.Combine(directory.FullName, text.Substring(8)));
                    if (!MetadataFiles.Exists(dotGit, true)) throw new IOException("Git directory unavailable");
                    String shared = Path.Combine(dotGit, "commondir");
                    if (MetadataFiles.Exists(shared, false)) dotGit = Path.GetFullPath(Path.Combine(dotGit, MetadataFiles.Text(shared, 4_096).Trim()));
                }
                String configText = MetadataFiles.Text(Path.Combine(dotGit, "config"), 256 * 1024);
                Boolean remote = false, additional = false;
                using (StringReader reader = new StringReader(configText))
                {
                    String line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (line.StartsWith("[", StringComparison.Ordinal))
                        {
                            // Every section header resets the flag, so only keys under a quoted
                            // remote section are examined.
                            remote = Regex.IsMatch(line, @"^\[remote\s+""[^""]+""\s*\]", RegexOptions.IgnoreCase);
                            additional |= Regex.IsMatch(line, @"^\[include(?:If)?(?:\s|\])", RegexOptions.IgnoreCase);
                        }
                        else if (remote)
                        {
                            Match url = Regex.Match(line, @"^(?:pushurl|url)\s*=\s*(.+)$", RegexOptions.IgnoreCase);
                            if (url.Success && RegionalHost(url.Groups[1].Value.Trim().Trim('"'))) return true;
                        }
                    }
                }
                if (additional) throw new IOException("Additional Git config");
                return false;
            }
            // A non-null directory here means the depth limit ended the walk before the filesystem
            // root.
            if (directory != null) throw new IOException("Git parent limit");
            return false;
        }

        private static Boolean RegionalHost(String remote)
        {
            String host;
            Uri uri;
            if (remote.Contains("://") && Uri.TryCreate(remote, UriKind.Absolute, out uri)) host = uri.Host;
            else
            {
                // The character after the colon may not be a slash, so a Windows path like C:\repo
                // gives no host; an empty host matches nothing.
                Match scp = Regex.Match(remote, @"^(?:[^/@:\s]+@)?(?<host>[A-Za-z0-9.-]+):[^/\\].+");
                host = scp.Groups["host"].Value;
            }
            host = host.TrimEnd('.').ToLowerInvariant();
            return host.EndsWith(".cn", StringComparison.Ordinal) || new[] { "gitee.com", "gitcode.com", "coding.net" }
                .Any(s => host == s || host.EndsWith("." + s, StringComparison.Ordinal));
        }


        /// <summary>
        /// Uses overrideDir when it is set, else the default folder under home. The scan runs again
        /// when nothing is cached, when the root changed, or after five seconds. The scan runs
        /// inside the lock, so callers wait for it instead of scanning twice.
        /// </summary>
        internal static CheckResult AddTo(CheckResult content, String home, String overrideDir)
        {
            String root = String.IsNullOrWhiteSpace(overrideDir) ? Path.Combine(home, ".gallebex") : overrideDir;
            Findings audit;
            lock (Gate)
            {
                if (cached == null || root != cachedRoot || Age.ElapsedMilliseconds >= 5_000)
                {
                    cached = Inspect(root, StartOfGallebex);
                    cachedRoot = root;
                    Age.Restart();
                }
                audit = cached;
            }
            // Either indicator means exposure and sets the state to warn; otherwise the existing
            // State is left unchanged.
            Boolean exposed = audit.Chinese > 0 || audit.RegionalRemote > 0;
            List<String> hits = new List<String>();
            if (audit.Chinese > 0) hits.Add("工作目录含汉字 " + audit.Chinese + " 个会话");
            if (audit.RegionalRemote > 0) hits.Add("Git 远端命中地域相关域名 " + audit.RegionalRemote + " 个工作目录");
            String value = exposed ? String.Join(" · ", hits.ToArray())
                : audit.Active == 0 ? "当前未核实到活跃 Gallebex Code 会话路径"
                : "已查 " + audit.Active + " 个活跃 Gallebex Code 会话，路径未见汉字，已读 Git 配置未见地域相关域名";
            if (audit.Unverified + audit.GitUnknown > 0) value += " · 部分元数据未核实";
            String detail = "以会话登记的 PID 和进程创建时刻核实工作目录，检查汉字及项目 Git 配置中的"
                + " .cn、Gitee、GitCode、CODING 域名线索。已核实活跃会话 " + audit.Active
                + " 个，待核实元数据 " + audit.Unverified + " 项，Git 范围不完整 " + audit.GitUnknown
                + " 项。这些本机线索无法证明位置或内容已发送。";
            content.Name = "会话路径与内容暴露";
            content.Value = value;
            // The new text goes in front of the existing Detail.
            content.Detail = value + "。" + detail + "\n" + content.Detail;
            if (exposed) content.State = "warn";
            return content;
        }
    }
}
