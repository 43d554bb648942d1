/*
 * Builds and drives the guard's main WPF window. The constructor picks a mode: normal,
 * membership-managed, or preview, which implies managed. It then loads settings, themes and builds
 * the shell, hooks timers and lifecycle events, and in normal mode starts the tray, pet and
 * watchers before the first render. RenderPage rebuilds the body for the current page index.
 * RefreshStatus pushes the current GuardView snapshot to the footer, scan button, tray, window
 * icon, pet and quick panel. Both read the shared options, page and nav fields, and they rely on
 * MakeShell having created those controls first.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace GuardDesk {
  internal sealed partial class GuardWindow : Window, IMembershipGuard, IDisposable {
    /// <summary>
    /// Null pinProbe or scanRunner falls back to NetworkAudit.ProbeDefaultExit and RunChecksAsync,
    /// so callers only pass them to substitute their own behaviour.
    /// </summary>
    internal GuardWindow(LocalStore store,
      Func<Options, CancellationToken, CheckResult> pinProbe = null,
      Func<Options, CancellationToken, Task<List<CheckResult>>> scanRunner = null,
      bool membershipManaged = false,
      bool membershipPreview = false) {
      this.store = store;
      // Preview forces managed mode, so a preview window always takes the managed branch below and
      // never calls StartRuntime.
      this.membershipManaged = membershipManaged || membershipPreview;
      this.membershipPreview = membershipPreview;
      this.pinProbe = pinProbe ?? NetworkAudit.ProbeDefaultExit;
      this.scanRunner = scanRunner ?? RunChecksAsync;
      resolveFakeIp = LocalAudit.ResolveFakeIp;
      if (this.membershipManaged) {
        // Managed mode opens on page 5. Preview uses a fixed dark Options and ignores the store;
        // otherwise only the navigation appearance is read.
        page = 5;
        options = membershipPreview ? new Options { Theme = "dark" } : store.ReadNavigationAppearance();
      } else {
        ReadGuardSettings();
        // Without saved options the window opens on page 2, the environment page in RenderPage's
        // switch, instead of the overview.
        page = store.HasSavedOptions ? 0 : 2;
      }
      Title = membershipPreview ? "Gallebex 环境守护 · 离线体验" : "Gallebex 环境守护 · 本地版";
      FontFamily = new System.Windows.Media.FontFamily(
        "Segoe UI, Microsoft YaHei UI, Microsoft YaHei");
      WindowStartupLocation = WindowStartupLocation.CenterScreen;
      Rect area = SystemParameters.WorkArea;
      // Sizes are clamped to the work area. On a 900×700 area the window is 900×700 with minimums
      // 660×460; on an 600-wide area the width and minimum width both become 600.
      Width = Math.Min(1020, area.Width);
      Height = Math.Min(750, area.Height);
      MinWidth = Math.Min(660, area.Width);
      MinHeight = Math.Min(460, area.Height);
      UseLayoutRounding = true;
      SnapsToDevicePixels = true;
      TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
      TextOptions.SetTextRenderingMode(this, TextRenderingMode.Grayscale);
      using (Stream stream = Assembly.GetExecutingAssembly()
        .GetManifestResourceStream("GuardDesk.Styles.xaml")) {
        Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Load(stream));
      }
      // Narrows the themed scrollbars to 9 device-independent units.
      Resources[SystemParameters.VerticalScrollBarWidthKey] = 9.0;
      Resources[SystemParameters.HorizontalScrollBarHeightKey] = 9.0;
      ApplyTheme();
      MakeShell();
      timer.Tick += (_, __) => Scan("自动巡检");
      Closing += OnClosing;
      // Checks start only after the window has loaded, and only when CanUseGuard holds at that
      // moment.
      Loaded += (_, __) => { if (CanUseGuard) StartConfiguredChecks(); };
      if (!this.membershipManaged) StartRuntime();
      RenderPage();
      RefreshStatus();
    }

    /// <summary>
    /// ReadErrors is cleared first so ioIssue holds only this read's errors, joined by two spaces;
    /// RefreshStatus shows it in the message label.
    /// </summary>
    void ReadGuardSettings() {
      store.ReadErrors.Clear();
      options = store.ReadOptions();
      events = store.ReadEvents();
      ioIssue = string.Join("  ", store.ReadErrors.ToArray());
    }

    void StartRuntime() {
      // StartRuntime may be called again later; this flag makes later calls no-ops, so the tray
      // and pet are built once.
      if (runtimeStarted) return;
      runtimeStarted = true;
      tray = new System.Windows.Forms.NotifyIcon();
      menu = new System.Windows.Forms.ContextMenuStrip();
      // 桌宠是 WPF 消息循环里的 WinForms 窗体：开启互操作，WinForms 才预处理它的按键。
      System.Windows.Forms.Integration.WindowsFormsHost.EnableWindowsFormsInterop();
      pet = new PetForm();
      MakeTray();
      pet.OpenRequested += OpenWindow;
      pet.ScanRequested += () => Scan("桌宠检查");
      pet.HideRequested += () => {
        // Options are copied and changed through SaveOptions, never edited in place.
        Options next = options.Copy(); next.PetVisible = false;
        SaveOptions(next, "已隐藏桌宠", false);
      };
      SystemEvents.UserPreferenceChanged += OnPreferenceChanged;
      WatchNetworkChanges();
      // 每秒的状态节拍：缓存为空或新网络缺少路径证据时自动补查 Fake-IP。
      statusTick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
      // The sample runs only when no newer network generation has appeared since the last scan and
      // NeedsDnsSample asks for one for the current generation.
      statusTick.Tick += (_, __) => { if (lastScanNetworkGeneration == NetworkGeneration && NeedsDnsSample(results, NetworkGeneration)) ResolveFakeIpFromStatus(NetworkGeneration); };
      statusTick.Start();
    }

    void StartConfiguredChecks() {
      SyncPet();
      // With automatic checks off, startup only refreshes the status and does not scan.
      if (options.Automatic) Scan("启动巡检"); else RefreshStatus();
    }

    /// <summary>
    /// Re-themes only while following the system theme. The work is queued on the dispatcher and
    /// skipped once disposed or shutting down.
    /// </summary>
    void OnPreferenceChanged(object sender, UserPreferenceChangedEventArgs e) {
      if (disposed || options.Theme != "system" ||
          Dispatcher.HasShutdownStarted) {
        return;
      }
      Dispatcher.BeginInvoke(new Action(ApplyTheme));
    }

    /// <summary>
    /// Theme "dark" is dark; "system" reads AppsUseLightTheme, where a missing value counts as 1
    /// (light) and 0 means dark. Any other theme value, or a SecurityException, gives light.
    /// </summary>
    void ApplyTheme() {
      bool dark = options.Theme == "dark";
      if (options.Theme == "system") {
        try {
          object light = Registry.GetValue(
            "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize",
            "AppsUseLightTheme", 1);
          dark = Convert.ToInt32(light ?? 1) == 0;
        } catch (System.Security.SecurityException) { dark = false; }
      }
      // keys and values are parallel arrays of 19 entries each; values[i] is the colour for
      // keys[i], so both palettes must keep the same order and length.
      string[] keys = { "Paper", "Surface", "Sidebar", "Ink", "Muted", "Subtle", "Line",
        "Accent", "Soft", "Good", "Warning", "Danger", "Track", "GoodSoft", "WarningSurface",
        "DangerSurface", "Thumb", "AccentFill", "OnAccent" };
      string[] values = dark ? new[] { "#0E1116", "#161B23", "#12161D", "#E9EDF4",
        "#AEB7C5", "#7D8798", "#29313D", "#5B9BFF", "#152A4D", "#3DDC97", "#F6C443",
        "#FF7888", "#222933", "#10301F", "#242526", "#2A2025", "#46525F", "#295FA6", "#FFFFFF"
      } : new[] { "#F4F6F9", "#FFFFFF", "#F8F9FC", "#1A2332", "#47576A", "#5D6A7A", "#D3DAE4",
        "#205DA5", "#E5EEFF", "#137648", "#8A5C08", "#A5293D", "#E3E8EE", "#DFF3E6", "#FFF6E0",
        "#FDEDF0", "#9CA9B9", "#225EA5", "#FFFFFF" };
      for (int i = 0; i < keys.Length; i++) {
        var brush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(values[i]));
        // Each brush is frozen and written into Resources. Every element painted through a
        // resource reference picks up the new brush, so a theme switch needs no rebuild.
        brush.Freeze();
        Resources[keys[i]] = brush;
      }
    }
    /// <summary>
    /// A dynamic resource reference, not a fixed brush, so later ApplyTheme calls recolour the
    /// element.
    /// </summary>
    static void Paint(FrameworkElement e, DependencyProperty property, string key) {
      e.SetResourceReference(property, key);
    }
    static StackPanel Stack() { return new StackPanel(); }
    static void Gap(Panel p, int height) { p.Children.Add(new Border { Height = height }); }
    /// <summary>
    /// Null text becomes empty. Labels wrap and take their foreground from the named theme key.
    /// </summary>
    TextBlock Label(string text, double size, string color = "Ink", bool bold = false) {
      var label = new TextBlock { Text = text ?? "", FontSize = size, TextWrapping = TextWrapping.Wrap,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center };
      Paint(label, TextBlock.ForegroundProperty, color);
      return label;
    }
    /// <summary>
    /// Primary buttons take the accent fill and on-accent text; the others keep the style's
    /// colours.
    /// </summary>
    Button ButtonOf(string label, Action clicked, bool primary = false) {
      var button = new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Left };
      if (primary) {
        Paint(button, Control.BackgroundProperty, "AccentFill");
        Paint(button, Control.BorderBrushProperty, "AccentFill");
        Paint(button, Control.ForegroundProperty, "OnAccent");
      }
      button.Click += (_, __) => clicked();
      return button;
    }
    Border Card(UIElement child) {
      var card = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
        Padding = new Thickness(16, 14, 16, 14), Child = child };
      Paint(card, Border.BackgroundProperty, "Surface");
      Paint(card, Border.BorderBrushProperty, "Line");
      return card;
    }
    /// <summary>
    /// Appends a bold heading straight into the current page body.
    /// </summary>
    void Section(string title) {
      var heading = Label(title, 16, "Ink", true);
      heading.Margin = new Thickness(0, 17, 0, 9); body.Children.Add(heading);
    }
    static void Place(Grid grid, UIElement child, int col, int row = 0) {
      Grid.SetColumn(child, col); Grid.SetRow(child, row); grid.Children.Add(child);
    }
    /// <summary>
    /// The bitmap is frozen so it can be kept in TrayIconSource and shared between the tray path
    /// and the window icon.
    /// </summary>
    static BitmapSource IconSource(Icon icon) {
      BitmapSource source = Imaging.CreateBitmapSourceFromHIcon(
        icon.Handle, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
      source.Freeze();
      return source;
    }

    /// <summary>
    /// Two columns: the rail, sized later by SetNavigationWidth, and the content at 77 star. Row 0
    /// fills; row 1 is the auto-height footer spanning both columns.
    /// </summary>
    void MakeShell() {
      var window = new Grid();
      railWidth = new ColumnDefinition();
      window.ColumnDefinitions.Add(railWidth);
      window.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(77, GridUnitType.Star) });
      window.RowDefinitions.Add(new RowDefinition());
      window.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      Content = window; Paint(window, Panel.BackgroundProperty, "Paper");
      sidebar = new DockPanel();
      var rail = new Border { Child = sidebar, BorderThickness = new Thickness(0, 0, 1, 0) };
      Paint(rail, Border.BackgroundProperty, "Sidebar");
      Paint(rail, Border.BorderBrushProperty, "Line");
      Place(window, rail, 0, 0);
      // The bottom stack is docked first, so the top stack, added last, fills the remaining rail
      // height.
      var bottom = Stack(); DockPanel.SetDock(bottom, Dock.Bottom); sidebar.Children.Add(bottom);
      var top = Stack(); sidebar.Children.Add(top);
      for (int i = 0; i < titles.Length; i++) {
        if (i == SubscriptionPage && !membershipManaged) continue;
        // A for-loop variable is shared by all closures, so each button captures its own copy.
        int index = i;
        Button item = NavigationButton(titles[i], icons[i],
          () => Navigate(index), out TextBlock glyph, out TextBlock caption);
        // In managed mode, entries from index 4 up are reordered for tabbing: SubscriptionPage
        // gets 4 and the other gets 5. Otherwise the tab index is the loop index.
        item.TabIndex = membershipManaged && i >= 4 ? (i == SubscriptionPage ? 4 : 5) : i;
        navCaptions.Add(caption);
        // Entry 4 sits in the bottom stack with the collapse button; all others go to the top.
        nav.Add(item); (i == 4 ? bottom : top).Children.Add(item);
      }
      collapse = NavigationButton("收起导航", "\uE76B",
        () => {
          // Toggles from the effective state, including any unsaved override. When the guard can't
          // run, the change stays in temporaryCompact only. Otherwise it is saved, and the width
          // changes only if the save succeeds.
          bool next = !(temporaryCompact ?? options.CompactNavigation);
          if (!CanUseGuard) { temporaryCompact = next; SetNavigationWidth(); return; }
          Options pending = options.Copy();
          pending.CompactNavigation = next;
          temporaryCompact = null;
          if (SaveOptions(pending, "已调整导航栏", false)) SetNavigationWidth();
        }, out collapseGlyph,
        out collapseCaption);
      // Tab order puts the collapse button after every navigation entry.
      collapse.TabIndex = nav.Count;
      bottom.Children.Add(collapse);
      var content = new DockPanel(); Place(window, content, 1);
      pageHeader = new DockPanel { Margin = new Thickness(20, 18, 25, 14) };
      DockPanel.SetDock(pageHeader, Dock.Top); content.Children.Add(pageHeader);
      scanButton = ButtonOf("立即检查",
        () => { if (options.Automatic) Scan("手动检查"); else ResumeGuard(); }, false);
      scanButton.VerticalAlignment = VerticalAlignment.Center;
      scanButton.Margin = new Thickness(10, 0, 0, 0);
      DockPanel.SetDock(scanButton, Dock.Right); pageHeader.Children.Add(scanButton);
      var heading = Stack(); pageHeader.Children.Add(heading);
      pageTitle = Label("", 22, "Ink", true); pageSubtitle = Label("", 13, "Muted");
      heading.Children.Add(pageTitle); Gap(heading, 4); heading.Children.Add(pageSubtitle);
      message = Label("", 12, "Warning");
      message.Margin = new Thickness(20, 5, 20, 3); DockPanel.SetDock(message, Dock.Top);
      content.Children.Add(message);
      body = Stack();
      scroll = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
      content.Children.Add(scroll);
      scroll.Resources[typeof(ScrollBar)] = FindResource("MainScrollBar");
      var footer = new DockPanel();
      // The footer shows the assembly version as three parts, major.minor.build.
      var footerVersion = Label("v" + typeof(GuardWindow).Assembly
        .GetName().Version.ToString(3), 11, "Subtle");
      DockPanel.SetDock(footerVersion, Dock.Right); footer.Children.Add(footerVersion);
      footerStatus = Label("", 11, "Subtle"); footerStatus.TextWrapping = TextWrapping.NoWrap;
      footerStatus.TextTrimming = TextTrimming.CharacterEllipsis; footer.Children.Add(footerStatus);
      var status = new Border { BorderThickness = new Thickness(0, 1, 0, 0),
        Padding = new Thickness(24, 6, 12, 6), Child = footer };
      Paint(status, Border.BorderBrushProperty, "Line"); Grid.SetColumnSpan(status, 2);
      Place(window, status, 0, 1); SetNavigationWidth();
    }
    /// <summary>
    /// Glyph and caption clear their foreground so they inherit the button's. RenderPage then
    /// repaints the button to mark the selected page.
    /// </summary>
    Button NavigationButton(string title, string symbol, Action action,
      out TextBlock glyph, out TextBlock caption) {
      var button = ButtonOf(title, action);
      button.HorizontalAlignment = HorizontalAlignment.Stretch;
      button.HorizontalContentAlignment = HorizontalAlignment.Left;
      button.Padding = new Thickness(14, 8, 10, 8); button.MinHeight = 38;
      button.BorderThickness = new Thickness(2); button.Margin = new Thickness(0, 0, 0, 2);
      Paint(button, Control.BackgroundProperty, "Sidebar");
      Paint(button, Control.BorderBrushProperty, "Sidebar");
      Paint(button, Control.ForegroundProperty, "Subtle");
      var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
      glyph = Label(symbol, 15, "Ink");
      glyph.FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets");
      glyph.ClearValue(TextBlock.ForegroundProperty);
      stack.Children.Add(glyph);
      caption = Label(title, 13, "Ink");
      caption.Margin = new Thickness(10, 0, 0, 0);
      caption.ClearValue(TextBlock.ForegroundProperty);
      stack.Children.Add(caption);
      button.Content = stack;
      button.ToolTip = title; AutomationProperties.SetName(button, title);
      return button;
    }
    /// <summary>
    /// Compact mode fixes the rail at 54 and hides captions. Otherwise it takes 23 of 100 star
    /// units, clamped to 142–240: a 1000-wide grid gives 230, and a 1200-wide grid would give 276,
    /// capped at 240.
    /// </summary>
    void SetNavigationWidth() {
      bool compact = temporaryCompact ?? options.CompactNavigation;
      railWidth.MinWidth = compact ? 0 : 142;
      railWidth.MaxWidth = compact ? 54 : 240;
      railWidth.Width = compact ? new GridLength(54) : new GridLength(23, GridUnitType.Star);
      sidebar.Margin = new Thickness(compact ? 5 : 7, 10, compact ? 5 : 7, 8);
      Visibility state = compact ? Visibility.Collapsed : Visibility.Visible;
      foreach (FrameworkElement caption in navCaptions) caption.Visibility = state;
      foreach (Button item in nav.Concat(new[] { collapse })) {
        item.Padding = compact ? new Thickness(5, 8, 5, 8) : new Thickness(14, 8, 10, 8);
        item.HorizontalContentAlignment = compact ? HorizontalAlignment.Center : HorizontalAlignment.Left;
      }
      // The glyph, tooltip and accessible name all flip together, so the button always names the
      // action it will perform.
      collapseGlyph.Text = compact ? "\uE76C" : "\uE76B"; collapseCaption.Visibility = state;
      collapse.ToolTip = compact ? "展开导航" : "收起导航"; AutomationProperties.SetName(collapse, (string)collapse.ToolTip);
    }

    void MakeTray() {
      menu.Items.Add("打开主面板", null, (_, __) => OpenWindow());
      menu.Items.Add("立即检查", null, (_, __) => Scan("托盘检查"));
      // Both checkable items are kept so RefreshStatus can sync their check marks with options.
      autoItem = (System.Windows.Forms.ToolStripMenuItem)menu.Items.Add("自动巡检", null,
        (_, __) => {
          Options next = options.Copy(); next.Automatic = !next.Automatic;
          SaveOptions(next, next.Automatic ? "已开启自动巡检" : "已暂停自动巡检", false);
        });
      petItem = (System.Windows.Forms.ToolStripMenuItem)menu.Items.Add("显示桌宠", null,
        (_, __) => { Options next = options.Copy(); next.PetVisible = !next.PetVisible;
          SaveOptions(next, next.PetVisible ? "已显示桌宠" : "已隐藏桌宠", false); });
      menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
      menu.Items.Add("退出守护", null, (_, __) => ExitApp());
      tray.ContextMenuStrip = menu;
      // Only a left click opens the quick panel; right click is left to the ContextMenuStrip.
      tray.MouseClick += (sender, e) => {
        if (e.Button == System.Windows.Forms.MouseButtons.Left) ShowQuickPanel();
      };
      // Clicking a balloon jumps to the page recorded by the last ShowTrayMessage call.
      tray.BalloonTipClicked += (_, __) => { OpenWindow(); Navigate(trayMessagePage); };
      tray.Text = "Gallebex 环境守护"; tray.Visible = true;
    }

    void ShowTrayMessage(int targetPage, string detail, System.Windows.Forms.ToolTipIcon icon) {
      // Skipped without a tray or when the guard can't run; the target page is stored for the
      // balloon click handler.
      if (!CanUseGuard || tray == null) return;
      trayMessagePage = targetPage;
      tray.BalloonTipTitle = "Gallebex 环境守护";
      tray.BalloonTipText = detail; tray.BalloonTipIcon = icon;
      tray.ShowBalloonTip(4500);
    }

    void ShowQuickPanel() {
      if (!CanUseGuard) return;
      // The quick panel is created once and reused on later clicks.
      if (quick == null) quick = new QuickPanel(this, OpenWindow, () => Scan("托盘检查"));
      System.Drawing.Point cursor = System.Windows.Forms.Cursor.Position;
      System.Drawing.Rectangle screenArea = System.Windows.Forms.Screen.FromPoint(cursor).WorkingArea;
      double scaleX = 1, scaleY = 1;
      uint dpiX, dpiY;
      // The cursor and screen area arrive in physical pixels and are converted to
      // device-independent units with the cursor monitor's DPI. At 144 DPI the scale is 1.5, so
      // x=1500 becomes 1000. A failed or zero DPI query keeps scale 1.
      if (GetDpiForMonitor(MonitorFromPoint(cursor, 2), 0, out dpiX, out dpiY) == 0 &&
        dpiX > 0 && dpiY > 0) {
        scaleX = dpiX / 96.0; scaleY = dpiY / 96.0;
      }
      Rect area = new Rect(screenArea.X / scaleX, screenArea.Y / scaleY,
        screenArea.Width / scaleX, screenArea.Height / scaleY);
      quick.Display(GuardView(true), area, new System.Windows.Point(cursor.X / scaleX, cursor.Y / scaleY));
    }

    void Navigate(int target) {
      // While pages are unavailable every navigation lands on page 5.
      if (!PagesAvailable) target = 5;
      // A pending one-click task is cancelled on leaving its page, and also on any navigation made
      // while on page 2, including to page 2 itself.
      if (pendingOneClick != null && (page != target || page == 2)) pendingOneClick.Cancel();
      page = target; RenderPage(); scroll.ScrollToHome();
    }
    void RenderPage() {
      if (membershipManaged && !PagesAvailable) page = 5;
      pageTitle.Text = titles[page]; pageSubtitle.Text = subtitles[page];
      pageSubtitle.Visibility = page == SubscriptionPage ? Visibility.Collapsed : Visibility.Visible;
      // The overview page hides the header, except in preview.
      pageHeader.Visibility = page == 0 && !membershipPreview ?
        Visibility.Collapsed : Visibility.Visible;
      scanButton.Visibility = page == SubscriptionPage || membershipPreview ? Visibility.Collapsed : Visibility.Visible;
      body.Margin = new Thickness(20, page == 0 ? 18 : 0, 20, 16);
      for (int i = 0; i < nav.Count; i++) {
        // Entry 5 always stays clickable; the others need PagesAvailable.
        nav[i].IsEnabled = i == 5 || PagesAvailable;
        Paint(nav[i], Control.BackgroundProperty, i == page ? "Soft" : "Sidebar");
        Paint(nav[i], Control.BorderBrushProperty, i == page ? "Accent" : "Sidebar");
        Paint(nav[i], Control.ForegroundProperty, i == page ? "Accent" : "Subtle");
      }
      // If the membership page is already shown in the body, the body is not reset, so it keeps
      // its state across status refreshes.
      if (page == SubscriptionPage && membershipPage != null && membershipPage.Parent == body) return;
      ResetPageBody();
      if (page == SubscriptionPage) {
        if (membershipPage != null) body.Children.Add(membershipPage);
        return;
      }
      if (membershipPreview) {
        // Preview shows one note per page index 0–4 instead of the real page.
        string[] notes = { "离线体验中可以测试订阅和续费。", "离线体验未运行本机检查。",
          "离线体验使用独立环境，电脑配置保持原样。", "本次体验没有巡检事件。",
          "离线体验使用独立设置。" };
        body.Children.Add(Card(Label(notes[page], 14, "Muted")));
        return;
      }
      // Any page index outside 0–4 that reaches here leaves the body empty after the reset.
      switch (page) {
        case 0: Overview(); break; case 1: ChecksPage(); break;
        case 2: EnvironmentPage(); break; case 3: EventsPage(); break;
        case 4: SettingsPage(); break;
      }
    }

    static string StateLabel(string state) {
      switch (state) {
        case "ok": return "通过"; case "warn": return "注意";
        case "bad": return "异常"; case "info": return "信息";
        // Any state not listed, including null, gets the default label.
        case "busy": return "检查中"; default: return "待确认";
      }
    }
    static string CheckLabel(CheckResult row) {
      // Precedence: an unknown row's own reason, then a mismatch label from NetworkAudit, then the
      // generic state label.
      if (row.State == "unknown" && !string.IsNullOrWhiteSpace(row.UnknownReason)) {
        return row.UnknownReason;
      }
      return NetworkAudit.MismatchLabel(row) ?? StateLabel(row.State);
    }
    static string StateColor(string state) {
      switch (state) {
        case "ok": return "Good"; case "warn": return "Warning";
        // info, busy and unknown states all fall back to the Muted brush.
        case "bad": return "Danger"; default: return "Muted";
      }
    }
    string OverallState() { return GuardView(false).State; }
    void RefreshStatus() {
      // Without the guard, only the footer, message and scan button are touched, so tray, pet and
      // menu items are not needed in this path.
      if (!CanUseGuard) {
        footerStatus.Text = membershipPreview ? "离线体验" : "巡检未启动";
        message.Visibility = System.Windows.Visibility.Collapsed;
        scanButton.IsEnabled = false;
        return;
      }
      GuardSnapshot view = GuardView(false);
      // While a scan is running and an earlier scan exists, the tray, tooltip and quick panel use
      // the GuardView(true) snapshot; the window title area keeps the busy view.
      GuardSnapshot iconView = view.State == "busy" && lastScan != null ?
        GuardView(true) : view;
      string state = view.State; string headline = view.Headline;
      footerStatus.Text = "出口 " + view.Actual + " · " + headline;
      scanButton.IsEnabled = !busy;
      scanButton.Content = busy ? "检查中…" : options.Automatic ? "立即检查" : "继续巡检";
      autoItem.Checked = options.Automatic; petItem.Checked = options.PetVisible;
      message.Text = ioIssue; message.Visibility = string.IsNullOrEmpty(ioIssue) ?
        Visibility.Collapsed : Visibility.Visible;
      // Tray icons are rebuilt only when the state changes. The previous Icon is disposed after
      // the new one replaces it; the if covers only the Dispose, and currentIcon is always
      // reassigned.
      if (lastIconState != iconView.State) {
        Icon icon = PetForm.MakeIcon(iconView.State);
        tray.Icon = icon;
        TrayIconSource = IconSource(icon);
        if (currentIcon != null) currentIcon.Dispose(); currentIcon = icon;
        lastIconState = iconView.State;
      }
      if (lastWindowIconState != state) {
        // When both views agree, the window reuses the tray bitmap. Otherwise a temporary Icon is
        // converted and then disposed.
        if (state == iconView.State) {
          Icon = TrayIconSource;
        } else {
          using (Icon icon = PetForm.MakeIcon(state)) Icon = IconSource(icon);
        }
        lastWindowIconState = state;
      }
      tray.Text = "Gallebex 环境守护 · " + iconView.Headline;
      pet.SetStatus(state, headline);
      if (quick != null && quick.IsVisible) quick.UpdateStatus(iconView);
      // The environment report is refreshed only while page 2 is displayed.
      if (page == 2) RefreshEnvironmentReport();
    }
    /// <summary>
    /// Show is called only when the pet is hidden, so repeated syncs don't re-show it.
    /// </summary>
    void SyncPet() { if (options.PetVisible) { if (!pet.Visible) pet.Show(); } else pet.Hide(); }
    void ResumeGuard() {
      // Already automatic means nothing to resume, so nothing is saved.
      if (options.Automatic) return;
      Options next = options.Copy(); next.Automatic = true;
      SaveOptions(next, "继续巡检", false);
    }
  }
}
