/*
 * Builds the environment-preferences card and saves its fields, renders event rows, picks which
 * exit-address reading to show, and merges fake-IP DNS results into check rows; it also implements
 * the membership-guard interface. Editing is tied to a snapshot: BuildEnvironmentPreferences
 * copies options into environmentBaseline, SaveEnvironment validates every field and submits only
 * fields that differ from that snapshot, then refreshes the snapshot. Pin and fake-IP readings are
 * tagged with a network generation, and they are cancelled, ignored or shown as stale once
 * NetworkGeneration moves on. FakeIpChanged passes fake-IP state changes to every loaded fake-IP
 * panel, and membership decisions start or stop the runtime.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace GuardDesk {
    internal sealed partial class GuardWindow: Window, IMembershipGuard, IDisposable {
        /// <summary>
        /// Rebuilds the form from current options. Text from the previous form carries over only
        /// for fields whose text differed from that form's own snapshot, so pending edits survive a
        /// rebuild while untouched fields show the latest saved values.
        /// </summary>
        private void BuildEnvironmentPreferences() {
            var previous = environmentForm;
            var savedBaseline = environmentBaseline;
            // The snapshot is taken before any field is filled in. SaveEnvironment compares
            // against it, so a field that still matches it is never submitted.
            environmentBaseline = options.Copy();
            var f = new EnvironmentForm();
            environmentForm = f;

            var stack = Stack();

            // The allocation is a formatted list, not a raw TextBox edit: users
            // need to see multiple sub-lines at a glance. Editing remains one
            // deliberate action so ordinary selection cannot seed malformed text.
            f.IpPanel = Stack();
            f.AllocationSummary = Label("", 12, "Muted");
            f.IpPanel.Children.Add(f.AllocationSummary);
            f.Ips = FormInput("分配的出口 IP（每行一个）", "", 8192);
            f.IpPanel.Children.Add(f.Ips);
            f.Ips.AcceptsReturn = true;
            f.Ips.Height = 49;
            f.Ips.VerticalContentAlignment = VerticalAlignment.Top;
            f.Ips.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // editing is true when the raw editor is hidden, so each click flips the mode.
            // AllocatedText is passed in both directions so switching modes never loses the
            // entered text.
            f.EditIps = ButtonOf("编辑地址", delegate {
                var editing = f.Ips.Visibility != Visibility.Visible;
                f.SetIps(f.AllocatedText, editing);
                if (editing) {
                    f.Ips.Focus();
                    f.Ips.CaretIndex = f.Ips.Text.Length;
                }
            }, false);
            f.EditIps.Padding = new Thickness(9, 3, 9, 3);
            f.IpPanel.Children.Add(f.EditIps);
            // The form opens in summary mode. Raw editing needs the button, or a failed save that
            // switches modes.
            f.SetIps(Allocations(options), false);
            AddPreferenceRow(stack, "分配的出口 IP", "每行一个，以此判断出口是否一致。", f.IpPanel);
            // Not awaited. RefreshPinControls disables this button while pendingPin is set, so a
            // second run cannot start.
            var exitButton = ButtonOf("重新检测并锁定", delegate { DiscoverNetworkAddressAsync(f); });
            useObservedExit = exitButton;
            AddPreferenceRow(stack, "锁定当前出口 IP", "单次实测默认出口。已有地址只验证，新地址经确认后追加。暂停期间也可使用。", exitButton);
            f.Countries = PreferenceField(stack, "允许的地区", "国家代码，逗号分隔，例如 FR, DE。", options.AllowedCountries, 512, 230);
            f.Utc = PreferenceField(stack, "时区偏移", "UTC 小时数，留空或填 -24 跳过检查。", options.ExpectedUtc, 12, 115);
            f.Lang = PreferenceField(stack, "语言前缀", "例如 zh-CN、fr-FR，留空跳过。", options.LanguagePrefix, 64, 180);
            f.Interval = PreferenceField(stack, "巡检间隔", "以秒计，支持 1 至 3600 秒。", options.Interval.ToString(CultureInfo.InvariantCulture), 4, 115);
            // Example: if the old Countries field held "fr" while its snapshot held "FR", the new
            // form shows "fr". If it still held "FR", the new form shows whatever options now
            // hold.
            if (previous != null && savedBaseline != null) {
                if (previous.AllocatedText != Allocations(savedBaseline)) {
                    f.SetIps(previous.AllocatedText, false);
                }
                if (previous.Countries.Text != (savedBaseline.AllowedCountries ?? "")) {
                    f.Countries.Text = previous.Countries.Text;
                }
                if (previous.Utc.Text != (savedBaseline.ExpectedUtc ?? "")) {
                    f.Utc.Text = previous.Utc.Text;
                }
                if (previous.Lang.Text != (savedBaseline.LanguagePrefix ?? "")) {
                    f.Lang.Text = previous.Lang.Text;
                }
                if (previous.Interval.Text != savedBaseline.Interval.ToString(CultureInfo.InvariantCulture)) {
                    f.Interval.Text = previous.Interval.Text;
                }
            }
            // The switches added below apply their own setters to an Options instance.
            // SaveEnvironment's change check ignores them.
            AddPreferenceRow(stack, "保存", "只提交有改动的字段。", ButtonOf("保存修改", delegate { SaveEnvironment(f); }, true));
            // The message block is shared state: BadInput and SaveEnvironment write to whichever
            // block the latest build created.
            activeEnvironmentMessage = FormMessage(stack);

            f.Automatic = PreferenceSwitch(stack, "自动巡检", "定期检查出口和本机环境。", options.Automatic,
                delegate(Options next, bool on) { next.Automatic = on; });
            f.Gateway = PreferenceSwitch(stack, "软路由模式", "由上游接管流量，跳过本机代理与 TUN 检查。", options.GatewayMode,
                delegate(Options next, bool on) { next.GatewayMode = on; });
            f.AtLogin = PreferenceSwitch(stack, "开机自启", "登录 Windows 后静默常驻托盘。", options.StartAtLogin,
                delegate(Options next, bool on) { next.StartAtLogin = on; });
            body.Children.Add(Card(stack));

            Section("本地版联网授权");
            var networkStack = Stack();
            f.Online = PreferenceSwitch(networkStack,
                "允许联网检查公网出口",
                "各次巡检会向 Gallebex、Anthropic、Cloudflare 和 ipify 的公开端点发送 HTTPS 请求。服务端会看到请求的来源 IP。自动巡检可通过 Windows DNS 查询 gallebex.ai 和 api.anthropic.com，补查缓存并核对接收网卡。有可用的本机 Npcap 时，仅在解析期间核对这两个域名的 DNS 报文头和问句。",
                options.PublicIp,
                delegate(Options next, bool on) { next.PublicIp = on; });
            body.Children.Add(Card(networkStack));
        }

        /// <summary>
        /// Splits on ASCII and full-width commas and semicolons and on whitespace, upper-cases each
        /// code and drops duplicates in first-seen order. Example: "fr， de;FR" gives "FR,DE".
        /// normalized is set even when validation fails. Empty input gives "" and true, because All
        /// over no items is true.
        /// </summary>
        private static bool ParseCountries(string input, out string normalized) {
            var parts = (input ?? "").Split(new[] { ',', '，', ';', '；', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(code => code.ToUpperInvariant()).Distinct().ToArray();
            normalized = string.Join(",", parts);
            return parts.All(NetworkAudit.IsCountryCode);
        }

        /// <summary>
        /// Points the user at the exact field to repair: the message is shown as an error, and the
        /// field's text is focused and fully selected.
        /// </summary>
        private void BadInput(TextBox input, string text) {
            SetFormMessage(activeEnvironmentMessage, text, true);
            input.Focus();
            input.SelectAll();
        }

        private void SaveEnvironment(EnvironmentForm form) {
            // Validate both editors before constructing new options. A malformed
            // address must not be rewritten away, and countries should report the
            // physical field that requires repair.
            string allowedIps;
            // The list is validated as a whole. On failure the form switches to the raw editor so
            // the bad line is visible, and the text is left as typed.
            if (!Options.TryAddresses(form.AllocatedText, out allowedIps)) {
                form.SetIps(form.AllocatedText, true);
                BadInput(form.Ips, "分配列表中有无效地址，请每行填写一个完整的 IPv4 或 IPv6。");
                return;
            }
            string countries;
            if (!ParseCountries(form.Countries.Text, out countries)) { BadInput(form.Countries, "每个地区须使用有效的 ISO 两位代码，例如 FR, DE。"); return; }
            string utc = form.Utc.Text.Trim();
            decimal offset;
            if (utc.Length > 0) {
                // Only a sign and a decimal point are accepted, with no exponent or group
                // separators. -24 is let through outside the -14..14 range. Example: "+5.50"
                // parses to 5.50 and is stored as "5.5".
                if (!decimal.TryParse(utc, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out offset) || (offset != -24M && (offset < -14M || offset > 14M))) {
                    BadInput(form.Utc, "UTC 偏移须在 -14 到 14 之间，例如 5.5。可留空或填写 -24 跳过。");
                    return;
                }
                // G29 drops trailing zeros, so "5.50" and "5.5" become the same string when
                // compared with the snapshot below.
                utc = offset.ToString("G29", CultureInfo.InvariantCulture);
            }
            string language = form.Lang.Text.Trim();
            // One primary subtag of 2–8 letters, then any number of hyphenated 1–8 character
            // alphanumeric subtags. "zh-CN" passes, "zh_CN" fails.
            if (language.Length > 0 && !Regex.IsMatch(language, "^[A-Za-z]{2,8}(?:-[A-Za-z0-9]{1,8})*$")) { BadInput(form.Lang, "请输入语言前缀，例如 zh、zh-CN 或 fr-FR。"); return; }
            int interval;
            // NumberStyles.None rejects signs and decimals, so "+60" and "60.0" fail before the
            // range check.
            if (!int.TryParse(form.Interval.Text.Trim(), System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out interval) || !Options.IsValidInterval(interval)) { BadInput(form.Interval, "巡检间隔须为 1 至 3600 之间的整数。"); return; }

            // Starts from the live options, not the snapshot, so values saved elsewhere since the
            // form loaded are kept for fields the user did not touch.
            var next = options.Copy();
            // Only fields that differ from the form's loaded snapshot are submitted.
            string renderedIps;
            // The snapshot is normalised exactly like the input, so reformatting alone does not
            // count as a change. Both return values are ignored here.
            Options.TryAddresses(Allocations(environmentBaseline), out renderedIps);
            string renderedCountries;
            ParseCountries(environmentBaseline.AllowedCountries, out renderedCountries);
            // ExpectedIp mirrors the first line of the new list, or "" when the list is empty.
            if (allowedIps != renderedIps) { next.ExpectedIps = allowedIps; next.ExpectedIp = allowedIps.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? ""; }
            if (countries != renderedCountries) next.AllowedCountries = countries;
            if (utc != (environmentBaseline.ExpectedUtc ?? "")) next.ExpectedUtc = utc;
            if (language != (environmentBaseline.LanguagePrefix ?? "")) next.LanguagePrefix = language;
            if (interval != environmentBaseline.Interval) next.Interval = interval;
            // Compared with the live options rather than the snapshot, so an edit that equals a
            // value already saved elsewhere is reported as no change. Switch fields are not part
            // of this test.
            if (next.ExpectedIps == options.ExpectedIps && next.AllowedCountries == options.AllowedCountries && next.ExpectedUtc == options.ExpectedUtc && next.LanguagePrefix == options.LanguagePrefix && next.Interval == options.Interval) {
                SetFormMessage(activeEnvironmentMessage, "没有改动。", false);
                return;
            }
            // On failure the form keeps its text and snapshot, so the user can retry the save.
            if (!SaveOptions(next, "已更新分配与偏好", false)) { SetFormMessage(activeEnvironmentMessage, "分配与偏好未保存。" + ioIssue, true); return; }
            // Refresh the newly formatted saved values so that later
            // normalisation is not mistaken for a user edit.
            environmentBaseline = next.Copy();
            // The refreshed fields now match the new snapshot, so a later rebuild carries nothing
            // over.
            form.SetIps(Allocations(next), false);
            form.Countries.Text = next.AllowedCountries ?? "";
            form.Utc.Text = next.ExpectedUtc ?? "";
            form.Lang.Text = next.LanguagePrefix ?? "";
            form.Interval.Text = next.Interval.ToString(CultureInfo.InvariantCulture);
            SetFormMessage(activeEnvironmentMessage, "已保存分配与偏好。", false);
        }

        /// <summary>
        /// Any other state, including null, counts as "normal".
        /// </summary>
        private static string EventBucket(string state) {
            // Historical security findings carry the "violation" state.
            if (state == "bad" || state == "violation") return "bad";
            return state == "warn" ? "warn" : "normal";
        }

        private FrameworkElement EventLine(GuardEvent entry) {
            // Only Utc timestamps are converted. Local and Unspecified values are treated as
            // already local.
            var changed = entry.Time.Kind == DateTimeKind.Utc ? entry.Time.ToLocalTime() : entry.Time;
            var age = DateTime.Now - changed;
            // Each unit is truncated. Example: an age of 90 minutes fails the under-one-hour test
            // and passes the under-one-day test, so it reads "1 小时前". A future timestamp gives a
            // negative age and reads "刚刚".
            string when = age.TotalMinutes < 1 ? "刚刚" : age.TotalHours < 1 ? ((int)age.TotalMinutes) + " 分钟前" : age.TotalDays < 1 ? ((int)age.TotalHours) + " 小时前" : ((int)age.TotalDays) + " 天前";
            string bucket = EventBucket(entry.State);

            var grid = new Grid { Margin = new Thickness(0, 7, 0, 7) };
            // Columns: fixed 76 for the relative time, fixed 19 for the state dot, and the
            // remaining width for the title, detail and state text.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(19) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var time = Label(when, 12, "Muted");
            time.VerticalAlignment = VerticalAlignment.Top;
            time.ToolTip = changed.ToString("yyyy-MM-dd HH:mm:ss");
            Place(grid, time, 0, 0);
            var dot = Label("●", 11, bucket == "normal" ? "Muted" : StateColor(bucket));
            dot.VerticalAlignment = VerticalAlignment.Top;
            Place(grid, dot, 1, 0);
            var content = Stack();
            // Title and detail both pass through MaskAddress before display.
            content.Children.Add(Label(MaskAddress(entry.Title ?? ""), 14, "Ink", true));
            if (!string.IsNullOrEmpty(entry.Detail)) content.Children.Add(Description(MaskAddress(entry.Detail)));
            content.Children.Add(Label(bucket == "bad" ? "异常" : bucket == "warn" ? "注意" : "常规", 11, bucket == "normal" ? "Muted" : StateColor(bucket)));
            Place(grid, content, 2, 0);
            return grid;
        }

        /// <summary>
        /// Returns the default egress observation unless public checks are on and a pin reading
        /// exists for the current network generation. In that case it returns whichever is newer:
        /// the scan observed after the pin in the same generation, or the pin.
        /// </summary>
        private CheckResult EnvironmentExitReading() {
            var observed = this.Observation("egress_default");
            if (!options.PublicIp || pinReading == null || pinReadingGeneration != NetworkGeneration) return observed;
            // A scan in the pin's network scope that finished after the pin wins.
            DateTime? scanned = observed != null ? (observed.ObservedAt ?? lastScan) : null;
            if (scanned.HasValue && scanned.Value > pinReading.ObservedAt.Value && lastScanNetworkGeneration == pinReadingGeneration) return observed;
            // The pinned address and country are judged against the current options, so edits to
            // allowed addresses or countries change the pin's verdict. The pin's own timestamp is
            // kept.
            var pinned = NetworkAudit.Judge(2, new Observation { Address = pinReading.Value, Country = pinReading.Country }, options);
            pinned.ObservedAt = pinReading.ObservedAt;
            return pinned;
        }

        private void RefreshPinControls() {
            RefreshOneClickEnvironmentControls();
            if (useObservedExit != null) {
                // Stays disabled while a pin or one-click run is pending, or while public checks
                // are off.
                useObservedExit.IsEnabled = options.PublicIp && pendingPin == null && pendingOneClick == null;
                useObservedExit.Content = pendingPin != null ? "正在复测…" : "重新检测并锁定";
                useObservedExit.ToolTip = options.PublicIp
                    ? "复测默认出口，保留已配置的地址。"
                    : "先在下方开启公网出口检查。";
            }
            // environmentExitWhen is null until the environment page creates it, so only the
            // button is refreshed.
            if (environmentExitWhen == null) return;
            // Prefer an in-scope run that began after the pin. A cached
            // row from the same generation is still acceptable; an unscoped
            // opening result must be flagged as historical, not implied live.
            var reading = EnvironmentExitReading();
            var when = reading != null && reading.ObservedAt.HasValue
                ? "出口实测于 " + reading.ObservedAt.Value.ToString("MM-dd HH:mm:ss")
                : "尚无有效出口读数";
            // Example: after a network change and before any scan or pin in the new generation,
            // the shown reading is from the old network and gets the historical suffix.
            bool beforeCurrentScan = lastScanNetworkGeneration != NetworkGeneration
                && (pinReading == null || pinReadingGeneration != NetworkGeneration);
            if (beforeCurrentScan && reading != null && reading.ObservedAt.HasValue) {
                when += " · 历史读数";
            }
            if (!options.Automatic) {
                when += " · 巡检已暂停";
            }
            environmentExitWhen.Text = when;
        }

        /// <summary>
        /// Cancels pending one-click, fake-IP and pin work that was started under another
        /// generation. The fake-IP step also clears a stale result and notifies the panels.
        /// </summary>
        private void CancelOutdatedPin(long currentGeneration) {
            CancelOutdatedOneClick(currentGeneration);
            CancelOutdatedFakeIp(currentGeneration);
            if (pendingPin != null && pendingPinGeneration != currentGeneration) pendingPin.Cancel();
        }

        /// <summary>
        /// A finished pin applies only while the guard is usable, page 2 still shows the same form
        /// instance, public checks are on, the network generation is unchanged and the run was not
        /// cancelled. Reference equality matters because every rebuild creates a new form.
        /// </summary>
        private bool CanFinishPin(EnvironmentForm form, long generation, CancellationToken token) {
            return CanUseGuard
                && page == 2 && ReferenceEquals(form, environmentForm)
                && options.PublicIp && generation == NetworkGeneration
                && !token.IsCancellationRequested;
        }

        private event Action FakeIpChanged;

        /// <summary>
        /// Never mutates source. It returns either source or a copy with the DNS path sample merged
        /// into the dns_servers row and, for a manual result, the dns.fakeip row replaced or
        /// appended.
        /// </summary>
        private IList<CheckResult> WithManualFakeIp(IList<CheckResult> source) {
            if (fakeIpResult == null || !options.PublicIp || fakeIpGeneration != NetworkGeneration) return source;
            if (fakeIpResult.DnsPathSample != null) {
                var dnsServersRow = source.FirstOrDefault(r => r.Id == "dns_servers");
                if (dnsServersRow != null) {
                    var combined = NetworkEvidence.CombineDns(dnsServersRow, fakeIpResult.DnsPathSample);
                    // CombineDns returning the same instance means there is nothing to merge, so
                    // no copy is made.
                    if (!ReferenceEquals(combined, dnsServersRow)) {
                        var replaced = new List<CheckResult>(source);
                        replaced[replaced.IndexOf(dnsServersRow)] = combined;
                        source = replaced;
                    }
                }
            }
            // Automatic results are merged in place by ApplyAutomaticFakeIp instead.
            if (fakeIpResult.AutomaticFakeIp || fakeIpSuperseded) return source;

            CheckResult cached = source.FirstOrDefault(row => row.Id == "dns.fakeip");
            // A cached row observed after the manual one-shot must not be
            // painted over by it.
            if (NewerFakeIpEvidence(cached, fakeIpResult)) {
                // The flag is shared: ApplyAutomaticFakeIp and the panel refresh read it too, and
                // this method stays a pass-through while it is set.
                fakeIpSuperseded = true;
                return source;
            }
            var replacement = new List<CheckResult>(source);
            int index = cached == null ? -1 : replacement.IndexOf(cached);
            if (index >= 0) replacement[index] = fakeIpResult;
            else replacement.Add(fakeIpResult);
            return replacement;
        }

        /// <summary>
        /// Newer evidence requires a non-automatic cached row with a timestamp strictly after the
        /// manual one and with answers. Example: manual [true, null] and later cached [true, false]
        /// share no differing answer, but the cached pair is complete and the manual one is not, so
        /// it returns true.
        /// </summary>
        private static bool NewerFakeIpEvidence(CheckResult cached, CheckResult manual) {
            if (cached == null || cached.AutomaticFakeIp || !cached.ObservedAt.HasValue
                || cached.ObservedAt <= manual.ObservedAt
                || cached.FakeIpMatches == null) return false;
            bool?[] now = cached.FakeIpMatches, then = manual.FakeIpMatches;
            // If the manual run produced no answers, any cached answer is newer evidence.
            if (then == null || !then.Any(match => match.HasValue)) return now.Any(match => match.HasValue);
            // Zip stops at the shorter array, and only positions answered in both are compared.
            if (now.Zip(then, (current, old) => current.HasValue && old.HasValue
                && (current.GetValueOrDefault() != old.GetValueOrDefault() || current.HasValue != old.HasValue)).Any(changed => changed)) {
                // A later cached row whose answers differ supersedes the manual one.
                return true;
            }
            // A complete cached answer pair supersedes a partial manual one.
            if (now.All(match => match.HasValue) && then.Any(match => !match.HasValue)) return true;
            // The last rule: a cached match wins where the manual run found none. Example: manual
            // [false, false] and cached [false, false] give false.
            return now.Contains(true) && !then.Contains(true);
        }

        private void NotifyFakeIp() {
            // The handler is copied to a local first, so an unsubscribe between the null test and
            // the call cannot null it. Nothing is raised while exiting or after disposal.
            Action handler = FakeIpChanged;
            if (!exiting && !disposed && handler != null) handler();
        }

        private void CancelOutdatedFakeIp(long generation) {
            // The result is cleared only for a different generation, but panels are always
            // notified so their text is re-evaluated.
            if (generation != fakeIpGeneration) { fakeIpResult = null; if (pendingFakeIp != null) pendingFakeIp.Cancel(); }
            NotifyFakeIp();
        }

        /// <summary>
        /// Mutates rows in place and never adds a dns.fakeip row. An automatic result replaces the
        /// cached row only when that row reports an empty cache or is itself automatic, and only if
        /// no newer evidence superseded it.
        /// </summary>
        private void ApplyAutomaticFakeIp(List<CheckResult> rows, long generation) {
            if (fakeIpResult == null || fakeIpGeneration != generation) return;
            int dnsServersIndex = rows.FindIndex(row => row.Id == "dns_servers");
            if (dnsServersIndex >= 0 && fakeIpResult.AutomaticFakeIp && fakeIpResult.DnsPathSample != null) {
                rows[dnsServersIndex] = NetworkEvidence.CombineDns(rows[dnsServersIndex], fakeIpResult.DnsPathSample);
            }
            int index = rows.FindIndex(row => row.Id == "dns.fakeip");
            if (index < 0) return;
            CheckResult cached = rows[index];
            if (NewerFakeIpEvidence(cached, fakeIpResult)) fakeIpSuperseded = true;
            if (!fakeIpSuperseded && (fakeIpResult.AutomaticFakeIp && (cached.FakeIpCacheEmpty || cached.AutomaticFakeIp))) rows[index] = fakeIpResult;
        }

        /// <summary>
        /// True when the cache is empty, or when a new generation has both answers cached but the
        /// dns_servers row is still unknown and has no timestamp. A missing dns.fakeip row never
        /// asks for a sample.
        /// </summary>
        private bool NeedsDnsSample(IList<CheckResult> rows, long generation) {
            CheckResult cached = rows.FirstOrDefault(row => row.Id == "dns.fakeip");
            if (cached == null) return false;
            // An empty cache may become populated in the next
            // five-minute interval.
            if (cached.FakeIpCacheEmpty) return true;
            // A complete cache in a new network scope still needs one
            // DNS path sample while the server row is unobserved.
            if (generation != fakeIpGeneration
                && cached.FakeIpMatches != null && cached.FakeIpMatches.Length == 2
                && cached.FakeIpMatches.All(value => value.HasValue)) {
                return rows.Any(row => row.Id == "dns_servers" && row.State == "unknown" && !row.ObservedAt.HasValue);
            }
            return false;
        }

        /// <summary>
        /// Builds the evidence text, a one-shot resolve button and a status label. update lets the
        /// caller refresh the panel directly, and the panel also follows FakeIpChanged while it is
        /// loaded.
        /// </summary>
        private FrameworkElement FakeIpAction(TextBlock evidence, out Action update) {
            var panel = Stack();
            panel.Children.Add(evidence);
            var label = Description("");
            // The generation is read at click time, so a result from a network that changes
            // mid-query can be recognised as outdated.
            var button = ButtonOf("解析一次", async delegate { await ResolveFakeIpOnce(NetworkGeneration, false); });
            AutomationProperties.SetAutomationId(button, "fakeip-resolve-once");
            AutomationProperties.SetAutomationId(label, "fakeip-resolution");
            Gap(panel, 7);
            panel.Children.Add(button);
            Gap(panel, 5);
            panel.Children.Add(label);

            Action refresh = delegate {
                bool current = fakeIpGeneration == NetworkGeneration;
                // Keep a current unavailable/in-flight state visible and actionable;
                // a finished older network result remains as transparent stale text.
                bool show = current && options.PublicIp && fakeIpResult != null && !fakeIpSuperseded && (!fakeIpResult.AutomaticFakeIp || results.Contains(fakeIpResult));
                button.IsEnabled = options.PublicIp && pendingFakeIp == null;
                button.Content = current && pendingFakeIp != null ? "正在解析…" : "解析一次";
                button.ToolTip = options.PublicIp
                    ? "通过 Windows 当前 DNS 查询 gallebex.ai 和 api.anthropic.com，并在本次解析期间观测应答网卡。结果显示在首页「出口对照」。"
                    : "请先在环境配置中开启「允许联网检查公网出口」。";
                if (!options.PublicIp) label.Text = "公网出口检测已关闭。开启后可手动解析，自动巡检也可在缓存为空时补查。";
                // Distinguish pre-replacement evidence from a current
                // unavailable (or still running) observation.
                else if (!current && fakeIpGeneration >= 0) label.Text = "上次解析已过期，可在当前网络重新解析。";
                else if (pendingFakeIp != null) label.Text = "正在查询两个域名。任一查询 5 秒无应答时，会请求 Windows 取消该查询。";
                else if (fakeIpResult != null) label.Text = (show ? "" : (fakeIpResult.AutomaticFakeIp ? "此前自动补查 " : "此前手动解析 ") + fakeIpResult.ObservedAt.Value.ToString("MM-dd HH:mm:ss") + "。\n") + MaskAddress(fakeIpResult.Detail);
                else label.Text = "通过 Windows 当前 DNS 查询 gallebex.ai 和 api.anthropic.com，并在本次解析期间观测应答网卡。结果显示在首页「出口对照」。";
                // Appended after whichever branch above set the text.
                if (options.PublicIp && options.Automatic) label.Text += "\n两个域名均无缓存时每 5 分钟最多自动补查一次；缓存齐全但缺少 DNS 路径证据时，每个新网络取样一次。";
                evidence.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
            };
            // Subscribing on Loaded and unsubscribing on Unloaded keeps the event from holding
            // refresh delegates for panels that are no longer shown.
            panel.Loaded += delegate { FakeIpChanged += refresh; refresh(); };
            panel.Unloaded += delegate { FakeIpChanged -= refresh; };
            update = refresh;
            return panel;
        }
        internal BitmapSource TrayIconSource { get; private set; }

        Window IMembershipGuard.Window {
            get { return this; }
        }

        /// <summary>
        /// Stores the membership page and the validity callback that PagesAvailable calls, then
        /// re-renders.
        /// </summary>
        void IMembershipGuard.AttachMembership(MembershipPage view, Func<bool> isValid) {
            membershipPage = view;
            checkMembership = isValid;
            RenderPage();
        }

        void IMembershipGuard.SetMembershipAccess(bool allowed) {
            // initialDecision is true only on the first call. A call that repeats the current
            // decision returns after marking membership as checked.
            bool initialDecision = !membershipChecked;
            membershipChecked = true;
            if (membershipAllowed == allowed) return;
            membershipAllowed = allowed;
            try {
                // While membershipPreview is set, a grant only re-renders the page and does not
                // load settings or start the runtime.
                if (allowed && !membershipPreview) {
                    ReadGuardSettings();
                    // Only the first grant chooses the start page: page 0 when saved options
                    // exist, otherwise page 2 for environment setup.
                    if (initialDecision) page = store.HasSavedOptions ? 0 : 2;
                    ApplyTheme();
                    SetNavigationWidth();
                    StartRuntime();
                } else if (!allowed) {
                    // Never leave a guarded conversion surface live after
                    // membership is revoked; the protected page is enough.
                    page = 5;
                    StopRuntime();
                }
                RenderPage();
                RefreshStatus();
                // Checks start only when the runtime is running and the window has loaded.
                if (allowed && runtimeStarted && IsLoaded) StartConfiguredChecks();
            } catch {
                // A partial grant must collapse to the standard revocation
                // surface rather than leaving protection authorised when the
                // connector later stops accepting UI work.
                membershipAllowed = false;
                page = 5;
                StopRuntime();
                RenderPage();
                RefreshStatus();
                throw;
            }
        }

        void IMembershipGuard.OpenWindow() {
            OpenWindow();
        }

        /// <summary>
        /// Without membership management, pages are always available. With it, the stored grant and
        /// a fresh call to the validity callback must both be true, and the callback runs on every
        /// read.
        /// </summary>
        private bool PagesAvailable {
            get { return !membershipManaged || (membershipAllowed && checkMembership != null && checkMembership()); }
        }

        private bool CanUseGuard {
            get { return runtimeStarted && !disposed && !exiting && PagesAvailable; }
        }
    }
}
