/*
 * Measures the public egress address by sending one GET per probe URL and parsing the reply into
 * an address, a country and, for trace replies, a server timestamp. It then grades the address and
 * country against the configured expectations. Run starts all four probes on the thread pool,
 * waits for every one, and appends a clock row built from the first skew found in probe order 2,
 * 0, 1. Each probe goes Fetch, then Trace (or the bare IPv6 body), then Read, which sets
 * ObservedAt only when a usable address came back; Measure passes only such rows to Judge.
 * Cancellation aborts the pending request and surfaces as an exception rather than a row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GuardDesk
{
    // 公网出口探针：每个探针一次 HTTPS GET，再按配置的出口地址与允许地区判定。
    internal static class NetworkAudit
    {
        // 0 Gallebex、1 Anthropic、2 Cloudflare（默认出口）、3 ipify IPv6。测试可指向本机替身。
        internal static readonly string[] ProbeUrls = {
            "https://gallebex.ai/cdn-cgi/trace",
            "https://api.anthropic.com/cdn-cgi/trace",
            "https://www.cloudflare.com/cdn-cgi/trace",
            "https://api6.ipify.org/" };
        /// <summary>
        /// Index-aligned with ProbeUrls: Ids[i] names the row for ProbeUrls[i]. Run and Clock rely
        /// on index 2 being the default exit, and Read and Measure rely on index 3 being the
        /// bare-address IPv6 probe.
        /// </summary>
        static readonly string[] Ids = { "egress_gallebex", "egress_anthropic", "egress_default", "egress_v6" };
        /// <summary>
        /// Accepts ASCII and full-width commas and semicolons as well as whitespace, so "jp，us; SG"
        /// splits into JP, US and SG once Judge upper-cases it.
        /// </summary>
        static readonly char[] Separators = { ',', '，', ';', '；', ' ', '\t', '\r', '\n' };
        // ISO 3166-1 二位代码。
        const string Countries = "AD AE AF AG AI AL AM AO AQ AR AS AT AU AW AX AZ BA BB BD BE BF BG BH BI BJ BL BM BN BO BQ BR BS BT BV BW BY BZ "
            + "CA CC CD CF CG CH CI CK CL CM CN CO CR CU CV CW CX CY CZ DE DJ DK DM DO DZ EC EE EG EH ER ES ET FI FJ FK FM FO FR "
            + "GA GB GD GE GF GG GH GI GL GM GN GP GQ GR GS GT GU GW GY HK HM HN HR HT HU ID IE IL IM IN IO IQ IR IS IT JE JM JO JP "
            + "KE KG KH KI KM KN KP KR KW KY KZ LA LB LC LI LK LR LS LT LU LV LY MA MC MD ME MF MG MH MK ML MM MN MO MP MQ MR MS MT MU MV MW MX MY MZ "
            + "NA NC NE NF NG NI NL NO NP NR NU NZ OM PA PE PF PG PH PK PL PM PN PR PS PT PW PY QA RE RO RS RU RW "
            + "SA SB SC SD SE SG SH SI SJ SK SL SM SN SO SR SS ST SV SX SY SZ TC TD TF TG TH TJ TK TL TM TN TO TR TT TV TW TZ "
            + "UA UG UM US UY UZ VA VC VE VG VI VN VU WF WS YE YT ZA ZM ZW";
        // 不可作为公网来源的地址段。IPv6 另须位于 2000::/3。
        static readonly string[] Reserved = {
            "0.0.0.0/8", "10.0.0.0/8", "100.64.0.0/10", "127.0.0.0/8", "169.254.0.0/16", "172.16.0.0/12",
            "192.0.0.0/24", "192.0.2.0/24", "192.88.99.0/24", "192.168.0.0/16", "198.18.0.0/15",
            "198.51.100.0/24", "203.0.113.0/24", "224.0.0.0/3",
            "2001::/23", "2001:db8::/32", "2002::/16", "3fff::/20" };

        internal static string DefaultExitHost { get { return Host(2); } }

        static string Host(int probe) { return new Uri(ProbeUrls[probe]).Host; }

        /// <summary>
        /// A candidate of two upper-case letters contains no space, so a substring hit in the
        /// space-separated list can only be a whole code. Lower-case input such as "jp" fails here,
        /// so callers upper-case first.
        /// </summary>
        internal static bool IsCountryCode(string code)
        {
            return code != null && code.Length == 2 && char.IsUpper(code[0]) && char.IsUpper(code[1])
                && Countries.Contains(code);
        }

        internal static bool IsPublicSource(IPAddress address)
        {
            if (address == null) return false;
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            byte[] bytes = address.GetAddressBytes();
            // Native IPv6 outside 2000::/3 (top three bits 001) is never public: fe80::1 gives
            // 0xfe & 0xe0 = 0xe0 and is rejected before the range list.
            if (bytes.Length == 16 && (bytes[0] & 0xe0) != 0x20) return false;
            foreach (string range in Reserved)
            {
                string[] parts = range.Split('/');
                byte[] network = IPAddress.Parse(parts[0]).GetAddressBytes();
                int bits = int.Parse(parts[1], CultureInfo.InvariantCulture), i = 0;
                // IPv4 ranges are only compared with IPv4 addresses and IPv6 ranges with IPv6
                // ones, judged by byte length.
                if (network.Length != bytes.Length) continue;
                while (i < bits && ((bytes[i / 8] ^ network[i / 8]) & (128 >> (i % 8))) == 0) i++;
                if (i == bits) return false;
            }
            return true;
        }

        /// <summary>
        /// AddressState compares the normalised address with the expected list, and CountryState
        /// compares the reported country with the allow-list. State combines the two, with bad
        /// taking precedence over unknown, and gives info only when neither side has a baseline.
        /// </summary>
        internal static CheckResult Judge(int probe, Observation seen, Options config)
        {
            string address, expected;
            if (!Options.TryAddress(seen.Address, out address)) address = "";
            // A non-blank ExpectedIps wins over ExpectedIp. When the value fails to parse,
            // expected becomes empty, so the address grades info instead of bad.
            if (!Options.TryAddresses(String.IsNullOrWhiteSpace(config.ExpectedIps) ? config.ExpectedIp : config.ExpectedIps, out expected)) expected = "";
            // The normalised expectation is read as one address per line.
            string[] addresses = expected.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            string[] allowed = (config.AllowedCountries ?? "").Split(Separators, StringSplitOptions.RemoveEmptyEntries)
                .Select(c => c.ToUpperInvariant()).ToArray();
            string country = (seen.Country ?? "").Trim().ToUpperInvariant();
            bool measured = address.Length > 0;
            CheckResult row = ChecklistData.Row(Ids[probe], "ok");
            row.Value = address;
            row.Country = IsCountryCode(country) ? country : "";
            row.AddressState = !measured ? "unknown" : addresses.Length == 0 ? "info" : addresses.Contains(address) ? "ok" : "bad";
            // A country that is not a known code is blanked above, and it grades unknown rather
            // than bad once an allow-list exists.
            row.CountryState = !measured ? "unknown" : allowed.Length == 0 ? "info" : row.Country.Length == 0 ? "unknown"
                : allowed.Contains(row.Country) ? "ok" : "bad";
            // Starting from ok, the row stays ok when one side matches and the other is info, for
            // example address ok with no allow-list. Both info gives info, and an unknown country
            // only takes effect when nothing is bad.
            if (!measured) { row.State = "unknown"; row.UnknownReason = "未取得出口"; }
            else if (row.AddressState == "bad" || row.CountryState == "bad") row.State = "bad";
            else if (row.AddressState == "info" && row.CountryState == "info") row.State = "info";
            else if (row.CountryState == "unknown") { row.State = "unknown"; row.UnknownReason = "地区未报告"; }
            row.Detail = "经 " + Host(probe) + " 实测。" + ComparisonLabel("IP ", row.AddressState, measured) + "，"
                + ComparisonLabel("地区", row.CountryState, measured) + "。";
            if (row.State == "bad") row.Advice = "出口与预期不符，请核对代理节点与分流规则。";
            return row;
        }

        /// <summary>
        /// An unmeasured probe overrides the state. Any state other than ok, bad or info, including
        /// unknown, reads as not reported.
        /// </summary>
        internal static string ComparisonLabel(string prefix, string state, bool measured)
        {
            if (!measured) return prefix + "未测得";
            switch (state)
            {
                case "ok": return prefix + "匹配";
                case "bad": return prefix + "不符";
                case "info": return prefix + "未设基准";
                default: return prefix + "未报告";
            }
        }

        /// <summary>
        /// Returns null for rows that are not bad or not egress rows. It also returns null for a
        /// bad row in which neither sub-state is bad.
        /// </summary>
        internal static string MismatchLabel(CheckResult row)
        {
            if (row.State != "bad" || row.Id == null || !row.Id.StartsWith("egress_", StringComparison.Ordinal)) return null;
            bool ip = row.AddressState == "bad", region = row.CountryState == "bad";
            return ip && region ? "IP 与地区不符" : ip ? "IP 不符" : region ? "地区不符" : null;
        }

        /// <summary>
        /// Fetches and parses the default-exit probe without grading it against configuration, and
        /// drops the clock skew.
        /// </summary>
        internal static CheckResult ReadDefaultExitIp(int timeoutSeconds, CancellationToken token)
        {
            double? skew;
            return Read(2, timeoutSeconds, token, out skew);
        }

        /// <summary>
        /// Same probe, but graded by Judge, so the row carries address and country verdicts.
        /// </summary>
        internal static CheckResult ProbeDefaultExit(Options config, CancellationToken token)
        {
            double? skew;
            return Measure(2, config, token, out skew);
        }

        internal static List<CheckResult> Run(Options config, CancellationToken token)
        {
            // With public-IP checks off, every egress row and the clock row become info, and no
            // request is sent.
            if (!config.PublicIp)
                return Ids.Concat(new[] { "sys.clock" }).Select(id =>
                {
                    CheckResult off = ChecklistData.Row(id, "info");
                    off.Detail = "公网出口检测已关闭，本项未发送探针请求。";
                    return off;
                }).ToList();
            var skews = new double?[Ids.Length];
            // Each task writes only its own skews slot, and the slots are read only after every
            // task has been awaited. A cancellation inside any probe rethrows from GetResult.
            Task<CheckResult>[] probes = Enumerable.Range(0, Ids.Length)
                .Select(i => Task.Run(() => Measure(i, config, token, out skews[i]))).ToArray();
            List<CheckResult> rows = probes.Select(p => p.GetAwaiter().GetResult()).ToList();
            // The IPv6 probe's body holds no ts, so its slot stays null. If probes 2, 0 and 1 all
            // lack a timestamp, the clock row is unknown.
            rows.Add(Clock(skews[2] ?? skews[0] ?? skews[1]));
            return rows;
        }

        // 本机时钟减去探针服务器的 ts=，正值表示本机偏快。
        internal static CheckResult Clock(double? skew)
        {
            CheckResult row = ChecklistData.Row("sys.clock", "unknown");
            if (skew == null)
            {
                row.UnknownReason = "缺少时间戳";
                row.Detail = "本轮探针未返回可用的服务器时间。";
                return row;
            }
            double seconds = Math.Abs(skew.Value);
            // Example: a skew of -12.46 s is warn because 10 < 12.46 ≤ 300, and it shows as -12 in
            // Value and -12.5 in Detail. Math.Round rounds halves to even, so 2.5 shows as 2.
            row.State = seconds <= 10 ? "ok" : seconds <= 300 ? "warn" : "bad";
            // 结果值只取整秒：每轮抖动的小数位不算变化，不写事件。
            row.Value = "与探针服务器相差 " + Math.Round(skew.Value).ToString("+0;-0;0", CultureInfo.InvariantCulture) + " 秒";
            row.Detail = "与探针服务器相差 " + skew.Value.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) + " 秒。超过 10 秒需要留意，超过 5 分钟会影响证书校验与会话时间。";
            return row;
        }

        static CheckResult Measure(int probe, Options config, CancellationToken token, out double? skew)
        {
            // Read sets ObservedAt only after a usable address, so a row without it is returned as
            // Read's unknown row, unjudged.
            CheckResult read = Read(probe, config.IpTimeoutSeconds, token, out skew);
            if (!read.ObservedAt.HasValue)
            {
                // 没有 IPv6 出口时，IPv6 探针连不通是预期结果。
                if (probe == 3) { read.State = "info"; read.UnknownReason = null; read.Detail += "未见 IPv6 出口。"; }
                return read;
            }
            // Judge builds a fresh row, so ObservedAt is copied back onto it here.
            CheckResult row = Judge(probe, new Observation { Address = read.Value, Country = read.Country }, config);
            row.ObservedAt = read.ObservedAt;
            return row;
        }

        static CheckResult Read(int probe, int timeoutSeconds, CancellationToken token, out double? skew)
        {
            // Starts as an unknown row. Address, country, time and detail are filled only once the
            // reply yields a parseable address, and skew stays null unless a numeric ts field is
            // present.
            CheckResult row = ChecklistData.Row(Ids[probe], "unknown");
            skew = null;
            try
            {
                DateTime sent = DateTime.UtcNow;
                string body = Fetch(ProbeUrls[probe], timeoutSeconds, token);
                DateTime received = DateTime.UtcNow;
                // The IPv6 probe returns only the address text, so it is wrapped as an ip field
                // and never has loc or ts.
                Dictionary<string, string> fields = probe == 3
                    ? new Dictionary<string, string> { { "ip", body.Trim() } } : Trace(body);
                string ip, loc, ts, address;
                fields.TryGetValue("ip", out ip);
                if (!Options.TryAddress(ip, out address) || address.Length == 0)
                {
                    row.UnknownReason = "探针应答无效";
                    row.Detail = Host(probe) + " 未返回可识别的出口地址。";
                    return row;
                }
                row.Value = address;
                // loc is upper-cased but not validated here; Judge blanks it when it is not a
                // known country code.
                row.Country = fields.TryGetValue("loc", out loc) ? loc.ToUpperInvariant() : "";
                row.ObservedAt = DateTime.Now;
                row.Detail = "经 " + Host(probe) + " 实测。";
                // Skew uses the request midpoint as the local reading. For example, sent at 1000.0
                // s and received at 1000.4 s since the Unix epoch gives 1000.2, so ts=1000.0
                // yields +0.2 (local clock ahead).
                double stamp;
                if (fields.TryGetValue("ts", out ts) && double.TryParse(ts, NumberStyles.Float, CultureInfo.InvariantCulture, out stamp))
                    skew = (sent.AddTicks((received - sent).Ticks / 2) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds - stamp;
            }
            catch (Exception error) when (error is WebException || error is IOException)
            {
                (error as WebException)?.Response?.Close();
                // When the token's registration aborted the request, the resulting WebException
                // becomes an OperationCanceledException here instead of an unreachable row.
                // Exception types other than WebException and IOException are not caught.
                token.ThrowIfCancellationRequested();
                row.UnknownReason = "探针不可达";
                row.Detail = "未能从 " + Host(probe) + " 取得应答（" + error.GetType().Name + "）。";
            }
            return row;
        }

        static string Fetch(string url, int timeoutSeconds, CancellationToken token)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            // Both timeouts take milliseconds, so 5 s becomes 5000. Redirects are not followed,
            // and caching is disabled so each round reaches the probe.
            request.Timeout = request.ReadWriteTimeout = timeoutSeconds * 1000;
            request.AllowAutoRedirect = false;
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            // Aborting on cancellation makes GetResponse or the read fail with a WebException,
            // which Read converts to cancellation.
            using (token.Register(request.Abort))
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                // Only the first 4096 characters are returned. ReadBlock stops early at end of
                // stream, so a shorter body comes back whole.
                var buffer = new char[4096];
                return new string(buffer, 0, reader.ReadBlock(buffer, 0, buffer.Length));
            }
        }

        // 探针返回 key=value 行（ip=、loc=、ts=）。
        static Dictionary<string, string> Trace(string body)
        {
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string line in body.Split('\n'))
            {
                int split = line.IndexOf('=');
                // Splits at the first '=' and trims, so a \r\n ending is removed and "a=b=c" gives
                // key a with value "b=c". Lines with no key are skipped, and a repeated key keeps
                // its last value.
                if (split > 0) fields[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }
            return fields;
        }
    }
}
