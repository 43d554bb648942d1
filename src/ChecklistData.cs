/*
 * Holds the fixed catalog of checks and turns scan results into display rows and one-line
 * summaries. Catalog sets each check's Id, group, name and row order. Rows lays observed results
 * over that order and fills the gaps with pending unknown rows. Row and Title take names from the
 * same catalog. Summary chooses among a row's value, detail, country notes and path summary,
 * flattens the text to one line and passes it to ParityStatus.Mask.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GuardDesk {
    internal static class ChecklistData {
        private const string Network = "出口与网络";
        private const string Proxy = "代理链路";
        private const string Client = "Gallebex 客户端";
        private const string Relay = "中转残留";
        private const string Region = "时区与语言";
        private const string Privacy = "遥测与内容";

        /// <summary>
        /// Pending builds the unknown row shown for a catalog check that has no result.
        /// </summary>
        private sealed class Entry {
            internal readonly string Id; internal readonly string Group; internal readonly string Name;
            internal Entry(string id, string group, string name) { Id = id; Group = group; Name = name; }
            internal CheckResult Pending(string reason, string detail) {
                return new CheckResult { Id = Id, Group = Group, Name = Name, State = "unknown",
                    UnknownReason = reason, Detail = detail };
            }
        }

        /// <summary>
        /// The order here is the order that Rows returns. Ids must be unique, or ToDictionary
        /// throws when the type is first used.
        /// </summary>
        private static readonly Entry[] Catalog = new[] {
            new Entry ("egress_default", Network, "默认出口"),
            new Entry ("egress_gallebex", Network, "Gallebex 出口（守护探针）"),
            new Entry ("egress_v6", Network, "IPv6 出口"),
            new Entry ("egress_anthropic", Network, "Anthropic 出口（守护探针）"),
            new Entry ("dns_servers", Network, "DNS 泄漏"),
            new Entry ("dns.doh", Network, "Windows 加密 DNS"),
            new Entry ("dns.fakeip", Network, "DNS Fake-IP"),
            new Entry ("proxy.installed", Proxy, "代理客户端安装"),
            new Entry ("proxy.core", Proxy, "代理内核运行"),
            new Entry ("proxy.tun.config", Proxy, "TUN 配置"),
            new Entry ("proxy.tun.effective", Proxy, "Gallebex 的 TUN 接管"),
            new Entry ("client.code", Client, "Gallebex Code"),
            new Entry ("client.desktop", Client, "Gallebex Desktop"),
            new Entry ("relay.env", Relay, "中转环境变量"),
            new Entry ("relay.process", Relay, "中转相关进程"),
            new Entry ("relay.settings", Relay, "客户端中转设置"),
            new Entry ("timezone", Region, "系统时区"),
            new Entry ("locale", Region, "系统语言与区域"),
            new Entry ("sys.clock", Region, "系统时钟"),
            new Entry ("sys.location.apps", Region, "浏览器定位权限"),
            new Entry ("telemetry.blocked", Privacy, "遥测拒绝规则"),
            new Entry ("gallebex.envlocks", Privacy, "Gallebex 遥测开关"),
            new Entry ("telemetry.backlog", Privacy, "遥测队列与崩溃报告"),
            new Entry ("content.exposure", Privacy, "会话路径与内容暴露")};
        private static readonly Dictionary<string, Entry> ById = Catalog.ToDictionary(
            entry => entry.Id, entry => entry, StringComparer.Ordinal);
        /// <summary>
        /// For these checks, Summary shows the masked Value as reported, whenever it is non-blank.
        /// </summary>
        private static readonly HashSet<string> EvidenceRows = new HashSet<string>(new[] {
            "dns_servers", "dns.doh", "proxy.core", "proxy.tun.config", "proxy.tun.effective",
            "sys.location.apps", "content.exposure", "telemetry.blocked", "telemetry.backlog", "gallebex.envlocks"}, StringComparer.Ordinal);

        /// <summary>
        /// Rows with this Id are dropped from results.
        /// </summary>
        internal static bool IsRetired(CheckResult row) { return row.Id == "udp_leak"; }

        // A scan row carrying the catalog's Id, Group and Name.
        internal static CheckResult Row(string id, string state) {
            // An Id that is not in Catalog throws KeyNotFoundException.
            var entry = ById[id];
            return new CheckResult { Id = id, Group = entry.Group, Name = entry.Name, State = state };
        }

        /// <summary>
        /// Returns one row per catalog entry in catalog order, then every row whose Id is null or
        /// not in the catalog. If several observed rows share a catalog Id, only the first is used.
        /// networkChanged discards all observations, so every catalog row becomes pending.
        /// Otherwise the pending reason depends on whether this run returned any rows at all.
        /// </summary>
        internal static List<CheckResult> Rows(IEnumerable<CheckResult> observed, bool networkChanged = false) {
            var measured = (networkChanged ? Enumerable.Empty<CheckResult>() : observed.Where(row => !IsRetired(row))).ToLookup(row => row.Id, StringComparer.Ordinal);
            var pendingReason = networkChanged ? "待复测" : measured.Count == 0 ? "尚未巡检" : "未取得结果";
            var pendingDetail = networkChanged ? "旧网络读数已过期，等待当前网络的巡检结果。" : measured.Count == 0 ? "尚无本项巡检结果。" : "本轮巡检没有返回此项的结果。";
            var rows = Catalog.Select(entry => measured[entry.Id].FirstOrDefault()
                ?? entry.Pending(pendingReason, pendingDetail)).ToList();
            foreach (var group in measured) {
                // Rows with Ids outside the catalog are kept in full, duplicates included, in
                // their first-seen group order.
                if (group.Key == null || !ById.ContainsKey(group.Key)) rows.AddRange(group);
            }
            return rows;
        }

        internal static string Title(CheckResult row) {
            Entry entry;
            return row.Id != null && ById.TryGetValue(row.Id, out entry) ? entry.Name : row.Name;
        }

        internal static bool UsesEvidenceSummary(CheckResult row) {
            return EvidenceRows.Contains(row.Id) && !string.IsNullOrWhiteSpace(row.Value);
        }

        /// <summary>
        /// Only an ok result for either client check with a non-blank value counts here.
        /// </summary>
        internal static bool IsClientVersion(CheckResult row) {
            return (row.Id == "client.code" || row.Id == "client.desktop") && row.State == "ok" && !string.IsNullOrWhiteSpace(row.Value);
        }

        internal static string Summary(CheckResult row, bool masked) {
            var value = row.Value ?? "";
            var detail = row.Detail ?? "";
            // Returned as it is, without masking or line flattening.
            if (IsClientVersion(row)) return value;
            if (UsesEvidenceSummary(row)) return ParityStatus.Mask(value, masked);
            var isEgress = (row.Id ?? "").StartsWith("egress_", StringComparison.Ordinal);
            var shown = string.IsNullOrWhiteSpace(value) ? detail : value;
            // For example, an egress row with Value V, Country C and State info shows "V (C) · "
            // followed by the no-comparison note, with any mismatch and unreported-region notes
            // inserted before that note.
            if (isEgress && !string.IsNullOrWhiteSpace(value)) {
                if (!string.IsNullOrWhiteSpace(row.Country)) shown += " (" + row.Country + ")";
                var mismatch = NetworkAudit.MismatchLabel(row);
                if (mismatch != null) shown += " · " + mismatch;
                if (row.CountryState == "unknown") shown += " · 地区未报告";
                if (row.State == "info") shown += " · 未设比对条件";
            } else if (!string.IsNullOrWhiteSpace(detail) && (row.State == "warn" || row.State == "bad" || row.State == "unknown")) {
                shown = detail;
            }
            // A path summary comes first and is joined to the value text by " · ". When the value
            // is blank, the path summary replaces the text entirely.
            if (!string.IsNullOrWhiteSpace(row.PathSummary)) {
                shown = string.IsNullOrWhiteSpace(value)
                    ? row.PathSummary : row.PathSummary + " · " + shown;
            }
            // Line breaks become spaces and the result is trimmed, so the summary stays on one
            // line.
            return ParityStatus.Mask(shown.Replace('\r', ' ').Replace('\n', ' ').Trim(), masked);
        }
    }
}
