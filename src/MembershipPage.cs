/*
 * Builds a two-card WPF membership page. The first card takes a subscription link by typing or
 * pasting and hands it to the session for import. The second card shows membership state and
 * offers website, refresh and copy commands. User actions call MembershipSession methods, and
 * results come back only through the internal setters, which update controls and do no work of
 * their own. SetBusy and UpdateInput share the busy flag, so import is enabled only while not busy
 * and the input is non-empty. Colors are set as resource references, so they follow changes to
 * those resources.
 */
using System;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Forms = System.Windows.Forms;

namespace GuardDesk {
    internal sealed class MembershipPage : UserControl {
        private readonly TextBlock state, status, latestPlan, action, placeholder;
        private readonly Button import, paste, website, refresh, copy;
        private readonly PasswordBox input;
        /// <summary>
        /// Set only by SetBusy and read by UpdateInput, so import stays disabled during session
        /// work even when a link is present.
        /// </summary>
        private bool busy;

        /// <summary>
        /// The preview flag only changes the guide sentence. Everything else, including all command
        /// wiring to the session, is identical in both modes.
        /// </summary>
        internal MembershipPage(MembershipSession session, bool preview) {
            StackPanel root = new StackPanel();
            Content = root;
            StackPanel signIn = new StackPanel();
            root.Children.Add(Card(signIn));
            signIn.Children.Add(Text("导入订阅链接", 17, "Ink", true));
            TextBlock guide = Text(preview
                ? "在体验官网模拟付款，复制订阅链接后粘贴到这里。"
                : "在官网付款后复制订阅链接，导入即可开通本机服务。", 13, "Muted");
            guide.Margin = new Thickness(0, 5, 0, 12);
            signIn.Children.Add(guide);
            Grid subscription = new Grid();
            subscription.ColumnDefinitions.Add(new ColumnDefinition());
            subscription.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            subscription.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            signIn.Children.Add(subscription);
            Grid inputHost = new Grid();
            subscription.Children.Add(inputHost);
            // A PasswordBox keeps the link masked on screen. MaxLength also serves as the limit
            // the paste command checks against.
            input = new PasswordBox {
                MaxLength = 2048, Padding = new Thickness(9, 6, 9, 6), MinHeight = 33,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            input.SetResourceReference(ForegroundProperty, "Ink");
            input.SetResourceReference(PasswordBox.CaretBrushProperty, "Ink");
            input.SetResourceReference(BackgroundProperty, "Paper");
            input.SetResourceReference(BorderBrushProperty, "Line");
            AutomationProperties.SetName(input, "订阅链接");
            AutomationProperties.SetAutomationId(input, "SubscriptionLinkInput");
            inputHost.Children.Add(input);
            // The placeholder shares the input's grid cell and is drawn on top of it. UpdateInput
            // hides it once any character is entered.
            placeholder = Text("订阅链接", 13, "Subtle");
            placeholder.Margin = new Thickness(10, 0, 0, 0);
            // Without this, clicks on the placeholder text would not reach the PasswordBox
            // underneath.
            placeholder.IsHitTestVisible = false;
            inputHost.Children.Add(placeholder);
            paste = Command("粘贴", () => {
                try {
                    string value = Clipboard.GetText();
                    // The length check runs on the untrimmed clipboard text. For example, a
                    // 2040-character link with 10 trailing spaces is 2050 characters long and is
                    // rejected even though it would fit after trimming.
                    if (string.IsNullOrWhiteSpace(value)) SetAction("剪贴板中没有订阅链接。");
                    else if (value.Length > input.MaxLength) SetAction("链接过长，请重新复制官网提供的订阅链接。");
                    else { input.Password = value.Trim(); input.Focus(); }
                } catch (Exception) { SetAction("无法读取剪贴板，可在输入框中手动粘贴。"); }
            });
            import = Command("导入", async () => { await Submit(session); });
            import.SetResourceReference(BackgroundProperty, "AccentFill");
            import.SetResourceReference(BorderBrushProperty, "AccentFill");
            import.SetResourceReference(ForegroundProperty, "OnAccent");
            Button[] actions = { paste, import };
            foreach (Button button in actions) {
                button.Margin = new Thickness(7, 0, 0, 0); button.MinWidth = 54; subscription.Children.Add(button);
            }
            // The input host stays in column 0, the only star-sized column, so it takes whatever
            // width the two auto-sized buttons leave.
            Grid.SetColumn(paste, 1); Grid.SetColumn(import, 2);
            // Each edit re-runs UpdateInput so the placeholder and import availability track the
            // current text.
            input.PasswordChanged += (sender, e) => UpdateInput();
            input.KeyDown += async (sender, e) => {
                // Enter submits only under the same conditions as the import button. Marking the
                // key handled stops further processing of that keystroke.
                if (e.Key == Key.Return && import.IsEnabled) { e.Handled = true; await Submit(session); }
            };
            action = Text("", 13, "Accent"); action.Margin = new Thickness(0, 8, 0, 0);
            action.Visibility = Visibility.Collapsed;
            signIn.Children.Add(action);
            // Runs once on construction. The input starts empty, so the placeholder shows and
            // import starts disabled.
            UpdateInput();
            StackPanel panel = new StackPanel();
            Border card = Card(panel); card.Margin = new Thickness(0, 12, 0, 0); root.Children.Add(card);
            DockPanel titleLine = new DockPanel();
            // The state label is docked right and added before the title, so the title, as the
            // last child, fills the remaining width.
            state = Text("正在核验", 13, "Muted"); DockPanel.SetDock(state, Dock.Right);
            titleLine.Children.Add(state); titleLine.Children.Add(Text("环境守护会员", 17, "Ink", true));
            panel.Children.Add(titleLine);
            status = Text("正在核验本机订阅…", 14, "Ink");
            status.Margin = new Thickness(0, 8, 0, 3); panel.Children.Add(status);
            latestPlan = Text("", 13, "Muted");
            latestPlan.Visibility = Visibility.Collapsed;
            panel.Children.Add(latestPlan);
            panel.Children.Add(Text("月会员 ¥39.90　年会员 ¥399.00 · 手动续费", 13, "Muted"));
            WrapPanel commands = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            website = Command("官网购买", session.OpenWebsite);
            refresh = Command("刷新订阅", async () => { await session.RefreshAsync(); });
            copy = Command("复制订阅链接", session.CopySubscription);
            // Hidden until SetAccount reports an active subscription.
            copy.Visibility = Visibility.Collapsed;
            commands.Children.Add(website); commands.Children.Add(refresh); commands.Children.Add(copy);
            panel.Children.Add(commands);
        }

        /// <summary>
        /// The input is cleared only when ImportAsync reports success, so a rejected link stays in
        /// the box for correction.
        /// </summary>
        private async Task Submit(MembershipSession session) {
            if (await session.ImportAsync(input.Password)) input.Clear();
        }

        private void UpdateInput() {
            bool empty = input.Password.Length == 0;
            placeholder.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            import.IsEnabled = !busy && !empty;
        }

        private static Border Card(UIElement child) {
            Border border = new Border {
                Child = child, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
                Padding = new Thickness(16, 14, 16, 14)
            };
            border.SetResourceReference(Border.BackgroundProperty, "Surface");
            border.SetResourceReference(Border.BorderBrushProperty, "Line");
            return border;
        }
        private static TextBlock Text(string value, double size, string color, bool bold = false) {
            TextBlock text = new TextBlock {
                Text = value, FontSize = size, TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal
            };
            text.SetResourceReference(TextBlock.ForegroundProperty, color);
            return text;
        }
        /// <summary>
        /// Async lambdas passed here become fire-and-forget handlers. The Click handler returns
        /// before the awaited session work finishes.
        /// </summary>
        private static Button Command(string label, Action click) {
            Button button = new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 7, 0) };
            button.Click += (sender, e) => click();
            return button;
        }
        internal void SetStatus(string message) { status.Text = message; }
        internal void SetAction(string message) {
            action.Text = message;
            action.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }
        /// <summary>
        /// DateTime.MinValue means no expiry is known. Active shows the expiry, a known expiry that
        /// is not active shows it as past, and neither case asks for an import. For example, active
        /// false with a UTC expiry prints that moment converted to local time in yyyy-MM-dd HH:mm
        /// form.
        /// </summary>
        internal void SetAccount(bool active, DateTime expiry, string lastPaidPlan) {
            bool hasExpiry = expiry != DateTime.MinValue;
            state.Text = active ? "已开通" : hasExpiry ? "已到期" : "待导入";
            state.SetResourceReference(TextBlock.ForegroundProperty, active ? "Good" : "Muted");
            string read = hasExpiry ? expiry.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : null;
            status.Text = active ? "有效期至 " + read + "（本机时间）。"
                                 : hasExpiry ? "订阅已于 " + read + " 到期。" : "本机尚无有效订阅。";
            // The plan line appears only after a subscription has existed and a plan is given.
            // Only "annual" and "monthly" map to wording, and any other value yields empty text.
            latestPlan.Visibility = hasExpiry && lastPaidPlan != null ? Visibility.Visible : Visibility.Collapsed;
            latestPlan.Text = lastPaidPlan == "annual" ? "最近购买了年会员"
                : lastPaidPlan == "monthly" ? "最近购买了月会员" : "";
            // The website button is relabeled between buy and renew depending only on whether an
            // expiry is known.
            website.Content = hasExpiry ? "官网续费" : "官网购买";
            copy.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Leaves the website label and the input card as they were, and hides only what depends on
        /// a confirmed subscription.
        /// </summary>
        internal void SetUnverified(string message) {
            state.Text = "待核验";
            state.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            status.Text = message;
            latestPlan.Visibility = Visibility.Collapsed;
            copy.Visibility = Visibility.Collapsed;
        }
        internal void SetBusy(bool value) {
            busy = value;
            // Import is not set here. It goes through UpdateInput so it also respects the
            // empty-input rule.
            input.IsEnabled = paste.IsEnabled = refresh.IsEnabled = website.IsEnabled = copy.IsEnabled = !busy;
            UpdateInput();
        }
    }

}
