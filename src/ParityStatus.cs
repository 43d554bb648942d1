/*
 * Turns one round of check results into a GuardSnapshot of display strings plus a state code, and
 * masks IP addresses in text when masking is on. Evaluate drops retired rows and compares the
 * default egress row's address with the configured expected addresses. It then picks one state in
 * a fixed priority order: paused, no scan yet, bad rows, warn rows, address mismatch, unknown
 * items, then ok. A busy flag can override that result at the end, and GuardSeverity maps the
 * state codes to numbers and back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace GuardDesk
{
    // 一轮巡检结果的快照，供界面渲染读取。
    internal sealed class GuardSnapshot
    {
        internal string State, Headline, Detail, Actual, Expected, Comparison, ComparisonState, Country;
        internal string CountryComparison, CountryComparisonState, When, Mode, Rate, GroupSummary;
        internal bool Paused, Busy, Masked;
        /// <summary>
        /// Derived from State on every read, so states other than bad and warn, including unknown,
        /// info and busy, rank as 0.
        /// </summary>
        internal int Severity { get { return GuardSeverity.Of(State); } }
    }

    internal static class GuardSeverity
    {
        // 严重度（0 平静、1 注意、2 异常）对应的事件状态。
        internal static int Of(string state) { return state == "bad" ? 2 : state == "warn" ? 1 : 0; }
        /// <summary>
        /// Inverse of Of for 0 to 2; values above 2 still map to bad and values below 1 to ok.
        /// </summary>
        internal static string Code(int severity) { return severity >= 2 ? "bad" : severity == 1 ? "warn" : "ok"; }
    }

    internal static class ParityStatus
    {
        /// <summary>
        /// Matches runs of hex digits, colons and dots with an optional %zone suffix; the callback
        /// decides which runs are really addresses.
        /// </summary>
        private static readonly Regex AddressTokens = new Regex(@"[a-fA-F0-9:.]+(?:%[a-zA-Z0-9_]+)?", RegexOptions.CultureInvariant);
        internal static string Mask(string input, bool enabled)
        {
            // With masking off the text comes back unchanged, except that null becomes an empty
            // string.
            if (!enabled || String.IsNullOrEmpty(input)) return input ?? "";
            return AddressTokens.Replace(input, delegate(Match match)
            {
                string raw = match.Value;
                // A trailing sentence dot is trimmed for parsing but kept in the output, so
                // "10.0.0.1." becomes "••••.".
                string token = raw.TrimEnd('.');
                // 只有 IPv4/IPv6 文本（可带端口）才按出口地址脱敏。
                if (token.IndexOf('.') < 0 && token.Count(c => c == ':') < 2) return raw;
                IPAddress parsed;
                if (IPAddress.TryParse(token, out parsed)) return "••••" + raw.Substring(token.Length);
                // If the whole token did not parse, the part before the last colon is tried as an
                // address, and the colon and what follows stay visible.
                int colon = token.LastIndexOf(':');
                if (colon > 0 && IPAddress.TryParse(token.Substring(0, colon), out parsed)) return "••••" + raw.Substring(colon);
                return raw;
            });
        }
        internal static GuardSnapshot Evaluate(Options config, IList<CheckResult> rows, DateTime? lastScan, bool busy, bool masked, bool networkChanged = false, bool retainLastAlert = false)
        {
            string canonical;
            GuardSnapshot s = new GuardSnapshot { Busy = busy, Paused = !config.Automatic, Masked = masked };
            s.Mode = config.GatewayMode ? "软路由模式" : "本地模式";
            s.When = lastScan.HasValue ? lastScan.Value.ToString("MM-dd HH:mm:ss") : "尚未巡检";
            // ExpectedIps wins when it holds any non-space text; otherwise the single ExpectedIp
            // is used.
            string rawExpected = String.IsNullOrWhiteSpace(config.ExpectedIps) ? (config.ExpectedIp ?? "") : config.ExpectedIps;
            // Splits on spaces, tabs, newlines, ASCII and full-width commas and semicolons, and
            // the Chinese enumeration comma, so hand-typed lists in either style work.
            string[] expectedTokens = rawExpected.Split(new[] { ' ', ',', '，', ';', '；', '\n', '\r', '\t', '、' }, StringSplitOptions.RemoveEmptyEntries);
            s.Expected = expectedTokens.Length == 0 ? "未配置" : Mask(String.Join(" / ", expectedTokens), masked);
            // A network switch makes earlier results stale, so this returns before any row is read
            // and the busy override at the end never applies.
            if (networkChanged)
            {
                s.State = "unknown";
                s.Headline = lastScan.HasValue ? "网络已切换，旧结果已过期" : "网络已切换，等待首次巡检";
                s.Detail = s.Paused ? "自动巡检已暂停，继续巡检后将检查当前网络。" : "正在等待当前网络的巡检结果。";
                s.Actual = "待复测"; s.Country = ""; s.GroupSummary = ""; s.Rate = "—";
                s.Comparison = "IP 待复测"; s.CountryComparison = "地区待复测";
                s.ComparisonState = s.CountryComparisonState = "unknown";
                return s;
            }
            // 停用的项目不计入之后的任何统计。
            if (rows.Any(ChecklistData.IsRetired)) rows = rows.Where(r => !ChecklistData.IsRetired(r)).ToList();
            int warnCount = rows.Count(r => r.State == "warn"), badCount = rows.Count(r => r.State == "bad"), unknownCount = rows.Count(r => r.State == "unknown");
            // Rate stays a dash while paused or before the first scan, even when rows exist.
            s.Rate = s.Paused || !lastScan.HasValue ? "—" : SafetyScore(rows).ToString();
            CheckResult egress = rows.FirstOrDefault(r => r.Id == "egress_default");
            string actual = egress == null ? "" : (egress.Value ?? "").Trim();
            s.Actual = actual.Length == 0 ? "未取得" : Mask(actual, masked);
            s.Country = egress == null ? "" : (egress.Country ?? "");
            // Passes when the measured address parses and its canonical form equals that of at
            // least one expected token; tokens that do not parse never match.
            bool pass = Options.TryAddress(actual, out canonical) && actual.Length > 0 && expectedTokens.Any(ip =>
            {
                string expected; return Options.TryAddress(ip, out expected) && expected == canonical;
            });
            // A missing side gives unknown rather than bad.
            s.ComparisonState = actual.Length == 0 || expectedTokens.Length == 0 ? "unknown" : pass ? "ok" : "bad";
            s.Comparison = actual.Length == 0 ? "IP 未测得" : expectedTokens.Length == 0 ? "IP 未设基准" : pass ? "IP 匹配" : "IP 不符";
            s.CountryComparisonState = egress == null ? "unknown" : (egress.CountryState ?? "unknown");
            s.CountryComparison = NetworkAudit.ComparisonLabel("地区", s.CountryComparisonState, actual.Length > 0);
            s.GroupSummary = String.Join("    ", rows.GroupBy(r => String.IsNullOrEmpty(r.Group) ? "其他" : r.Group)
                .Select(g => g.Key + " " + g.Count(r => r.State == "ok") + "/" + g.Count()).ToArray());
            // Branch order sets priority: a bad row outranks warn rows, and an address mismatch
            // without bad or warn rows only raises warn.
            if (s.Paused)
            {
                s.State = "info"; s.Headline = "巡检已暂停"; s.Detail = "暂停期间停止检测与处置。继续巡检后重新读取环境。";
            }
            else if (!lastScan.HasValue || rows.Count == 0)
            {
                s.State = "info"; s.Headline = "守护尚未完成首次巡检"; s.Detail = "在环境配置中填写预期出口，再进行首次检查。";
            }
            else if (badCount > 0)
            {
                s.State = "bad";
                List<CheckResult> badRows = rows.Where(r => r.State == "bad").ToList();
                // The egress row leads the headline when it is itself bad; otherwise the first bad
                // row in list order does.
                CheckResult head = egress != null && egress.State == "bad" ? egress : badRows[0];
                string verdict = NetworkAudit.MismatchLabel(head);
                s.Headline = verdict == null ? "检测到严重问题" : head.Name + " · " + verdict;
                s.Detail = "请核对" + String.Join("、", badRows.Select(r => r.Name).ToArray()) + "的检查明细。";
            }
            else if (warnCount > 0)
            {
                s.State = "warn"; s.Headline = warnCount + " 项需要留意";
                s.Detail = String.Join("、", rows.Where(r => r.State == "warn").Select(r => r.Name).ToArray()) + "。详见检查项。";
            }
            else if (s.ComparisonState == "bad")
            {
                s.State = "warn"; s.Headline = "当前出口读数与预期不符";
                s.Detail = "请通过完整巡检复核最新的出口读数。";
            }
            else if (unknownCount > 0 || actual.Length == 0 || expectedTokens.Length == 0)
            {
                s.State = "unknown";
                s.Headline = s.ComparisonState == "ok" ? "出口一致，部分项目待确认" : "巡检完成，仍有项目待确认";
                s.Detail = unknownCount > 0 ? unknownCount + " 项待确认，可在检查项中查看各自的原因。" : "当前缺少出口读数或预期地址。";
            }
            else
            {
                s.State = "ok"; s.Headline = "实测出口与预期一致"; s.Detail = "本轮已完成的检查未发现严重问题。";
            }
            // During a scan a paused snapshot stays as it is; with retainLastAlert a bad or warn
            // result keeps its state and detail and gains a re-check headline, and every other
            // result becomes the busy state.
            if (busy && !s.Paused)
            {
                if (retainLastAlert && (s.State == "bad" || s.State == "warn")) s.Headline = "上轮 " + s.Headline + " · 正在复查";
                else { s.State = "busy"; s.Headline = "正在检查环境"; s.Detail = "正在采集本轮检查结果。"; }
            }
            return s;
        }

        // 分母排除停用项、info/na 状态项以及若干不计分的环境状态项。
        internal static int SafetyScore(IEnumerable<CheckResult> rows)
        {
            // Returns an integer percentage rounded down: 7 ok of 9 scored gives 700 / 9 = 77, and
            // no scored rows gives 0 rather than 100.
            int ok = 0, scored = 0;
            foreach (CheckResult r in rows)
            {
                if (ChecklistData.IsRetired(r) || r.State == "info" || r.State == "na" || r.Id == "client.code" || r.Id == "client.desktop" || r.Id == "proxy.installed" || r.Id == "proxy.tun.effective") continue;
                scored++;
                if (r.State == "ok") ok++;
            }
            return scored == 0 ? 0 : 100 * ok / scored;
        }
    }
}
