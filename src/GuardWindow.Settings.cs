/*
 * Builds the guard window's event timeline and settings pages, defines the expandable row that
 * shows one check result, and holds small nested data holders. EventsPage filters and pages events
 * through the shared eventFilter and eventPageSize fields, and it redraws through RenderPage
 * whenever either field changes. SettingsPage fills its form from the current options. Its save
 * handler checks the interval, copies the options into a candidate, asks for confirmation before
 * enabling auto-close, and then passes the candidate to SaveOptions. ChecklistRowView keeps its
 * expanded state in the owner's expandedChecks collection, and each Update reapplies that state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;

namespace GuardDesk
{
    internal sealed partial class GuardWindow : Window, IMembershipGuard, IDisposable
    {
        private void EventsPage()
        {
            Section("事件时间线");
            WrapPanel toolbar = new WrapPanel();
            // keys and captions are parallel arrays, so index i pairs a filter key with its
            // caption; both must keep the same length and order.
            string[] keys = { "all", "bad", "warn", "normal" };
            string[] captions = { "全部", "异常", "注意", "常规" };
            for (int i = 0; i < keys.Length; i++)
            {
                // Copying into a per-iteration local gives each click delegate its own key instead
                // of the shared loop index.
                string key = keys[i];
                Button filter = ButtonOf(captions[i], delegate
                {
                    eventFilter = key;
                    // Changing the filter resets paging to the first 30 entries, so a new filter
                    // never opens part-way down a long list.
                    eventPageSize = 30;
                    RenderPage();
                }, eventFilter == key);
                filter.Margin = new Thickness(0, 0, 6, 5);
                toolbar.Children.Add(filter);
            }
            body.Children.Add(toolbar);
            // "all" lets every event through; any other key is compared with the bucket that
            // EventBucket assigns to the event's state, and the result is sorted newest first.
            List<GuardEvent> shown = events.Where(e => eventFilter == "all" || EventBucket(e.State) == eventFilter).OrderByDescending(e => e.Time).ToList();
            // The first number is the total event count, not the filtered count: with 100 events,
            // 45 matches and a page size of 30, the text reports 100 and 30.
            body.Children.Add(Description("最近 " + events.Count + " 条记录，当前显示 " + Math.Min(eventPageSize, shown.Count) + " 条。"));
            Gap(body, 8);
            if (shown.Count == 0)
            {
                // Tells an empty log apart from a filter that matches nothing.
                body.Children.Add(Card(Description(events.Count == 0 ? "还没有事件记录。" : "没有符合筛选条件的事件。")));
                return;
            }
            StackPanel list = Stack();
            foreach (GuardEvent evt in shown.Take(eventPageSize))
            {
                list.Children.Add(EventLine(evt));
            }
            body.Children.Add(Card(list));
            // The "show more" button appears only while matches exceed the page size; with 45
            // matches and a size of 30 its caption offers 15, and a click raises the size to 60
            // and redraws.
            if (shown.Count > eventPageSize)
            {
                Gap(body, 8);
                body.Children.Add(ButtonOf("再显示 " + Math.Min(30, shown.Count - eventPageSize) + " 条", delegate
                {
                    eventPageSize += 30;
                    RenderPage();
                }));
            }
        }

        /// <summary>
        /// All choices share one group name, so checking one unchecks the others; a choice starts
        /// checked only when options.Theme equals its key.
        /// </summary>
        private RadioButton ThemeChoice(string caption, string key)
        {
            RadioButton choice = new RadioButton();
            choice.Content = Label(caption, 14, "Ink", false);
            choice.GroupName = "GuardDeskTheme";
            choice.IsChecked = options.Theme == key;
            choice.Margin = new Thickness(0, 0, 16, 4);
            choice.VerticalContentAlignment = VerticalAlignment.Center;
            AutomationProperties.SetName(choice, caption);
            return choice;
        }

        private void SettingsPage()
        {
            Section("巡检与处置");
            StackPanel panel = Stack();
            CheckBox automatic = FormToggle("自动巡检", this.options.Automatic);
            CheckBox notify = FormToggle("显示提醒通知", this.options.Notify);
            CheckBox pet = FormToggle("显示桌面宠物", this.options.PetVisible);
            CheckBox gateway = FormToggle("软路由模式", this.options.GatewayMode);
            CheckBox startup = FormToggle("开机自启（登录后常驻托盘）", this.options.StartAtLogin);
            CheckBox closeOnMismatch = FormToggle("连续两次实测出口不符时，请求关闭 Gallebex 桌面窗口", this.options.AutoCloseOnMismatch);
            // These three toggles are also stored in window fields so that code outside this
            // method can reach the same controls.
            autoSetting = automatic;
            petSetting = pet;
            gatewaySetting = gateway;
            panel.Children.Add(automatic);
            Gap(panel, 6);
            // The interval is written with the invariant culture to match the invariant parse on
            // save.
            TextBox interval = FormInput("检测间隔（秒）", this.options.Interval.ToString(CultureInfo.InvariantCulture), 4);
            interval.Width = 100;
            FormField(panel, "检测间隔（1 至 3600 秒）", interval);
            Gap(panel, 12);
            panel.Children.Add(notify);
            panel.Children.Add(closeOnMismatch);
            panel.Children.Add(Description("启用后，首次发现出口不符会在 3 秒后复测。再次不符时向本会话的可识别 Gallebex 桌面窗口发送关闭请求。未保存的内容可能丢失。"));
            Gap(panel, 10);
            panel.Children.Add(gateway);
            panel.Children.Add(Description("流量由上游路由器接管时，可跳过本机代理内核与 TUN 要求。"));
            Gap(panel, 5);
            panel.Children.Add(startup);
            panel.Children.Add(pet);
            Gap(panel, 12);
            WrapPanel themes = new WrapPanel();
            RadioButton system = ThemeChoice("跟随系统", "system");
            RadioButton light = ThemeChoice("浅色", "light");
            RadioButton dark = ThemeChoice("深色", "dark");
            themes.Children.Add(system);
            themes.Children.Add(light);
            themes.Children.Add(dark);
            FormField(panel, "界面主题", themes);
            Gap(panel, 14);
            WrapPanel actions = new WrapPanel();
            Button save = ButtonOf("保存设置", delegate
            {
                int newInterval;
                // NumberStyles.None rejects signs, inner spaces and group separators, so "+5" or
                // "1,000" fail, while Trim removes outer spaces; IsValidInterval then decides
                // whether the number is in range.
                if (!int.TryParse(interval.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out newInterval) || !Options.IsValidInterval(newInterval))
                {
                    SetFormMessage(activeSettingsMessage, "检测间隔须为 1 至 3600 之间的整数。", true);
                    interval.Focus();
                    interval.SelectAll();
                    return;
                }
                // Editing a copy leaves the live options untouched until SaveOptions accepts the
                // candidate; settings that are not on this form carry over unchanged.
                Options candidate = this.options.Copy();
                candidate.Interval = newInterval;
                candidate.Automatic = automatic.IsChecked == true;
                candidate.Notify = notify.IsChecked == true;
                candidate.PetVisible = pet.IsChecked == true;
                candidate.GatewayMode = gateway.IsChecked == true;
                candidate.StartAtLogin = startup.IsChecked == true;
                candidate.AutoCloseOnMismatch = closeOnMismatch.IsChecked == true;
                // The prompt appears only when auto-close goes from off to on; saving while it is
                // already on asks nothing, and Cancel is the default button.
                if (candidate.AutoCloseOnMismatch && !this.options.AutoCloseOnMismatch)
                {
                    MessageBoxResult confirmation = MessageBox.Show(this, "连续两次确认出口不符时，守护程序将自动向 Gallebex 桌面窗口发送关闭请求，可能中断正在进行的对话。启用此处置方式？", "启用自动关闭请求", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
                    if (confirmation != MessageBoxResult.OK)
                    {
                        // Declining unchecks the box and returns before anything is saved, so the
                        // user must press save again to keep the other edits.
                        closeOnMismatch.IsChecked = false;
                        SetFormMessage(activeSettingsMessage, "自动处置未启用。其他修改可继续保存。", false);
                        return;
                    }
                }
                // Dark is tested first, then light, and system is used when neither is checked.
                candidate.Theme = dark.IsChecked == true ? "dark" : (light.IsChecked == true ? "light" : "system");
                bool saved = SaveOptions(candidate, "已更新巡检与通用设置", false);
                // The message reports a failure as an error whenever SaveOptions returns false.
                SetFormMessage(activeSettingsMessage, saved ? "设置已保存。" : "保存失败，请检查本地设置目录的写入权限。", !saved);
            }, true);
            save.Margin = new Thickness(0, 0, 8, 4);
            actions.Children.Add(save);
            actions.Children.Add(ButtonOf("退出程序", ExitApp));
            panel.Children.Add(actions);
            // The save handler reads activeSettingsMessage when it is clicked, so assigning the
            // field here, after the handler is built, still takes effect.
            activeSettingsMessage = FormMessage(panel);
            body.Children.Add(Card(panel));
            Section("Gallebex 桌面端");
            StackPanel gallebex = Stack();
            gallebex.Children.Add(Description("你可以向当前 Windows 会话里识别到的 Gallebex 桌面窗口发送关闭请求。"));
            Gap(gallebex, 9);
            gallebex.Children.Add(ButtonOf("关闭 Gallebex 桌面窗口…", OfferCloseGallebex));
            body.Children.Add(Card(gallebex));
            Section("版本");
            AssemblyName assembly = typeof(GuardWindow).Assembly.GetName();
            // ToString(3) prints only major.minor.build.
            body.Children.Add(Card(Label("Gallebex 环境守护 · 本地版   " + assembly.Version.ToString(3), 14, "Ink", true)));
        }

        private void OnAutoScanTick(object sender, EventArgs e)
        {
            Scan("自动巡检");
        }

        private void OnStartChecks(object sender, RoutedEventArgs e)
        {
            // Configured checks start only while CanUseGuard holds; otherwise the click does
            // nothing.
            if (CanUseGuard)
            {
                StartConfiguredChecks();
            }
        }

        private static readonly TimeSpan FakeIpRetryInterval = TimeSpan.FromMinutes(5);

        /// <summary>
        /// The header grid shows a colour dot, title and summary, and a state badge, and the body
        /// shows evidence lines; the constructor ends by calling Update, and later results for the
        /// same check can be passed to Update again.
        /// </summary>
        private sealed class ChecklistRowView : Expander
        {
            internal readonly string CheckId;
            private readonly GuardWindow owner;
            private readonly System.Windows.Shapes.Ellipse dot;
            private readonly TextBlock title;
            private readonly TextBlock summary;
            private readonly TextBlock badge;
            private readonly TextBlock evidence;
            private readonly Action updateAction;

            internal ChecklistRowView(GuardWindow owner, CheckResult check)
            {
                this.owner = owner;
                CheckId = check.Id;
                Style = (Style)owner.FindResource("ChecklistExpander");
                Grid grid = new Grid();
                // Columns: a fixed 19 for the dot, a star column for the text, and an auto-sized
                // column for the badge.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(19) });
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                dot = new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
                Place(grid, dot, 0, 0);
                StackPanel text = Stack();
                title = owner.Label("", 14, "Ink", true);
                summary = owner.Label("", 13, "Muted", false);
                // The summary is a single trimmed line by default; Update switches it to wrapping
                // for some checks.
                summary.TextWrapping = TextWrapping.NoWrap;
                summary.TextTrimming = TextTrimming.CharacterEllipsis;
                text.Children.Add(title);
                Gap(text, 3);
                text.Children.Add(summary);
                Place(grid, text, 1, 0);
                badge = owner.Label("", 13, "Muted", true);
                badge.Margin = new Thickness(8, 0, 0, 0);
                badge.VerticalAlignment = VerticalAlignment.Center;
                Place(grid, badge, 2, 0);
                Header = grid;
                evidence = owner.Description("");
                // Only the "dns.fakeip" row gets the extra content from FakeIpAction, which also
                // returns updateAction; every other row leaves updateAction null.
                if (CheckId == "dns.fakeip")
                {
                    Content = owner.FakeIpAction(evidence, out updateAction);
                }
                else
                {
                    Content = evidence;
                }
                AutomationProperties.SetAutomationId(this, "check-" + CheckId);
                // Expanding or collapsing records the check id in the owner, so a rebuilt row can
                // reopen in the same state.
                Expanded += delegate { if (CheckId != null) { owner.expandedChecks.Add(CheckId); } };
                Collapsed += delegate { if (CheckId != null) { owner.expandedChecks.Remove(CheckId); } };
                Update(check);
            }

            internal void Update(CheckResult check)
            {
                title.Text = ChecklistData.Title(check);
                // Wrapping is turned on when a path summary exists or when the summary is built
                // from evidence.
                summary.TextWrapping = !string.IsNullOrEmpty(check.PathSummary) || ChecklistData.UsesEvidenceSummary(check) ? TextWrapping.Wrap : TextWrapping.NoWrap;
                summary.Text = ChecklistData.Summary(check, owner.addressesMasked);
                badge.Text = CheckLabel(check);
                string tone = StateColor(check.State);
                // Only warn and bad states tint the row; ClearValue lets the style's background
                // apply again after a state recovers.
                if (check.State == "warn" || check.State == "bad")
                {
                    SetResourceReference(BackgroundProperty, check.State == "warn" ? "WarningSurface" : "DangerSurface");
                }
                else
                {
                    ClearValue(BackgroundProperty);
                }
                Paint(dot, System.Windows.Shapes.Shape.FillProperty, tone);
                Paint(badge, TextBlock.ForegroundProperty, tone);
                List<string> lines = new List<string>();
                if (!string.IsNullOrWhiteSpace(check.Value))
                {
                    // Client-version values are shown unmasked, and every other value passes
                    // through MaskAddress; a country, if present, is appended in parentheses.
                    lines.Add("观测值　" + (ChecklistData.IsClientVersion(check) ? check.Value : owner.MaskAddress(check.Value)) + (string.IsNullOrWhiteSpace(check.Country) ? "" : " (" + check.Country + ")"));
                }
                if (!string.IsNullOrWhiteSpace(check.Detail))
                {
                    lines.Add("判定依据　" + owner.MaskAddress(check.Detail));
                }
                if (!string.IsNullOrWhiteSpace(check.Advice))
                {
                    lines.Add("建议　" + owner.MaskAddress(check.Advice));
                }
                // When value, detail and advice are all blank, the evidence text becomes empty.
                evidence.Text = string.Join("\n", lines);
                evidence.LineHeight = 22;
                if (updateAction != null)
                {
                    updateAction();
                }
                AutomationProperties.SetName(this, title.Text);
                AutomationProperties.SetHelpText(this, badge.Text + "。" + summary.Text);
                // Expansion is applied last, from the owner's recorded ids, so it stays in step
                // with the Expanded and Collapsed handlers.
                IsExpanded = CheckId != null && owner.expandedChecks.Contains(CheckId);
            }
        }

        private sealed class GallebexWindow
        {
            internal int Pid;
            internal long StartTicks;
            internal IntPtr Window;
            internal string Path;
        }

        /// <summary>
        /// A null Value stands for no Run entry at all, and Kind holds the registry type to write
        /// back.
        /// </summary>
        private sealed class LoginEntry
        {
            internal object Value;
            internal RegistryValueKind Kind;

            /// <summary>
            /// When disabled, a match means the entry is absent; when enabled, it must be a plain
            /// String equal to StartupCommand ignoring case, so the same text stored with another
            /// kind does not match.
            /// </summary>
            internal bool Matches(bool enabled)
            {
                if (!enabled)
                {
                    return Value == null;
                }
                return Kind == RegistryValueKind.String && string.Equals(Value as string, StartupCommand(), StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Writes back the recorded state: it deletes the value without throwing if it is
            /// already missing, or rewrites it with its original kind; CreateSubKey opens the key
            /// or creates it.
            /// </summary>
            internal void Restore()
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (Value == null)
                    {
                        key.DeleteValue(RunName, false);
                    }
                    else
                    {
                        key.SetValue(RunName, Value, Kind);
                    }
                }
            }
        }

        private sealed class BaselineSnapshot
        {
            internal string Ip;
            internal string Country;
            internal string Utc;
            internal string Language;
        }

        private sealed class EnvironmentForm
        {
            internal TextBox Ips;
            internal TextBox Countries;
            internal TextBox Utc;
            internal TextBox Lang;
            internal TextBox Interval;
            internal CheckBox Online;
            internal CheckBox Automatic;
            internal CheckBox Gateway;
            internal CheckBox AtLogin;
            internal StackPanel IpPanel;
            internal Button EditIps;
            internal TextBlock AllocationSummary;
            private string ipDraft = "";

            /// <summary>
            /// While the box is hidden its text is cleared, so the stored draft is the only copy of
            /// the addresses.
            /// </summary>
            internal string AllocatedText { get { return Ips.Visibility != Visibility.Visible ? ipDraft : Ips.Text; } }

            internal void SetIps(string text, bool reveal)
            {
                ipDraft = text ?? "";
                // The box is forced visible when the draft is empty, so an empty address list can
                // always be typed into.
                bool visible = reveal || ipDraft.Length == 0;
                Ips.Text = visible ? ipDraft : "";
                Ips.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                AllocationSummary.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
                // Entries are split on spaces, CR, LF, commas, full-width commas, semicolons and
                // tabs, skipping empty pieces: "a, b;c" counts 3.
                int count = ipDraft.Split(new [] { ' ', '\r', '\n', ',', '，', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
                AllocationSummary.Text = "已配置 " + count + " 个地址 · 已遮罩";
                EditIps.Content = visible ? "隐藏地址" : "编辑地址";
                // The button is hidden only when the box is showing and empty, because then there
                // is nothing to mask or reveal.
                EditIps.Visibility = visible && ipDraft.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private sealed class OneClickReadings
        {
            internal CheckResult Zone;
            internal CheckResult Locale;
            internal CheckResult Exit;
            internal string ExitError;
        }
    }
}
