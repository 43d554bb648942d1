/*
 * Runs one scan cycle and the one-click environment setup for the guard window. StartScan copies
 * the options and awaits the injected scan runner. It throws the result away if a newer scan took
 * over, automation was paused or the environment revision moved. Otherwise it stores the rows,
 * turns per-check differences into events and tray notices, asks the decision object whether to
 * close automatically, and reschedules. ConfigureCurrentEnvironment reads zone, locale and exit
 * off the UI thread and drops the reading if the page, form, network generation or options moved
 * meanwhile. It then saves a copied candidate and writes back only the form fields the user left
 * unedited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace GuardDesk
{
    sealed partial class GuardWindow : Window, IMembershipGuard, IDisposable
    {
        /// <summary>
        /// Each trigger passes a reason that later becomes the summary event title; the method
        /// returns silently while a scan is running, the guard is unusable or automation is off.
        /// </summary>
        async void StartScan(string reason)
        {
            if (busy || !CanUseGuard || !options.Automatic) return;
            // A non-null delay is tied to a network change: a positive delay defers this run to
            // the scheduler, while a zero delay means the recheck is due now and relabels the
            // reason.
            TimeSpan? changeDelay = NetworkScanDelay(out var scanGeneration);
            if (changeDelay != null && changeDelay.Value > TimeSpan.Zero)
            {
                Schedule();
                return;
            }
            // A pending confirmation turns a routine patrol into a review label, which also forces
            // a summary event later because the reason no longer equals the routine one.
            if (changeDelay != null) reason = "换网复测";
            else if (decision.NeedsConfirmation && reason == "自动巡检") reason = "出口异常复核";
            busy = true;
            timer.Stop();
            RefreshStatus();
            if (page == 0) RenderPage();
            // The runner gets a copy, so edits to options during the await cannot change the scan
            // already in flight.
            var config = options.Copy();
            var cancellation = new System.Threading.CancellationTokenSource();
            // The source doubles as an ownership token; if something replaces it before the await
            // returns, the finally block leaves busy and runningScan to the newer owner.
            runningScan = cancellation;
            runningScanGeneration = scanGeneration;
            int startedEnvironmentRevision = environmentRevision;
            bool superseded;
            List<CheckResult> scanned;
            try
            {
                scanned = await scanRunner(config, cancellation.Token);
            }
            catch (Exception error)
            {
                // A failed run becomes a single unknown row, so the cycle continues with that row
                // in place of the old results; only the exception type name is shown.
                scanned = new List<CheckResult> { new CheckResult { Id = "system.scan", Group = "其他", Name = "本机巡检", State = "unknown", UnknownReason = "巡检失败", Detail = "本轮检查未完成（" + error.GetBaseException().GetType().Name + "）。可以重新检查。" } };
            }
            finally
            {
                superseded = !ReferenceEquals(runningScan, cancellation);
                if (!superseded)
                {
                    runningScan = null;
                    busy = false;
                }
                // Disposed whether or not this run still owns the field, because this run created
                // it.
                cancellation.Dispose();
            }
            if (superseded || !CanUseGuard) return;
            if (!options.Automatic)
            {
                // The scan may have returned after the owner paused. Do not update the last
                // successful checkpoint or judge membership.
                RefreshStatus();
                if (page == 0 || page == 1) RenderPage();
                return;
            }
            if (startedEnvironmentRevision != environmentRevision)
            {
                // The UTC zone or UI language changed while this scan was in flight. Do not record
                // the result as belonging to the new baseline; immediately sample the new environment.
                Scan("配置复查");
                return;
            }
            // Old rows are indexed before the swap; ToDictionary throws on a repeated Id, so
            // result Ids must be unique.
            var oldById = results.ToDictionary(r => r.Id);
            GuardSnapshot before = GuardView();
            // Evaluated against the new rows before they replace the old ones; the DNS sample
            // itself starts only at the very end.
            bool needsDnsSample = NeedsDnsSample(scanned, scanGeneration);
            // Rows are committed only if the scan's network generation is still current; otherwise
            // the stale reading is discarded and another scan is scheduled.
            if (!WithCurrentNetwork(scanGeneration, () => { lastScan = DateTime.Now; results = scanned; lastScanNetworkGeneration = scanGeneration; return true; }))
            {
                Schedule();
                RefreshStatus();
                if (page == 0 || page == 1) RenderPage();
                return;
            }
            var changes = new List<GuardEvent>();
            var alerts = new List<CheckResult>();
            foreach (var row in results)
            {
                CheckResult previous;
                bool hadPrevious = oldById.TryGetValue(row.Id, out previous);
                // Example: egress_default keeps state ok but its value goes from A to B, so it
                // counts as changed and is alerted even though it is not a problem. A row with no
                // previous entry is reported only when bad or warn.
                bool changed = hadPrevious && (previous.State != row.State || previous.Value != row.Value || previous.Country != row.Country || previous.UnknownReason != row.UnknownReason);
                bool problem = row.State == "bad" || row.State == "warn";
                if (changed || (!hadPrevious && problem))
                {
                    changes.Add(new GuardEvent { Time = lastScan.Value, State = row.State, Title = row.Name, Detail = (hadPrevious ? "上次为「" + CheckLabel(previous) + "」。" : "") + "本轮为「" + CheckLabel(row) + "」。" + row.Detail });
                    if (problem || (hadPrevious && row.Id == "egress_default" && previous.Value != row.Value)) alerts.Add(row);
                }
            }
            GuardSnapshot evaluation = GuardView();
            bool severityChanged = evaluation.Severity != before.Severity;
            // A routine patrol with no row changes and unchanged severity adds nothing, keeping
            // history quiet; any other reason always logs a summary with the counts.
            if (reason != "自动巡检" || changes.Count > 0 || severityChanged)
            {
                events.InsertRange(0, changes);
                AddEvent(OverallState(), severityChanged ? evaluation.Headline : reason, string.Format("共 {0} 项，{1} 项异常，{2} 项注意，{3} 项待确认。", results.Count, results.Count(r => r.State == "bad"), results.Count(r => r.State == "warn"), results.Count(r => r.State == "unknown")));
            }
            // At most one tray message per scan: a severity change wins over the per-row alert
            // list and uses the warning icon only at severity 2.
            if (severityChanged && options.Notify)
                ShowTrayMessage(0, evaluation.Headline + "。" + evaluation.Detail, evaluation.Severity == 2
                    ? System.Windows.Forms.ToolTipIcon.Warning : System.Windows.Forms.ToolTipIcon.Info);
            else if (alerts.Count > 0 && options.Notify)
                ShowTrayMessage(1, "本轮发现：" + string.Join("；", alerts.Select(row => row.Name + " · " + CheckLabel(row)
                    + (row.Id == "egress_default" && !string.IsNullOrEmpty(row.Value) ? "，出口 " + MaskAddress(row.Value) : ""))), alerts.Any(row => row.State == "bad")
                    ? System.Windows.Forms.ToolTipIcon.Warning : System.Windows.Forms.ToolTipIcon.Info);
            // The decision sees the newly committed rows; a true result triggers the automatic
            // close before the next scan is scheduled.
            if (decision.Evaluate(options, results)) ApplyAutomaticClose();
            Schedule();
            RefreshStatus();
            if (pet != null) pet.SetPresentation(evaluation.Severity, evaluation.Headline + "。" + evaluation.Detail, MaskAddress(CurrentExit(Observation("egress_default"))));
            if (page == 0 || page == 1 || page == 3) RenderPage();
            if (needsDnsSample) ResolveFakeIpFromStatus(scanGeneration);
        }

        /// <summary>
        /// Only two callers proceed: a home-page retry of pending public setup, or the environment
        /// page with its form open. pendingOneClick keeps a single run active.
        /// </summary>
        async System.Threading.Tasks.Task ConfigureCurrentEnvironment(bool enablePublicChecks)
        {
            if (pendingOneClick != null || !CanUseGuard) return;
            int originPage = page;
            // The retry applies only while public setup is pending, public checks are off and
            // automatic closing is off.
            bool retryAtHome = originPage == 0 && enablePublicChecks && options.PublicSetupPending && !options.PublicIp && !options.AutoCloseOnMismatch;
            var formAtStart = originPage == 2 ? environmentForm : null;
            if (!retryAtHome && formAtStart == null) return;
            // A running exit re-measurement blocks setup; the user is told to retry after it
            // finishes.
            if (pendingPin != null) { ShowOneClickEnvironment("出口正在复测，完成后可一键配置。", true, false); return; }
            var start = options;
            // The probe config turns public checks on for reading only; the saved options stay
            // untouched until the commit below.
            bool includePublic = enablePublicChecks && !start.PublicIp;
            var probeConfig = start.Copy();
            probeConfig.PublicIp = start.PublicIp || includePublic;
            // The draft snapshot is read by index later: 0 addresses, 1 countries, 2 UTC, 3
            // locale, 4 interval.
            string[] formAtStartValues = formAtStart == null ? null : OneClickDraft(formAtStart);
            var baselineAtStart = environmentBaseline;
            long generation = NetworkGeneration;
            var cancellation = new System.Threading.CancellationTokenSource();
            pendingOneClick = cancellation;
            oneClickGeneration = generation;
            try
            {
                ShowOneClickEnvironment(retryAtHome ? "正在重试当前网络的默认出口…" : probeConfig.PublicIp ? "正在读取本机环境并复测默认出口…" : "正在读取本机时区和区域格式…", false, true);
                var readings = await System.Threading.Tasks.Task.Run(() => ReadOneClickEnvironment(probeConfig, cancellation.Token, retryAtHome), cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                // Page, form, network or guard changes go to the cancelled message, while an
                // options or draft change below gets its own not-written message.
                if (page != originPage || (formAtStart != null && !ReferenceEquals(formAtStart, environmentForm)) || generation != NetworkGeneration || !CanUseGuard) throw new OperationCanceledException();
                if (!ReferenceEquals(start, options) || (formAtStart != null && !formAtStartValues.SequenceEqual(OneClickDraft(formAtStart))))
                {
                    ShowOneClickEnvironment("读取期间配置或表单已更改，本次没有写入。", true, false);
                    return;
                }
                var candidate = start.Copy();
                var details = new List<string>();
                bool incomplete = false;
                bool exitDraft = false;
                bool exitFieldsUnedited = false;
                if (formAtStart != null)
                {
                    string utcValue = readings.Zone == null ? null : ObservedOffset(readings.Zone.Value);
                    string langValue = readings.Locale.Value ?? "";
                    // Locale values not shaped like a language tag are dropped; "zh-Hans-CN"
                    // passes, "en_US" fails on the underscore.
                    if (!Regex.IsMatch(langValue, @"^[A-Za-z]{2,8}(?:-[A-Za-z0-9]{1,8})*$")) langValue = null;
                    // The fourth argument is true when the user edited that field away from the
                    // baseline captured at start.
                    candidate.ExpectedUtc = ConfigureLocalField("时区", start.ExpectedUtc, utcValue, formAtStartValues[2] != (baselineAtStart.ExpectedUtc ?? ""), readings.Zone, details, ref incomplete);
                    candidate.LanguagePrefix = ConfigureLocalField("区域格式", start.LanguagePrefix, langValue, formAtStartValues[3] != (baselineAtStart.LanguagePrefix ?? ""), readings.Locale, details, ref incomplete);
                    // Baseline addresses are normalized to LF line breaks before comparison; any
                    // edit to addresses or countries marks the exit fields as a draft.
                    exitFieldsUnedited = formAtStartValues[0] == Allocations(baselineAtStart).Replace("\r\n", "\n") && formAtStartValues[1] == (baselineAtStart.AllowedCountries ?? "");
                    exitDraft = !exitFieldsUnedited;
                }
                bool measured = ConfigurePublicFields(candidate, readings, probeConfig.PublicIp, exitDraft, details, ref incomplete, out bool publicAccepted, out bool noExitReading);
                // Setup stays pending only if public checks were requested but not accepted with
                // auto-close off, and either no exit was read or setup was already pending.
                candidate.PublicSetupPending = includePublic && !start.AutoCloseOnMismatch && !publicAccepted && (noExitReading || start.PublicSetupPending);
                if (includePublic)
                {
                    if (!publicAccepted) details.Add("持续公网检测仍关闭。");
                    else if (start.AutoCloseOnMismatch)
                    {
                        incomplete = true;
                        details.Add("已有自动关闭 Gallebex 的设置。持续公网检测仍关闭，可在设置中核对后开启。");
                    }
                    else
                    {
                        candidate.PublicIp = true;
                        details.Add(candidate.Automatic ? "已开启公网巡检。" : "公网检测已开启，自动巡检仍暂停。");
                    }
                }
                // Only these six fields decide whether a save happens; other differences in the
                // candidate are not compared.
                bool changed = candidate.ExpectedUtc != start.ExpectedUtc || candidate.LanguagePrefix != start.LanguagePrefix ||
                    candidate.ExpectedIps != start.ExpectedIps || candidate.AllowedCountries != start.AllowedCountries ||
                    candidate.PublicIp != start.PublicIp || candidate.PublicSetupPending != start.PublicSetupPending;
                long measuredGeneration = generation;
                // The save runs inside the current-network guard and rechecks cancellation; the
                // scope flag is reset in finally even if saving throws.
                bool committed = WithCurrentNetwork(generation, () =>
                {
                    if (cancellation.IsCancellationRequested) return false;
                    activatingOneClickScope = candidate.PublicIp != start.PublicIp;
                    try
                    {
                        if (changed && !SaveOptions(candidate, "已一键配置本机环境基准", false)) return false;
                        // The generation is re-read after saving so the pinned exit reading
                        // carries the value current at commit time.
                        measuredGeneration = NetworkGeneration;
                        if (measured && candidate.PublicIp) { pinReading = readings.Exit; pinReadingGeneration = measuredGeneration; }
                    }
                    finally { activatingOneClickScope = false; }
                    return true;
                });
                if (!committed)
                {
                    // A moved network or cancellation counts as a cancel; anything else is
                    // reported as an unsaved configuration with ioIssue appended.
                    if (generation != NetworkGeneration || cancellation.IsCancellationRequested) throw new OperationCanceledException();
                    ShowOneClickEnvironment("一键配置未保存。" + ioIssue, true, false); return;
                }
                if (formAtStart != null)
                {
                    // Saved values are copied back only into fields still equal to their start
                    // baseline, so user edits made before the run survive.
                    if (formAtStartValues[0] == Allocations(baselineAtStart).Replace("\r\n", "\n") && formAtStartValues[0] != Allocations(candidate).Replace("\r\n", "\n")) formAtStart.SetIps(Allocations(candidate), false);
                    if (formAtStartValues[1] == (baselineAtStart.AllowedCountries ?? "")) formAtStart.Countries.Text = candidate.AllowedCountries ?? "";
                    if (formAtStartValues[2] == (baselineAtStart.ExpectedUtc ?? "")) formAtStart.Utc.Text = candidate.ExpectedUtc ?? "";
                    if (formAtStartValues[3] == (baselineAtStart.LanguagePrefix ?? "")) formAtStart.Lang.Text = candidate.LanguagePrefix ?? "";
                    if (formAtStartValues[4] == baselineAtStart.Interval.ToString(System.Globalization.CultureInfo.InvariantCulture)) formAtStart.Interval.Text = candidate.Interval.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // The baseline moves to the saved candidate, so later edit detection compares
                    // against what was just written.
                    environmentBaseline = candidate.Copy();
                    RefreshEnvironmentReport();
                }
                string message = incomplete ? (changed ? "已保存可验证的配置，仍有项目待确认。" : "已读取环境，现有配置已保留。") :
                    !probeConfig.PublicIp ? (changed ? "本机配置已保存。" : "已验证现有本机配置，无需重复保存。") :
                    (changed ? "环境配置已保存。" : "已验证现有配置，无需重复保存。");
                // The measured generation is passed only when an exit reading was taken.
                ShowOneClickEnvironment(message + "\n" + string.Join("\n", details), incomplete, false, measured ? measuredGeneration : (long?)null);
            }
            catch (OperationCanceledException) { if (!disposed && !exiting) ShowOneClickEnvironment("网络、巡检状态或页面已变化，本次配置已取消。", true, false); }
            catch (Exception error) { if (error is OutOfMemoryException || error is AccessViolationException || error is StackOverflowException) throw; if (!disposed && !exiting) ShowOneClickEnvironment("一键配置未完成（" + error.GetBaseException().GetType().Name + "）。", true, false); }
            finally
            {
                // Unlike StartScan, the gate is cleared without an ownership check.
                pendingOneClick = null;
                if (!disposed && !exiting && page == 2) RefreshPinControls();
                if (!disposed && !exiting && page == 0) RenderPage();
                cancellation.Dispose();
            }
        }
    }
}
