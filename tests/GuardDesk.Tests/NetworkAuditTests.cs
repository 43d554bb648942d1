/*
 * Runs NetworkAudit's public-exit probe against a local ProbeEndpoints server by overwriting the
 * static ProbeUrls table: indexes 0 to 2 get the trace path and index 3 the ipify path. Each test
 * wraps its work in a using block, so the endpoint is disposed at the end. The unreachable-probe
 * test relies on that disposal leaving the URLs pointing at an endpoint that no longer answers.
 * The last two tests check that a full scan together with LocalAudit yields every catalogue row
 * exactly once, and that switching public probing off still yields the network rows, as info.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace GuardDesk
{
    // 探针地址是共享的静态表：所有经替身的测试放在同一个类里，顺序执行。
    public class NetworkAuditTests
    {
        /// <summary>
        /// The five states a shown row may carry; any other string fails the full-scan test.
        /// </summary>
        static readonly string[] Known = { "ok", "warn", "bad", "info", "unknown" };

        static ProbeEndpoints PointProbesAtStandIn(string country)
        {
            var endpoints = new ProbeEndpoints(new Dictionary<string, string> { { "127.0.0.1", country } });
            for (int i = 0; i < 3; i++) NetworkAudit.ProbeUrls[i] = endpoints.Root + "cdn-cgi/trace";
            NetworkAudit.ProbeUrls[3] = endpoints.Root + "ipify";
            return endpoints;
        }

        /// <summary>
        /// Cases: an exact IP match with an allowed country is ok. A wrong IP with a wrong country
        /// is bad on both counts. An empty IP list with "de, fr" leaves the address info while the
        /// lower-case, spaced list still matches FR. Nothing configured gives info throughout.
        /// </summary>
        [Theory]
        [InlineData("127.0.0.1", "FR", "ok", "ok", "ok", null)]
        [InlineData("127.0.0.2", "DE", "bad", "bad", "bad", "IP 与地区不符")]
        [InlineData("", "de, fr", "ok", "info", "ok", null)]
        [InlineData("", "", "info", "info", "info", null)]
        public void DefaultExitProbeJudgesWhatTheStandInSaw(string expectedIps, string countries, string state, string ip, string region, string verdict)
        {
            using (PointProbesAtStandIn("FR"))
            {
                CheckResult row = NetworkAudit.ProbeDefaultExit(new Options { ExpectedIps = expectedIps, AllowedCountries = countries }, CancellationToken.None);
                Assert.Equal("egress_default", row.Id);
                Assert.Equal("127.0.0.1", row.Value);
                Assert.Equal("FR", row.Country);
                Assert.NotNull(row.ObservedAt);
                Assert.Equal(new[] { state, ip, region }, new[] { row.State, row.AddressState, row.CountryState });
                Assert.Equal(verdict, NetworkAudit.MismatchLabel(row));
            }
        }

        [Fact]
        public void UnreportedCountryLeavesTheRegionUnconfirmed()
        {
            // "XX" is not an assigned country code, so the answer counts as no country reported.
            using (PointProbesAtStandIn("XX"))
            {
                // A country expectation with no reported country gives unknown rather than bad,
                // and Country is emptied instead of echoing "XX".
                CheckResult row = NetworkAudit.ProbeDefaultExit(new Options { AllowedCountries = "FR" }, CancellationToken.None);
                Assert.Equal("unknown", row.State);
                Assert.Equal("地区未报告", row.UnknownReason);
                Assert.Equal("", row.Country);
            }
        }

        [Fact]
        public void UnreachableProbeGivesAnUnknownRowWithoutAReading()
        {
            // The block disposes the endpoint at once, so ProbeUrls point at a local address that
            // no longer answers, and the probe fails within the 2-second timeout.
            using (PointProbesAtStandIn("FR")) { }
            CheckResult row = NetworkAudit.ProbeDefaultExit(new Options { IpTimeoutSeconds = 2 }, CancellationToken.None);
            Assert.Equal("unknown", row.State);
            Assert.Equal("探针不可达", row.UnknownReason);
            // ObservedAt stays null because nothing was read; only a successful probe sets it.
            Assert.Null(row.ObservedAt);
            Assert.Null(NetworkAudit.ReadDefaultExitIp(2, CancellationToken.None).ObservedAt);
        }

        [Fact]
        public void ScanReturnsEveryCatalogCheckOnce()
        {
            using (PointProbesAtStandIn("FR"))
            {
                // The IP and country match what the endpoint reports, so egress_default is
                // expected to be ok.
                var config = new Options { PublicIp = true, ExpectedIps = "127.0.0.1", AllowedCountries = "FR" };
                List<CheckResult> rows = NetworkAudit.Run(config, CancellationToken.None).Concat(LocalAudit.Run(config)).ToList();
                List<CheckResult> shown = ChecklistData.Rows(rows);
                // The three counts together show the catalogue has 24 checks and the scan produced
                // each exactly once, with no duplicate and no gap.
                Assert.Equal(24, shown.Count);
                Assert.Equal(24, rows.Select(r => r.Id).Distinct().Count());
                Assert.Equal(rows.Count, shown.Count);
                // No shown row is the filler that Rows adds for a catalogue Id the scan did not
                // return.
                Assert.All(shown, r => Assert.NotEqual("未取得结果", r.UnknownReason));
                Assert.All(shown, r => Assert.Contains(r.State, Known));
                // Every row's title equals its name, except one TUN row whose title wording
                // differs.
                Assert.All(rows, r => Assert.Equal(ChecklistData.Title(r), r.Name == "Gallebex TUN 接管" ? "Gallebex 的 TUN 接管" : r.Name));
                Assert.Equal("ok", rows.Single(r => r.Id == "egress_default").State);
                Assert.Equal("ok", rows.Single(r => r.Id == "sys.clock").State);
                // Mono 上客户端设置文件不可读：遥测开关不能判为未开启。
                Assert.Equal("unknown", rows.Single(r => r.Id == "gallebex.envlocks").State);
            }
        }

        [Fact]
        public void PublicCheckOffSendsNoProbe()
        {
            List<CheckResult> rows = NetworkAudit.Run(new Options { PublicIp = false }, CancellationToken.None);
            // The five network rows come back in this fixed order even with probing off, so the
            // checklist still shows them, each as info with a detail saying why.
            Assert.Equal(new[] { "egress_gallebex", "egress_anthropic", "egress_default", "egress_v6", "sys.clock" }, rows.Select(r => r.Id));
            Assert.All(rows, r => Assert.Equal("info", r.State));
            Assert.All(rows, r => Assert.Contains("公网出口检测已关闭", r.Detail));
        }
    }
}
