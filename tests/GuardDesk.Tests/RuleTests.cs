/*
 * Checks the pure rules behind the verdict. These cover which source addresses count as public,
 * which country codes are accepted, the clock-skew bands, and how ParityStatus turns rows into a
 * headline, score and masked text. They also cover how ChecklistData fills the fixed catalogue and
 * how Options canonicalises address lists. Every case calls static members directly with literal
 * inputs, so no network, disk or registry is touched. Row builds the minimal CheckResult the
 * scoring and checklist tests need.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Xunit;

namespace GuardDesk
{
    public class RuleTests
    {
        [Theory]
        [InlineData("8.8.8.8", true)]
        [InlineData("100.63.255.255", true)]
        [InlineData("100.64.0.1", false)]
        [InlineData("172.31.255.255", false)]
        [InlineData("172.32.0.1", true)]
        [InlineData("198.18.0.1", false)]
        [InlineData("203.0.113.9", false)]
        [InlineData("239.1.1.1", false)]
        [InlineData("255.255.255.255", false)]
        [InlineData("2606:4700::1", true)]
        [InlineData("2001:db8::1", false)]
        [InlineData("fe80::1", false)]
        [InlineData("fd00::1", false)]
        [InlineData("::1", false)]
        [InlineData("::ffff:10.0.0.1", false)]
        [InlineData("::ffff:1.1.1.1", true)]
        public void PublicSourceExcludesSpecialRanges(string address, bool expected)
        {
            Assert.Equal(expected, NetworkAudit.IsPublicSource(IPAddress.Parse(address)));
        }

        [Fact]
        public void CountryCodesAreAssignedUpperCaseIsoCodes()
        {
            // Only assigned ISO 3166-1 alpha-2 codes in upper case pass. "UK" is only reserved (GB
            // is the assigned code) and "XX" is user-assigned, so both fail, as do lower case,
            // digits, wrong length, empty, null and a trailing space.
            Assert.True(new[] { "FR", "GB", "AX", "ZW" }.All(NetworkAudit.IsCountryCode));
            Assert.All(new[] { "fr", "UK", "XX", "T1", "F", "FRA", "", null, "R " }, code => Assert.False(NetworkAudit.IsCountryCode(code)));
        }

        /// <summary>
        /// The skew sign does not matter, as -10 and -42 show. Ok ends somewhere between 10 and 42
        /// seconds, warn runs up to 300 inclusive, and 301 is bad.
        /// </summary>
        [Theory]
        [InlineData(4.5, "ok")]
        [InlineData(-10, "ok")]
        [InlineData(-42, "warn")]
        [InlineData(300, "warn")]
        [InlineData(301, "bad")]
        public void ClockSkewLimits(double skew, string state)
        {
            Assert.Equal(state, NetworkAudit.Clock(skew).State);
        }

        [Fact]
        public void ClockJitterKeepsTheResultValue()
        {
            // The value is rounded to whole seconds, so 0.04 and -0.26 read the same, and 42.3
            // shows as "+42" with an explicit sign.
            Assert.Equal(NetworkAudit.Clock(0.04).Value, NetworkAudit.Clock(-0.26).Value);
            Assert.Equal("与探针服务器相差 +42 秒", NetworkAudit.Clock(42.3).Value);
        }

        [Fact]
        public void ClockWithoutTimestampIsUnknown()
        {
            Assert.Equal("缺少时间戳", NetworkAudit.Clock(null).UnknownReason);
        }

        /// <summary>
        /// Shared expectation used by the verdict tests: one exit IP and one allowed country.
        /// </summary>
        static readonly Options Baseline = new Options { ExpectedIps = "5.6.7.8", AllowedCountries = "FR" };

        [Fact]
        public void MismatchedExitLeadsTheVerdict()
        {
            // Both the IP and the country differ from Baseline, so the row is bad. The lower-case
            // "de" is reported upper-cased, and the headline joins the row name with the combined
            // mismatch label.
            CheckResult exit = NetworkAudit.Judge(2, new Observation { Address = "1.2.3.4", Country = "de" }, Baseline);
            GuardSnapshot view = ParityStatus.Evaluate(Baseline, new List<CheckResult> { exit, Row("timezone", "ok") }, DateTime.Now, false, false);
            Assert.Equal("bad", view.State);
            Assert.Equal(2, view.Severity);
            Assert.Equal("默认出口 · IP 与地区不符", view.Headline);
            Assert.Equal("IP 不符", view.Comparison);
            Assert.Equal("地区不符", view.CountryComparison);
            Assert.Equal("DE", view.Country);
            Assert.Equal("1.2.3.4 (DE) · IP 与地区不符", ChecklistData.Summary(exit, false));
            // With masking on, the address becomes four bullets while the country and the verdict
            // stay readable.
            Assert.Equal("•••• (DE) · IP 与地区不符", ChecklistData.Summary(exit, true));
        }

        [Fact]
        public void VerdictStatesBeforeAndBetweenScans()
        {
            var rows = new List<CheckResult> { NetworkAudit.Judge(2, new Observation { Address = "5.6.7.8", Country = "FR" }, Baseline), Row("locale", "warn") };
            // Automatic off gives the paused headline whatever the rows say.
            Assert.Equal("巡检已暂停", ParityStatus.Evaluate(new Options { Automatic = false }, rows, DateTime.Now, false, false).Headline);
            // A null last-scan time means no first scan yet, even with rows present.
            Assert.Equal("守护尚未完成首次巡检", ParityStatus.Evaluate(Baseline, rows, null, false, false).Headline);
            GuardSnapshot warned = ParityStatus.Evaluate(Baseline, rows, DateTime.Now, false, false);
            // One ok and one warn among scored rows gives a rate of 50 and a headline counting the
            // single warning.
            Assert.Equal(new[] { "warn", "1 项需要留意", "IP 匹配", "50" }, new[] { warned.State, warned.Headline, warned.Comparison, warned.Rate });
            // The extra true flag marks the network as changed, so the old rows become unknown and
            // the actual value reads as awaiting retest.
            GuardSnapshot moved = ParityStatus.Evaluate(Baseline, rows, DateTime.Now, false, false, true);
            Assert.Equal(new[] { "unknown", "网络已切换，旧结果已过期", "待复测" }, new[] { moved.State, moved.Headline, moved.Actual });
            // While a scan is running, the previous count is kept and marked as being rechecked.
            GuardSnapshot busy = ParityStatus.Evaluate(Baseline, rows, DateTime.Now, true, false, false, true);
            Assert.Equal("上轮 1 项需要留意 · 正在复查", busy.Headline);
        }

        [Fact]
        public void ScoreCountsOnlyScoredStates()
        {
            // Unknown and info are not scored, and udp_leak is not a catalogue check (Rows drops
            // it), so only timezone ok and client.code bad count: 1 of 2 gives 50. An empty set
            // gives 0 instead of dividing by zero.
            var rows = new[] { Row("timezone", "ok"), Row("locale", "unknown"), Row("dns.doh", "info"), Row("client.code", "bad"), Row("udp_leak", "bad") };
            Assert.Equal(50, ParityStatus.SafetyScore(rows));
            Assert.Equal(0, ParityStatus.SafetyScore(new CheckResult[0]));
        }

        [Fact]
        public void MaskHidesAddressesButNotOtherNumbers()
        {
            // An IPv4 address keeps its port while the IPv6 address is masked whole. Plain numbers
            // such as the count 12 and the time 12:30 are left alone, and false returns the text
            // unchanged.
            Assert.Equal("出口 ••••:443 与 •••• · 共 12 项 · 12:30", ParityStatus.Mask("出口 1.2.3.4:443 与 2001:db8::1 · 共 12 项 · 12:30", true));
            Assert.Equal("出口 1.2.3.4", ParityStatus.Mask("出口 1.2.3.4", false));
        }

        [Fact]
        public void ChecklistFillsMissingRowsWithTheirReason()
        {
            // Every catalogue row is still returned when nothing has been scanned, each carrying
            // the not-yet-scanned reason.
            Assert.All(ChecklistData.Rows(new CheckResult[0]), r => Assert.Equal("尚未巡检", r.UnknownReason));
            List<CheckResult> partial = ChecklistData.Rows(new[] { Row("timezone", "ok"), Row("udp_leak", "bad"), Row("extra", "warn") });
            // 25 = the 24 catalogue rows plus the unrecognised "extra" row, which is kept;
            // udp_leak is dropped, and catalogue Ids with no row get the no-result reason.
            Assert.Equal(25, partial.Count);
            Assert.Equal("ok", partial.Single(r => r.Id == "timezone").State);
            Assert.Equal("未取得结果", partial.Single(r => r.Id == "locale").UnknownReason);
            Assert.DoesNotContain(partial, r => r.Id == "udp_leak");
            // The true flag marks every row as awaiting retest, including the timezone row that
            // has a result.
            Assert.All(ChecklistData.Rows(new[] { Row("timezone", "ok") }, true), r => Assert.Equal("待复测", r.UnknownReason));
        }

        [Fact]
        public void AddressRulesKeepCanonicalForms()
        {
            string canonical;
            // Input is trimmed and IPv4-mapped forms unwrapped; the next cases show IPv6
            // lower-cased and compressed, and an empty string accepted as an empty canonical form.
            Assert.True(Options.TryAddress(" ::ffff:1.2.3.4 ", out canonical));
            Assert.Equal("1.2.3.4", canonical);
            Assert.True(Options.TryAddress("2001:DB8::0:1", out canonical));
            Assert.Equal("2001:db8::1", canonical);
            Assert.True(Options.TryAddress("", out canonical));
            Assert.Equal("", canonical);
            // Rejected: zero-padded octets, three-part IPv4, zone indexes, brackets and host
            // names.
            Assert.All(new[] { "000.0.0.1", "1.2.3", "fe80::1%2", "[::1]", "host.example" }, x => Assert.False(Options.TryAddress(x, out canonical)));
            Assert.True(Options.TryAddresses("1.2.3.4, 1.2.3.4\n::ffff:5.6.7.8，2001:db8::1", out canonical));
            Assert.Equal("1.2.3.4\n5.6.7.8\n2001:db8::1", canonical);
            Assert.False(Options.TryAddresses("1.2.3.4 bad", out canonical));
            Assert.True(Options.TryAddresses(string.Join(" ", Enumerable.Range(1, 128).Select(i => "10.0.0." + i)), out canonical));
            Assert.False(Options.TryAddresses(string.Join(" ", Enumerable.Range(1, 129).Select(i => "10.0." + (i / 200) + "." + (i % 200))), out canonical));
        }

        /// <summary>
        /// Group "g" and Name = Id are just enough for ChecklistData and ParityStatus to accept the
        /// row.
        /// </summary>
        internal static CheckResult Row(string id, string state)
        {
            return new CheckResult { Id = id, Group = "g", Name = id, State = state };
        }
    }
}
