/*
 * Runs the same executable in one of two roles. With no flag it acts as a watchdog: it holds a
 * named mutex and relaunches itself with --ui, pausing for the delay WatchdogPolicy returns, until
 * that policy returns null. With --ui or --sans-chien-de-garde it shows the window directly. A
 * second instance of either role only sets the named show event so the existing window comes
 * forward, then exits with 0.
 */
namespace Dorvivo;

using System.Diagnostics;
using System.Threading;
using Dorvivo.Core;

internal static class Program
{
    public const string ShowEventName = @"Local\Dorvivo.Show";
    private const string WatchdogMutexName = @"Local\Dorvivo.Watchdog";
    private const string UiMutexName = @"Local\Dorvivo.Ui";

    [STAThread]
    private static int Main(string[] args)
    {
        AppPaths.EnsureDirectories();

        // Example: "--ui --sans-chien-de-garde" runs the UI with underWatchdog false;
        // "--sans-chien-de-garde" alone does the same.
        bool uiRole = args.Any(a => a.Equals("--ui", StringComparison.OrdinalIgnoreCase));
        bool noWatchdog = args.Any(a => a.Equals("--sans-chien-de-garde", StringComparison.OrdinalIgnoreCase));

        try
        {
            return uiRole || noWatchdog ? RunUi(underWatchdog: uiRole && !noWatchdog) : RunWatchdog(args);
        }
        catch (Exception e)
        {
            Logger.Write("Erreur fatale : " + e);
            return 1;
        }
    }

    /// <summary>
    /// When no UI has created the event yet, OpenExisting throws and the call does nothing.
    /// </summary>
    private static void SignalShow()
    {
        try
        {
            using EventWaitHandle evt = EventWaitHandle.OpenExisting(ShowEventName);
            evt.Set();
        }
        catch (Exception e) when (e is WaitHandleCannotBeOpenedException or UnauthorizedAccessException)
        {
            // Pas d'interface à réveiller.
        }
    }

    private static int RunWatchdog(string[] args)
    {
        using Mutex mutex = new(true, WatchdogMutexName, out bool first);
        // The mutex stays owned for the whole relaunch loop through the using declaration.
        if (!first)
        {
            SignalShow();
            return 0;
        }

        // ProcessPath can be null; the fallback assumes the executable's file name.
        string exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Dorvivo.exe");
        Logger.Write("Chien de garde démarré (" + string.Join(' ', args) + ")");

        var policy = new WatchdogPolicy();

        while (true)
        {
            int code;
            try
            {
                var info = new ProcessStartInfo(exe, "--ui")
                {
                    UseShellExecute = false,
                    WorkingDirectory = AppContext.BaseDirectory,
                };
                using Process? p = Process.Start(info);
                p!.WaitForExit();
                code = p.ExitCode;
            }
            catch (Exception e)
            {
                Logger.Write("Lancement de l'interface impossible : " + e.Message);
                // A failed launch goes through the policy the same way as an exit with code 1.
                code = 1;
            }

            // Null ends the watchdog; otherwise this thread sleeps and then relaunches.
            TimeSpan? delay = policy.OnExit(code, DateTimeOffset.Now);
            if (delay is null)
            {
                Logger.Write("Interface fermée normalement : arrêt du chien de garde");
                return 0;
            }

            Logger.Write($"Interface arrêtée (code {code}) : relance dans {delay.Value.TotalSeconds:0} s");
            Thread.Sleep(delay.Value);
        }
    }

    private static int RunUi(bool underWatchdog)
    {
        using Mutex mutex = new(true, UiMutexName, out bool first);
        // A separate mutex lets the watchdog and its child UI each own their own.
        if (!first)
        {
            SignalShow();
            return 0;
        }

        // CatchException sends UI-thread exceptions to the ThreadException handler, which only
        // logs them, so the form keeps running.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Logger.Write("Exception interface : " + e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Logger.Write("Exception non gérée : " + e.ExceptionObject);

        ApplicationConfiguration.Initialize();
        try
        {
            Application.SetDefaultFont(new Font(new FontFamily("Segoe UI"), 10f));
        }
        catch (ArgumentException)
        {
            // Police absente : la police par défaut convient.
        }

        using var form = new MainForm(underWatchdog);
        // Un second lancement réveille cette fenêtre (voir SignalShow).
        using var show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        // The callback runs on a pool thread, so BeginInvoke moves the restore onto the UI thread.
        // Signals that arrive before the handle exists are ignored.
        ThreadPool.RegisterWaitForSingleObject(show, (_, _) =>
        {
            if (form.IsHandleCreated) form.BeginInvoke(() => { form.WindowState = FormWindowState.Normal; form.Activate(); });
        }, null, Timeout.Infinite, executeOnlyOnce: false);
        Application.Run(form);
        // Becomes the process exit code, which the watchdog passes to its policy.
        return form.ExitCode;
    }
}
