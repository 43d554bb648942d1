/*
 * Covers the persisted side of the app and the rules around the paid service, each test in a fresh
 * temporary folder. LocalStore round-trips options and events as XML, normalises legacy or invalid
 * stored values on read, and falls back to defaults while recording an error for each unreadable
 * file. OriginalEnvironment.Merge imports a JSON configuration into a new Options after a backup.
 * GuardDecision acts only on a repeated mismatch. MembershipLinks and MembershipClient accept
 * links, replies and access codes only in an exact form. Dispose deletes the folder after each
 * test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace GuardDesk
{
    public class StoreTests : IDisposable
    {
        /// <summary>
        /// xUnit creates one instance per test, so each test gets its own GUID-named folder and
        /// tests never see each other's files.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "guarddesk-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Deleted recursively, and only if the test created the folder.
        /// </summary>
        public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

        void Write(string name, string text)
        {
            // CreateDirectory is a no-op when the folder exists, so Write can be called again to
            // overwrite settings.xml within one test.
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name), text);
        }

        [Fact]
        public void SettingsAndEventsRoundTrip()
        {
            var store = new LocalStore(folder);
            // Before the first write, the store reports that no options have been saved.
            Assert.False(store.HasSavedOptions);
            store.WriteOptions(new Options { PublicIp = true, ExpectedIps = "1.2.3.4\n5.6.7.8", AllowedCountries = "FR", Interval = 30, Theme = "dark" });
            Options read = store.ReadOptions();
            Assert.True(store.HasSavedOptions);
            Assert.Equal(new object[] { true, "1.2.3.4\n5.6.7.8", "FR", 30, "dark" }, new object[] { read.PublicIp, read.ExpectedIps, read.AllowedCountries, read.Interval, read.Theme });
            // Of the 250 events written, 200 are read back and "e0" comes first, so the head of
            // the list is what is kept.
            store.WriteEvents(Enumerable.Range(0, 250).Select(i => new GuardEvent { Time = DateTime.Now, State = "info", Title = "e" + i }).ToList());
            Assert.Equal(200, store.ReadEvents().Count);
            Assert.Equal("e0", store.ReadEvents()[0].Title);
            Assert.Empty(store.ReadErrors);
        }

        [Fact]
        public void OldAndOddSettingsAreNormalisedOnRead()
        {
            // A legacy file: NetworkScope 1 is read as 2, while PublicIp and AutoCloseOnMismatch
            // are cleared. The unknown theme becomes "system" and an interval of 0 becomes 60. The
            // single mapped ExpectedIp is canonicalised and also copied into ExpectedIps.
            Write("settings.xml", "<Options><PublicIp>true</PublicIp><AutoCloseOnMismatch>true</AutoCloseOnMismatch><NetworkScope>1</NetworkScope>"
                + "<Theme>neon</Theme><Interval>0</Interval><ExpectedIp>::ffff:1.2.3.4</ExpectedIp></Options>");
            Options read = new LocalStore(folder).ReadOptions();
            Assert.Equal(new object[] { false, false, 2, "system", 60, "1.2.3.4", "1.2.3.4" },
                new object[] { read.PublicIp, read.AutoCloseOnMismatch, read.NetworkScope, read.Theme, read.Interval, read.ExpectedIp, read.ExpectedIps });
            // With scope 2 stored, PublicIp true survives. An invalid ExpectedIp and a list with a
            // bad token are both blanked, not partly kept, and a valid theme is kept.
            Write("settings.xml", "<Options><NetworkScope>2</NetworkScope><PublicIp>true</PublicIp><ExpectedIp>999.1.1.1</ExpectedIp><ExpectedIps>1.1.1.1 bad</ExpectedIps><Theme>light</Theme></Options>");
            read = new LocalStore(folder).ReadOptions();
            Assert.Equal(new object[] { true, "", "", "light" }, new object[] { read.PublicIp, read.ExpectedIp, read.ExpectedIps, read.Theme });
        }

        [Fact]
        public void CorruptFilesFallBackToDefaultsAndRecordTheError()
        {
            // A truncated settings file and an events file carrying a DTD are each treated as
            // unreadable. Reads return defaults, with one ReadErrors entry per file and the
            // settings entry first.
            Write("settings.xml", "<Options><Interval>");
            Write("events.xml", "<!DOCTYPE x [<!ENTITY a \"b\">]><ArrayOfGuardEvent/>");
            var store = new LocalStore(folder);
            Assert.Equal(60, store.ReadOptions().Interval);
            Assert.Empty(store.ReadEvents());
            Assert.Equal(2, store.ReadErrors.Count);
            Assert.StartsWith("settings.xml 读取失败", store.ReadErrors[0]);
        }

        [Fact]
        public void ImportMergesOriginalSettingsAfterABackup()
        {
            var store = new LocalStore(folder);
            var current = new Options { ExpectedIps = "1.2.3.4", ExpectedIp = "1.2.3.4" };
            store.WriteOptions(current);
            string config = Path.Combine(folder, "config.json");
            // The file starts with a BOM and repeats an exit IP, so the import must skip the BOM,
            // canonicalise and deduplicate. Countries are upper-cased and comma-joined, 8 becomes
            // the string "8", and paused true turns Automatic off. Unrelated keys are ignored.
            File.WriteAllText(config, "\uFEFF{\"exit_ips\":[\"5.6.7.8\",\"::ffff:9.9.9.9\",\"5.6.7.8\"],\"allowed_countries\":[\"fr\",\"de\"],\"utc_offset_hours\":8,"
                + "\"locale_lang\":\"zh-CN\",\"interval_seconds\":120,\"paused\":true,\"gateway_mode\":false,\"autostart\":false,\"other\":{\"x\":[1,null]}}");
            // The backup is taken before merging; the test checks only that the returned path
            // exists.
            string backup = store.BackupSettingsForImport();
            Assert.True(File.Exists(backup));
            int changed;
            Options next = OriginalEnvironment.Merge(config, current, out changed);
            Assert.Equal(6, changed);
            Assert.Equal(new object[] { "5.6.7.8\n9.9.9.9", "5.6.7.8", "FR,DE", "8", "zh-CN", 120, false },
                new object[] { next.ExpectedIps, next.ExpectedIp, next.AllowedCountries, next.ExpectedUtc, next.LanguagePrefix, next.Interval, next.Automatic });
            // Merge builds a new Options and leaves the one passed in unchanged.
            Assert.Equal("1.2.3.4", current.ExpectedIps);

            File.WriteAllText(config, "{\"interval_seconds\":120,\"exit_ips\":[\"not-an-ip\"]}");
            // One invalid address rejects the whole import, with the offending key named in the
            // message, and changed is reset to 0 even though interval_seconds was valid.
            Assert.Contains("exit_ips", Assert.Throws<InvalidDataException>(() => OriginalEnvironment.Merge(config, current, out changed)).Message);
            Assert.Equal(0, changed);
            File.WriteAllText(config, "{\"theme\":\"dark\"}");
            // A file with none of the recognised keys is rejected as well, rather than merging
            // nothing.
            Assert.Throws<InvalidDataException>(() => OriginalEnvironment.Merge(config, current, out changed));
        }

        [Fact]
        public void AutoCloseNeedsTheSameMismatchTwice()
        {
            // Closing needs Automatic, AutoCloseOnMismatch and PublicIp together; the last
            // assertion shows that without AutoCloseOnMismatch it never fires.
            var config = new Options { Automatic = true, AutoCloseOnMismatch = true, PublicIp = true };
            var bad = new[] { new CheckResult { Id = "egress_default", State = "bad", Value = "1.2.3.4", Country = "DE" } };
            var decision = new GuardDecision();
            // First bad scan: no action yet, only a request for confirmation. The second identical
            // scan acts, and the third returns false, so one mismatch triggers once. A clean scan
            // clears the pending state, after which two bad scans are needed again.
            Assert.False(decision.Evaluate(config, bad));
            Assert.True(decision.NeedsConfirmation);
            Assert.True(decision.Evaluate(config, bad));
            Assert.False(decision.NeedsConfirmation);
            Assert.False(decision.Evaluate(config, bad));
            Assert.False(decision.Evaluate(config, new CheckResult[0]));
            Assert.False(decision.NeedsConfirmation);
            Assert.False(decision.Evaluate(config, bad));
            Assert.True(decision.Evaluate(config, bad));
            Assert.False(new GuardDecision().Evaluate(new Options { Automatic = true, PublicIp = true }, bad));
        }

        [Fact]
        public void SubscriptionLinksAreReadOnlyInTheirExactForm()
        {
            var links = new MembershipLinks();
            // 64 lower-case characters, the only code shape the link rules accept.
            string code = new string('a', 64), credential;
            // Surrounding whitespace is trimmed, but the page, the scheme, the lower case and the
            // exact 64-character length must all match. On failure credential is set to null.
            Assert.True(links.TryRead("  " + MembershipLinks.OfficialPage + "#sub=" + code + " ", out credential));
            Assert.Equal(code, credential);
            Assert.False(links.TryRead(MembershipLinks.OfficialPage + "#sub=" + code.ToUpperInvariant(), out credential));
            Assert.False(links.TryRead(MembershipLinks.OfficialPage.Replace("https", "http") + "#sub=" + code, out credential));
            Assert.False(links.TryRead(MembershipLinks.OfficialPage + "#sub=" + code + "0", out credential));
            Assert.Null(credential);
            // ForAccount produces the same exact form TryRead accepts and refuses a code of the
            // wrong shape; the constructor refuses the http page given.
            Assert.Equal(MembershipLinks.OfficialPage + "#sub=" + code, links.ForAccount(code));
            Assert.Throws<ArgumentException>(() => links.ForAccount("abc"));
            Assert.Throws<ArgumentException>(() => new MembershipLinks(new Uri("http://shop.example/membership.html")));
        }

        [Fact]
        public void StatusRepliesAreParsedStrictly()
        {
            // ParseStatus takes raw UTF-8 bytes, as a reply body would arrive.
            Func<string, MembershipStatus> parse = json => MembershipClient.ParseStatus(Encoding.UTF8.GetBytes(json));
            // The expiry's fractional seconds and +00:00 offset become a UTC DateTime, and the
            // plan is kept as LastPaidPlan while active.
            MembershipStatus status = parse("{\"active\":true,\"server_time\":\"2026-12-10T00:00:00Z\",\"expires_at\":\"2027-01-10T00:00:00.5+00:00\",\"plan\":\"annual\"}");
            Assert.True(status.Active);
            Assert.Equal("annual", status.LastPaidPlan);
            Assert.Equal(new DateTime(2027, 1, 10, 0, 0, 0, 500, DateTimeKind.Utc), status.ExpiresUtc);
            // An inactive reply with a null expiry is accepted, but its plan is not reported.
            Assert.Null(parse("{\"active\":false,\"server_time\":\"2026-12-10T00:00:00Z\",\"expires_at\":null,\"plan\":\"lifetime\"}").LastPaidPlan);
            // These are rejected: an active reply whose expiry is before the server time, a server
            // time given with a +08:00 offset, missing fields, and text that is not JSON.
            Assert.Throws<InvalidDataException>(() => parse("{\"active\":true,\"server_time\":\"2026-12-10T00:00:00Z\",\"expires_at\":\"2026-12-09T00:00:00Z\"}"));
            Assert.Throws<InvalidDataException>(() => parse("{\"active\":false,\"server_time\":\"2026-12-10T08:00:00+08:00\",\"expires_at\":null}"));
            Assert.Throws<InvalidDataException>(() => parse("{\"active\":false}"));
            Assert.Throws<InvalidDataException>(() => parse("not json"));
        }

        [Fact]
        public void UnconfiguredServiceKeepsTheGuardLocked()
        {
            // An empty service address leaves the client unconfigured. A status check with no code
            // reports inactive without throwing, while one with a code throws the not-configured
            // message. Because Result and Wait wrap task failures, the real exception is read from
            // InnerException.
            var client = new MembershipClient("", folder);
            Assert.False(client.GetStatusAsync().Result.Active);
            string code = new string('b', 64);
            Exception refused = Assert.Throws<AggregateException>(() => client.GetStatusAsync(code).Wait()).InnerException;
            Assert.Equal("此安装包尚未配置会员服务，请向软件提供方获取已开通收款的版本。", refused.Message);
            // A stored code is returned as is by GetOrCreateAccessCode. Checking status with it
            // then fails with InvalidOperationException, and an upper-cased code is refused
            // outright.
            client.UseAccessCode(code);
            Assert.Equal(code, client.GetOrCreateAccessCode());
            Assert.IsType<InvalidOperationException>(Assert.Throws<AggregateException>(() => client.GetStatusAsync().Wait()).InnerException);
            Assert.Throws<ArgumentException>(() => client.UseAccessCode(code.ToUpperInvariant()));
        }
    }
}
