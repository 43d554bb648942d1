/*
 * Runs the guard window's background work and the dashboard: a timer schedules scans, option saves
 * roll back the login-start entry if writing fails, closing hides the window to the tray, and
 * StopRuntime tears everything down once. Network change events arrive off the UI thread and bump
 * a shared generation counter under networkLock; a dispatcher callback then cancels stale work,
 * resets the decision and reschedules. The one-click helpers read local and exit readings and
 * merge them into a candidate Options, changing a baseline only when it is empty. The overview is
 * built once and refreshed through the refreshOverview delegate that its buttons register into.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using WinControls = System.Windows.Controls;

namespace GuardDesk
{
    internal sealed partial class GuardWindow : IDisposable
    {
        /// <summary>
        /// Stops the timer first so an old interval can't fire, and rearms it only when the guard
        /// is usable, automatic and idle. A pending network change takes priority through
        /// NetworkScanDelay; otherwise the wait is 3 seconds while a decision needs confirmation,
        /// else options.Interval seconds.
        /// </summary>
        private void Schedule()
        {
            timer.Stop();
            if (CanUseGuard && options.Automatic && !busy)
            {
                long observedGeneration;
                TimeSpan next = NetworkScanDelay(out observedGeneration)
                    ?? TimeSpan.FromSeconds(decision.NeedsConfirmation ? 3 : options.Interval);
                // NetworkScanDelay returns zero once 0.75 s have passed since the change, so the
                // interval is raised to at least one millisecond.
                timer.Interval = next < TimeSpan.FromMilliseconds(1)
                    ? TimeSpan.FromMilliseconds(1)
                    : next;
                timer.Start();
            }
        }

        // 计时器、托盘、桌宠与各按钮的巡检入口。
        private void Scan(string reason)
        {
            StartScan(reason);
        }

        /// <summary>
        /// Newest events go first, and LocalStore.Trim runs before the write. A failed write
        /// doesn't throw: the event stays in memory and ioIssue records only the base exception's
        /// type name.
        /// </summary>
        private void AddEvent(string state, string title, string detail)
        {
            events.Insert(0, new GuardEvent { Time = DateTime.Now, State = state, Title = title, Detail = detail });
            LocalStore.Trim(events);
            try { store.WriteEvents(events); }
            catch (Exception error) { ioIssue = "事件仅保存在本次运行中。写入失败（" + error.GetBaseException().GetType().Name + "）。"; }
        }

        /// <summary>
        /// Returns false and leaves options untouched when the guard is unusable or writing fails.
        /// The login entry is read and changed only if reconcileStartup is set or StartAtLogin
        /// differs, and always before the options file is written, so a failed write can roll it
        /// back. The change flags below are computed against the old options, so options must be
        /// replaced only after them.
        /// </summary>
        private bool SaveOptions(Options candidate, string eventText, bool reconcileStartup = false)
        {
            if (!CanUseGuard) return false;
            if (candidate.PublicIp || candidate.AutoCloseOnMismatch)
                candidate.PublicSetupPending = false;
            LoginEntry loginBackup = null;
            bool changedLogin = false;
            try
            {
                bool needsLogin = reconcileStartup || options.StartAtLogin != candidate.StartAtLogin;
                if (needsLogin)
                {
                    loginBackup = ReadLoginEntry();
                    // The entry is rewritten only when it doesn't already match, so changedLogin
                    // marks whether this call has something to undo.
                    if (!loginBackup.Matches(candidate.StartAtLogin))
                    {
                        SetLoginStart(candidate.StartAtLogin);
                        changedLogin = true;
                    }
                }
                store.WriteOptions(candidate);
            }
            catch (Exception error)
            {
                ioIssue = "设置保存失败（" + error.GetBaseException().GetType().Name + "）。";
                // Only an entry this call changed is restored; if that also fails, the message
                // asks the user to check Windows startup apps.
                if (changedLogin) try { loginBackup.Restore(); }
                    catch (Exception) { ioIssue += "请在 Windows 启动应用中核对开机自启。"; }
                RefreshStatus();
                return false;
            }
            // These fields form the expected-environment baseline; if any differs, the old results
            // and lastScan are cleared below so they aren't judged against the new baseline.
            bool baselineChanged = options.PublicIp != candidate.PublicIp ||
                options.ExpectedIp != candidate.ExpectedIp || options.ExpectedIps != candidate.ExpectedIps ||
                options.AllowedCountries != candidate.AllowedCountries || options.ExpectedUtc != candidate.ExpectedUtc ||
                options.LanguagePrefix != candidate.LanguagePrefix || options.GatewayMode != candidate.GatewayMode ||
                options.AutoCloseOnMismatch != candidate.AutoCloseOnMismatch;
            bool starting = !options.Automatic && candidate.Automatic;
            bool stopping = options.Automatic && !candidate.Automatic;
            // Toggling Automatic, public IP checks or gateway mode advances the network
            // generation, which makes pin work started under the old one outdated.
            bool networkChanged = stopping || starting || options.PublicIp != candidate.PublicIp ||
                options.GatewayMode != candidate.GatewayMode;
            // Page 4 is the settings page (QuickAction "settings" navigates there); its checkboxes
            // are set only when the value changed, so changes made from the tray or mode chips
            // show up there.
            if (page == 4)
            {
                if (autoSetting != null && options.Automatic != candidate.Automatic) autoSetting.IsChecked = candidate.Automatic;
                if (petSetting != null && options.PetVisible != candidate.PetVisible) petSetting.IsChecked = candidate.PetVisible;
                if (gatewaySetting != null && options.GatewayMode != candidate.GatewayMode) gatewaySetting.IsChecked = candidate.GatewayMode;
            }
            options = candidate;
            ioIssue = "";
            // AdvanceNetworkGeneration returns the new value, which CancelOutdatedPin is handed as
            // the current generation.
            if (networkChanged) CancelOutdatedPin(AdvanceNetworkGeneration());
            if (baselineChanged || stopping || starting)
            {
                // The decision is reset and any running scan cancelled, so nothing computed under
                // the old settings carries over.
                environmentRevision++;
                decision.Reset();
                if (runningScan != null) runningScan.Cancel();
                if (baselineChanged)
                {
                    results.Clear();
                    lastScan = null;
                }
            }
            AddEvent("info", eventText, "设置已保存到本机。");
            ApplyTheme();
            SyncPet();
            Schedule();
            RefreshStatus();
            if (page == 0 || page == 1 || page == 3) RenderPage();
            // A follow-up scan runs only when idle and automatic; a baseline change is labelled a
            // configuration recheck, resuming otherwise.
            if (baselineChanged || starting) { if (!busy && options.Automatic) Scan(baselineChanged ? "配置复查" : "恢复巡检"); }
            return true;
        }

        /// <summary>
        /// Does nothing after Dispose or ExitApp; otherwise shows the window, restores it if
        /// minimized and brings it forward.
        /// </summary>
        internal void OpenWindow()
        {
            if (disposed || exiting) return;
            if (!IsVisible) Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }

        /// <summary>
        /// During exit or dispatcher shutdown, or when the guard is unusable, the close goes ahead.
        /// Otherwise it is cancelled and the window hides to the tray, with the explanatory balloon
        /// shown only once per run.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (exiting || Dispatcher.HasShutdownStarted || System.Windows.Application.Current.Dispatcher.HasShutdownStarted)
            {
                return;
            }
            if (!CanUseGuard) return;
            e.Cancel = true;
            Hide();
            if (!explainedTray)
            {
                ShowTrayMessage(0, "主面板已收起。点击桌宠可打开主面板，右键托盘图标可退出。",
                    Forms.ToolTipIcon.Info);
                explainedTray = true;
            }
        }

        private void ExitApp()
        {
            // Setting exiting before Shutdown lets OnClosing allow the window to close instead of
            // hiding it.
            exiting = true;
            StopRuntime();
            System.Windows.Application.Current.Shutdown();
        }

        private void StopRuntime()
        {
            // runtimeStarted makes teardown run once, whether reached from ExitApp or Dispose.
            if (!runtimeStarted) return;
            runtimeStarted = false;
            timer.Stop();
            statusTick.Stop();
            StopNetworkChanges();
            if (runningScan != null) { runningScan.Cancel(); runningScan = null; }
            busy = false;
            // SystemEvents is a static event source, so the handler is removed explicitly.
            Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnPreferenceChanged;
            if (quick != null) { quick.Close(); quick = null; }
            // The tray icon is hidden before disposal so it leaves the notification area.
            if (tray != null) { tray.Visible = false; tray.Dispose(); tray = null; }
            if (menu != null) { menu.Dispose(); menu = null; }
            if (pet != null) { pet.Dispose(); pet = null; }
            if (currentIcon != null) { currentIcon.Dispose(); currentIcon = null; }
            lastIconState = lastWindowIconState = null;
            lastScan = null;
            results.Clear();
            decision.Reset();
        }

        public void Dispose()
        {
            // Also sets exiting, so later OpenWindow calls and closes treat the window as shutting
            // down.
            if (disposed) return;
            disposed = true;
            exiting = true;
            StopRuntime();
        }

        /// <summary>
        /// Read under networkLock because OnNetworkChanged increments the counter on a non-UI
        /// thread.
        /// </summary>
        private long NetworkGeneration
        {
            get
            {
                lock (networkLock) return networkGeneration;
            }
        }

        private long AdvanceNetworkGeneration()
        {
            lock (networkLock) return ++networkGeneration;
        }

        /// <summary>
        /// True while the newest change generation is later than the generation recorded for the
        /// last scan.
        /// </summary>
        private bool NetworkNeedsScan
        {
            get
            {
                lock (networkLock) return lastScanNetworkGeneration < lastNetworkChangeGeneration;
            }
        }

        /// <summary>
        /// Returns null when no change awaits a scan; otherwise waits until 0.75 s after the last
        /// change so a burst of events yields one scan. For example, a change 0.2 s ago gives 0.55
        /// s, and one 2 s ago gives zero. The current generation is captured under the same lock.
        /// </summary>
        private TimeSpan? NetworkScanDelay(out long generation)
        {
            lock (networkLock)
            {
                generation = networkGeneration;
                if (lastScanNetworkGeneration >= lastNetworkChangeGeneration) return null;
                // Stopwatch ticks divided by Stopwatch.Frequency give elapsed seconds.
                double elapsed = (double)(Stopwatch.GetTimestamp() - lastNetworkChangeTicks) / Stopwatch.Frequency;
                return TimeSpan.FromSeconds(Math.Max(0, 0.75 - elapsed));
            }
        }

        /// <summary>
        /// Runs save only if no generation advance happened since the caller captured it. save runs
        /// while networkLock is held, so a change event can't advance the counter mid-save but
        /// blocks until save returns; save should stay short.
        /// </summary>
        private bool WithCurrentNetwork(long generation, Func<bool> save)
        {
            lock (networkLock)
            {
                if (generation != networkGeneration || !CanUseGuard) return false;
                return save();
            }
        }

        private void WatchNetworkChanges()
        {
            // Each flag is set right after its subscription succeeds, so a failure unsubscribes
            // only what was actually added.
            networkWatchStopped = false;
            try
            {
                NetworkChange.NetworkAddressChanged += OnNetworkChanged;
                watchingAddresses = true;
                NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
                watchingAvailability = true;
            }
            catch (Exception error) when (error is NetworkInformationException
                || error is PlatformNotSupportedException
                || error is System.Security.SecurityException)
            {
                UnwatchNetworkChanges();
                ioIssue = (ioIssue + " Windows 网络变化通知不可用，锁定出口时将重新实测。").Trim();
            }
        }

        /// <summary>
        /// Runs on a NetworkChange thread: it records the change generation and timestamp under the
        /// lock, then posts the UI work to the dispatcher.
        /// </summary>
        private void OnNetworkChanged(object sender, EventArgs e)
        {
            NetworkEvidence.NetworkChanged();
            lock (networkLock)
            {
                lastNetworkChangeGeneration = ++networkGeneration;
                lastNetworkChangeTicks = Stopwatch.GetTimestamp();
            }
            if (Dispatcher.HasShutdownStarted) return;
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (!CanUseGuard) return;
                bool announce;
                lock (networkLock)
                {
                    // A burst of events posts several callbacks; once one has handled the newest
                    // change generation, the others return here.
                    if (displayedNetworkChange == lastNetworkChangeGeneration) return;
                    // Announces only if the previously displayed change was already covered by a
                    // scan. For example, last scan at 5 and displayed 5, a change to 6 announces;
                    // a further change to 7 before any scan sees 6 <= 5 and stays quiet.
                    announce = displayedNetworkChange <= lastScanNetworkGeneration;
                    displayedNetworkChange = lastNetworkChangeGeneration;
                }
                CancelOutdatedPin(NetworkGeneration);
                // If a scan already covered this change there is nothing to reset or reschedule.
                if (!NetworkNeedsScan) return;
                decision.Reset();
                // Only a scan started under a generation older than the change is cancelled.
                if (runningScan != null && runningScanGeneration < displayedNetworkChange) runningScan.Cancel();
                Schedule();
                RefreshStatus();
                if (page == 0 || page == 1) RenderPage();
                if (announce && lastScan.HasValue && options.Notify)
                {
                    GuardSnapshot view = GuardView();
                    ShowTrayMessage(0, view.Headline + "。" + view.Detail, Forms.ToolTipIcon.Info);
                }
            }));
        }

        /// <summary>
        /// The flags prevent removing handlers that were never added.
        /// </summary>
        private void UnwatchNetworkChanges()
        {
            if (watchingAddresses) NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
            if (watchingAvailability) NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
            watchingAddresses = watchingAvailability = false;
        }

        private void StopNetworkChanges()
        {
            // Runs once; advancing the generation makes pin work and WithCurrentNetwork saves
            // captured earlier fail their generation check.
            if (networkWatchStopped) return;
            networkWatchStopped = true;
            CancelOutdatedPin(AdvanceNetworkGeneration());
            UnwatchNetworkChanges();
        }

        private void CancelOutdatedOneClick(long generation)
        {
            // Left alone while its generation still matches or while a scope is being activated.
            if (pendingOneClick != null && generation != oneClickGeneration && !activatingOneClickScope)
                pendingOneClick.Cancel();
        }

        /// <summary>
        /// Cancellation is checked before each reading and at the end, so a late cancel throws
        /// instead of returning readings. exitOnly skips the time-zone and locale rows. Single
        /// throws unless the regional read yields exactly one row per id. Probe failures other than
        /// cancellation and the three fatal types become ExitError text.
        /// </summary>
        private OneClickReadings ReadOneClickEnvironment(Options config, CancellationToken token, bool exitOnly)
        {
            token.ThrowIfCancellationRequested();
            var readings = new OneClickReadings();
            if (!exitOnly)
            {
                var rows = new List<CheckResult>(2);
                LocalAudit.ReadRegionalSettings(config, rows, true);
                readings.Zone = rows.Single(row => row.Id == "timezone");
                readings.Locale = rows.Single(row => row.Id == "locale");
            }
            if (config.PublicIp)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    readings.Exit = pinProbe(config, token);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception error) when (!(error is OutOfMemoryException
                    || error is AccessViolationException
                    || error is StackOverflowException))
                {
                    readings.ExitError = "检测失败（" + error.GetBaseException().GetType().Name + "）";
                }
            }
            token.ThrowIfCancellationRequested();
            return readings;
        }

        /// <summary>
        /// Five field texts in fixed order; CRLF becomes \n so the snapshot doesn't depend on
        /// line-ending style.
        /// </summary>
        private static string[] OneClickDraft(EnvironmentForm form)
        {
            return new[]
            {
                form.AllocatedText.Replace("\r\n", "\n"),
                form.Countries.Text,
                form.Utc.Text,
                form.Lang.Text,
                form.Interval.Text
            };
        }

        /// <summary>
        /// Returns the value to store: the fresh reading only when there is no baseline, no draft
        /// and a reading exists; otherwise the existing baseline. For example, with expected empty
        /// and value "8" it returns "8"; with expected "8" it returns "8" whatever was read. A
        /// draft, a missing reading or a mismatch sets incomplete.
        /// </summary>
        private static string ConfigureLocalField(string label, string expected, string value, bool hasDraft, CheckResult observation, List<string> summary, ref bool incomplete)
        {
            if (hasDraft)
            {
                incomplete = true;
                summary.Add(label + "有未保存的编辑，已保留草稿。");
            }
            else if (string.IsNullOrEmpty(value))
            {
                incomplete = true;
                summary.Add(label + "未取得有效读数。");
            }
            else
            {
                if (string.IsNullOrWhiteSpace(expected))
                {
                    summary.Add(label + "已采用 " + observation.Value + "。");
                    return value;
                }
                if (observation.State == "ok")
                {
                    summary.Add(label + " " + observation.Value + " 符合已有基准。");
                }
                else
                {
                    decimal offset;
                    // A time-zone baseline that parses to -24 is reported as a skipped check, not
                    // a mismatch, and doesn't set incomplete.
                    if (observation.Id == "timezone"
                        && decimal.TryParse(expected, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out offset)
                        && offset == -24m)
                    {
                        summary.Add("时区按已有设置跳过核对。");
                    }
                    else
                    {
                        incomplete = true;
                        summary.Add(label + "读到 " + observation.Value + "，与已有基准不符，已保留原设置。");
                    }
                }
            }
            return expected;
        }

        /// <summary>
        /// Returns true once a fresh public exit reading and a valid saved baseline exist, even if
        /// nothing was adopted. accepted is set only when address and region matched or were
        /// adopted. noReading flags a missing, stale or non-public reading.
        /// </summary>
        private static bool ConfigurePublicFields(Options candidate, OneClickReadings readings, bool checkedOnline, bool hasDraft, List<string> summary, ref bool incomplete, out bool accepted, out bool noReading)
        {
            accepted = false;
            noReading = false;
            if (!checkedOnline)
            {
                summary.Add("公网检测已关闭，出口 IP 和地区未实测。");
                return false;
            }
            CheckResult exit = readings.Exit;
            string address = CurrentExit(exit);
            IPAddress parsed;
            // A missing timestamp becomes MaxValue, failing the one-minute freshness check below;
            // a negative age (a reading dated in the future) also fails.
            TimeSpan age = exit == null || !exit.ObservedAt.HasValue
                ? TimeSpan.MaxValue
                : DateTime.Now - exit.ObservedAt.Value;
            if (age < TimeSpan.Zero || age > TimeSpan.FromMinutes(1)
                || !IPAddress.TryParse(address, out parsed) || !NetworkAudit.IsPublicSource(parsed))
            {
                noReading = true;
                incomplete = true;
                // Prefers the probe error, then the reading's own unknown reason, then a generic
                // text.
                string why = readings.ExitError ?? (exit == null ? null : exit.UnknownReason) ?? "无有效读数";
                summary.Add("默认出口未验证（" + why + "），IP 和地区基准已保留。");
                return false;
            }
            string allocated, countries;
            if (!Options.TryAddresses(Allocations(candidate), out allocated) || !ParseCountries(candidate.AllowedCountries, out countries))
            {
                incomplete = true;
                summary.Add("已保存的出口基准格式无效，请核对分配列表和允许地区。");
                return false;
            }
            // Region codes are upper-cased, and anything that isn't a valid code is treated as
            // unreported.
            string country = (exit.Country ?? "").Trim().ToUpperInvariant();
            if (!NetworkAudit.IsCountryCode(country)) country = "";
            if (hasDraft)
            {
                incomplete = true;
                summary.Add("出口 IP 或地区有未保存的编辑，两项已保留。");
                return true;
            }
            // An empty list means no constraint; allocations are split on \n and countries on
            // commas.
            bool addressOutside = allocated.Length > 0 && !allocated.Split('\n').Contains(address);
            bool countryOutside = countries.Length > 0 && country.Length > 0 && !countries.Split(',').Contains(country);
            // A region list combined with an unreported region also keeps the baseline. The
            // unreported-region line is added whenever the region is empty, even alongside an
            // address mismatch.
            if (addressOutside || countryOutside || countries.Length > 0 && country.Length == 0)
            {
                incomplete = true;
                if (addressOutside) summary.Add("默认出口 IP " + address + " 不在分配列表。");
                if (countryOutside) summary.Add("默认出口地区 " + country + " 不在允许列表。");
                if (country.Length == 0) summary.Add("服务未报告默认出口地区。");
                summary.Add("已保留出口基准。");
                return true;
            }
            // Address and region are adopted only into empty baselines; a non-empty list that
            // matched stays as it is.
            if (allocated.Length == 0) candidate.ExpectedIps = candidate.ExpectedIp = address;
            summary.Add("默认出口 IP " + address + (allocated.Length == 0 ? " 已采用。" : " 已匹配。"));
            if (country.Length == 0)
            {
                incomplete = true;
                summary.Add("服务未报告出口地区。");
            }
            else
            {
                if (countries.Length == 0) candidate.AllowedCountries = country;
                summary.Add("出口地区 " + country + (countries.Length == 0 ? " 已采用。" : " 已匹配。"));
            }
            accepted = true;
            return true;
        }

        /// <summary>
        /// Folds the manual fake-IP rows into results and reports whether a network change still
        /// awaits a scan.
        /// </summary>
        internal GuardSnapshot GuardView(bool retainLastAlert = false)
        {
            return ParityStatus.Evaluate(options, WithManualFakeIp(results), lastScan, busy, addressesMasked, NetworkNeedsScan, retainLastAlert);
        }

        private IList<CheckResult> CurrentChecklist()
        {
            // Stale marking is requested only when a network change is pending and a scan has run
            // before.
            return WithManualFakeIp(ChecklistData.Rows(results, NetworkNeedsScan && lastScan.HasValue));
        }

        private string MaskAddress(string text)
        {
            return ParityStatus.Mask(text, addressesMasked);
        }

        private void ToggleAddressMask()
        {
            addressesMasked = !addressesMasked;
            if (page == 0 || page == 1 || page == 3) RenderPage();
            RefreshStatus();
        }

        /// <summary>
        /// Masking, pausing and mode switching work without opening the window. The others open it
        /// and navigate, and unknown actions fall back to page 0. Options are copied so SaveOptions
        /// can compare old and new, and a rejected save leaves them unchanged.
        /// </summary>
        internal void QuickAction(string action)
        {
            if (action == "mask")
            {
                ToggleAddressMask();
                return;
            }
            if (action == "pause" || action == "mode")
            {
                Options candidate = options.Copy();
                if (action == "pause")
                {
                    candidate.Automatic = !candidate.Automatic;
                    SaveOptions(candidate, candidate.Automatic ? "继续巡检" : "暂停巡检");
                    return;
                }
                candidate.GatewayMode = !candidate.GatewayMode;
                SaveOptions(candidate, candidate.GatewayMode ? "切换至软路由模式" : "切换至本地模式");
                return;
            }
            OpenWindow();
            switch (action)
            {
                case "settings":
                    Navigate(4);
                    return;
                case "setup":
                    Navigate(2);
                    return;
                case "checks":
                    checkFilter = "all";
                    Navigate(1);
                    return;
                case "events":
                    eventFilter = "all";
                    Navigate(3);
                    return;
                case "close":
                    Navigate(4);
                    // Shows the settings page first, then calls OfferCloseGallebex.
                    OfferCloseGallebex();
                    return;
            }
            Navigate(0);
        }

        private void Overview()
        {
            // The dashboard tree is built once and reused; builders such as ModeButton add their
            // refresh handlers to refreshOverview during this build.
            if (overviewDashboard == null)
            {
                overviewDashboard = new Grid();
                var left = Stack();
                left.Children.Add(BuildOverviewHeader());
                left.Children.Add(BuildPendingPublicSetup());
                Gap(left, 13);
                left.Children.Add(BuildScoreCard());
                Gap(left, 12);
                left.Children.Add(BuildExitCard());
                Gap(left, 14);
                BuildOverviewChecklist();
                var right = Stack();
                right.Children.Add(BuildPatrolCard());
                Gap(right, 12);
                right.Children.Add(BuildRecentEvents());
                // The checklist and right column sit side by side, stacking below 575 pixels wide.
                left.Children.Add(AdaptivePair(overviewChecklist, right, new GridLength(1, GridUnitType.Star), 575, 14));
                overviewDashboard.Children.Add(left);
            }
            // Reattached each time because page changes can detach it from body.
            if (overviewDashboard.Parent == null) body.Children.Add(overviewDashboard);
            // During a rescan after an earlier scan, it evaluates as not busy so the last
            // completed results stay visible.
            GuardSnapshot now = busy && lastScan.HasValue
                ? ParityStatus.Evaluate(options,
                    WithManualFakeIp(results),
                    lastScan, false, addressesMasked,
                    NetworkNeedsScan)
                : GuardView();
            refreshOverview(now);
            ShowOverviewChecklist();
        }

        /// <summary>
        /// Left and right columns get width weights of 1.53 to 1 when rightWidth is star-sized, so
        /// at 700 px the left gets about 423 and the right about 277 before the gap. Below the
        /// breakpoint the right element moves under the left and its column collapses to zero
        /// width.
        /// </summary>
        private static Grid AdaptivePair(FrameworkElement left, FrameworkElement right, GridLength rightWidth, double breakpoint, double gap)
        {
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(rightWidth.IsStar ? 1.53 : 1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = rightWidth });
            Place(grid, left, 0, 0);
            Place(grid, right, 1, 0);
            right.Margin = new Thickness(gap, 0, 0, 0);
            bool stacked = false;
            // stacked holds the current layout so resizes only rearrange when the width crosses
            // the breakpoint.
            grid.SizeChanged += delegate(object sender, SizeChangedEventArgs args)
            {
                bool narrow = args.NewSize.Width < breakpoint;
                if (narrow == stacked) return;
                stacked = narrow;
                grid.ColumnDefinitions[1].Width = narrow ? new GridLength(0) : rightWidth;
                Grid.SetColumn(right, narrow ? 0 : 1);
                Grid.SetRow(right, narrow ? 1 : 0);
                right.Margin = narrow ? new Thickness(0, gap, 0, 0) : new Thickness(gap, 0, 0, 0);
                // An auto-width right element aligns right beside the left and left when stacked.
                if (rightWidth.IsAuto) right.HorizontalAlignment = narrow
                    ? System.Windows.HorizontalAlignment.Left
                    : System.Windows.HorizontalAlignment.Right;
            };
            return grid;
        }

        private Button DashboardLink(string title, Action click)
        {
            Button button = ButtonOf(title, click);
            button.Padding = new Thickness(3, 2, 3, 2);
            button.BorderThickness = new Thickness(0);
            button.Background = Brushes.Transparent;
            // The foreground comes from the theme's Accent key through Paint rather than a fixed
            // brush.
            Paint(button, WinControls.Control.ForegroundProperty, "Accent");
            return button;
        }

        private Button ModeButton(string title, bool gateway)
        {
            // Clicking the already selected mode does nothing; otherwise QuickAction("mode") flips
            // GatewayMode, which works because there are only two modes.
            Button button = ButtonOf(title, delegate { if (options.GatewayMode != gateway) QuickAction("mode"); });
            button.Tag = "mode-chip";
            button.FontSize = 12;
            button.Padding = new Thickness(11, 5, 11, 5);
            button.Margin = new Thickness(0, 0, 6, 0);
            // Runs on every overview refresh, restyling the chip to mark the current mode and
            // updating its help text.
            refreshOverview += delegate
            {
                bool selected = options.GatewayMode == gateway;
                Paint(button, WinControls.Control.ForegroundProperty, selected ? "Accent" : "Muted");
                Paint(button, WinControls.Control.BackgroundProperty, selected ? "Soft" : "Paper");
                Paint(button, WinControls.Control.BorderBrushProperty, selected ? "Soft" : "Line");
                button.FontWeight = selected ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal;
                AutomationProperties.SetHelpText(button, selected
                    ? "当前模式"
                    : "切换至" + title);
            };
            return button;
        }

        private void RunOverviewScan()
        {
            // When patrols are paused, the button resumes them instead of running a one-off scan.
            if (busy) return;
            if (options.Automatic) Scan("手动检查");
            else ResumeGuard();
        }

        private Button DashboardScanButton()
        {
            Button button = ButtonOf("立即检查", RunOverviewScan);
            button.Padding = new Thickness(12, 7, 12, 7);
            // The label follows the same branches as RunOverviewScan and is disabled during a
            // scan.
            refreshOverview += delegate
            {
                button.IsEnabled = !busy;
                button.Content = busy
                    ? "检查中…"
                    : options.Automatic
                        ? "立即检查"
                        : "继续巡检";
            };
            return button;
        }

        /// <summary>
        /// Under a minute shows "just now", under an hour whole minutes (59.9 minutes shows 59),
        /// otherwise the date and time; a scan time later than now also falls back to the date.
        /// </summary>
        private string RecentScanTime()
        {
            if (!lastScan.HasValue) return "尚未巡检";
            TimeSpan age = DateTime.Now - lastScan.Value;
            if (age >= TimeSpan.Zero && age.TotalMinutes < 1) return "刚刚";
            if (age >= TimeSpan.Zero && age.TotalHours < 1) return (int)age.TotalMinutes + " 分钟前";
            return lastScan.Value.ToString("MM-dd HH:mm");
        }

        private static string CountryName(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";
            // RegionInfo throws ArgumentException for unknown codes, which are then returned
            // unchanged.
            try { return new System.Globalization.RegionInfo(code).DisplayName; }
            catch (ArgumentException) { return code; }
        }
    }
}
