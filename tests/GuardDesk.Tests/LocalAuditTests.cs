/*
 * Exercises the local half of the audit by feeding literal registry values, dictionaries, JSON and
 * YAML text straight into static helpers of LocalAudit, NetworkEvidence, BrowserLocation and
 * DnsEncryption. Each test compares the returned state strings ("ok", "warn", "info", "unknown")
 * or counts rather than display text. Only the locale test touches machine state: it writes one
 * value under the current user's international settings and removes it in a finally block. The
 * timezone test derives its expectation from the machine clock, so it holds in any zone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace GuardDesk
{
    public class LocalAuditTests
    {
        /// <summary>
        /// Runs ReadRegionalSettings into a fresh list and returns whatever rows it appended;
        /// callers then pick a single row by Id, so a duplicate Id would make Single throw.
        /// </summary>
        static List<CheckResult> Regional(Options config)
        {
            var rows = new List<CheckResult>();
            LocalAudit.ReadRegionalSettings(config, rows, true);
            return rows;
        }

        [Fact]
        public void TimezoneIsJudgedAgainstTheExpectedOffset()
        {
            // The local offset at this moment (for example 8 or -4.5) is read here, so the test
            // passes in any zone and across daylight-saving changes.
            double hours = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalHours;
            Func<string, CheckResult> zone = utc => Regional(new Options { ExpectedUtc = utc }).Single(r => r.Id == "timezone");
            // With no expectation the observed offset is still reported, in the form UTC, sign,
            // two-digit hours, colon, two-digit minutes.
            Assert.Matches("^UTC[+-][0-9]{2}:[0-9]{2}$", zone("").Value);
            // Invariant culture writes "5.5" rather than "5,5", so the option string is the same
            // on every machine locale.
            Assert.Equal("ok", zone(hours.ToString(CultureInfo.InvariantCulture)).State);
            // Half an hour away from the real offset must warn, so matching is not rounded to
            // whole hours.
            Assert.Equal("warn", zone((hours + 0.5).ToString(CultureInfo.InvariantCulture)).State);
            // An expectation of -24 gives info, the same state as leaving the expectation empty,
            // rather than a warning.
            Assert.Equal("info", zone("-24").State);
            Assert.Equal("info", zone("").State);
        }

        [Fact]
        public void LocaleIsJudgedAgainstTheLanguagePrefix()
        {
            // The locale row reads LocaleName from this key; writing a known value makes the
            // outcome independent of the machine's language.
            const string key = @"HKEY_CURRENT_USER\Control Panel\International";
            Registry.SetValue(key, "LocaleName", "zh-CN");
            try
            {
                Func<string, CheckResult> locale = prefix => Regional(new Options { LanguagePrefix = prefix }).Single(r => r.Id == "locale");
                Assert.Equal("zh-CN", locale("").Value);
                // Matching ignores case ("ZH-cn" is ok) but works on whole subtags: "zh-C" is a
                // character prefix of "zh-CN" and still warns. An empty prefix means no
                // expectation and gives info.
                Assert.Equal(new[] { "ok", "ok", "warn", "warn", "info" }, new[] { "zh", "ZH-cn", "zh-C", "fr", "" }.Select(p => locale(p).State));
            }
            finally
            {
                // Runs whether or not the assertions passed; the false argument keeps DeleteValue
                // from throwing when the value is already gone.
                using (RegistryKey international = Registry.CurrentUser.OpenSubKey(@"Control Panel\International", true))
                    international.DeleteValue("LocaleName", false);
            }
        }

        [Fact]
        public void RelayTracesComeFromForeignAddressesTokensAndHelpers()
        {
            // Output keeps input order and the original key case. A base URL counts only when it
            // points somewhere other than the expected API host, so that entry is dropped. The
            // token key matches in lower case, PATH is ignored, and a helper set to whitespace is
            // ignored.
            Assert.Equal(new[] { "ANTHROPIC_BASE_URL", "anthropic_auth_token" }, LocalAudit.RelayNames(new Dictionary<string, string> {
                { "ANTHROPIC_BASE_URL", "https://relay.example/v1" }, { "anthropic_auth_token", "sk-x" }, { "PATH", "/usr/bin" },
                { "GALLEBEX_BASE_URL", "https://api.anthropic.com" }, { "apiKeyHelper", " " } }));
            // Pairs flattens settings JSON: keys inside "env" and top-level keys land in one
            // dictionary, escaped slashes are unescaped, and numbers and booleans are kept as
            // their JSON text.
            Dictionary<string, string> settings = LocalAudit.Pairs(
                "{\"env\": {\"GALLEBEX_BASE_URL\": \"https:\\/\\/relay.example\", \"DISABLE_TELEMETRY\": 1}, \"apiKeyHelper\": \"key.sh\", \"verbose\": true}");
            Assert.Equal("https://relay.example", settings["GALLEBEX_BASE_URL"]);
            Assert.Equal(new[] { "1", "true" }, new[] { settings["DISABLE_TELEMETRY"], settings["verbose"] });
            // The telemetry switch and the verbose flag are not relay traces; a non-blank
            // apiKeyHelper is.
            Assert.Equal(new[] { "GALLEBEX_BASE_URL", "apiKeyHelper" }, LocalAudit.RelayNames(settings));
        }

        [Fact]
        public void TunSwitchIsReadAtTheSectionsOwnLevel()
        {
            // Only an enable key indented directly under tun: counts, and the trailing "# on"
            // comment is stripped. The dns section's own enable is ignored because it sits under
            // another top-level key.
            Assert.True(LocalAudit.TunEnabled(new StringReader("mode: rule\ntun:\n  stack: mixed\n  enable: true # on\ndns:\n  enable: false\n")));
            // route.enable is one level deeper than the section's own keys, so this tun section
            // has no switch of its own and reads as false.
            Assert.False(LocalAudit.TunEnabled(new StringReader("tun:\n  stack: gvisor\n  route:\n    enable: true\n")));
            // Null, not false, when there is no tun section at all, so callers can tell "missing"
            // from "off".
            Assert.Null(LocalAudit.TunEnabled(new StringReader("dns:\n  enable: true\n")));
        }

        [Fact]
        public void TelemetryRulesCountRejectedHosts()
        {
            // Only reject actions count (REJECT and REJECT-DROP); DIRECT is skipped, and rule
            // types match whatever their case. A suffix rule covers listed hosts under that
            // suffix, and a keyword rule covers hosts containing the keyword. An exact Domain rule
            // needs the whole host, so the lookalike payload adds nothing.
            Assert.Equal(new[] { "statsig.anthropic.com", "sentry.io" }, LocalAudit.BlockedTelemetry("{\"rules\":["
                + "{\"type\":\"DomainSuffix\",\"payload\":\"anthropic.com\",\"proxy\":\"REJECT\"},"
                + "{\"type\":\"DOMAIN-KEYWORD\",\"payload\":\"sentry\",\"proxy\":\"REJECT-DROP\"},"
                + "{\"type\":\"Domain\",\"payload\":\"statsig.com\",\"proxy\":\"DIRECT\"},"
                + "{\"type\":\"Domain\",\"payload\":\"tatsig.com\",\"proxy\":\"REJECT\"}]}"));
            // A null rules array yields an empty result instead of an exception.
            Assert.Empty(LocalAudit.BlockedTelemetry("{\"rules\":null}"));
            // A suffix rule sent to a named proxy group rather than a reject action blocks
            // nothing.
            Assert.Empty(LocalAudit.BlockedTelemetry("{\"rules\":[{\"type\":\"DomainSuffix\",\"payload\":\"anthropic.com\",\"proxy\":\"US\"},"
                + "{\"type\":\"Domain\",\"payload\":\"statsig.anthropic.com\",\"proxy\":\"REJECT\"}]}"));
        }

        [Fact]
        public void ConnectionSnapshotsClassifyGallebexInbounds()
        {
            // Connections are filtered by process name regardless of case, and sniffHost stands in
            // when host is absent. Each match is counted by inbound type: one Tun, one Socks5
            // counted as Proxy. The third connection belongs to another process and is not
            // counted, which leaves Unspecified at 0.
            NetworkEvidence.Connections facts = NetworkEvidence.ParseConnections("{\"connections\":["
                + "{\"id\":\"1\",\"metadata\":{\"process\":\"Gallebex.exe\",\"host\":\"api.anthropic.com\",\"type\":\"Tun\"}},"
                + "{\"metadata\":{\"process\":\"gallebex.exe\",\"sniffHost\":\"x.gallebex.ai\",\"type\":\"Socks5\"}},"
                + "{\"metadata\":{\"process\":\"chrome.exe\",\"host\":\"gallebex.ai\",\"type\":\"http\"}}],\"downloadTotal\":0}");
            Assert.Equal(new[] { 1, 1, 0 }, new[] { facts.Tun, facts.Proxy, facts.Unspecified });
            // Any proxied connection beside the TUN ones warns; the next line shows that TUN-only
            // traffic is ok.
            Assert.Equal("warn", NetworkEvidence.ClassifyTun(facts, "快照").State);
            Assert.Equal("ok", NetworkEvidence.ClassifyTun(new NetworkEvidence.Connections { Tun = 2 }, "快照").State);
            // With no parsed snapshot the row is unknown and carries the missing-evidence reason;
            // the second argument is only a label.
            Assert.Equal("缺少连接证据", NetworkEvidence.ClassifyTun(null, "不可读").UnknownReason);
            // JSON without a connections array is rejected rather than read as zero connections.
            Assert.Throws<FormatException>(() => NetworkEvidence.ParseConnections("{\"memory\":1}"));
        }

        [Fact]
        public void ChromiumProfilesCountLiveGeolocationGrants()
        {
            // The current time is passed in, so grant expiry is judged against a fixed moment
            // rather than the wall clock. Default comes from default_content_setting_values, and
            // allows are counted across both the plain and the with-options exception maps.
            BrowserLocation.Grants grants = BrowserLocation.ChromiumProfile("{\"profile\":{\"default_content_setting_values\":{\"geolocation\":2},"
                + "\"content_settings\":{\"exceptions\":{\"geolocation\":{\"https://a.example:443,*\":{\"setting\":1},"
                + "\"https://old.example:443,*\":{\"setting\":1,\"expiration\":\"13000000000000000\"}},"
                + "\"geolocation_with_options\":{\"https://b.example:443,*\":{\"setting\":{\"approximate\":1,\"precise\":2}}}}}}}",
                new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            Assert.Equal(new[] { 2, 2, 0, 0 }, new[] { grants.Default, grants.Allow, grants.Block, grants.Unknown });
            // Trailing text after the JSON object makes the whole profile unreadable rather than
            // being ignored.
            Assert.Throws<FormatException>(() => BrowserLocation.ChromiumProfile("{\"profile\":{}} x", DateTime.UtcNow));
        }

        [Fact]
        public void DohSummaryCombinesPolicyAdapterAndTemplate()
        {
            var resolver = new DnsEncryption.Resolver { Label = "接口 #3 · IPv4 DNS 1", Address = "1.1.1.1" };
            resolver.Modes.Add(DnsEncryption.AdapterMode(2, true));
            CheckResult row = DnsEncryption.Result(new CheckResult { State = "info", Value = "组策略：要求加密解析" }, 1,
                new List<DnsEncryption.Resolver> { resolver },
                new Dictionary<string, DnsEncryption.Template> { { "1.1.1.1", new DnsEncryption.Template { AutoUpgrade = true, AllowFallback = false } } },
                null, new List<string>());
            Assert.Equal("info", row.State);
            Assert.Equal("组策略：要求加密解析 · 1 个网卡 DNS · 手动 DoH 模板，禁止明文回退", row.Value);
            // With a count of 0 and no resolvers, the no-active-adapter reason replaces the policy
            // row's own reason and is also written into Value.
            CheckResult none = DnsEncryption.Result(new CheckResult { State = "unknown", UnknownReason = "无策略记录" }, 0,
                new List<DnsEncryption.Resolver>(), new Dictionary<string, DnsEncryption.Template>(), null, new List<string>());
            Assert.Equal(new[] { "unknown", "无活动网卡", "无活动网卡" }, new[] { none.State, none.UnknownReason, none.Value });
        }
    }
}
