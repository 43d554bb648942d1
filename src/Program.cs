/*
 * Starts the app once per Windows user: a session-local named mutex keyed by the user's SID
 * decides which process runs. A later launch signals a named auto-reset event instead, and the
 * running process answers each signal by opening its window on the WPF dispatcher thread. The
 * first process builds a membership session around a guard window that keeps data under local app
 * data, then runs the dispatcher until an explicit shutdown.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Windows;

namespace GuardDesk
{
    internal static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var trayStart = Array.Exists(args, delegate(string a) { return a == "--tray"; });

            bool newApp;
            string userSid = WindowsIdentity.GetCurrent().User.Value;
            string appKey = @"Local\GallebexGuardDesk.Local.v1." + userSid;
            // Asking for initial ownership means newApp is true only when this call created the
            // mutex and this process owns it.
            var instance = new Mutex(true, appKey, out newApp);

            try
            {
                bool openCreated;
                using (var open = new EventWaitHandle(false, EventResetMode.AutoReset,
                    appKey + ".Membership.Open", out openCreated))
                {
                    if (!newApp)
                    {
                        if (!trayStart)
                        {
                            // If this launch created the event, the mutex holder has no such event
                            // to listen on, so the user is told to quit it instead.
                            if (openCreated)
                                MessageBox.Show("旧版本环境守护正在运行。请先从其托盘菜单退出，再打开会员版。",
                                    "Gallebex 环境守护", MessageBoxButton.OK, MessageBoxImage.Information);
                            else open.Set();
                        }
                        // A second launch with --tray exits without signalling or showing
                        // anything.
                        return;
                    }

                    try
                    {
                        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                        var localDataRoot = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "GallebexGuardDesk");
                        var factory = new Func<IMembershipGuard>(
                            () => new GuardWindow(new LocalStore(localDataRoot), null, null, true, false));
                        using (var membership = new MembershipSession(app, new MembershipClient(),
                            factory, trayStart, null, null, null))
                        {
                            // Timeout -1 and executeOnlyOnce false keep the wait armed for every
                            // signal; each Set wakes one callback, posted to the dispatcher unless
                            // shutdown has begun.
                            var registration = ThreadPool.RegisterWaitForSingleObject(open,
                                delegate
                                {
                                    if (!app.Dispatcher.HasShutdownStarted)
                                        app.Dispatcher.BeginInvoke(new Action(membership.Open));
                                }, null, -1, false);
                            try
                            {
                                // Queued before Run so Start executes on the dispatcher once the
                                // loop begins.
                                app.Dispatcher.BeginInvoke(new Action(membership.Start));
                                app.Run();
                            }
                            finally { registration.Unregister(null); }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("启动遇到问题。\n" + ex.GetBaseException().Message,
                            "Gallebex 环境守护", MessageBoxButton.OK, MessageBoxImage.Error);
                        // A startup failure is shown with its innermost message and ends the
                        // process with exit code 1.
                        Environment.ExitCode = 1;
                    }
                    finally { instance.ReleaseMutex(); }
                }
            }
            finally { instance.Dispose(); }
        }
    }
}
