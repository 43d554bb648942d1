/*
 * Re-measures the machine's default exit IP and, once the user confirms, appends it to the saved
 * allocation list. It also runs a fake-IP resolution for the current network generation under a
 * retry clock, and runs the local and network checks side by side. Each async path captures
 * NetworkGeneration first and drops its result if the generation, page or form has moved on, so a
 * slow probe cannot write into newer state. pendingPin and pendingFakeIp hold the running
 * operation's token source: a non-null value blocks a second start, and finally blocks clear them.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace GuardDesk {
    internal sealed partial class GuardWindow : Window, IMembershipGuard, IDisposable
    {
        /// <summary>
        /// Being async void, it must catch everything itself, because an escaping exception would
        /// surface on the dispatcher instead of being observed by a caller.
        /// </summary>
        private async void DiscoverNetworkAddressAsync(EnvironmentForm form)
        {
            // Allows one pin or one-click at a time, only on page 2, and only for the form
            // currently shown.
            if (!CanUseGuard || !options.PublicIp || pendingPin != null || pendingOneClick != null ||
                page != 2 || !ReferenceEquals(form, environmentForm)) return;
            // The generation, an options copy and the editor text are snapshotted before any
            // await. Later checks compare against these snapshots to detect edits made during the
            // probe or the dialog.
            var cancel = new CancellationTokenSource();
            long generation = NetworkGeneration;
            Options start = options.Copy();
            string original = form.AllocatedText;
            // Set before the try, so the finally block clears it on every exit path.
            pendingPin = cancel;
            pendingPinGeneration = generation;
            try
            {
                RefreshPinControls();
                SetFormMessage(activeEnvironmentMessage, "正在向 " + NetworkAudit.DefaultExitHost + " 复测默认出口…", false);
                CheckResult report = await Task.Run(() =>
                    NetworkAudit.ReadDefaultExitIp(start.IpTimeoutSeconds, cancel.Token), cancel.Token);
                // Re-checked after the await because the network, page or form may have changed
                // during the probe. Throwing routes to the cancel handler, which shows a message
                // only if the same form is still open.
                if (!CanFinishPin(form, generation, cancel.Token)) throw new OperationCanceledException();
                IPAddress observed;
                // Rejects a missing report, a report without a timestamp, an unparsable address
                // and a non-public address, leaving the list untouched.
                if (report == null || !report.ObservedAt.HasValue || !IPAddress.TryParse(CurrentExit(report), out observed) ||
                    !NetworkAudit.IsPublicSource(observed))
                {
                    string detail = report == null ? "" : MaskAddress(report.Detail);
                    SetFormMessage(activeEnvironmentMessage, "复测未取得有效出口，已保留原分配列表。" + detail, true);
                    return;
                }
                // Show the fresh reading before a possible blocking save dialog.
                pinReading = report;
                pinReadingGeneration = generation;
                RefreshEnvironmentReport();
                DateTime observedAt = report.ObservedAt.Value;
                string current = observed.ToString();
                string existing;
                // existing is the normalized saved list. If the saved list itself fails
                // validation, nothing is appended.
                if (!Options.TryAddresses(Allocations(start), out existing))
                {
                    SetFormMessage(activeEnvironmentMessage, "已保存的地址列表无效，请在「编辑地址」中核对。", true);
                    return;
                }
                string addition;
                // The current address is appended and the whole list is normalized again. If the
                // result equals existing, the address adds nothing, and no dialog is shown.
                if (!Options.TryAddresses(existing + "\n" + current, out addition))
                {
                    SetFormMessage(activeEnvironmentMessage,
                        "地址列表已满（最多 128 个）。可在「编辑地址」中移除停用的地址。",
                        true);
                    return;
                }
                bool unchanged = existing == addition;
                if (!unchanged)
                {
                    // The count feeds the prompt only. For example, 3 saved addresses produce
                    // "from 3 to 4".
                    int before = existing.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
                    string prompt =
                        observedAt.ToString("HH:mm:ss") + " 向 " + NetworkAudit.DefaultExitHost + " 实测到默认出口 " +
                        MaskAddress(current) + "。\n\n将它加入已保存的分配列表？地址数量将从 " +
                        before + " 个变为 " + (before + 1) + " 个。";
                    // Cancel is the default result, so dismissing the dialog never confirms.
                    if (System.Windows.MessageBox.Show(this, prompt, "锁定当前出口",
                        System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question,
                        System.Windows.MessageBoxResult.Cancel) != System.Windows.MessageBoxResult.OK)
                    {
                        SetFormMessage(activeEnvironmentMessage, "已取消锁定，原分配列表已保留。", false);
                        return;
                    }
                }
                // Checked again because the modal dialog can stay open for any length of time.
                if (!CanFinishPin(form, generation, cancel.Token)) throw new OperationCanceledException();
                // A reading older than one minute, or one from the future after a clock change, is
                // refused. For example, a reading at 10:00:00 confirmed at 10:01:05 is 65 s old
                // and is rejected.
                TimeSpan age = DateTime.Now - observedAt;
                if (age > TimeSpan.FromMinutes(1) || age < TimeSpan.Zero)
                {
                    SetFormMessage(activeEnvironmentMessage, "确认时读数已过期，请重新检测并锁定。", true);
                    return;
                }
                // Both the saved list and the editor text must still match their snapshots, or the
                // user must re-run the check.
                if (Allocations(options) != Allocations(start) || form.AllocatedText != original)
                {
                    SetFormMessage(activeEnvironmentMessage, "复测期间分配列表已修改，请核对后重新检测。", true);
                    return;
                }
                if (unchanged)
                {
                    SetFormMessage(activeEnvironmentMessage,
                        observedAt.ToString("HH:mm:ss") + " 已验证出口 IP，地址已在分配列表中。", false);
                    return;
                }
                var candidate = options.Copy();
                candidate.ExpectedIps = addition;
                // ExpectedIp is kept equal to the first line of the new list.
                candidate.ExpectedIp = addition.Split('\n')[0];
                // The save runs only if the captured generation is still current. A false result
                // means nothing was stored, and ioIssue carries the reason.
                if (!WithCurrentNetwork(generation, () => SaveOptions(candidate, "已锁定当前出口", false)))
                {
                    if (!CanFinishPin(form, generation, cancel.Token)) throw new OperationCanceledException();
                    SetFormMessage(activeEnvironmentMessage, "本次锁定未保存。" + ioIssue, true);
                    return;
                }
                // The baseline is updated so the form treats the newly saved list as unmodified.
                environmentBaseline.ExpectedIps = addition;
                environmentBaseline.ExpectedIp = candidate.ExpectedIp;
                string currentEditor;
                // If the editor held unsaved or invalid text, it is kept and the current address
                // is appended when missing. For example, an editor "a\nb" over a saved "a" becomes
                // "a\nb\n<current>". Otherwise the editor is replaced with the saved list.
                bool editorValid = Options.TryAddresses(original, out currentEditor);
                bool editorChanged = !editorValid || currentEditor != existing;
                if (editorChanged)
                {
                    if (!editorValid || Array.IndexOf(currentEditor.Split('\n'), current) < 0)
                        original = original.Length == 0 ? current : original + Environment.NewLine + current;
                    form.SetIps(original, form.Ips.Visibility == Visibility.Visible);
                }
                else form.SetIps(addition, false);
                SetFormMessage(activeEnvironmentMessage,
                    "已将 " + observedAt.ToString("HH:mm:ss") + " 实测的出口加入分配列表。" +
                    (editorChanged ? "编辑框中的其他改动仍待保存。" : ""), false);
            }
            catch (OperationCanceledException)
            {
                // Reports cancellation only while the same form is still shown and the window is
                // alive.
                if (page == 2 && ReferenceEquals(form, environmentForm) && !exiting && !disposed)
                    SetFormMessage(activeEnvironmentMessage, "网络或巡检状态已变化，本次锁定已取消。请重新检测。", true);
            }
            catch (Exception ex)
            {
                // These exceptions are rethrown rather than turned into a form message.
                if (ex is OutOfMemoryException || ex is StackOverflowException || ex is AccessViolationException) throw;
                if (!disposed && !exiting && page == 2 && ReferenceEquals(form, environmentForm))
                    SetFormMessage(activeEnvironmentMessage,
                        "未能完成出口复测，已保留原分配列表（" + ex.GetBaseException().GetType().Name + "）。", true);
            }
            finally
            {
                pendingPin = null;
                cancel.Dispose();
                // cancel is disposed only after pendingPin is cleared, so no other code can reach
                // a disposed source through the field.
                if (!disposed && !exiting && page == 2) RefreshPinControls();
            }
        }

        /// <summary>
        /// At most one resolution runs per generation. A call for a generation that is already
        /// running returns at once.
        /// </summary>
        private async Task ResolveFakeIpOnce(long generation, bool automatic)
        {
            if (!options.PublicIp || !CanUseGuard || generation != NetworkGeneration ||
                (pendingFakeIp != null && fakeIpGeneration == generation)) return;
            // A new generation discards the old result and cancels any run still working for the
            // previous one.
            if (generation != fakeIpGeneration)
            {
                fakeIpResult = null;
                if (pendingFakeIp != null) pendingFakeIp.Cancel();
            }
            fakeIpGeneration = generation;
            // Both the initial automatic check and a backoff retry call this gateway. Advance
            // the
            // retry clock before running it, not only after a non-public result. Otherwise an
            // empty or timed-out DNS result is attempted on every one-second status tick.
            nextAutomaticFakeIp = fakeIpClock.Elapsed + FakeIpRetryInterval;
            var cancel = new CancellationTokenSource();
            pendingFakeIp = cancel;
            try
            {
                NotifyFakeIp();
                CheckResult report;
                try
                {
                    report = await Task.Run(() =>
                        resolveFakeIp(cancel.Token, automatic), cancel.Token);
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    if (ex is OutOfMemoryException || ex is AccessViolationException) throw;
                    // Other failures become an "unknown" result, so the UI shows a retryable
                    // failure instead of nothing.
                    report = LocalAudit.ActiveFakeIpResult("unknown", "解析失败",
                        "系统 DNS 解析失败（" + ex.GetBaseException().GetType().Name + "），可重新解析。",
                        "解析失败", automatic);
                }
                WithCurrentNetwork(generation, () =>
                {
                    // The result is applied only if the option is still on, automatic mode is
                    // still enabled for an automatic run, and no newer generation has cancelled
                    // this run.
                    if (!options.PublicIp || (automatic && !options.Automatic) || cancel.IsCancellationRequested)
                        return false;
                    fakeIpResult = report;
                    // A result returned before automatic detection was switched off is discarded, not replayed later.
                    fakeIpSuperseded = false;
                    if (automatic) ApplyAutomaticFakeIp(results, generation);
                    return true;
                });
            }
            finally
            {
                // Cleared only if the field still holds this run's source. A run started for a
                // newer generation keeps its own marker.
                if (pendingFakeIp == cancel) pendingFakeIp = null;
                NotifyFakeIp();
                if (!exiting && !disposed)
                {
                    // Only pages 0 and 1 are re-rendered here; every page gets a status refresh.
                    if (page == 0 || page == 1) RenderPage();
                    RefreshStatus();
                }
                if (cancel != null) cancel.Dispose();
            }
        }

        private async void ResolveFakeIpFromStatus(long generation)
        {
            // Entry point for the status tick. Within one generation it waits until
            // nextAutomaticFakeIp; a new generation runs at once.
            if (!options.Automatic || !options.PublicIp || generation != NetworkGeneration ||
                (generation == fakeIpGeneration && fakeIpClock.Elapsed < nextAutomaticFakeIp)) return;
            await ResolveFakeIpOnce(generation, true);
        }

        private async void ResolveFakeIpAsync()
        {
            // Entry point for a manual run. It has no retry clock, but it still yields to a run
            // already in progress for the same generation.
            await ResolveFakeIpOnce(NetworkGeneration, false);
        }

        private async Task<List<CheckResult>> RunChecksAsync(Options config, CancellationToken token)
        {
            // The IP test is the networked work; the rest are local and normally near-instant.
            // Run them in parallel.
            var local = Task.Run(() => LocalAudit.Run(config), token);
            var network = Task.Run(() => NetworkAudit.Run(config, token), token);
            // ConfigureAwait(false) lets the continuation run off the UI thread. A fault in either
            // task is rethrown from this await.
            await Task.WhenAll(local, network).ConfigureAwait(false);
            // Both tasks have finished here, so Result does not block. Network results come first,
            // followed by the local ones.
            return network.Result.Concat(local.Result).ToList();
        }
    }
}
