/*
 * Gates a guard window's membership features on status fetched from a client, rechecking from a
 * one-second dispatcher timer and from user actions. Start builds the guard and page, hands the
 * guard a live Valid predicate and runs the first Tick. Tick starts RefreshAsync, which passes the
 * server status to ApplyStatus; that sets a deadline on an elapsed-time clock and switches access
 * on or off. Import, copy and website actions build or parse links through MembershipLinks. A
 * generation counter drops refresh results that arrive after an import has switched the access
 * code.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace GuardDesk
{
    internal sealed class MembershipSession : IDisposable
    {
        private readonly Application app;
        private readonly IMembershipClient client;
        private readonly Func<IMembershipGuard> createGuard;
        private readonly Func<TimeSpan> elapsed;
        private readonly Action<string> openWebsite;
        private readonly MembershipLinks links;
        private readonly bool preview;
        private readonly DispatcherTimer timer;
        /// <summary>
        /// Deadline on the elapsed clock, not wall time; zero means not valid.
        /// </summary>
        private TimeSpan validUntil;
        /// <summary>
        /// Elapsed time at which Tick may start the next refresh; zero forces one on the next tick.
        /// </summary>
        private TimeSpan nextCheck;
        private DateTime expiresUtc;
        private IMembershipGuard guard;
        private MembershipPage panel;
        /// <summary>
        /// Null until the first access decision and again after Observe catches a failure, so the
        /// next SetAccess call always applies.
        /// </summary>
        private bool? lastAccess;
        private bool trayStart;
        private bool started, disposed, checking, importing;
        /// <summary>
        /// Incremented by a successful import so that a refresh started under the previous code
        /// discards its result.
        /// </summary>
        private int accountGeneration;

        internal MembershipSession(Application app, IMembershipClient client,
            Func<IMembershipGuard> createGuard, bool trayStart, Func<TimeSpan> elapsed = null,
            Action<string> openWebsite = null, Uri previewPurchasePage = null)
        {
            this.app = app;
            this.client = client;
            this.createGuard = createGuard;
            this.trayStart = trayStart;
            preview = previewPurchasePage != null;
            links = new MembershipLinks(previewPurchasePage);
            var clock = Stopwatch.StartNew();
            // The default clock starts at construction and is monotonic, so changing the system
            // time cannot extend validity.
            this.elapsed = elapsed ?? (() => clock.Elapsed);
            this.openWebsite = openWebsite ?? (url => Process.Start(
                new ProcessStartInfo(url) { UseShellExecute = true }));
            timer = new DispatcherTimer(DispatcherPriority.Send, app.Dispatcher)
            { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (sender, args) => Tick();
        }

        /// <summary>
        /// True after Dispose or once the dispatcher begins shutting down; every public entry point
        /// returns early on it.
        /// </summary>
        private bool Stopped { get { return disposed || app.Dispatcher.HasShutdownStarted; } }

        private bool Valid { get { return !Stopped && elapsed() < validUntil; } }

        internal void Start()
        {
            // Repeated calls do nothing, and after Dispose it never starts.
            if (started || Stopped) return;
            started = true;
            guard = createGuard();
            panel = new MembershipPage(this, preview);
            // The guard receives a predicate rather than a value, so it sees expiry as soon as the
            // clock passes validUntil.
            guard.AttachMembership(panel, () => Valid);
            app.MainWindow = guard.Window;
            // Closing the shell shuts down the application; Dispose unsubscribes first so its own
            // Close does not trigger this.
            guard.Window.Closed += OnShellClosed;
            if (!trayStart) guard.Window.Show();
            timer.Start();
            // nextCheck starts at zero, so this first Tick launches a refresh at once.
            Tick();
        }

        private void OnShellClosed(object sender, EventArgs args)
        {
            if (!Stopped) app.Shutdown();
        }

        internal void Open()
        {
            if (Stopped) return;
            trayStart = false;
            // Clearing trayStart before Start means the window is shown even if the session began
            // in the tray.
            if (!started) { Start(); return; }
            Tick(); guard.OpenWindow();
        }

        internal void Tick()
        {
            if (Stopped) return;
            // Access is revoked as soon as the deadline passes, without waiting for the server,
            // and a recheck is forced.
            if (lastAccess == true && !Valid)
            {
                SetAccess(false);
                panel.SetUnverified("正在重新核验会员，到期或暂时离线时会暂停巡检。");
                nextCheck = TimeSpan.Zero;
            }
            // At most one refresh runs at a time, and none runs while an import is in progress.
            if (!checking && !importing && elapsed() >= nextCheck) Observe(RefreshAsync());
        }

        /// <summary>
        /// Status request errors are handled inside RefreshAsync, so this catches failures from
        /// other steps such as guard calls; it then resets to an unknown, denied state.
        /// </summary>
        private async void Observe(Task operation)
        {
            try { await operation; }
            catch (Exception)
            {
                if (Stopped) return;
                validUntil = TimeSpan.Zero; lastAccess = null; SetAccess(false);
                panel.SetUnverified("无法启动环境守护，请关闭后重试。");
            }
        }

        internal async Task RefreshAsync()
        {
            if (Stopped || checking || importing) return;
            checking = true;
            int generation = accountGeneration;
            // Taken before the await so network latency counts against the validity window.
            var sent = elapsed();
            try
            {
                MembershipStatus status;
                try
                {
                    status = await client.GetStatusAsync();
                }
                catch (Exception error)
                {
                    // Errors from a refresh superseded by an import, or arriving after stop, are
                    // ignored.
                    if (!Stopped && generation == accountGeneration)
                    {
                        string message = "会员核验失败。" + error.GetBaseException().Message;
                        // A failed check while still valid keeps access and only shows the
                        // message.
                        if (!Valid) { SetAccess(false); panel.SetUnverified(message); }
                        else panel.SetStatus(message);
                    }
                    return;
                }
                if (Stopped || generation != accountGeneration) return;
                ApplyStatus(status, sent);
            }
            finally
            {
                checking = false;
                // Runs even on failure: for example, finishing at 100s while valid schedules the
                // next check at 160s; while invalid, at 130s.
                nextCheck = elapsed() + TimeSpan.FromSeconds(Valid ? 60 : 30);
            }
        }

        private void ApplyStatus(MembershipStatus status, TimeSpan sent)
        {
            var window = TimeSpan.FromMinutes(5);
            // Remaining time is measured against the server's clock, so local clock skew does not
            // matter.
            var remote = status.ExpiresUtc - status.ServerUtc;
            // Example: sent at 100s with 2 minutes left gives validUntil 220s; with 3 days left
            // the 5-minute cap gives 400s.
            validUntil = status.Active && remote > TimeSpan.Zero
                ? sent + (remote < window ? remote : window) : TimeSpan.Zero;
            expiresUtc = status.ExpiresUtc;
            // Read through Valid, so a response slower than the remaining time already yields no
            // access.
            bool allowed = Valid;
            panel.SetAccount(allowed, expiresUtc, status.LastPaidPlan);
            SetAccess(allowed);
        }

        private void SetAccess(bool allowed)
        {
            // Nothing happens until a guard exists or when the state is unchanged.
            if (guard == null || lastAccess == allowed) return;
            Window shell = guard.Window;
            guard.SetMembershipAccess(allowed);
            lastAccess = allowed;
            if (allowed && trayStart)
            {
                // When access is granted at tray start, the window is shown and hidden while
                // transparent and out of the taskbar, then its display settings are restored.
                shell.ShowActivated = false; shell.ShowInTaskbar = false; shell.Opacity = 0;
                shell.Show(); shell.Hide(); shell.Opacity = 1;
                shell.ShowInTaskbar = true; shell.ShowActivated = true;
            }
            // Losing access brings a hidden window forward so the membership page is visible.
            if (!allowed && !shell.IsVisible) guard.OpenWindow();
            trayStart = false;
        }

        internal void OpenWebsite()
        {
            if (Stopped || importing || panel == null) return;
            // Until the first check produces a decision, it is unknown which page applies.
            if (checking && lastAccess == null)
            {
                panel.SetAction("正在核验本机订阅，完成后即可打开对应的官网购买或续费页面。");
                return;
            }
            try
            {
                // With no paid expiry on record the plain page opens; otherwise the link carries
                // this machine's access code.
                string url = expiresUtc == DateTime.MinValue ? links.Page
                    : links.ForAccount(client.GetOrCreateAccessCode());
                openWebsite(url);
                panel.SetAction("官网已打开。付款后复制订阅链接，回到这里导入。");
            }
            catch (Exception) { panel.SetAction("未能打开官网，请检查默认浏览器后重试。"); }
        }

        internal void CopySubscription()
        {
            // The link can be copied only while membership is currently valid.
            if (Stopped || !Valid || panel == null) return;
            try
            {
                Clipboard.SetText(links.ForAccount(client.GetOrCreateAccessCode()));
                panel.SetAction("订阅链接已复制，请私密保存。");
            }
            catch (Exception) { panel.SetAction("暂时无法复制订阅链接。"); }
        }

        internal async Task<bool> ImportAsync(string link)
        {
            string code;
            if (Stopped || importing || panel == null) return false;
            if (!links.TryRead(link, out code))
            {
                panel.SetAction(preview
                    ? "请粘贴本次体验官网付款后提供的完整订阅链接。"
                    : "链接格式不正确，请复制环境守护官网付款后提供的完整订阅链接。");
                return false;
            }

            importing = true;
            // Captures the page so that, if Dispose clears panel during the await, the result is
            // not shown on a dead page.
            MembershipPage sent = panel;
            sent.SetBusy(true); sent.SetAction("正在向会员服务核验订阅…");
            try
            {
                var start = elapsed();
                MembershipStatus status = await client.GetStatusAsync(code);
                if (Stopped || sent != panel) return false;
                // Rejects a status whose remaining time was used up by the round trip: for
                // example, 2s left after a 3s request.
                if (!status.Active || status.ExpiresUtc - status.ServerUtc <= elapsed() - start)
                {
                    // An expiry of MinValue means the link never had a paid membership, as opposed
                    // to one that has expired.
                    sent.SetAction(status.ExpiresUtc > DateTime.MinValue
                        ? "这个订阅已失效，请在官网确认有效期后重试。"
                        : "这个链接还没有有效会员，请在官网确认付款后重试。");
                    return false;
                }
                client.UseAccessCode(code);
                // Incremented before ApplyStatus so that a refresh in flight for the old code
                // discards its result when it resumes.
                accountGeneration++;
                trayStart = false;
                ApplyStatus(status, start);
                sent.SetAction("订阅已导入，可以使用环境巡检。");
                return true;
            }
            catch (Exception error)
            {
                if (!Stopped && sent == panel) sent.SetAction("导入失败，已保留当前订阅。"
                    + error.GetBaseException().Message);
                return false;
            }
            finally { importing = false; if (sent == panel) sent.SetBusy(false); }
        }

        public void Dispose()
        {
            // Marking disposed first makes Stopped true, so pending callbacks and refresh
            // continuations exit early.
            disposed = true; timer.Stop();
            if (guard != null)
            {
                guard.Window.Closed -= OnShellClosed;
                guard.Dispose();
                // The window is closed only while the dispatcher is still running.
                if (!app.Dispatcher.HasShutdownStarted) guard.Window.Close();
                guard = null;
            }
            panel = null;
        }
    }

    /// <summary>
    /// Builds and parses links of the form Page followed by "#sub=" and a 64-character lowercase
    /// hex code.
    /// </summary>
    internal sealed class MembershipLinks
    {
        internal const string OfficialPage = "https://vendor-portal.example/membership.html";
        internal readonly string Page;
        internal MembershipLinks(Uri previewPage = null)
        {
            Page = OfficialPage;
            if (previewPage == null) return;
            if (!previewPage.IsAbsoluteUri || previewPage.Scheme != Uri.UriSchemeHttp
                || previewPage.Host != "127.0.0.1" || previewPage.Port < 1
                || previewPage.UserInfo.Length != 0 || previewPage.AbsolutePath != "/membership.html"
                || previewPage.Query.Length != 0 || previewPage.Fragment.Length != 0)
            {
                throw new ArgumentException("体验版官网地址无效。");
            }
            Page = previewPage.AbsoluteUri;
        }

        internal bool TryRead(string input, out string credential)
        {
            credential = null;
            // The length limit applies before trimming, so padded input over 2048 characters is
            // rejected.
            if (string.IsNullOrWhiteSpace(input) || input.Length > 2048) return false;
            string value = input.Trim(), prefix = Page + "#sub=";
            // The exact length plus an ordinal prefix match rule out anything appended after the
            // code.
            if (value.Length != prefix.Length + 64 || !value.StartsWith(
                prefix, StringComparison.Ordinal)) return false;
            string code = value.Substring(prefix.Length);
            if (!ValidCode(code)) return false;
            credential = code;
            return true;
        }

        internal string ForAccount(string code)
        {
            // Throws rather than returning a bad link; both callers catch it and show a message.
            if (!ValidCode(code)) throw new ArgumentException("本机订阅记录无效，请重新导入。");
            return Page + "#sub=" + code;
        }

        private static bool ValidCode(string value)
        {
            if (value == null || value.Length != 64) return false;
            // Only lowercase hex is accepted, so an uppercase code fails.
            foreach (char c in value) if (!(c >= '0' && c <= '9' || c >= 'a' && c <= 'f'))
                return false;
            return true;
        }
    }
}
