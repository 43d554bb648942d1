using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Forms = System.Windows.Forms;

namespace GuardDesk
{
    sealed partial class GuardWindow
    {
        /// <summary>
        /// Builds the one-click card with a public-setup button and a local-only button. The
        /// automation ids are fixed strings for UI Automation lookups. Text, visibility and enabled
        /// state are all set by the final RefreshOneClickEnvironmentControls call.
        /// </summary>
        void AddOneClickEnvironmentCard()
        {
            var panel = Stack(); var actions = new WrapPanel();
            oneClickEnablePublicButton = ButtonOf("一键配置并启用公网巡检", async delegate { await ConfigureCurrentEnvironment(true); }, true);
            AutomationProperties.SetAutomationId(oneClickEnablePublicButton, "env-configure-enable-public");
            oneClickEnablePublicButton.Margin = new Thickness(0, 0, 7, 0); actions.Children.Add(oneClickEnablePublicButton);
            oneClickEnvironmentButton = ButtonOf("一键读取并配置", async delegate { await ConfigureCurrentEnvironment(false); }, false);
            AutomationProperties.SetAutomationId(oneClickEnvironmentButton, "env-configure-one-click"); actions.Children.Add(oneClickEnvironmentButton); panel.Children.Add(actions);
            Gap(panel, 7); oneClickEnvironmentScope = Description(""); AutomationProperties.SetAutomationId(oneClickEnvironmentScope, "env-configure-scope"); panel.Children.Add(oneClickEnvironmentScope);
            // User feedback stays outside AutomationProperties.Name. FormMessage's warning status
            // is assistive/UIA only, avoiding a duplicate ordinary warning message.
            oneClickEnvironmentFeedback = FormMessage(panel);
            // A mutable status more pollutes the group's stable Name. Omit TextBlock's default
            // ordinary-text name so warning/success status remains assistive/UIA-only.
            oneClickEnvironmentFeedback.ClearValue(AutomationProperties.NameProperty);
            AutomationProperties.SetAutomationId(oneClickEnvironmentFeedback, "env-configure-result");
            body.Children.Add(Card(panel)); Gap(body, 8); RefreshOneClickEnvironmentControls();
        }

        /// <summary>
        /// A null measuredGeneration is stored as -1, which never counts as stale. UI updates are
        /// skipped once exiting or disposed.
        /// </summary>
        void ShowOneClickEnvironment(string message, bool failed, bool running, long? measuredGeneration = null)
        {
            oneClickEnvironmentMessage = message; oneClickEnvironmentWarning = failed; oneClickEnvironmentBusy = running;
            oneClickMeasuredGeneration = measuredGeneration ?? -1;
            if (page == 2 && !exiting && !disposed) RefreshPinControls();
            // On the overview page the message is mirrored into overviewRetryFeedback and the page
            // is re-rendered. On any other page the mirror is cleared, so an old message does not
            // reappear there later.
            if (page == 0 && !exiting && !disposed) { overviewRetryFeedback = message; RenderPage(); }
            else overviewRetryFeedback = null;
        }

