/*
 * Holds the window's shared state along with several groups of helpers. The overview checklist is
 * built with clickable per-state counts and refreshed by updating rows in place. Visible desktop
 * windows of one named process in the current session are found and asked to close. The per-user
 * login Run entry is read and written, and network probes are switched on after consent. Each
 * close request re-reads the target window just before posting and compares pid, start time,
 * handle and path, so a window that changed since it was listed is skipped. ShowOverviewChecklist
 * builds the checklist lazily, because it reads overviewRows and overviewCheckScroll, which only
 * BuildOverviewChecklist creates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace GuardDesk
{
    sealed partial class GuardWindow : Window, IMembershipGuard, IDisposable
    {
        /// <summary>
        /// Per-user Run key: SetLoginStart writes or deletes the RunName value under it, and
        /// ReadLoginEntry reads that value back unexpanded.
        /// </summary>
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string RunName = "GallebexGuardDesk";
        const string LocalProbeNotice = "自动巡检可通过 Windows DNS 查询 gallebex.ai 和 api.anthropic.com，补查缓存并核对接收网卡。有可用的本机 Npcap 时，仅在解析期间核对这两个域名的 DNS 报文头和问句。";
        const int SubscriptionPage = 5;
        const uint WmClose = 0x0010;
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
        [DllImport("user32.dll", EntryPoint = "PostMessageW", ExactSpelling = true)] static extern bool PostWindowMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] static extern IntPtr MonitorFromPoint(System.Drawing.Point point, uint flags);
        [DllImport("shcore.dll")] static extern int GetDpiForMonitor(IntPtr monitor, int kind, out uint x, out uint y);

        readonly LocalStore store;
        Options options;
        List<GuardEvent> events;
        List<CheckResult> results = new List<CheckResult>();
        readonly DispatcherTimer timer = new DispatcherTimer();
        WinForms.NotifyIcon tray;
        WinForms.ContextMenuStrip menu;
        PetForm pet;
        readonly List<Button> nav = new List<Button>();
        readonly List<FrameworkElement> navCaptions = new List<FrameworkElement>();
        ColumnDefinition railWidth;
        TextBlock collapseGlyph;
        TextBlock collapseCaption;
        DockPanel sidebar;
        Button collapse;
        StackPanel overviewChecklist, overviewRows;
        ScrollViewer overviewCheckScroll;
        TextBlock overviewTotals;
        /// <summary>
        /// Maps each non-"all" state filter to the Run showing its count. It is filled once by
        /// BuildOverviewChecklist, and ShowOverviewChecklist rewrites the Run texts on every
        /// refresh.
        /// </summary>
        readonly Dictionary<string, Run> overviewCounts = new Dictionary<string, Run>();
        TextBlock clientTileSummary, residueTileSummary;
        Button oneClickEnvironmentButton, oneClickEnablePublicButton;
        TextBlock oneClickEnvironmentScope, oneClickEnvironmentFeedback;
        string oneClickEnvironmentMessage;
        bool oneClickEnvironmentWarning;
        bool oneClickEnvironmentBusy;
        long oneClickMeasuredGeneration;
        readonly Button[] environmentTiles = new Button[5];
        readonly Border[] environmentPanels = new Border[5];
        CancellationTokenSource runningScan;
        long runningScanGeneration;
        readonly Func<Options, System.Threading.CancellationToken, Task<List<CheckResult>>> scanRunner;
        readonly GuardDecision decision = new GuardDecision();
        /// <summary>
        /// titles, subtitles and icons are parallel arrays indexed by page number; the count links
        /// call Navigate(1), so index 1 is the checks page.
        /// </summary>
        readonly string[] titles = { "概览", "检查项", "环境配置", "事件", "设置", "会员" };
        readonly string[] subtitles = { "出口与本机环境的总体状态。", "逐项查看本轮巡检的结果与判定依据。", "管理这台电脑的巡检基准。",
            "出口变化、异常与处置记录。", "巡检、提醒与界面偏好。", "" };
        readonly string[] icons = { "\uE80F", "\uE8FD", "\uE774", "\uE81C", "\uE713", "\uE8D7" };
        string checkFilter = "all", eventFilter = "all";
        StackPanel body, residueReadings;
        ScrollViewer scroll;
        DockPanel pageHeader;
        TextBlock pageTitle, pageSubtitle, footerStatus, message;
        Button scanButton;
        System.Drawing.Icon currentIcon;
        int trayMessagePage;
        QuickPanel quick;
        bool busy, exiting, disposed;
        int page, selectedTool, environmentRevision;
        bool reflectingSwitches;
        static ControlTemplate switchTemplate;
        StackPanel environmentReadings;
        StackPanel clientReadings;
        Button useObservedExit;
        Options environmentBaseline;
        EnvironmentForm environmentForm;
        TextBlock baselineMessage, importMessage;
        string installingClient;
        readonly Dictionary<string, string> installationNotes = new Dictionary<string, string>();
        DateTime? lastScan;
        readonly Func<Options, System.Threading.CancellationToken, CheckResult> pinProbe;
        CancellationTokenSource pendingPin;
        long pendingPinGeneration, pinReadingGeneration;
        CheckResult pinReading;
        TextBlock environmentExitWhen;
        Func<CancellationToken, bool, CheckResult> resolveFakeIp;
        readonly Stopwatch fakeIpClock = Stopwatch.StartNew();
        DispatcherTimer statusTick;
        TimeSpan nextAutomaticFakeIp = TimeSpan.Zero;
        CancellationTokenSource pendingFakeIp;
        long fakeIpGeneration = -1;
        CheckResult fakeIpResult;
        bool fakeIpSuperseded;
        string ioIssue, lastIconState, lastWindowIconState;
        WinForms.ToolStripMenuItem autoItem, petItem;
        readonly bool membershipManaged;
        readonly bool membershipPreview;
        bool membershipAllowed, membershipChecked;
        bool runtimeStarted;
        bool? temporaryCompact;
        MembershipPage membershipPage;
        Func<bool> checkMembership;
        bool explainedTray;
        readonly object networkLock = new object();
        long networkGeneration, lastScanNetworkGeneration;
        long lastNetworkChangeGeneration, displayedNetworkChange;
        long lastNetworkChangeTicks;
        bool watchingAddresses, watchingAvailability, networkWatchStopped;

        CancellationTokenSource pendingOneClick;
        long oneClickGeneration;
        bool activatingOneClickScope;
        string overviewRetryFeedback;
        bool addressesMasked;
        Grid overviewDashboard;
        TextBlock overviewDnsInterface;
        Action<GuardSnapshot> refreshOverview;
        /// <summary>
        /// "all" plus four states; the overview skips "all", so it shows exactly four count links.
        /// </summary>
        readonly string[] pageFilterValues = { "all", "bad", "warn", "ok", "unknown" };
        readonly HashSet<string> expandedChecks = new HashSet<string>(StringComparer.Ordinal);
        int eventPageSize = 6;
        TextBlock activeEnvironmentMessage;
        TextBlock activeSettingsMessage;
        CheckBox autoSetting;
        CheckBox petSetting;
        CheckBox gatewaySetting;

        /// <summary>
        /// On page 0, when the dashboard is already attached to body, the children are kept so the
        /// dashboard and its rows, scroll offset and expanded state survive a refresh. Any other
        /// page, or a detached dashboard, clears body.
        /// </summary>
        void ResetPageBody()
        {
            if (page == 0 && overviewDashboard != null && overviewDashboard.Parent == body) return;
            body.Children.Clear();
        }

        FrameworkElement ChecklistRow(CheckResult check)
        {
            return new ChecklistRowView(this, check);
        }

        void BuildOverviewChecklist()
        {
            overviewChecklist = Stack();
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var all = ButtonOf("查看全部", () => QuickAction("checks"));
            all.Padding = new Thickness(5, 3, 5, 3);
            all.BorderThickness = new Thickness(0);
            Paint(all, Control.BackgroundProperty, "Paper");
            Paint(all, Control.ForegroundProperty, "Accent");
            DockPanel.SetDock(all, Dock.Right);
            header.Children.Add(all);
            var title = Label("检查项", 14, "Muted", true);
            title.Margin = new Thickness(0, 0, 8, 0);
            title.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(title, Dock.Left);
            header.Children.Add(title);
            overviewTotals = Label("", 12, "Muted");
            overviewTotals.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAutomationId(overviewTotals, "overview-checks-counts");
            // While this loop runs, overviewCounts.Count is 0 only on the first pass, so the " · "
            // separator goes before every link except the first.
            foreach (var filter in pageFilterValues.Where(value => value != "all"))
            {
                if (overviewCounts.Count > 0) overviewTotals.Inlines.Add(new Run(" · "));
                var count = new Run();
                var link = new Hyperlink(count) { TextDecorations = null };
                link.SetResourceReference(TextElement.ForegroundProperty, "Muted");
                link.ToolTip = "查看" + StateLabel(filter) + "的检查项";
                // The filter is set before navigating so the checks page opens already filtered.
                // Each lambda captures its own foreach variable, so every link keeps its own
                // state.
                link.Click += (sender, e) => { checkFilter = filter; Navigate(1); };
                overviewCounts.Add(filter, count);
                overviewTotals.Inlines.Add(link);
            }
            header.Children.Add(overviewTotals);
            overviewChecklist.Children.Add(header);

            overviewRows = Stack();
            overviewCheckScroll = new ScrollViewer
            {
                Content = overviewRows,
                MaxHeight = 224,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            // Keyed by type, this style applies only to scroll bars inside this viewer, not to the
            // page-level scroll.
            overviewCheckScroll.Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)] = FindResource("ChecklistScrollBar");
            AutomationProperties.SetAutomationId(overviewCheckScroll, "overview-checks-scroll");
            AutomationProperties.SetName(overviewCheckScroll, "检查项列表");
            // Hands the wheel to the outer page scroll once the inner list is at an edge. For
            // example, at offset 0 with Delta +120, fits is true, the event is marked handled and
            // re-raised on scroll, so the page moves instead of the wheel being swallowed. Delta 0
            // is never forwarded.
            overviewCheckScroll.PreviewMouseWheel += (sender, e) =>
            {
                var fits = e.Delta > 0 ? overviewCheckScroll.VerticalOffset <= 0
                    : overviewCheckScroll.VerticalOffset >= overviewCheckScroll.ScrollableHeight;
                if (!fits || e.Delta == 0) return;
                e.Handled = true;
                scroll.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = MouseWheelEvent });
            };
            var rowsCard = Card(overviewCheckScroll);
            rowsCard.Padding = new Thickness(1);
            overviewChecklist.Children.Add(rowsCard);
        }

        /// <summary>
        /// Reconciles children by position: a row view whose CheckId matches the row at that index
        /// is updated in place, keeping its expansion. Otherwise the child at that index is
        /// replaced, and trailing extras are cut off. Example: children [a,b,c] with rows [a,c]: a
        /// is updated, b is replaced by a new c, and the old c at index 2 is removed.
        /// </summary>
        void UpdateChecklistRows(Panel panel, IList<CheckResult> rows)
        {
            for (var i = 0; i < rows.Count; i++)
            {
                if (i < panel.Children.Count && panel.Children[i] is ChecklistRowView row
                    && row.CheckId == rows[i].Id)
                    row.Update(rows[i]);
                else
                {
                    if (i < panel.Children.Count) panel.Children.RemoveAt(i);
                    panel.Children.Insert(i, ChecklistRow(rows[i]));
                }
            }
            if (panel.Children.Count > rows.Count)
                panel.Children.RemoveRange(rows.Count, panel.Children.Count - rows.Count);
        }

        internal void UpdateTrayChecks(StackPanel panel)
        {
            // The tray takes the first three rows in CurrentChecklist order, with no severity
            // sort, and reuses the same reconciliation.
            UpdateChecklistRows(panel, CurrentChecklist().Take(3).ToList());
        }

        void ShowOverviewChecklist()
        {
            if (overviewChecklist == null) BuildOverviewChecklist();
            IList<CheckResult> displayedChecks = CurrentChecklist();
            if (overviewDnsInterface != null)
            {
                // First throws when no row has this id, so this step expects CurrentChecklist to
                // contain a dns_servers entry.
                var dns = displayedChecks.First(row => row.Id == "dns_servers");
                // Fallback chain: the interface summary if present, else the observed value, else
                // a message for awaiting retest, a resolution in progress, public probing turned
                // off, or still waiting for a record.
                var dnsInterface = dns.DnsInterfaceSummary
                    ?? (dns.ObservedAt != null ? dns.Value
                        : dns.UnknownReason == "待复测" ? "网络已切换，等待复测"
                            : pendingFakeIp != null ? "正在观测本次解析"
                            : !options.PublicIp ? "公网巡检已关闭" : "等待当前网络的解析记录");
                overviewDnsInterface.Text = "DNS 应答网卡\u3000" + MaskAddress(dnsInterface);
                AutomationProperties.SetName(overviewDnsInterface, overviewDnsInterface.Text);
                // Only warn and bad take their state colour; every other state, including ok and
                // unknown, stays muted.
                Paint(overviewDnsInterface, TextBlock.ForegroundProperty,
                    dns.State == "warn" || dns.State == "bad" ? StateColor(dns.State) : "Muted");
            }
            // Counts are recomputed over the displayed checks on each call; for example, two rows
            // in state "bad" set that Run to the bad label, a space and "2".
            foreach (var item in overviewCounts)
                item.Value.Text = StateLabel(item.Key) + " "
                    + displayedChecks.Count(r => r.State == item.Key);
            AutomationProperties.SetName(overviewTotals, string.Join(" · ", overviewCounts.Values.Select(run => run.Text)));
            // The offset is captured before the rows change and restored afterwards, so replacing
            // rows does not reset the viewer to the top.
            var offset = overviewCheckScroll.VerticalOffset;
            var existing = overviewRows.Children.OfType<ChecklistRowView>().ToList();
            // While the user has scrolled, has focus in the list or has a row expanded, the
            // current on-screen order is kept so rows do not jump under them. This needs the same
            // number of rows, and every on-screen id must still be present.
            var cachedOrder = offset > 0 || overviewRows.IsKeyboardFocusWithin
                || existing.Any(row => row.IsExpanded);
            if (cachedOrder && existing.Count == displayedChecks.Count)
            {
                var byId = displayedChecks.ToDictionary(row => row.Id);
                // If any on-screen id has disappeared, displayedChecks keeps CurrentChecklist's
                // order unsorted for this pass.
                if (existing.All(row => byId.ContainsKey(row.CheckId)))
                    displayedChecks = existing.Select(row => byId[row.CheckId]).ToList();
            }
            else
                displayedChecks = displayedChecks.OrderBy(row =>
                    row.State == "bad" ? 0 : row.State == "warn" ? 1 : 2).ToList();
            UpdateChecklistRows(overviewRows, displayedChecks);
            if (offset > 0) overviewCheckScroll.ScrollToVerticalOffset(offset);
        }

        /// <summary>
        /// Returns null unless the process is still running in the given session and has a visible
        /// main window owned by that same pid. Its main module path must also pass
        /// Diagnostics.IsDesktopPath. The listed exceptions, which arise when inspecting exited or
        /// inaccessible processes, also yield null, so a single bad process never aborts a scan.
        /// </summary>
        static GallebexWindow ReadGallebexWindow(Process process, int session)
        {
            try
            {
                if (process.HasExited || process.SessionId != session) return null;
                var window = process.MainWindowHandle;
                uint owner;
                // A zero return means the owner lookup failed; comparing owner with the pid also
                // rejects a handle that no longer belongs to this process.
                if (window == IntPtr.Zero || !IsWindowVisible(window)
                    || GetWindowThreadProcessId(window, out owner) == 0 || owner != process.Id) return null;
                var path = process.MainModule?.FileName;
                if (!Diagnostics.IsDesktopPath(path)) return null;
                // The UTC start ticks together with the pid identify this process instance, so a
                // later process that reuses the pid will not match.
                return new GallebexWindow
                {
                    Pid = process.Id,
                    StartTicks = process.StartTime.ToUniversalTime().Ticks,
                    Window = window,
                    Path = path
                };
            }
            catch (Win32Exception) { return null; }
            catch (InvalidOperationException) { return null; }
            catch (NotSupportedException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (SecurityException) { return null; }
        }

        static List<GallebexWindow> Candidates(out int session)
        {
            // Only windows in the same session as this program are considered.
            using (var current = Process.GetCurrentProcess()) session = current.SessionId;
            var found = new List<GallebexWindow>();
            foreach (var process in Process.GetProcessesByName("Gallebex"))
            {
                // Each Process is disposed right after reading; the returned GallebexWindow holds
                // only plain values, so none of the handles outlive the loop.
                using (process)
                {
                    var window = ReadGallebexWindow(process, session);
                    if (window != null) found.Add(window);
                }
            }
            return found;
        }

        /// <summary>
        /// Automatic path with no confirmation: it asks every candidate to close and logs a bad
        /// event with the found and sent counts. It does nothing when CanUseGuard is false, and it
        /// logs a warn event if enumeration throws Win32Exception.
        /// </summary>
        void ApplyAutomaticClose()
        {
            if (!CanUseGuard) return;
            var closed = 0;
            try
            {
                var candidates = Candidates(out var session);
                foreach (var candidate in candidates)
                    if (RequestGallebexClose(candidate, session)) closed++;
                AddEvent("bad", "出口复核不一致 · 自动处置",
                    string.Format("识别到 {0} 个可见 Gallebex 桌面窗口，已发送 {1} 个普通关闭请求。", candidates.Count, closed));
            }
            catch (Win32Exception)
            {
                AddEvent("warn", "自动处置未完成", "Windows 未能列出可关闭的窗口。");
            }
        }

        /// <summary>
        /// Interactive path: lists the candidates and leaves the decision to ConfirmGallebexClose;
        /// an enumeration failure is reported on the settings form instead.
        /// </summary>
        void OfferCloseGallebex()
        {
            if (!CanUseGuard) return;
            try
            {
                var candidates = Candidates(out var session);
                ConfirmGallebexClose(candidates, session);
            }
            catch (Win32Exception)
            {
                SetFormMessage(activeSettingsMessage, "Windows 未能列出桌面窗口，请稍后重试。", true);
            }
        }

        void ConfirmGallebexClose(List<GallebexWindow> candidates, int session)
        {
            if (candidates.Count == 0)
            {
                SetFormMessage(activeSettingsMessage, "当前会话中未找到可识别的 Gallebex 桌面主窗口。", false);
                return;
            }
            var prompt = "准备向 " + candidates.Count + " 个 Gallebex 桌面主窗口发送关闭请求。\n\n正在进行的对话可能中断。请先保存工作，再选择确定。";
            // Cancel is the default result, so pressing Enter or dismissing the box sends nothing.
            var answer = MessageBox.Show(this, prompt, "关闭 Gallebex 桌面版？",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
            // CanUseGuard is checked again because guard state may change while the modal dialog
            // is open.
            if (answer != MessageBoxResult.OK || !CanUseGuard) return;
            var sent = 0;
            foreach (var candidate in candidates)
                if (RequestGallebexClose(candidate, session)) sent++;
            // Skipped counts windows that changed, vanished or failed to post; for example, three
            // candidates with two sent gives one skipped, a warn event and a message flagged as a
            // warning.
            var skipped = candidates.Count - sent;
            var text = "已发送 " + sent + " 个关闭请求，跳过 " + skipped + " 个窗口。";
            if (sent > 0) text += "请在 Gallebex 中处理可能出现的保存提示。";
            AddEvent(skipped > 0 ? "warn" : "info", "请求关闭 Gallebex 桌面窗口", text);
            RefreshStatus();
            SetFormMessage(activeSettingsMessage, text, skipped > 0);
        }

        /// <summary>
        /// Reopens the process by pid, re-reads its window and requires pid, start ticks, handle
        /// and path (compared case-insensitively) to match the listed candidate. It then posts a
        /// close message without waiting and returns the post result. GetProcessById throws
        /// ArgumentException when the pid no longer runs, which maps to false.
        /// </summary>
        static bool RequestGallebexClose(GallebexWindow candidate, int session)
        {
            try
            {
                using (var process = Process.GetProcessById(candidate.Pid))
                {
                    var current = ReadGallebexWindow(process, session);
                    if (current == null || current.Pid != candidate.Pid || current.StartTicks != candidate.StartTicks
                        || current.Window != candidate.Window
                        || !string.Equals(current.Path, candidate.Path, StringComparison.OrdinalIgnoreCase))
                        return false;
                    return PostWindowMessage(current.Window, WmClose, IntPtr.Zero, IntPtr.Zero);
                }
            }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
            catch (Win32Exception) { return false; }
        }

        /// <summary>
        /// A missing key gives an empty entry. DoNotExpandEnvironmentNames returns the stored text
        /// as written, and Kind is set only when a value exists.
        /// </summary>
        static LoginEntry ReadLoginEntry()
        {
            var entry = new LoginEntry();
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                if (key == null) return entry;
                entry.Value = key.GetValue(RunName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (entry.Value != null) entry.Kind = key.GetValueKind(RunName);
            }
            return entry;
        }

        static string StartupCommand()
        {
            // The executable path is quoted so that spaces in it do not split the command; --tray
            // is appended as a separate argument.
            return "\"" + System.Reflection.Assembly.GetExecutingAssembly().Location + "\" --tray";
        }

        static void SetLoginStart(bool enabled)
        {
            // CreateSubKey opens the key or creates it; DeleteValue with false does not throw when
            // the value is already absent.
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (enabled) key.SetValue(RunName, StartupCommand(), RegistryValueKind.String);
                else key.DeleteValue(RunName, false);
            }
        }

        void EnableNetworkChecks()
        {
            // Asks for consent before turning probes on; Cancel is the default. On OK it changes
            // options.Copy() rather than options itself, so the live options change only through
            // SaveOptions.
            var answer = MessageBox.Show(this,
                "启用后，每轮会探测 Gallebex、Anthropic 和 Cloudflare 的公开诊断页，以及 ipify 的 IPv6 端点。各服务会看到请求的来源 IP。"
                + LocalProbeNotice + "\n\n可随时在「环境配置」中关闭。现在启用吗？",
                "启用联网巡检", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);
            if (answer != MessageBoxResult.OK) return;
            var next = options.Copy();
            next.PublicIp = true;
            SaveOptions(next, "已启用四条联网出口探测", false);
        }
    }
}
