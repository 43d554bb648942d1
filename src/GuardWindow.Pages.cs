/*
 * Builds the dashboard's overview cards, the checks list with its state filters, and the shared
 * form helpers used by the configuration pages. Each overview builder creates its controls once
 * and then adds a closure to the refreshOverview delegate. Each closure captures that card's own
 * controls, so one invocation with a view object repaints every subscribed card in the order they
 * were built. The checks page instead rebuilds the whole body through RenderPage whenever the
 * filter changes, reading checkFilter and CurrentChecklist each time. The form helpers only create
 * and style controls; saving and validation happen in the callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GuardDesk
{
    internal sealed partial class GuardWindow : Window, IMembershipGuard, IDisposable
    {
        /// <summary>
        /// Builds the overview heading with an empty headline and summary that are filled only by
        /// the refresh handler below, so nothing meaningful shows until refreshOverview is first
        /// invoked.
        /// </summary>
        private FrameworkElement BuildOverviewHeader()
        {
            StackPanel stack = Stack();
            stack.Children.Add(Label("概览", 12, "Subtle"));
            Gap(stack, 5);
            TextBlock headline = Label("", 22, "Ink", true);
            headline.FontWeight = FontWeights.Bold;
            AutomationProperties.SetAutomationId(headline, "overview-verdict");
            stack.Children.Add(headline);
            Gap(stack, 4);
            TextBlock summary = Label("", 13, "Muted");

            WrapPanel actions = new WrapPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
            actions.Children.Add(ModeButton("本地模式", false));
            actions.Children.Add(ModeButton("软路由模式", true));
            actions.Children.Add(DashboardScanButton());
            // The mask button's icon and tooltip are set per refresh from view.Masked, so clicking
            // it only needs to toggle the mask and trigger a refresh to swap the glyph and label.
            Button mask = ButtonOf("", ToggleAddressMask);
            mask.Margin = new Thickness(6, 0, 0, 0);
            mask.Padding = new Thickness(6);
            mask.BorderThickness = new Thickness(0);
            mask.Background = Brushes.Transparent;
            mask.VerticalAlignment = VerticalAlignment.Center;
            TextBlock eye = Label("", 16, "Muted");
            eye.FontFamily = new FontFamily("Segoe MDL2 Assets");
            mask.Content = eye;
            actions.Children.Add(mask);
            // AdaptivePair receives the summary and the action buttons together with a 555 width
            // argument and an 8 spacing argument, and its result is added to the stack in their
            // place.
            stack.Children.Add(AdaptivePair(summary, actions, GridLength.Auto, 555, 8));

            refreshOverview += view =>
            {
                string country = CountryName(view.Country);
                string title = view.Headline;
                // The headline is rewritten only when a country name resolves, the IP comparison
                // passed and patrol is running; otherwise view.Headline is shown unchanged. For
                // example, State "warn" with country X becomes "出口在X，" followed by the original
                // headline, while State "bad" keeps the raw headline.
                if (country.Length > 0 && view.ComparisonState == "ok" && !view.Paused)
                {
                    if (view.State == "ok") title = "出口在" + country + "，与预期一致";
                    else if (view.State == "unknown") title = "出口在" + country + "，部分项目待确认";
                    else if (view.State == "warn") title = "出口在" + country + "，" + view.Headline;
                }
                headline.Text = title;
                List<string> parts = new List<string>();
                // Check counts are only shown when a scan exists and the network does not need a
                // rescan, so stale results from a previous network are not summarised; "warn" and
                // "bad" are counted together as items needing action.
                if (lastScan.HasValue && !NetworkNeedsScan)
                {
                    IList<CheckResult> checks = CurrentChecklist();
                    parts.Add(checks.Count(r => r.State == "ok") + " 项通过");
                    int warnings = checks.Count(r => r.State == "warn" || r.State == "bad");
                    if (warnings > 0) parts.Add(warnings + " 项需处理");
                    int unknown = checks.Count(r => r.State == "unknown");
                    if (unknown > 0) parts.Add(unknown + " 项待确认");
                }
                // The last-scan and interval parts are always appended, so the summary is never
                // empty even before any scan has run.
                parts.Add(lastScan.HasValue ? "上次巡检 " + RecentScanTime() : "尚无巡检记录");
                parts.Add(view.Paused ? "自动巡检已暂停" : "每 " + options.Interval + " 秒自动检查");
                summary.Text = string.Join(" · ", parts);
                // Both the icon glyph and the accessible name follow view.Masked, keeping the
                // visual and screen-reader states in step.
                eye.Text = view.Masked ? "\uE7B3" : "\uE890";
                string label = view.Masked ? "显示 IP" : "遮罩 IP";
                mask.ToolTip = label;
                AutomationProperties.SetName(mask, label);
            };
            return stack;
        }

        /// <summary>
        /// Builds the score card: a large number, a thin progress bar made of two star-sized grid
        /// columns, a state dot, the time of the last scan and an explanation line, all updated
        /// from the view on each refresh.
        /// </summary>
        private Border BuildScoreCard()
        {
            Grid line = new Grid();
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(77) });
            line.ColumnDefinitions.Add(new ColumnDefinition());
            StackPanel score = Stack();
            TextBlock number = Label("—", 34, "Good", true);
            number.FontWeight = FontWeights.Bold;
            score.Children.Add(number);
            score.Children.Add(Label("安全分", 12, "Subtle"));
            score.VerticalAlignment = VerticalAlignment.Center;
            // The tooltip documents how the rate is meant to be computed, but this card only
            // displays view.Rate as given and never calculates it.
            score.ToolTip = "通过项占计分项的百分比，向下取整。信息与不适用项、两个客户端、代理安装与 TUN 生效不计分。待确认项也影响分数。";
            Place(line, score, 0, 0);

            StackPanel text = Stack();
            text.VerticalAlignment = VerticalAlignment.Center;
            DockPanel title = new DockPanel();
            TextBlock when = Label("", 11, "Subtle", false);
            DockPanel.SetDock(when, Dock.Right);
            title.Children.Add(when);
            Ellipse dot = new Ellipse { Width = 7, Height = 7, Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(dot, Dock.Left);
            title.Children.Add(dot);
            TextBlock headline = Label("", 14, "Ink", true);
            title.Children.Add(headline);
            text.Children.Add(title);
            Gap(text, 8);
            // The track is a two-column grid whose star widths are set per refresh, so the bar in
            // column 0 grows with the score without any explicit pixel maths; trackBack spans both
            // columns as the background.
            Grid track = new Grid { Height = 4 };
            ColumnDefinition filled = new ColumnDefinition();
            ColumnDefinition empty = new ColumnDefinition();
            track.ColumnDefinitions.Add(filled);
            track.ColumnDefinitions.Add(empty);
            Border trackBack = new Border { CornerRadius = new CornerRadius(2) };
            Paint(trackBack, Border.BackgroundProperty, "Track");
            Grid.SetColumnSpan(trackBack, 2);
            track.Children.Add(trackBack);
            Border bar = new Border { CornerRadius = new CornerRadius(2) };
            Place(track, bar, 0, 0);
            text.Children.Add(track);
            Gap(text, 7);
            TextBlock explanation = Label("", 12, "Muted");
            text.Children.Add(explanation);
            Border divider = new Border { Child = text, Padding = new Thickness(16, 0, 0, 0), BorderThickness = new Thickness(1, 0, 0, 0) };
            Paint(divider, Border.BorderBrushProperty, "Line");
            Place(line, divider, 1, 0);
            Border card = Card(line);
            card.Padding = new Thickness(16, 11, 16, 11);
            card.MinHeight = 88;
            AutomationProperties.SetAutomationId(card, "overview-score");

            refreshOverview += view =>
            {
                int rate;
                // view.Rate is a string; if it does not parse as an integer (for example the
                // initial "—"), the number stays muted and the bar is drawn empty.
                bool available = int.TryParse(view.Rate, out rate);
                string colour = "Muted";
                if (available && view.State == "bad") colour = "Danger";
                else if (available && (view.State == "ok" || view.State == "warn")) colour = "Good";
                number.Text = view.Rate;
                Paint(number, TextBlock.ForegroundProperty, colour);
                Paint(bar, Border.BackgroundProperty, colour);
                Paint(dot, Shape.FillProperty, StateColor(view.State));
                // With a rate of 83 the columns become 83* and 17*, so the filled part takes 83
                // percent of the track; when the rate is unavailable the split is 0* and 100*.
                filled.Width = new GridLength(available ? rate : 0, GridUnitType.Star);
                empty.Width = new GridLength(available ? 100 - rate : 100, GridUnitType.Star);
                when.Text = lastScan.HasValue ? RecentScanTime() : "";
                // For a passing state a fixed sentence replaces the view headline; the detail text
                // always goes through MaskAddress so addresses follow the current mask setting.
                headline.Text = view.State == "ok" ? "本轮出口符合预期" : view.Headline;
                explanation.Text = MaskAddress(view.Detail);
            };
            return card;
        }

        /// <summary>
        /// Builds the egress comparison card, showing the assigned address beside the measured one
        /// with the country flag and a badge that summarises both the IP and country comparisons.
        /// </summary>
        private Border BuildExitCard()
        {
            StackPanel stack = Stack();
            DockPanel head = new DockPanel();
            TextBlock badgeText = Label("", 12, "Good", true);
            Border badge = new Border { Child = badgeText, CornerRadius = new CornerRadius(12), Padding = new Thickness(9, 2, 9, 2) };
            DockPanel.SetDock(badge, Dock.Right);
            head.Children.Add(badge);
            head.Children.Add(Label("出口对照", 15, "Muted", true));
            stack.Children.Add(head);
            Gap(stack, 8);

            Grid columns = new Grid();
            columns.ColumnDefinitions.Add(new ColumnDefinition());
            columns.ColumnDefinitions.Add(new ColumnDefinition());
            StackPanel expected = Stack();
            expected.Margin = new Thickness(0, 0, 12, 0);
            expected.Children.Add(Label("分配给这台机器", 12, "Subtle"));
            TextBlock assigned = Label("", 19, "Ink", true);
            // NoWrap with an ellipsis keeps long addresses on one line; the tooltip set during
            // refresh carries the full text.
            assigned.TextWrapping = TextWrapping.NoWrap;
            assigned.TextTrimming = TextTrimming.CharacterEllipsis;
            expected.Children.Add(assigned);
            TextBlock ipStatus = Label("", 11, "Subtle");
            Gap(expected, 3);
            expected.Children.Add(ipStatus);
            Place(columns, expected, 0, 0);

            StackPanel actual = Stack();
            actual.Children.Add(Label("当前实际出口", 12, "Subtle"));
            TextBlock measured = Label("", 19, "Ink", true);
            measured.TextWrapping = TextWrapping.NoWrap;
            measured.TextTrimming = TextTrimming.CharacterEllipsis;
            actual.Children.Add(measured);
            Gap(actual, 4);
            DockPanel country = new DockPanel();
            Image flag = new Image { Width = 20, Height = 14, Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center, Stretch = System.Windows.Media.Stretch.Uniform };
            DockPanel.SetDock(flag, Dock.Left);
            country.Children.Add(flag);
            TextBlock countryName = Label("", 12, "Muted");
            country.Children.Add(countryName);
            actual.Children.Add(country);
            Border divider = new Border { Child = actual, Padding = new Thickness(16, 0, 0, 0), BorderThickness = new Thickness(1, 0, 0, 0) };
            Paint(divider, Border.BorderBrushProperty, "Line");
            Place(columns, divider, 1, 0);
            stack.Children.Add(columns);
            Gap(stack, 7);
            // The DNS and interface line is stored in a field rather than captured by a closure,
            // and this card's refresh handler never writes to it.
            overviewDnsInterface = Label("", 12, "Muted");
            overviewDnsInterface.TextWrapping = TextWrapping.Wrap;
            AutomationProperties.SetAutomationId(overviewDnsInterface, "overview-dns-interface");
            stack.Children.Add(overviewDnsInterface);

            Border card = Card(stack);
            card.Padding = new Thickness(16, 10, 16, 12);
            card.MinHeight = 121;
            AutomationProperties.SetAutomationId(card, "overview-egress");
            refreshOverview += view =>
            {
                // The badge reads "一致" only when both the IP and country comparisons are "ok", and
                // "不符" when either is "bad"; any other mix, such as one "ok" and one "unknown",
                // shows the neutral pending label.
                bool ok = view.ComparisonState == "ok" && view.CountryComparisonState == "ok";
                bool bad = view.ComparisonState == "bad" || view.CountryComparisonState == "bad";
                string colour = bad ? "Danger" : ok ? "Good" : "Muted";
                badgeText.Text = ok ? "● 一致" : bad ? "● 不符" : "待确认";
                Paint(badgeText, TextBlock.ForegroundProperty, colour);
                Paint(badge, Border.BackgroundProperty, ok ? "GoodSoft" : bad ? "DangerSurface" : "Track");
                badge.ToolTip = view.Comparison + " · " + view.CountryComparison;
                assigned.Text = view.Expected;
                assigned.ToolTip = view.Expected;
                measured.Text = view.Actual;
                measured.ToolTip = view.Actual;
                ipStatus.Text = view.Comparison;
                Paint(ipStatus, TextBlock.ForegroundProperty, view.ComparisonState == "bad" ? "Danger" : "Subtle");
                CountryFlag.SetSource(flag, view.Country);
                string localized = CountryName(view.Country);
                // When the country code resolves to a name the line reads like "Name (CODE)", with
                // the country comparison appended unless both checks passed; when it does not
                // resolve, the comparison text alone is shown.
                countryName.Text = localized.Length > 0 ? localized + " (" + view.Country + ")" : view.CountryComparison;
                if (localized.Length > 0 && !ok) countryName.Text += " · " + view.CountryComparison;
                countryName.ToolTip = view.CountryComparison;
            };
            return card;
        }

        /// <summary>
        /// Builds a card offering to retry the egress measurement, shown only while the public
        /// setup is pending, public IP checks are off and auto-close on mismatch is off.
        /// </summary>
        private Border BuildPendingPublicSetup()
        {
            StackPanel stack = Stack();
            TextBlock title = Label("", 14, "Ink", true);
            stack.Children.Add(title);
            TextBlock detail = Description("");
            stack.Children.Add(detail);
            Button retry = ButtonOf("重试出口并启用", async () =>
            {
                // Passing true to ConfigureCurrentEnvironment is what distinguishes this retry
                // path; the card itself only reacts to the options and feedback fields on the next
                // refresh.
                await ConfigureCurrentEnvironment(true);
            });
            AutomationProperties.SetAutomationId(retry, "overview-retry-public");
            retry.Margin = new Thickness(0, 6, 0, 0);
            retry.HorizontalAlignment = HorizontalAlignment.Left;
            stack.Children.Add(retry);
            Border card = Card(stack);
            card.Margin = new Thickness(0, 12, 0, 0);
            refreshOverview += _ =>
            {
                card.Visibility = options.PublicSetupPending && !options.PublicIp && !options.AutoCloseOnMismatch ? Visibility.Visible : Visibility.Collapsed;
                // The title changes when both ExpectedUtc and LanguagePrefix are set, telling the
                // user the local configuration was kept even though public checks are not yet
                // enabled.
                title.Text = string.IsNullOrEmpty(options.ExpectedUtc) || string.IsNullOrEmpty(options.LanguagePrefix) ? "公网巡检尚未启用" : "本机配置已保存，公网巡检尚未启用";
                detail.Text = string.IsNullOrEmpty(overviewRetryFeedback) ? "上次配置未测得默认出口。重试会向 Cloudflare 测量当前网络；验证通过后启用公网检查。" : MaskAddress(overviewRetryFeedback);
                // The retry button stays disabled while pendingOneClick is non-null, preventing a
                // second configuration run from starting on top of one already in progress.
                retry.IsEnabled = pendingOneClick == null;
            };
            return card;
        }

        /// <summary>
        /// Builds the patrol card with pause or resume, a scan button, timing text and links whose
        /// visibility depends on the public IP option and the current view state.
        /// </summary>
        private Border BuildPatrolCard()
        {
            StackPanel stack = Stack();
            DockPanel head = new DockPanel();
            Button pause = DashboardLink("暂停巡检", () => QuickAction("pause"));
            pause.FontSize = 11;
            DockPanel.SetDock(pause, Dock.Right);
            head.Children.Add(pause);
            head.Children.Add(Label("自动巡检", 14, "Muted", true));
            stack.Children.Add(head);
            Gap(stack, 7);
            TextBlock description = Label("", 12, "Subtle");
            description.LineHeight = 18;
            stack.Children.Add(description);
            Gap(stack, 11);
            Button scan = DashboardScanButton();
            scan.HorizontalAlignment = HorizontalAlignment.Stretch;
            stack.Children.Add(scan);
            Gap(stack, 6);
            TextBlock timing = Label("", 12, "Subtle");
            stack.Children.Add(timing);
            Button setup = DashboardLink("环境配置", () =>
            {
                // If public IP checks are off the link enables them directly; otherwise it
                // navigates to page index 2.
                if (!options.PublicIp) { EnableNetworkChecks(); return; }
                Navigate(2);
            });
            setup.Margin = new Thickness(0, 5, 0, 0);
            stack.Children.Add(setup);
            Button close = DashboardLink("关闭 Gallebex…", () => QuickAction("close"));
            stack.Children.Add(close);
            Border card = Card(stack);
            card.Padding = new Thickness(14, 12, 14, 12);
            refreshOverview += view =>
            {
                pause.Content = view.Paused ? "继续巡检" : "暂停巡检";
                description.Text = view.Paused ? "自动巡检已暂停，继续后会重新读取当前网络。" : options.Notify ? "定时检查出口、代理与客户端，发现异常时提醒。" : "定时检查出口、代理与客户端。桌面通知已关闭。";
                timing.Text = lastScan.HasValue ? "上次巡检 " + RecentScanTime() + " · 每 " + options.Interval + " 秒一次" : "巡检间隔 · " + options.Interval + " 秒";
                // The setup link appears when public checks are off or the measured egress reads
                // "未取得", and its caption distinguishes enabling from configuring.
                setup.Visibility = !options.PublicIp || view.Actual == "未取得" ? Visibility.Visible : Visibility.Collapsed;
                setup.Content = !options.PublicIp ? "启用联网巡检…" : "配置联网巡检";
                // The close link is offered only when the overall state is "bad".
                close.Visibility = view.State == "bad" ? Visibility.Visible : Visibility.Collapsed;
            };
            return card;
        }

        /// <summary>
        /// Builds the recent events card, listing up to three events in the order the events
        /// collection holds them.
        /// </summary>
        private Border BuildRecentEvents()
        {
            StackPanel stack = Stack();
            DockPanel head = new DockPanel();
            Button all = DashboardLink("全部事件", () => QuickAction("events"));
            all.FontSize = 11;
            DockPanel.SetDock(all, Dock.Right);
            head.Children.Add(all);
            head.Children.Add(Label("最近事件", 14, "Muted", true));
            stack.Children.Add(head);
            StackPanel list = Stack();
            stack.Children.Add(list);
            refreshOverview += _ =>
            {
                // The list is cleared first because the handler runs on every refresh; without it
                // each refresh would append duplicate rows.
                list.Children.Clear();
                if (events.Count == 0)
                {
                    Gap(list, 7);
                    // The empty placeholder is added without returning, but the loop below adds
                    // nothing when events is empty, so only the placeholder appears.
                    list.Children.Add(Label("尚无巡检或处置记录。", 12, "Subtle"));
                }
                foreach (GuardEvent item in events.Take(3))
                {
                    Gap(list, 7);
                    list.Children.Add(Label(item.Title + " · " + item.Time.ToString("HH:mm"), 13, "Ink", true));
                    list.Children.Add(Label(MaskAddress(item.Detail), 12, "Subtle"));
                }
            };
            Border card = Card(stack);
            card.Padding = new Thickness(14, 12, 14, 12);
            return card;
        }

        /// <summary>
        /// Adds one button per value in pageFilterValues, each labelled with how many checks match
        /// it, and appends the row to the page body.
        /// </summary>
        private void AddCheckFilters(IList<CheckResult> checks)
        {
            WrapPanel filters = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            foreach (string value in pageFilterValues)
            {
                // The loop value is copied into a local so each button's click handler keeps its
                // own filter string.
                string filter = value;
                string caption = filter == "all" ? "全部" : StateLabel(filter);
                // "all" counts every check; any other filter counts checks whose State equals it
                // exactly, so a value with no matches shows 0.
                int count = filter == "all" ? checks.Count : checks.Count(item => item.State == filter);
                Button button = ButtonOf(caption + " " + count, () =>
                {
                    // Clicking stores the filter, rebuilds the page from scratch and scrolls to
                    // the top, so the new list is not shown at the old scroll offset.
                    checkFilter = filter;
                    RenderPage();
                    scroll.ScrollToHome();
                }, filter == checkFilter);
                button.Margin = new Thickness(0, 0, 6, 6);
                AutomationProperties.SetName(button, caption);
                if (filter == checkFilter)
                    AutomationProperties.SetHelpText(button, "当前筛选条件");
                filters.Children.Add(button);
            }
            body.Children.Add(filters);
        }

        /// <summary>
        /// Builds a result card with the title and a state badge side by side; detail and time rows
        /// are added only when non-empty, each preceded by a 5-unit gap.
        /// </summary>
        private Border ResultCard(string title, string state, string detail, string time)
        {
            StackPanel stack = Stack();
            Grid head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition());
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock text = Label(title, 15, "Ink", true);
            text.TextWrapping = TextWrapping.Wrap;
            text.Margin = new Thickness(0, 0, 10, 0);
            head.Children.Add(text);
            TextBlock badge = Label(StateLabel(state), 12, StateColor(state), true);
            badge.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(badge, 1);
            head.Children.Add(badge);
            stack.Children.Add(head);
            if (!string.IsNullOrEmpty(detail)) { Gap(stack, 5); stack.Children.Add(Description(detail)); }
            if (!string.IsNullOrEmpty(time)) { Gap(stack, 5); stack.Children.Add(Label(time, 12, "Muted")); }
            return Card(stack);
        }

        private TextBlock Description(string text)
        {
            TextBlock description = Label(text, 13, "Muted");
            description.TextWrapping = TextWrapping.Wrap;
            return description;
        }

        /// <summary>
        /// Renders the checks list: an optional resume button, the filter row, then one card per
        /// group holding only the checks that match checkFilter.
        /// </summary>
        private void ChecksPage()
        {
            // When automatic patrol is off a resume button is placed above everything else.
            if (!options.Automatic)
            {
                body.Children.Add(ButtonOf("巡检已暂停 · 继续巡检", ResumeGuard, true));
                Gap(body, 8);
            }
            IList<CheckResult> checks = CurrentChecklist();
            AddCheckFilters(checks);
            // Filtering compares State exactly, so the list here always agrees with the counts
            // shown on the filter buttons built just above.
            List<CheckResult> visible = checks.Where(r => checkFilter == "all" || r.State == checkFilter).ToList();
            if (visible.Count == 0)
            {
                body.Children.Add(Card(Description("当前没有符合这个状态的检查项。")));
                return;
            }
            // Checks with a null Group fall under "其他"; GroupBy keeps groups in the order their
            // first member appears in the filtered list.
            foreach (var group in visible.GroupBy(r => r.Group ?? "其他"))
            {
                Section(group.Key + "   ·   " + group.Count());
                StackPanel list = Stack();
                foreach (CheckResult result in group) list.Children.Add(ChecklistRow(result));
                Border card = Card(list);
                card.Padding = new Thickness(2);
                body.Children.Add(card);
            }
        }

        /// <summary>
        /// Creates a checkbox whose visible caption is a styled label and whose accessible name is
        /// set to the same caption text.
        /// </summary>
        private CheckBox FormToggle(string caption, bool selected)
        {
            CheckBox box = new CheckBox
            {
                Content = Label(caption, 14, "Ink"),
                IsChecked = selected,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                MinHeight = 28
            };
            AutomationProperties.SetName(box, caption);
            return box;
        }

        /// <summary>
        /// Creates a themed text box; a null value becomes empty text and limit is applied as
        /// MaxLength, so typed or pasted input is cut at that length.
        /// </summary>
        private TextBox FormInput(string name, string value, int limit)
        {
            TextBox input = new TextBox
            {
                Text = value ?? "",
                MaxLength = limit,
                MinHeight = 32,
                FontSize = 14,
                MaxWidth = 390,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(7, 3, 7, 3),
                BorderThickness = new Thickness(1)
            };
            Paint(input, Control.BackgroundProperty, "Paper");
            Paint(input, Control.ForegroundProperty, "Ink");
            Paint(input, Control.BorderBrushProperty, "Line");
            AutomationProperties.SetName(input, name);
            return input;
        }

        /// <summary>
        /// Stacks a bold caption above the control and appends both to the given panel,
        /// left-aligned so the field does not stretch across the page.
        /// </summary>
        private void FormField(Panel panel, string caption, FrameworkElement control)
        {
            StackPanel stack = Stack();
            stack.HorizontalAlignment = HorizontalAlignment.Left;
            stack.Children.Add(Label(caption, 13, "Ink", true));
            Gap(stack, 4);
            stack.Children.Add(control);
            panel.Children.Add(stack);
        }

        /// <summary>
        /// Adds a collapsed message line to the panel and returns it; it stays hidden until
        /// SetFormMessage gives it text.
        /// </summary>
        private TextBlock FormMessage(Panel panel)
        {
            TextBlock label = Description("");
            label.Margin = new Thickness(0, 7, 0, 0);
            label.Visibility = Visibility.Collapsed;
            AutomationProperties.SetName(label, "保存结果");
            panel.Children.Add(label);
            return label;
        }

        /// <summary>
        /// Shows the text in warning colour on failure or good colour on success; a null label is
        /// ignored so callers need not check whether the message line was created.
        /// </summary>
        private void SetFormMessage(TextBlock label, string text, bool failed)
        {
            if (label == null) return;
            label.Text = text;
            Paint(label, TextBlock.ForegroundProperty, failed ? "Warning" : "Good");
            label.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Builds the environment page: the one-click card, a readings card, then the tools and
        /// preferences sections, and finally fills the readings.
        /// </summary>
        private void EnvironmentPage()
        {
            pageTitle.Text = "环境配置";
            pageSubtitle.Text = "管理这台电脑的巡检基准。";
            AddOneClickEnvironmentCard();

            // environmentReadings and environmentExitWhen are replaced with new controls on every
            // render, so they must be created before RefreshEnvironmentReport runs at the end of
            // this method.
            environmentReadings = Stack();
            StackPanel readings = Stack();
            DockPanel readingHead = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            environmentExitWhen = Label("", 12, "Muted", false);
            DockPanel.SetDock(environmentExitWhen, Dock.Right);
            readingHead.Children.Add(environmentExitWhen);
            readingHead.Children.Add(Label("当前实际值", 16, "Ink", true));
            readings.Children.Add(readingHead);
            readings.Children.Add(environmentReadings);
            body.Children.Add(Card(readings));

            Section("环境工具");
            BuildEnvironmentTools();

            Section("分配与偏好");
            BuildEnvironmentPreferences();

            // The report is refreshed last, after the readings container, the exit timestamp label
            // and both sections have been added.
            RefreshEnvironmentReport();
        }
    }
}