        // Public-IP automation changes only the action text and its authorization notice.
        // Local configuration stays available without carrying a network result; a measured
        // public setup keeps its stored network checkpoint even when saving produced the text.
        void RefreshOneClickEnvironmentControls()
        {
            // The card's controls exist only after the card is built, and they are refreshed only
            // while page 2 is shown.
            if (page != 2 || oneClickEnvironmentButton == null) return;
            bool publicIp = options.PublicIp;
            string scope = "读取 Windows 时区和区域格式。公网配置会向 Cloudflare 实测默认出口 IP 和地区，Cloudflare 可看到来源 IP。";
            if (!publicIp) scope += options.AutoCloseOnMismatch ? "已设置异常时自动关闭 Gallebex，此次仅作实测，持续公网检查保持关闭。" : "默认出口验证通过后开启公网检查。未测得出口时，仅保存可用的本机基准。";
            scope += "自动巡检开启时，Gallebex、Anthropic、Cloudflare 和 ipify 可看到后续请求的来源 IP。自动巡检可通过 Windows DNS 查询 gallebex.ai 和 api.anthropic.com，补查缓存并核对接收网卡。有可用的本机 Npcap 时，仅在解析期间核对这两个域名的 DNS 报文头和问句。";
            if (!publicIp) scope += "\n「仅配置本机」只保存本地读数。";
            scope += "已有规则和手工草稿会保留。";
            oneClickEnvironmentScope.Text = scope;
            // Both buttons are disabled while a run is busy or a pin is pending.
            oneClickEnvironmentButton.IsEnabled = !oneClickEnvironmentBusy && pendingPin == null;
            oneClickEnablePublicButton.IsEnabled = oneClickEnvironmentButton.IsEnabled;
            {
                // Once public IP checks are on, the main button already performs the public setup,
                // so the second button is hidden.
                oneClickEnablePublicButton.Visibility = publicIp ? Visibility.Collapsed : Visibility.Visible;
                oneClickEnablePublicButton.Content = !publicIp && options.AutoCloseOnMismatch ? "一键配置并单次检测出口" : "一键配置并启用公网巡检";
            }
            oneClickEnvironmentButton.Content = publicIp
                ? (oneClickEnvironmentBusy ? "正在读取并配置…" : "一键读取并配置")
                : "仅配置本机";
            // The button doing the public action gets the filled Ink style, and local-only gets
            // the outline style.
            Paint(oneClickEnvironmentButton, Control.BackgroundProperty, publicIp ? "Ink" : "Surface");
            Paint(oneClickEnvironmentButton, Control.BorderBrushProperty, publicIp ? "Ink" : "Line");
            Paint(oneClickEnvironmentButton, Control.ForegroundProperty, publicIp ? "Surface" : "Ink");
            AutomationProperties.SetHelpText(oneClickEnvironmentButton, publicIp ? scope : "读取并保存 Windows 时区和区域格式。本次不会发起公网请求。");
            AutomationProperties.SetHelpText(oneClickEnablePublicButton, scope);
            if (String.IsNullOrEmpty(oneClickEnvironmentMessage)) oneClickEnvironmentFeedback.Visibility = Visibility.Collapsed;
            else
            {
                // A message tied to a network generation becomes a warning with a re-read note
                // once NetworkGeneration has moved on; -1 never does.
                bool stale = oneClickMeasuredGeneration >= 0 && oneClickMeasuredGeneration != NetworkGeneration;
                string text = MaskAddress(oneClickEnvironmentMessage);
                if (stale) text += "\n上次实测的默认出口已过期，请在当前网络重新读取。";
                SetFormMessage(oneClickEnvironmentFeedback, text, oneClickEnvironmentWarning || stale);
                // Applied after SetFormMessage so the muted colour overrides its state colour
                // while running.
                if (oneClickEnvironmentBusy) Paint(oneClickEnvironmentFeedback, TextBlock.ForegroundProperty, "Muted");
            }
        }
        /// <summary>
        /// Title and description take five parts of the width and the control four. StackPanel
        /// controls keep their own alignment; other controls are centred vertically.
        /// </summary>
        Border AddPreferenceRow(Panel parent, string title, string description, FrameworkElement control)
        {
            var grid = new Grid(); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Star) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
            var text = Stack(); text.Margin = new Thickness(0, 0, 14, 0); text.VerticalAlignment = VerticalAlignment.Center;
            text.Children.Add(Label(title, 13, "Ink", true)); text.Children.Add(Label(description, 12, "Muted")); Place(grid, text, 0, 0);
            if (!(control is StackPanel)) control.VerticalAlignment = VerticalAlignment.Center;
            Place(grid, control, 1, 0);
            var row = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 7, 0, 7), Child = grid }; Paint(row, Border.BorderBrushProperty, "Line"); parent.Children.Add(row); return row;
        }
        CheckBox PreferenceSwitch(Panel parent, string title, string explanation, bool value, Action<Options, bool> apply)
        {
            // Parsed once and shared by every switch.
            if (switchTemplate == null) switchTemplate = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='CheckBox'><Border x:Name='Track' Width='38' Height='22' Background='{DynamicResource Muted}' BorderBrush='{DynamicResource Surface}' BorderThickness='1' CornerRadius='11' Padding='3'><Ellipse x:Name='Thumb' Height='14' Width='14' Fill='White' HorizontalAlignment='Left'/></Border><ControlTemplate.Triggers><Trigger Property='IsChecked' Value='True'><Setter TargetName='Track' Property='Background' Value='{DynamicResource Good}'/><Setter TargetName='Thumb' Property='HorizontalAlignment' Value='Right'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Track' Property='BorderBrush' Value='{DynamicResource Accent}'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
            var toggle = new CheckBox { IsChecked = value, HorizontalAlignment = HorizontalAlignment.Right, Cursor = Cursors.Hand, Template = switchTemplate, ToolTip = explanation };
            AutomationProperties.SetName(toggle, title);
            AutomationProperties.SetHelpText(toggle, explanation);
            RoutedEventHandler changed = delegate
            {
                // Set while RefreshEnvironmentSwitches writes IsChecked, so showing the stored
                // options never triggers a save.
                if (reflectingSwitches) return;
                bool enabled = toggle.IsChecked == true;
                // Changes are applied to a copy. When SaveOptions fails, the switches are reset
                // from the unchanged options, which undoes the click.
                Options candidate = options.Copy(); apply(candidate, enabled);
                if (!SaveOptions(candidate, (enabled ? "已开启" : "已关闭") + title, false)) RefreshEnvironmentSwitches();
            };
            toggle.Checked += changed; toggle.Unchecked += changed;
            AddPreferenceRow(parent, title, explanation, toggle); return toggle;
        }
        void RefreshEnvironmentSwitches()
        {
            // Cleared in finally so an exception cannot leave the switches ignoring later clicks.
            var form = environmentForm; if (form == null) return; reflectingSwitches = true;
            try { if (form.Automatic != null) form.Automatic.IsChecked = options.Automatic; if (form.Gateway != null) form.Gateway.IsChecked = options.GatewayMode; if (form.AtLogin != null) form.AtLogin.IsChecked = options.StartAtLogin; if (form.Online != null) form.Online.IsChecked = options.PublicIp; }
            finally { reflectingSwitches = false; }
        }
        void BuildToolCards()
        {
            // names and panels are index-aligned with environmentTiles and environmentPanels,
            // which must hold at least four entries. clientReadings must already exist, which
            // BuildEnvironmentTools ensures.
            var tiles = new UniformGrid { Columns = 4 }; var details = Stack();
            var baseline = Stack(); baseline.Children.Add(Description("使用本轮实测值填写分配表单，再核对并保存。")); Gap(baseline, 6); baseline.Children.Add(ButtonOf("预览并采用本次巡检基准", PreviewBaseline, false)); baselineMessage = FormMessage(baseline);
            residueReadings = Stack();
            var import = Stack(); import.Children.Add(Description("读取原版环境守护的 config.json，导入前先备份当前设置。")); Gap(import, 6); import.Children.Add(ButtonOf("导入原版设置", ImportOriginalEnvironment, false)); importMessage = FormMessage(import);
            string[] names = { "手动预览基准", "安装客户端", "残留检查", "导入原版设置" };
            Panel[] panels = { baseline, clientReadings, residueReadings, import };
            for (int i = 0; i < names.Length; i++)
            {
                // Per-iteration copy; without it the click handler would capture the shared loop
                // variable and see its final value.
                int index = i;
                var label = Stack(); label.Children.Add(Label(names[i], 14, "Ink", true));
                var summary = Label(i == 0 ? "预览本地配置" : i == 3 ? "原版 config.json" : "来自最近巡检", 12, "Muted");
                // RefreshToolStatus rewrites these two summaries later.
                if (i == 1) clientTileSummary = summary; if (i == 2) residueTileSummary = summary;
                Gap(label, 3); label.Children.Add(summary);
                // Clicking the open tile selects -1, which collapses it.
                var tile = ButtonOf(names[i], delegate { SelectEnvironmentTool(selectedTool == index ? -1 : index); }, false); tile.Content = label;
                tile.HorizontalAlignment = HorizontalAlignment.Stretch; tile.HorizontalContentAlignment = HorizontalAlignment.Left; tile.Padding = new Thickness(11, 9, 11, 9); tile.Margin = new Thickness(i == 0 ? 0 : 3, 0, i == names.Length - 1 ? 0 : 3, 0); AutomationProperties.SetName(tile, names[i]); AutomationProperties.SetHelpText(tile, "展开或收起详情");
                tiles.Children.Add(tile); environmentTiles[i] = tile;
                var container = Card(panels[i]); container.Margin = new Thickness(0, 6, 0, 0); container.Padding = new Thickness(11, 9, 11, 9); environmentPanels[i] = container; details.Children.Add(container);
            }
            body.Children.Add(tiles); body.Children.Add(details); SelectEnvironmentTool(selectedTool);
        }

        // 导入原版设置：确认、备份、合并，再经 SaveOptions 保存；任一字段无效则整体不导入。
        void ImportOriginalEnvironment()
        {
            string path = OriginalEnvironment.DefaultPath;
            if (!File.Exists(path)) { SetFormMessage(importMessage, "未找到原版配置（" + path + "）。", true); return; }
            // CanUseGuard is checked only after the dialog closes, and a false value aborts
            // silently.
            if (MessageBox.Show(this, "将用原版配置中的出口、地区、时区、语言、巡检间隔、暂停、软路由与开机自启设置替换当前对应项，导入前备份当前设置。继续？",
                "导入原版设置", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) != MessageBoxResult.OK || !CanUseGuard) return;
            string text;
            // Starts true so an exception leaves the message as a warning. Zero changed fields is
            // not a failure.
            bool failed = true;
            try
            {
                // The backup is taken before merging, even when nothing ends up changing. A null
                // path just omits the backup note.
                string backup = store.BackupSettingsForImport();
                int changed;
                Options next = OriginalEnvironment.Merge(path, options, out changed);
                // SaveOptions runs only when at least one field differs.
                failed = changed > 0 && !SaveOptions(next, "已导入原版环境设置", false);
                text = changed == 0 ? "原版配置与当前设置一致，没有需要导入的字段。" : failed ? "导入未保存。" + ioIssue
                    : "已导入 " + changed + " 项设置。" + (backup == null ? "" : "原设置已备份到 " + backup + "。");
            }
            catch (InvalidDataException error) { text = "没有导入：" + error.Message; }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is System.Security.SecurityException)
            { text = "没有导入：原版配置或备份读写失败（" + error.GetType().Name + "）。"; }
            RenderPage();
            SetFormMessage(importMessage, text, failed);
        }

        /// <summary>
        /// -1 collapses every panel; slots not built yet are skipped.
        /// </summary>
        void SelectEnvironmentTool(int index)
        {
            selectedTool = index;
            for (int i = 0; i < environmentTiles.Length; i++)
                if (environmentTiles[i] != null && environmentPanels[i] != null)
                {
                    Paint(environmentTiles[i], Control.BackgroundProperty, i == index ? "Soft" : "Surface"); Paint(environmentTiles[i], Control.BorderBrushProperty, i == index ? "Accent" : "Line"); environmentPanels[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
                }
        }

        void RefreshToolStatus()
        {
            // There is nothing to refresh before BuildToolCards has created the residue panel and
            // the tile summaries.
            if (residueReadings == null) return;
            var clients = results.Where(r => r.Id == "client.desktop" || r.Id == "client.code").ToList();
            // Counts installed or running clients out of the two known ids, for example "1 / 2
            // 已安装".
            int installed = clients.Count(r => r.Value == "已安装" || r.Value == "运行中");
            clientTileSummary.Text = installingClient != null ? "正在安装" : clients.Count == 0 ? "尚未检查" : installed + " / 2 已安装";
            // Residue rows are rebuilt from scratch on each refresh, from results whose id starts
            // with "relay.".
            residueReadings.Children.Clear(); var residue = results.Where(r => r.Id != null && r.Id.StartsWith("relay.", StringComparison.Ordinal)).ToList();
            residueTileSummary.Text = residue.Count == 0 ? "尚未检查" : residue.Count + " 项只读观测";
            residueReadings.Children.Add(Description("查看环境变量、进程和客户端设置中的中转线索。"));
            foreach (var r in residue) { Gap(residueReadings, 5); residueReadings.Children.Add(Label(r.Name + " · " + CheckLabel(r), 13, "Ink", true)); residueReadings.Children.Add(Description(MaskAddress(r.Detail))); }
        }

        CheckResult Observation(string id)
        {
            return results.FirstOrDefault(row => row.Id == id);
        }

        static string CurrentExit(CheckResult reading)
        {
            string value;
            // Returns an empty string when there is no reading or its value is not an address.
            return reading != null && Options.TryAddress(reading.Value, out value) ? value : "";
        }

        void RefreshEnvironmentReport()
        {
            if (environmentReadings == null || clientReadings == null) return;
            environmentReadings.Children.Clear();
            var egress = EnvironmentExitReading();
            var ipText = CurrentExit(egress);
            // A missing egress reading and a missing state both show as "unknown".
            var ipState = egress == null ? "unknown" : (egress.AddressState ?? "unknown");
            AddObserved("实际出口 IP", egress, ipText, ipState, NetworkAudit.ComparisonLabel("IP ", ipState, ipText.Length > 0));
            var country = egress == null ? "" : (egress.Country ?? ""); string countryText = country;
            // Two-letter codes get the region's display name, so "JP" shows its name followed by
            // "(JP)". Codes that RegionInfo rejects stay raw.
            if (country.Length == 2) try { countryText = new RegionInfo(country).DisplayName + " (" + country + ")"; } catch (ArgumentException) { }
            var countryState = egress == null ? "unknown" : (egress.CountryState ?? "unknown");
            AddObserved("国家 / 地区", egress, countryText, countryState, NetworkAudit.ComparisonLabel("地区", countryState, ipText.Length > 0));
            environmentReadings.Children.Add(Label("出口 IP 和地区的探针 · " + NetworkAudit.DefaultExitHost, 12, "Muted"));
            {
                var proxy = Observation("proxy.core");
                // The proxy row is shown only outside gateway mode and only when it has a value.
                if (!options.GatewayMode && proxy != null && !String.IsNullOrEmpty(proxy.Value)) AddObserved("代理", proxy);
            }
            AddObserved("遥测拒绝规则", Observation("telemetry.blocked"));
            AddObserved("时区", Observation("timezone"));
            AddObserved("语言", Observation("locale"));
            AddObserved("巡检间隔", null, "每 " + options.Interval + " 秒");
            RefreshPinControls();
            RefreshEnvironmentSwitches();
            clientReadings.Children.Clear();
            ClientRow("Gallebex 桌面端", "client.desktop", "官方下载", "https://gallebex.com/download");
            ClientRow("Gallebex Code", "client.code", "官方安装说明", "https://code.gallebex.com/docs/en/setup");
            RefreshToolStatus();
        }

        void AddObserved(string name, CheckResult data, string value = null, string displayState = null, string statusText = null)
        {
            string text = value ?? (data == null ? null : data.Value);
            // An empty reading shows "—", except in the telemetry row, which says no rule reading
            // was obtained yet.
            if (String.IsNullOrWhiteSpace(text)) text = (data != null && data.Id == "telemetry.blocked") ? "尚未取得规则读数" : "—";
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(132) });
                row.ColumnDefinitions.Add(new ColumnDefinition()); row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Place(row, Label(name, 13, "Ink", true), 0, 0);
            // No silent truncation: the full observed value stays available (and is still masked).
            var valueLabel = Description(MaskAddress(text)); valueLabel.Margin = new Thickness(0, 0, 9, 0); Place(row, valueLabel, 1, 0);
            // The status column appears only with a reading or explicit status text. Its state
            // falls back from displayState to the reading's state, then to "unknown".
            if (data != null || statusText != null)
            {
                string state = displayState ?? (data == null ? "unknown" : data.State);
                Place(row, Label(statusText ?? CheckLabel(data), 12, StateColor(state)), 2, 0);
                if (data != null) row.ToolTip = MaskAddress(data.Detail ?? "");
            }
            environmentReadings.Children.Add(row);
        }
        void BuildEnvironmentTools()
        {
            clientReadings = Stack(); BuildToolCards();
        }

        void ClientRow(string label, string id, string action, string url)
        {
            // An empty Value falls back to Detail.
            var data = Observation(id); string value = data == null ? "尚未检查" : (!String.IsNullOrEmpty(data.Value) ? data.Value : data.Detail);
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            var button = ButtonOf(action, delegate
            {
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch (Exception ex) { if (!(ex is System.ComponentModel.Win32Exception) && !(ex is InvalidOperationException)) throw; MessageBox.Show(this, "无法打开默认浏览器。可在浏览器打开 " + url, label); }
            }, false); button.ToolTip = url;
            var actions = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            bool installed = data != null && (data.Value == "已安装" || data.Value == "运行中");
            var install = ButtonOf(installingClient == id ? "安装中…" : installed ? "已安装" : "安装", delegate { OfferClientInstall(id, label); }, false);
            // Install is offered only when the client is not installed, no other install is
            // running, and winget.exe exists at WinGetPath.
            install.IsEnabled = !installed && installingClient == null && File.Exists(WinGetPath()); install.ToolTip = File.Exists(WinGetPath()) ? InstallPackageId(id) : "未找到 WinGet，请使用官方安装入口。";
            install.Margin = new Thickness(0, 0, 5, 0); actions.Children.Add(install); actions.Children.Add(button);
            DockPanel.SetDock(actions, Dock.Right); row.Children.Add(actions);
            var details = Stack(); details.Margin = new Thickness(0, 0, 8, 0);
            details.Children.Add(Label(label, 14, "Ink", true)); details.Children.Add(Description(MaskAddress(value ?? "尚未确认")));
            string note;
            if (installationNotes.TryGetValue(id, out note)) details.Children.Add(Description(note));
            row.Children.Add(details); clientReadings.Children.Add(row);
        }

        /// <summary>
        /// The per-user WindowsApps location of winget.exe; this is the only path checked.
        /// </summary>
        static string WinGetPath() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\WindowsApps\\winget.exe"); }

        static string InstallPackageId(string clientId)
        {
            // Only the two client ids map to packages; anything else throws.
            switch (clientId)
            {
                case "client.desktop": return "Anthropic.Gallebex";
                case "client.code": return "Anthropic.GallebexCode";
            }
            throw new ArgumentOutOfRangeException("clientId");
        }

        // Show WinGet's own source, package and progress output. This wrapper only adds the
        // Windows wait/success/cancel semantics WinGet leaves to its exit code.
        static ProcessStartInfo ClientInstallCommand(string clientId)
        {
            // Shell execution gives WinGet its own visible console. --exact matches the id
            // exactly, --source winget fixes the source, and --no-upgrade leaves an existing
            // install as it is.
            return new ProcessStartInfo(WinGetPath(), "install --id " + InstallPackageId(clientId) + " --exact --source winget --no-upgrade")
            { UseShellExecute = true, WorkingDirectory = Environment.SystemDirectory, WindowStyle = ProcessWindowStyle.Normal };
        }

        static string InstallOutcome(int exitCode, out string severity)
        {
            // Zero and the listed codes below are "info"; any other code becomes "warn".
            severity = "info";
            if (exitCode == 0) return "WinGet 已完成操作。";
            // Exit codes are compared as unsigned values. For example, -1 becomes 0xFFFFFFFF and
            // is shown as "0xFFFFFFFF".
            uint code = unchecked((uint)exitCode);
            if (code == 1223u || code == 0x800704C7u || code == 0x80004004u || code == 0xC000013Au
                || code == 0x8A150005u || code == 0x8A150077u || code == 0x8A15010Cu) return "安装已取消。";
            if (code == 0x8A15010Du || code == 0x8A15010Eu) return "WinGet 报告电脑上已有此应用，无须重复安装。";
            if (code == 0x8A15002Bu) return "WinGet 跳过了安装，当前没有可适用的更新。";
            if (code == 0x8A150041u || code == 0x8A150046u) return "未同意许可或来源协议，安装没有继续。";
            {
                severity = "warn";
                return "WinGet 未完成安装（0x" + code.ToString("X8", System.Globalization.CultureInfo.InvariantCulture) + "）。";
            }
        }

        async void OfferClientInstall(string clientId, string title)
        {
            // Only one install runs at a time.
            if (installingClient != null) return;
            if (!File.Exists(WinGetPath()))
            {
                MessageBox.Show(this, "未找到 WinGet。请使用官方文档中的安装入口，静默安装不可用。", title, MessageBoxButton.OK, MessageBoxImage.Information); return;
            }
            // WinGet owns the complete package identity, source, supported-version plan and UAC.
            // The human approves that complete install action, not only elevation of an opaque command.
            if (MessageBox.Show(this, "GuardDesk 将通过 WinGet（" + InstallPackageId(clientId) + "）请求来源验证、安装和 Windows 授权。确认继续？", title, MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
            // Set before rendering so the row shows "安装中…" and every install button is disabled.
            installingClient = clientId; RenderPage();
            try
            {
                bool sessionZero;
                using (var identity = WindowsIdentity.GetCurrent())
                { sessionZero = identity != null && identity.IsSystem; }
                // Running as SYSTEM is rejected. The thrown InvalidOperationException lands in the
                // catch below as an ordinary failure.
                if (sessionZero)
                    throw new InvalidOperationException("Windows 桌面尚未就绪，已取消安装。请在当前登录会话中重试。");
                using (var process = new Process { StartInfo = ClientInstallCommand(clientId), EnableRaisingEvents = true })
                {
                    process.Start();
                    // Waits on a pool thread so the window keeps responding while WinGet runs.
                    await Task.Run(() => process.WaitForExit());
                    string severity; string messageText = InstallOutcome(process.ExitCode, out severity);
                    // Any earlier note for this client is dropped after an install attempt.
                    installationNotes.Remove(clientId);
                    MessageBox.Show(this, messageText + "\nGuardDesk 将重新检查客户端状态。", title,
                        MessageBoxButton.OK, severity == "warn" ? MessageBoxImage.Warning : MessageBoxImage.Information);
                    // Notify sits in finally, so the outcome is recorded and announced even if the
                    // rescan throws.
                    try { Scan("安装后复查"); }
                    finally { Notify(title + "：" + messageText + " 已重新检查客户端状态。", severity); }
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception || ex is OverflowException || ex is NotSupportedException || ex is UnauthorizedAccessException || ex is ObjectDisposedException || ex is System.Security.SecurityException)
            { Notify(title + "安装没有完成。", "error"); MessageBox.Show(this, title + "安装没有完成。", title, MessageBoxButton.OK, MessageBoxImage.Warning); }
            finally { installingClient = null; if (page == 2) RefreshEnvironmentReport(); }
        }

        // 安装结果记入事件；开启提醒时再弹出托盘通知，图标按严重度。
        void Notify(string text, string severity)
        {
            // "error" is stored as a "bad" event. The tray balloon appears only when notifications
            // are enabled.
            AddEvent(severity == "error" ? "bad" : severity, "客户端安装", text);
            if (options.Notify) ShowTrayMessage(2, text, severity == "error" ? Forms.ToolTipIcon.Error
                : severity == "warn" ? Forms.ToolTipIcon.Warning : Forms.ToolTipIcon.Info);
        }

        static string ObservedOffset(string text)
        {
            // Accepts "UTC±HH:MM" with an ASCII hyphen or U+2212 as the minus sign; only "+"
            // counts as positive.
            var match = Regex.Match(text ?? "", "^UTC([+−-])([0-9]{2}):([0-9]{2})$");
            if (!match.Success) return null;
            int hours = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture), minutes = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
            // Offsets beyond ±14:00 or with minutes over 59 are rejected.
            if (minutes > 59 || hours > 14 || (hours == 14 && minutes > 0)) return null;
            // Returns decimal hours with trailing zeros trimmed: "UTC+05:30" gives "5.5", and
            // "UTC−03:45" gives "-3.75".
            return ((hours + minutes / 60m) * (match.Groups[1].Value == "+" ? 1 : -1)).ToString("G29", CultureInfo.InvariantCulture);
        }

        BaselineSnapshot CurrentBaseline()
        {
            // The exit reading is used only when public IP and automatic checks are on and the
            // last scan ran on the current network generation. Otherwise IP and country stay
            // empty.
            var egress = options.PublicIp && options.Automatic && lastScanNetworkGeneration == NetworkGeneration ? Observation("egress_default") : null;
            var zone = Observation("timezone"); var locale = Observation("locale");
            string country = (egress == null ? "" : (egress.Country ?? "")).ToUpperInvariant();
            string language = locale == null ? "" : (locale.Value ?? "");
            // Country must be a valid code after upper-casing, and language must match a tag
            // pattern: "en-US" passes, while "en_US" is left empty.
            return new BaselineSnapshot
            {
                Ip = CurrentExit(egress), Country = NetworkAudit.IsCountryCode(country) ? country : "", Utc = ObservedOffset(zone == null ? null : zone.Value),
                Language = Regex.IsMatch(language, "^[A-Za-z]{2,8}(?:-[A-Za-z0-9]{1,8})*$") ? language : ""
            };
        }

        static void ApplyBaseline(EnvironmentForm form, BaselineSnapshot snapshot)
        {
            // Empty snapshot fields leave the form's current value untouched, as the preview
            // prompt states.
            if (!String.IsNullOrEmpty(snapshot.Ip)) form.SetIps(snapshot.Ip, false);
            if (!String.IsNullOrEmpty(snapshot.Country)) form.Countries.Text = snapshot.Country;
            if (!String.IsNullOrEmpty(snapshot.Utc)) form.Utc.Text = snapshot.Utc;
            if (!String.IsNullOrEmpty(snapshot.Language)) form.Lang.Text = snapshot.Language;
        }

        void PreviewBaseline()
        {
            if (environmentForm == null) return;
            var snapshot = CurrentBaseline(); var changes = new List<string>();
            // These conditions must stay in step with ApplyBaseline so the preview lists exactly
            // the fields that will change.
            if (!String.IsNullOrEmpty(snapshot.Ip)) changes.Add("分配的出口 IP 列表 → " + MaskAddress(snapshot.Ip));
            if (!String.IsNullOrEmpty(snapshot.Country)) changes.Add("允许地区列表 → " + snapshot.Country);
            if (!String.IsNullOrEmpty(snapshot.Utc)) changes.Add("期望 UTC 偏移 → " + snapshot.Utc);
            if (!String.IsNullOrEmpty(snapshot.Language)) changes.Add("语言前缀 → " + snapshot.Language);
            if (changes.Count == 0) { SetFormMessage(baselineMessage, "尚无可采用的读数，请先完成巡检。", true); return; }
            string prompt = "下列读数将替换表单中的对应字段，请确认它们符合你的预期。\n\n" + String.Join("\n", changes.ToArray()) + "\n\n缺失的读数会保留原值。点确定只填写表单，点击「保存修改」后才生效。";
            if (MessageBox.Show(this, prompt, "预览本次巡检基准", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
            // Only fills the form; nothing is stored until the form is saved.
            ApplyBaseline(environmentForm, snapshot);
            SetFormMessage(baselineMessage, "已填写下方表单，请核对后保存。", false);
            SetFormMessage(activeEnvironmentMessage, "已采用本次巡检读数，尚未保存。", false);
            environmentForm.IpPanel.BringIntoView();
        }

        TextBox PreferenceField(Panel panel, string caption, string description, string initial, int limit, int width)
        {
            var input = FormInput(caption, initial, limit); input.MaxWidth = width;
            AddPreferenceRow(panel, caption, description, input); return input;
        }

        static string Allocations(Options opts)
        {
            // ExpectedIps wins unless blank. Otherwise the single ExpectedIp is used, or "" when
            // that is null.
            return !String.IsNullOrWhiteSpace(opts.ExpectedIps) ? opts.ExpectedIps : (opts.ExpectedIp ?? "");
        }
    }
}
