/*
 * Builds a borderless popup card that stays above other windows, summarizes a GuardSnapshot and
 * offers quick commands. The owner window supplies fonts, resources, the tray icon and the
 * checklist rows, and runs each command through QuickAction. Display records the work area and
 * anchor, fills the card, then shows and focuses it; UpdateStatus refills it and places it next to
 * the anchor. The panel hides, not closes, on losing activation, Escape or Alt+F4, so the same
 * instance can be shown again.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using WpfMedia = System.Windows.Media;

namespace GuardDesk
{
    internal sealed class QuickPanel : Window
    {
        private readonly Border card;
        private readonly Image icon;
        private readonly TextBlock status;
        private readonly TextBlock description;
        private readonly Button openButton;
        private readonly Button scanButton;
        private readonly GuardWindow guard;
        private readonly TextBlock comparison;
        private readonly TextBlock checklistTitle;
        private readonly StackPanel checklistRows;
        private readonly Button pauseButton;
        private readonly Button modeButton;
        private readonly Button maskButton;
        private readonly Button closeButton;
        /// <summary>
        /// Both come from the last Display call; a zero-sized work area makes UpdateStatus skip
        /// positioning.
        /// </summary>
        private Rect workArea;
        private Point anchorPoint;
        internal QuickPanel(GuardWindow owner, Action open, Action scan)
        {
            guard = owner;
            Title = "Gallebex 环境守护 · 快捷面板";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // WPF requires WindowStyle.None, set above, for transparency, and this must be set
            // before the first Show. The transparency lets the rounded card corners show through.
            AllowsTransparency = true;
            Background = WpfMedia.Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            FontFamily = owner.FontFamily;
            UseLayoutRounding = true;
            // The resource keys used below, such as Ink, Muted, Soft, Surface, Line, Danger and
            // Warning, resolve through the owner's merged resources.
            Resources.MergedDictionaries.Add(owner.Resources);
            // Cycle keeps Tab focus inside the popup.
            KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);
            StackPanel stack = new StackPanel();
            StackPanel title = new StackPanel { Orientation = Orientation.Horizontal };
            icon = new Image { Width = 24, Height = 24, Margin = new Thickness(0, 0, 8, 0) };
            WpfMedia.RenderOptions.SetBitmapScalingMode(icon, WpfMedia.BitmapScalingMode.NearestNeighbor);
            title.Children.Add(icon);
            title.Children.Add(Label("Gallebex 环境守护", 15, "Ink", FontWeights.SemiBold));
            stack.Children.Add(title);

            StackPanel statusPanel = new StackPanel();
            status = Label("", 16, "Ink", FontWeights.SemiBold);
            description = Label("", 13, "Muted", FontWeights.Normal);
            description.Margin = new Thickness(0, 5, 0, 0);
            statusPanel.Children.Add(status);
            statusPanel.Children.Add(description);
            Border box = new Border
            {
                Child = statusPanel,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 14, 0, 14)
            };
            box.SetResourceReference(Border.BackgroundProperty, "Soft");
            stack.Children.Add(box);
            comparison = Label("", 13, "Ink", FontWeights.SemiBold);
            stack.Children.Add(comparison);
            DockPanel detailHeader = new DockPanel { Margin = new Thickness(0, 8, 0, 3) };
            // The view-all button goes into the header first and is docked right, so the title
            // added after it fills the remaining width. Its dismiss flag hides the panel before
            // the action runs.
            Button details = Command(detailHeader, "查看全部", "checks", true);
            details.Margin = new Thickness(0);
            DockPanel.SetDock(details, Dock.Right);
            checklistTitle = Label("检查项", 14, "Ink", FontWeights.SemiBold);
            detailHeader.Children.Add(checklistTitle);
            stack.Children.Add(detailHeader);
            checklistRows = new StackPanel();
            ScrollViewer checklistScroll = new ScrollViewer
            {
                Content = checklistRows,
                MaxHeight = 180,
                Margin = new Thickness(0, 0, 0, 9),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            // The implicit style keyed by the ScrollBar type applies the owner's
            // ChecklistScrollBar style to scrollbars inside this viewer.
            checklistScroll.Resources[typeof(ScrollBar)] = owner.FindResource("ChecklistScrollBar");
            AutomationProperties.SetName(checklistScroll, "出口检查项");
            stack.Children.Add(checklistScroll);

            Grid main = new Grid();
            main.ColumnDefinitions.Add(new ColumnDefinition());
            main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            main.ColumnDefinitions.Add(new ColumnDefinition());
            openButton = new Button { Content = "打开主面板", IsDefault = true };
            openButton.SetResourceReference(Button.BackgroundProperty, "Ink");
            openButton.SetResourceReference(Button.ForegroundProperty, "Surface");
            // Open hides the panel first. The scan button leaves it visible and, unlike Command
            // buttons, does not refresh it itself.
            openButton.Click += delegate { Hide(); open(); };
            scanButton = new Button { Content = "立即检查" };
            scanButton.Click += delegate { scan(); };
            Grid.SetColumn(scanButton, 2);
            main.Children.Add(openButton);
            main.Children.Add(scanButton);
            stack.Children.Add(main);
            WrapPanel commands = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Fields are kept only for the buttons that UpdateStatus relabels or enables; the
            // settings button is not touched again.
            pauseButton = Command(commands, "暂停巡检", "pause", false);
            modeButton = Command(commands, "切换模式", "mode", false);
            maskButton = Command(commands, "显示 IP", "mask", false);
            Command(commands, "设置", "settings", true);
            closeButton = Command(commands, "关闭 Gallebex…", "close", true);
            stack.Children.Add(commands);

            // When PositionCard caps the height at the work area, the whole card scrolls;
            // Focusable false keeps this scroller out of the Tab cycle.
            ScrollViewer cardScroller = new ScrollViewer
            {
                Content = stack,
                Focusable = false,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            card = new Border
            {
                Child = cardScroller,
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(16)
            };
            card.SetResourceReference(Border.BackgroundProperty, "Surface");
            card.SetResourceReference(Border.BorderBrushProperty, "Line");
            Content = card;
            // Clicking elsewhere hides the panel.
            Deactivated += delegate { if (IsVisible) Hide(); };
            PreviewKeyDown += (sender, e) =>
            {
                // Alt+F4 arrives as Key.System with F4 in SystemKey; marking it handled stops the
                // default close.
                if (e.Key == Key.Escape || (e.Key == Key.System && e.SystemKey == Key.F4))
                {
                    e.Handled = true;
                    Hide();
                }
            };
        }

        /// <summary>
        /// Adds a small command button to parent. On click it hides the panel first if dismiss is
        /// set, then runs the guard action by key. If the panel is still visible, it refreshes from
        /// GuardView(true), so labels such as pause and resume match the new state.
        /// </summary>
        private Button Command(Panel parent, string label, string action, bool dismiss)
        {
            Button b = new Button
            {
                Content = label,
                Padding = new Thickness(7, 4, 7, 4),
                Margin = new Thickness(0, 0, 5, 5),
                FontSize = 12
            };
            b.Click += delegate
            {
                if (dismiss) Hide();
                guard.QuickAction(action);
                if (IsVisible) UpdateStatus(guard.GuardView(true));
            };
            parent.Children.Add(b);
            return b;
        }

        /// <summary>
        /// The foreground is a resource reference, so the colour follows the current value of that
        /// key.
        /// </summary>
        private static TextBlock Label(string text, double size, string color, FontWeight weight)
        {
            TextBlock t = new TextBlock { Text = text, FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            t.SetResourceReference(TextBlock.ForegroundProperty, color);
            return t;
        }

        /// <summary>
        /// The placement inputs are stored before UpdateStatus because its PositionCard call reads
        /// them. Show comes before Activate and Focus, since a hidden window cannot take focus.
        /// </summary>
        internal void Display(GuardSnapshot view, Rect anchorArea, Point anchor)
        {
            workArea = anchorArea;
            anchorPoint = anchor;
            UpdateStatus(view);
            if (!IsVisible) Show();
            Activate();
            openButton.Focus();
        }

        internal void UpdateStatus(GuardSnapshot view)
        {
            icon.Source = guard.TrayIconSource;
            status.Text = view.Headline;
            // bad uses Danger, warn uses Warning, and any other State uses Ink.
            status.SetResourceReference(TextBlock.ForegroundProperty,
                view.State == "bad" ? "Danger" : view.State == "warn" ? "Warning" : "Ink");
            description.Text = view.Detail + "   上次巡检 " + view.When;
            comparison.Text = "实测 " + view.Actual + "  ·  " + view.Comparison + "\n预期 " + view.Expected;
            // The tooltip is cleared when there is no group summary.
            checklistTitle.ToolTip = view.GroupSummary.Length == 0 ? null : "通过 / 总数    " + view.GroupSummary;
            guard.UpdateTrayChecks(checklistRows);
            // Scanning is disabled while Busy or Paused.
            scanButton.IsEnabled = !view.Busy && !view.Paused;
            scanButton.Content = view.Busy ? "检查中…" : "立即检查";
            pauseButton.Content = view.Paused ? "继续巡检" : "暂停巡检";
            modeButton.Content = view.Mode + " · 切换";
            maskButton.Content = view.Masked ? "显示 IP" : "遮罩 IP";
            closeButton.IsEnabled = true;
            AutomationProperties.SetHelpText(this, status.Text + " " + description.Text);
            // Repositioning on every update keeps the card fitted as its content height changes.
            if (workArea.Width > 0 && workArea.Height > 0) PositionCard();
        }

        /// <summary>
        /// Width is at most 356, and height is the card's natural height at that width, capped at
        /// the work area. The card is centred on the anchor and placed 8 above it, or 8 below if it
        /// would cross the work-area top, then clamped inside the area. Example: anchor (1000,
        /// 1040), card 300 tall, area 0 to 1040 high: left = 1000 - 178 = 822 and top = 1040 - 300
        /// - 8 = 732.
        /// </summary>
        private void PositionCard()
        {
            Width = Math.Min(356, workArea.Width);
            card.Measure(new Size(Width, double.PositiveInfinity));
            Height = Math.Min(workArea.Height, Math.Ceiling(card.DesiredSize.Height));
            double left = anchorPoint.X - Width / 2;
            double top = anchorPoint.Y - Height - 8;
            if (top < workArea.Top) top = anchorPoint.Y + 8;
            Left = Math.Max(workArea.Left, Math.Min(left, workArea.Right - Width));
            Top = Math.Max(workArea.Top, Math.Min(top, workArea.Bottom - Height));
        }
    }

}
