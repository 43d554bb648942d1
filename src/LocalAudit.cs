/*
 * Runs the local half of the audit. It reads proxy client configs, running process names, machine
 * and user environment variables and client setting files once, then adds one CheckResult row per
 * check in call order. Each check is wrapped in Add, so a check that throws becomes an unknown
 * row. Helpers parse the core's tun: section, its JSON rule list and flat key-value settings.
 * ResolveFakeIp is a separate entry point that actively resolves the probe hosts while watching
 * which interface answers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace GuardDesk
{
    // 本机检查：每项各自读取，某一来源不可读只让该项待确认，不影响整轮巡检。
    internal static class LocalAudit
    {
        /// <summary>
        /// All of these hosts must hit a REJECT rule for the telemetry rule row to be ok.
        /// </summary>
        static readonly string[] TelemetryHosts = { "statsig.anthropic.com", "sentry.io", "statsig.com" };
        /// <summary>
        /// All three must be set to 1 or true for the environment-lock row to be ok.
        /// </summary>
        static readonly string[] TelemetrySwitches = { "DISABLE_TELEMETRY", "DISABLE_ERROR_REPORTING", "GALLEBEX_CODE_DISABLE_NONESSENTIAL_TRAFFIC" };
        /// <summary>
        /// These are compared case-insensitively with running process names and feed both the
        /// installed-proxy and proxy-core rows.
        /// </summary>
        static readonly string[] CoreProcesses = { "verge-mihomo", "verge-mihomo-alpha", "mihomo", "clash", "clash-meta", "clash-win64", "sing-box", "xray", "v2ray" };
        /// <summary>
        /// A running process with one of these names counts as a relay clue.
        /// </summary>
        static readonly string[] RelayProcesses = { "one-api", "new-api", "cc-switch", "gallebex-relay", "gallebex-code-router" };
        // 代理客户端与其内核配置文件。
        static readonly string[][] ProxyClients = {
            new[] { "Clash Verge", @"%APPDATA%\io.github.clash-verge-rev.clash-verge-rev\clash-verge.yaml" },
            new[] { "Mihomo Party", @"%APPDATA%\mihomo-party\work\config.yaml" },
            new[] { "Clash for Windows", @"%USERPROFILE%\.config\clash\config.yaml" } };
        /// <summary>
        /// These settings files are scanned for flat key-value pairs, and a later file overrides
        /// keys from an earlier one.
        /// </summary>
        static readonly string[] ClientSettings = { @"%USERPROFILE%\.gallebex\settings.json", @"%APPDATA%\Gallebex\config.json" };
        /// <summary>
        /// Files directly inside these directories, up to 1000 per directory, count as pending
        /// reports.
        /// </summary>
        static readonly string[] TelemetryQueues = { @"%APPDATA%\Gallebex\Crashpad\pending", @"%APPDATA%\Gallebex\Crashpad\reports",
            @"%USERPROFILE%\.gallebex\statsig", @"%USERPROFILE%\.gallebex\telemetry" };
        /// <summary>
        /// Matches "key": followed by an escaped string, true/false or an integer; group 2 captures
        /// strings and group 3 the rest. Nesting is not tracked, so keys inside nested objects
        /// match the same way.
        /// </summary>
        static readonly Regex Pair = new Regex("\"([A-Za-z_][A-Za-z0-9_]*)\"\\s*:\\s*(?:\"((?:[^\"\\\\]|\\\\.)*)\"|(true|false|-?[0-9]+))", RegexOptions.CultureInvariant);

        /// <summary>
        /// Holds the results of one pass over the proxy client configs.
        /// </summary>
        sealed class Profiles
        {
            internal readonly List<string> Installed = new List<string>();
            internal readonly List<string> Tun = new List<string>();
            internal readonly FakeIpEvidence FakeIp = new FakeIpEvidence();
        }

        /// <summary>
        /// DataContract shapes for the core's /rules JSON: a rules array whose entries have a type,
        /// a payload and a proxy.
        /// </summary>
        [DataContract] sealed class Rules { [DataMember(Name = "rules")] internal Rule[] Items { get; set; } }
        [DataContract] sealed class Rule
        {
            [DataMember(Name = "type")] internal string Type { get; set; }
            [DataMember(Name = "payload")] internal string Payload { get; set; }
            [DataMember(Name = "proxy")] internal string Proxy { get; set; }
        }

        internal static List<CheckResult> Run(Options config)
        {
            var rows = new List<CheckResult>();
            RunLocal(config, rows);
            return rows;
        }

        internal static void RunLocal(Options config, List<CheckResult> rows)
        {
            Profiles profiles = ReadProfiles();
            HashSet<string> processes = ProcessNames();
            var environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // 常驻进程的环境停在登录时；Windows 上读取注册表里的当前值。
            foreach (var scope in Environment.OSVersion.Platform == PlatformID.Win32NT
                ? new[] { EnvironmentVariableTarget.Machine, EnvironmentVariableTarget.User } : new[] { EnvironmentVariableTarget.Process })
                foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables(scope))
                    environment[(string)entry.Key] = entry.Value as string;
            // Settings keys are compared ordinally, unlike environment names.
            var settings = new Dictionary<string, string>(StringComparer.Ordinal);
            bool settingsUnreadable = false;
            // A read error that MetadataFiles.ReadError accepts only flags the settings as
            // unreadable, which can turn otherwise clean relay and switch rows into unknown. Any
            // other exception is rethrown.
            foreach (string file in ClientSettings)
            {
                try
                {
                    string path = Environment.ExpandEnvironmentVariables(file);
                    if (!MetadataFiles.Exists(path, false)) continue;
                    foreach (var pair in Pairs(MetadataFiles.Text(path, 1048576))) settings[pair.Key] = pair.Value;
                }
                catch (Exception error) { if (!MetadataFiles.ReadError(error)) throw; settingsUnreadable = true; }
            }

            Add(rows, "dns_servers", () => NetworkEvidence.PassiveDns(NetworkEvidence.ResolverPaths()));
            Add(rows, "dns.doh", DohPolicy);
            // Uses only cached answers for each probe host and compares them with the Fake-IP
            // ranges read from the configs above.
            Add(rows, "dns.fakeip", () => FakeIp(DnsReceiveEvidence.Hosts.Select(FakeIpDns.Cached).ToArray(), profiles.FakeIp));
            // Installed counts both clients whose config file was read and running core processes.
            // A config read failure can turn an empty result into unknown.
            Add(rows, "proxy.installed", () => Proxy("proxy.installed", config, profiles.Installed.Concat(CoreProcesses.Where(processes.Contains)).ToList(),
                "已发现代理客户端：", "未发现已知代理客户端", false, profiles.FakeIp.ConfigReadFailed));
            // The proxy-core row warns only when nothing runs and RequireProxyCore is set.
            Add(rows, "proxy.core", () => Proxy("proxy.core", config, CoreProcesses.Where(processes.Contains).ToList(),
                "运行中的代理内核：", "未见代理内核进程", config.RequireProxyCore, false));
            // Lists the clients whose config has tun enable set to true.
            Add(rows, "proxy.tun.config", () => Proxy("proxy.tun.config", config, profiles.Tun,
                "TUN 已在配置中开启：", "内核配置未开启 TUN", config.RequireTunnel, profiles.FakeIp.ConfigReadFailed));
            Add(rows, "proxy.tun.effective", NetworkEvidence.ClientTun);
            Clients(rows);
            Add(rows, "relay.env", () => Relay("relay.env", RelayNames(environment), "环境变量", false));
            Add(rows, "relay.process", () => Relay("relay.process", RelayProcesses.Where(processes.Contains).ToList(), "进程", false));
            Add(rows, "relay.settings", () => Relay("relay.settings", RelayNames(settings), "客户端设置", settingsUnreadable));
            // true clears the cached time zone data, so a zone change made after start is seen.
            ReadRegionalSettings(config, rows, true);
            Add(rows, "sys.location.apps", () => BrowserLocation.Check(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), WindowsLocation()));
            Add(rows, "telemetry.blocked", TelemetryRules);
            // A switch counts as on if either the environment or a settings file sets it.
            Add(rows, "gallebex.envlocks", () => Switches(environment.Concat(settings), settingsUnreadable));
            Add(rows, "telemetry.backlog", Backlog);
            Add(rows, "content.exposure", () =>
            {
                CheckResult content = ChecklistData.Row("content.exposure", "ok");
                content.Detail = "只读取本机元数据，不读取会话内容。";
                return SessionPathAudit.AddTo(content, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    Environment.GetEnvironmentVariable("GALLEBEX_CONFIG_DIR"));
            });
        }

        // 一项检查的失败只影响它自己的结果行。
        static void Add(List<CheckResult> rows, string id, Func<CheckResult> check)
        {
            CheckResult row;
            // Fatal runtime exceptions still propagate; any other failure becomes an unknown row
            // that carries the exception type name.
            try { row = check(); }
            catch (Exception error) when (!(error is OutOfMemoryException || error is StackOverflowException || error is AccessViolationException))
            {
                row = ChecklistData.Row(id, "unknown");
                row.UnknownReason = "数据源不可用";
                row.Detail = "本机未能提供此项数据（" + error.GetType().Name + "），其他检查不受影响。";
            }
            rows.Add(row);
        }

        internal static void ReadRegionalSettings(Options config, List<CheckResult> rows, bool refresh)
        {
            if (refresh) TimeZoneInfo.ClearCachedData();
            Add(rows, "timezone", () =>
            {
                TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
                CheckResult row = ChecklistData.Row("timezone", "info");
                // The custom format prints only the magnitude, so the sign is added separately:
                // −5:30 gives UTC-05:30.
                row.Value = "UTC" + (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString("hh\\:mm", CultureInfo.InvariantCulture);
                decimal expected;
                string text = (config.ExpectedUtc ?? "").Trim();
                // An empty, unparsable or −24 base skips the comparison. Otherwise the offset in
                // hours must equal the base exactly, so 5.5 matches UTC+05:30.
                if (text.Length == 0 || !decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out expected) || expected == -24m)
                    row.Detail = "本机时区 " + row.Value + "，未设基准，跳过核对。";
                else
                {
                    row.State = (decimal)offset.TotalHours == expected ? "ok" : "warn";
                    row.Detail = "本机时区 " + row.Value + "，基准 UTC" + (expected < 0 ? "" : "+") + text + "。";
                }
                return row;
            });
            Add(rows, "locale", () =>
            {
                // Prefers the user's LocaleName from the registry and falls back to the current
                // culture name.
                string name = Registry.GetValue(@"HKEY_CURRENT_USER\Control Panel\International", "LocaleName", null) as string;
                CheckResult row = ChecklistData.Row("locale", "info");
                row.Value = String.IsNullOrEmpty(name) ? CultureInfo.CurrentCulture.Name : name;
                string prefix = (config.LanguagePrefix ?? "").Trim();
                if (prefix.Length == 0) row.Detail = "区域格式 " + row.Value + "，未设语言前缀，跳过核对。";
                else
                {
                    // The prefix "en" matches "en" and "en-GB" but not "eng".
                    bool match = row.Value.Equals(prefix, StringComparison.OrdinalIgnoreCase)
                        || row.Value.StartsWith(prefix + "-", StringComparison.OrdinalIgnoreCase);
                    row.State = match ? "ok" : "warn";
                    row.Detail = "区域格式 " + row.Value + "，语言前缀 " + prefix + (match ? "，一致。" : "，不一致。");
                }
                return row;
            });
        }

        /// <summary>
        /// Treats an adapter as a tunnel by its interface type, or by a keyword match on its name
        /// and description.
        /// </summary>
        internal static bool IsTunnel(NetworkInterface nic)
        {
            return nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel
                || Regex.IsMatch(nic.Name + " " + nic.Description, @"wintun|wireguard|\btun\b|tap-windows|clash|mihomo|meta tunnel|sing-?box",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        internal static string ServiceState(string name)
        {
            try
            {
                // Quotes are stripped from the name before it goes into the WQL query. The first
                // matching service decides the result: Running means running and any other state
                // means not running. No match means not installed.
                using (var searcher = new ManagementObjectSearcher("SELECT State FROM Win32_Service WHERE Name='" + name.Replace("'", "") + "'"))
                using (var services = searcher.Get())
                    foreach (ManagementBaseObject service in services)
                        using (service) return service["State"] as string == "Running" ? "运行中" : "未运行";
                return "未安装";
            }
            catch (Exception error) when (error is ManagementException || error is System.Runtime.InteropServices.COMException
                || error is UnauthorizedAccessException || error is PlatformNotSupportedException || error is NotImplementedException)
            {
                // WMI, COM, access or platform failures give the unknown text.
                return "未知";
            }
        }

        /// <summary>
        /// Builds the Fake-IP row for an active resolution, stamped with the current time; the
        /// unknown reason is kept only in the unknown state.
        /// </summary>
        internal static CheckResult ActiveFakeIpResult(string state, string value, string detail, string unknownReason, bool automatic)
        {
            CheckResult row = ChecklistData.Row("dns.fakeip", state);
            row.Value = value;
            row.Detail = detail;
            row.UnknownReason = state == "unknown" ? unknownReason : null;
            row.AutomaticFakeIp = automatic;
            row.ObservedAt = DateTime.Now;
            return row;
        }

        // 主动解析两个服务域名，同时观测应答网卡，附上同次的 DNS 路径样本。
        internal static CheckResult ResolveFakeIp(System.Threading.CancellationToken token, bool automatic)
        {
            try
            {
                // The observer runs while both hosts are resolved in order. Each answer records
                // UTC start and finish times, and Finish receives the answers together with the
                // observer's samples.
                using (DnsInterfaceObserver observer = DnsInterfaceObserver.Start(token))
                {
                    FakeIpAnswer[] answers = DnsReceiveEvidence.Hosts.Select(host =>
                    {
                        DateTime started = DnsInterfaceObserver.UtcNow();
                        FakeIpAnswer answer = FakeIpDns.Resolve(host, token);
                        answer.QueryStartedUtc = started;
                        answer.QueryFinishedUtc = DnsInterfaceObserver.UtcNow();
                        return answer;
                    }).ToArray();
                    DnsInterfaceObservation[] samples = observer.Finish(answers, token);
                    DnsReceiveEvidence.FillFromWindowsEvents(answers, samples, token);
                    DateTime now = DateTime.Now;
                    // Profiles are read again, so the comparison uses the configs as they are now.
                    CheckResult compared = FakeIp(answers, ReadProfiles().FakeIp);
                    CheckResult row = ActiveFakeIpResult(compared.State, compared.Value, compared.Detail, compared.UnknownReason, automatic);
                    row.FakeIpMatches = compared.FakeIpMatches;
                    // Describe and DnsSample share the same timestamp.
                    row.DnsPathSample = DnsReceiveEvidence.Describe(samples, now, NetworkEvidence.DnsSample(answers, now));
                    return row;
                }
            }
            catch (DllNotFoundException error)
            {
                // Only a missing DNS library becomes an unknown row; other errors reach the
                // caller.
                return ActiveFakeIpResult("unknown", "解析不可用", "本机未提供 Windows DNS 解析接口（" + error.GetType().Name + "）。", "解析不可用", automatic);
            }
        }

        // 两个服务域名的缓存应答与代理内核的 Fake-IP 地址段比对。
        internal static CheckResult FakeIp(FakeIpAnswer[] answers, FakeIpEvidence evidence)
        {
            string[] ranges = evidence.Ranges;
            CheckResult row = ChecklistData.Row("dns.fakeip", "unknown");
            // For each host, the result is null when there are no addresses, true when any address
            // falls in any range, and false otherwise. With no ranges, every answered host is
            // false.
            row.FakeIpMatches = answers.Select(a => a.Addresses.Length == 0 ? (bool?)null
                : a.Addresses.Any(ip => ranges.Any(r => FakeIpProfile.Contains(r, ip)))).ToArray();
            // The cache counts as empty only when every host has no address and reports NoAddress.
            row.FakeIpCacheEmpty = answers.All(a => a.Addresses.Length == 0 && a.NoAddress);
            row.ObservedAt = DateTime.Now;
            var lines = answers.Select((a, i) => DnsReceiveEvidence.Hosts[i] + "：" + (a.Addresses.Length == 0 ? a.Outcome
                : string.Join("、", a.Addresses.Select(ip => ip.ToString())) + (row.FakeIpMatches[i] == true ? "（Fake-IP 段内）" : "（真实地址）")));
            // Any false makes the row warn and all true makes it ok; otherwise it stays unknown.
            // Example: [true, null] stays unknown, while [true, false] warns.
            if (row.FakeIpMatches.Contains(false)) row.State = "warn";
            else if (row.FakeIpMatches.All(m => m == true)) row.State = "ok";
            else row.UnknownReason = row.FakeIpCacheEmpty ? "未取得地址" : "应答不全";
            row.Value = string.Join("；", lines);
            row.Detail = row.Value + "。\n" + evidence.DiskSummary + "\n比对地址段：" + string.Join("、", ranges) + "。";
            if (row.State == "warn") row.Advice = "服务域名解析到了真实地址，请核对代理内核的 DNS 与 Fake-IP 设置。";
            return row;
        }

        // 顶层 tun: 段的 enable 值；没有该段时为 null，有段无 enable 按关闭计。
        internal static bool? TunEnabled(TextReader reader)
        {
            // enabled stays null until a top-level "tun:" line. After that it is false until an
            // enable key at the section's first child level says otherwise.
            bool? enabled = null;
            int? indent = null;
            string raw;
            while ((raw = reader.ReadLine()) != null)
            {
                // Text after # is dropped, and indentation is counted in spaces only.
                string line = raw.Split('#')[0].TrimEnd();
                if (line.Length == 0) continue;
                int level = line.Length - line.TrimStart(' ').Length;
                if (level == 0)
                {
                    // The next top-level key after the tun section ends the scan.
                    if (enabled != null) break;
                    if (line == "tun:") enabled = false;
                    continue;
                }
                if (enabled == null) continue;
                // The first indented line fixes the child level, so deeper enable lines are
                // ignored. Example: "tun:" then "  enable: true" gives true, while "tun:" then "
                // stack: x" gives false.
                if (indent == null) indent = level;
                Match match = Regex.Match(line, "^\\s*enable\\s*:\\s*(true|false)\\s*$");
                if (level == indent.Value && match.Success) enabled = match.Groups[1].Value == "true";
            }
            return enabled;
        }

        internal static List<string> BlockedTelemetry(string json)
        {
            Rules rules;
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                rules = (Rules)new DataContractJsonSerializer(typeof(Rules)).ReadObject(stream);
            // A null body or a missing rules array gives no rules, so no host counts as blocked.
            Rule[] items = rules == null || rules.Items == null ? new Rule[0] : rules.Items;
            // 内核按顺序取第一条命中的规则。
            return TelemetryHosts.Where(host =>
            {
                Rule first = items.FirstOrDefault(rule => rule != null && Matches(rule, host));
                // A host is blocked only when its first matching rule's proxy starts with REJECT
                // in any case, so a REJECT rule after an earlier match does not count.
                return first != null && first.Proxy != null && first.Proxy.StartsWith("REJECT", StringComparison.OrdinalIgnoreCase);
            }).ToList();
        }

        static bool Matches(Rule rule, string host)
        {
            if (rule.Payload == null) return false;
            // The payload is trimmed, its leading dot removed and lowercased. The type ignores
            // hyphens and case, so "domain-suffix" equals DOMAINSUFFIX. The hosts are already
            // lowercase.
            string payload = rule.Payload.Trim().TrimStart('.').ToLowerInvariant();
            switch ((rule.Type ?? "").Replace("-", "").ToUpperInvariant())
            {
                case "DOMAIN": return host == payload;
                // The suffix "b.c" matches "b.c" and "a.b.c" but not "ab.c".
                case "DOMAINSUFFIX": return host == payload || host.EndsWith("." + payload, StringComparison.Ordinal);
                // An empty keyword matches nothing.
                case "DOMAINKEYWORD": return payload.Length > 0 && host.Contains(payload);
                default: return false;
            }
        }

        // 设置文件中的 "键": 值 对（字符串、布尔或整数）。
        internal static Dictionary<string, string> Pairs(string json)
        {
            var pairs = new Dictionary<string, string>(StringComparer.Ordinal);
            // A later duplicate key overwrites an earlier one, and string values are unescaped
            // with Regex.Unescape.
            foreach (Match match in Pair.Matches(json))
                pairs[match.Groups[1].Value] = match.Groups[2].Success ? Regex.Unescape(match.Groups[2].Value) : match.Groups[3].Value;
            return pairs;
        }

        // 指向非官方地址的接口地址、第三方令牌或密钥助手都视为中转线索。只报名称，不报取值。
        internal static List<string> RelayNames(IEnumerable<KeyValuePair<string, string>> values)
        {
            // Blank values are ignored. Names are tested in uppercase and reported once each,
            // regardless of case.
            return values.Where(pair => !String.IsNullOrWhiteSpace(pair.Value) && IsRelay(pair.Key.ToUpperInvariant(), pair.Value.Trim()))
                .Select(pair => pair.Key).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        static bool IsRelay(string name, string value)
        {
            // The auth token and key-helper names are clues whenever they have a value. The two
            // base URL names are clues when the value is not an absolute URI or its host differs
            // from the API host named here. Any other name is never a clue.
            if (name == "ANTHROPIC_AUTH_TOKEN" || name == "APIKEYHELPER") return true;
            if (name != "ANTHROPIC_BASE_URL" && name != "GALLEBEX_BASE_URL") return false;
            Uri uri;
            return !Uri.TryCreate(value, UriKind.Absolute, out uri) || !uri.Host.Equals("api.anthropic.com", StringComparison.OrdinalIgnoreCase);
        }

        static CheckResult Relay(string id, List<string> found, string source, bool unreadable)
        {
            // Any finding makes the row warn; otherwise unreadable input makes it unknown, and
            // else it is ok.
            CheckResult row = ChecklistData.Row(id, found.Count > 0 ? "warn" : unreadable ? "unknown" : "ok");
            row.Value = found.Count > 0 ? source + "中有中转线索：" + string.Join("、", found) : "未见" + source + "中的中转线索";
            // The unreadable note is added even on warn, but the unknown reason is set only in the
            // unknown state.
            if (unreadable) { row.Value += " · 部分文件未能读取"; row.UnknownReason = row.State == "unknown" ? "部分文件未能读取" : null; }
            row.Detail = row.Value + "。只核对接口地址、第三方令牌和密钥助手等线索，不读取取值。";
            if (found.Count > 0) row.Advice = "如不再使用中转服务，请移除这些设置。";
            return row;
        }

        static CheckResult Proxy(string id, Options config, List<string> found, string present, string absent, bool required, bool unreadable)
        {
            CheckResult row = ChecklistData.Row(id, "info");
            // Gateway mode returns info without looking at the findings.
            if (config.GatewayMode)
            {
                row.Value = "软路由模式，已跳过";
                row.Detail = "流量由上游路由器接管，本机代理与 TUN 不作要求。";
                return row;
            }
            // Precedence: any finding gives ok, then unreadable gives unknown, then required gives
            // warn, and otherwise info.
            row.State = found.Count > 0 ? "ok" : unreadable ? "unknown" : required ? "warn" : "info";
            row.Value = found.Count > 0 ? present + string.Join("、", found.Distinct()) : absent;
            if (unreadable) row.UnknownReason = "部分配置无法读取";
            row.Detail = row.Value + (required ? "。当前设置要求此项。" : "。") + (unreadable ? "部分代理配置无法读取。" : "");
            return row;
        }

        static Profiles ReadProfiles()
        {
            var found = new Profiles();
            foreach (string[] client in ProxyClients)
            {
                try
                {
                    string path = Environment.ExpandEnvironmentVariables(client[1]);
                    if (!MetadataFiles.Exists(path, false)) continue;
                    // A client counts as installed once its config text is read, even without a
                    // Fake-IP or tun section. A recognized read error only sets ConfigReadFailed
                    // and moves on to the next client.
                    string text = MetadataFiles.Text(path, 4194304);
                    found.Installed.Add(client[0]);
                    FakeIpProfile profile = FakeIpProfile.Read(new StringReader(text));
                    if (profile != null) found.FakeIp.Profiles.Add(profile);
                    // The same text is parsed twice from separate readers: once for Fake-IP ranges
                    // and once for tun.
                    if (TunEnabled(new StringReader(text)) == true) found.Tun.Add(client[0]);
                }
                catch (Exception error) { if (!MetadataFiles.ReadError(error)) throw; found.FakeIp.ConfigReadFailed = true; }
            }
            return found;
        }

        static HashSet<string> ProcessNames()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A process that exits before its name is read throws InvalidOperationException and is
            // skipped.
            foreach (Process process in Process.GetProcesses())
                using (process)
                    try { names.Add(process.ProcessName); }
                    catch (InvalidOperationException) { }
            return names;
        }

        static void Clients(List<CheckResult> rows)
        {
            bool desktop = false, code = false;
            try
            {
                // A matching process counts as the desktop client when its executable lies under
                // DesktopRoot. Any other readable path counts as the command-line client, and an
                // unreadable path counts as neither.
                foreach (Process process in Process.GetProcessesByName("gallebex"))
                    using (process)
                    {
                        string path = null;
                        try { path = process.MainModule.FileName; }
                        catch (Exception error) when (error is System.ComponentModel.Win32Exception || error is InvalidOperationException || error is NotSupportedException) { }
                        if (Diagnostics.IsDesktopPath(path)) desktop = true; else if (path != null) code = true;
                    }
            }
            catch (InvalidOperationException) { }
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            Add(rows, "client.desktop", () => Client("client.desktop", desktop, Directory.Exists(Diagnostics.DesktopRoot)));
            // The command-line client counts as installed if either of the two install paths
            // exists.
            Add(rows, "client.code", () => Client("client.code", code, File.Exists(Path.Combine(home, @".local\bin\gallebex.exe"))
                || File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"npm\gallebex.cmd"))));
        }

        static CheckResult Client(string id, bool running, bool installed)
        {
            // The row is ok when the client is running or installed, and running takes priority in
            // the value text.
            CheckResult row = ChecklistData.Row(id, running || installed ? "ok" : "info");
            row.Value = running ? "运行中" : installed ? "已安装" : "未安装";
            row.Detail = "按本机安装位置与进程判断。";
            return row;
        }

        static CheckResult DohPolicy()
        {
            CheckResult policy = ChecklistData.Row("dns.doh", "unknown");
            object value = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows NT\DNSClient", "DoHPolicy", null);
            string[] names = { "", "禁止加密解析", "允许加密解析", "要求加密解析" };
            // Only integer values 1 to 3 are named, and index 0 is a placeholder. A missing value
            // and an unrecognized value give different unknown reasons, and the row then goes to
            // DnsEncryption.Inspect.
            if (value is int && (int)value >= 1 && (int)value <= 3) { policy.State = "info"; policy.Value = "组策略：" + names[(int)value]; }
            else policy.UnknownReason = value == null ? "无策略记录" : "策略值无法识别";
            return DnsEncryption.Inspect(policy);
        }

        static string WindowsLocation()
        {
            string value = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location", "Value", null) as string;
            // Any other value, including a missing one, gives the not-obtained text.
            return value == "Allow" ? "应用定位权限已开启" : value == "Deny" ? "应用定位权限已关闭" : "未取得应用定位设置";
        }

        static CheckResult TelemetryRules()
        {
            string status;
            // The core's /rules endpoint is read through NetworkEvidencePipe, and its status text
            // goes into the detail whether or not the read succeeds.
            string json = NetworkEvidencePipe.Read("/rules", 4194304, out status);
            CheckResult row = ChecklistData.Row("telemetry.blocked", "unknown");
            if (json == null)
            {
                row.UnknownReason = "规则不可读";
                row.Detail = status + "。";
                return row;
            }
            List<string> blocked = BlockedTelemetry(json);
            // The row is ok only when every listed host is rejected.
            row.State = blocked.Count == TelemetryHosts.Length ? "ok" : "warn";
            row.Value = "已拒绝 " + blocked.Count + "/" + TelemetryHosts.Length + " 个遥测域名";
            row.Detail = row.Value + "。未拒绝：" + (blocked.Count == TelemetryHosts.Length ? "无" : string.Join("、", TelemetryHosts.Except(blocked))) + "。" + status + "。";
            return row;
        }

        static CheckResult Switches(IEnumerable<KeyValuePair<string, string>> values, bool unreadable)
        {
            // A switch is on when any source sets it to "1" or to "true" in any case.
            var on = new HashSet<string>(values.Where(pair => pair.Value == "1" || "true".Equals(pair.Value, StringComparison.OrdinalIgnoreCase))
                .Select(pair => pair.Key), StringComparer.OrdinalIgnoreCase);
            string[] missing = TelemetrySwitches.Where(name => !on.Contains(name)).ToArray();
            // Any missing switch makes the row warn, unless settings were unreadable, which makes
            // it unknown instead.
            CheckResult row = ChecklistData.Row("gallebex.envlocks", missing.Length == 0 ? "ok" : unreadable ? "unknown" : "warn");
            if (row.State == "unknown") row.UnknownReason = "部分文件未能读取";
            row.Value = "已开启 " + (TelemetrySwitches.Length - missing.Length) + "/" + TelemetrySwitches.Length + " 个遥测开关";
            row.Detail = row.Value + "。未开启：" + (missing.Length == 0 ? "无" : string.Join("、", missing)) + "。来源为环境变量与客户端设置。";
            return row;
        }

        static CheckResult Backlog()
        {
            int count = 0, unreadable = 0;
            foreach (string folder in TelemetryQueues)
            {
                try
                {
                    string path = Environment.ExpandEnvironmentVariables(folder);
                    // Only top-level files count, capped at 1000 per directory, so the total
                    // across four directories is at most 4000.
                    if (MetadataFiles.Exists(path, true)) count += Directory.EnumerateFiles(path).Take(1000).Count();
                }
                catch (Exception error) { if (!MetadataFiles.ReadError(error)) throw; unreadable++; }
            }
            // Any pending file makes the row warn even if some directories failed; failures alone
            // make it unknown.
            CheckResult row = ChecklistData.Row("telemetry.backlog", count > 0 ? "warn" : unreadable > 0 ? "unknown" : "ok");
            row.Value = count > 0 ? count + " 个待发送的遥测或崩溃报告" : "未见待发送的遥测或崩溃报告";
            if (unreadable > 0) { row.Value += " · " + unreadable + " 个目录未能读取"; row.UnknownReason = row.State == "unknown" ? "目录未能读取" : null; }
            row.Detail = row.Value + "。范围为 Gallebex 客户端的崩溃报告与遥测缓存目录。";
            if (count > 0) row.Advice = "可在客户端关闭后清理这些文件。";
            return row;
        }
    }

    /// <summary>
    /// Locates the per-user desktop install that the process scan uses.
    /// </summary>
    internal static class Diagnostics
    {
        // Gallebex 桌面版按用户安装的目录。
        internal static string DesktopRoot
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AnthropicGallebex"); }
        }

        internal static bool IsDesktopPath(string path)
        {
            // Requires the exact executable file name and a full path strictly inside DesktopRoot.
            // Matching with the trailing separator keeps a sibling folder whose name starts the
            // same from counting.
            return !String.IsNullOrEmpty(path) && String.Equals(Path.GetFileName(path), "Gallebex.exe", StringComparison.OrdinalIgnoreCase)
                && Path.GetFullPath(path).StartsWith(DesktopRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
    }
}
