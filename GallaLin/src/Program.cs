/*
 * Main picks one run mode from the command line and returns its exit code. Diagnostic and test
 * switches are checked in a fixed order, and the first match wins, so a command line with two of
 * them runs only the earlier one. Most of them exit with 2 when no --test-dir value follows. With
 * none of these switches, a per-user named mutex keeps a single instance: a later launch only
 * signals the first instance to show itself, while the first opens the store and runs the message
 * loop until it ends.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using System.Windows.Forms;

namespace GallaLin;
internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        StartupTrace.Mark("main");
        // The list pattern matches only exactly three arguments starting with --verify-release;
        // the installer is checked synchronously, giving 0 when valid and 1 when invalid or on any
        // exception, such as an unreadable or unparsable release file.
        if (args is ["--verify-release", var path, var file])
        {
            try
            {
                AppUpdate.Release release = AppUpdate.Parse(File.ReadAllBytes(path));
                bool valid = AppUpdate.VerifyInstaller(file, release, CancellationToken.None).GetAwaiter().GetResult();
                return valid ? 0 : 1;
            }
            catch
            {
                return 1;
            }
        }
        if (args.Contains("--productivity-test"))
        {
            // The test directory is the element after the first --test-dir. For example,
            // --productivity-test --test-dir out gives index 1, and 1 + 1 < 3, so args[2] is used.
            // A missing flag, or one in the last position, returns 2 before any test runs.
            int index = Array.IndexOf(args, "--test-dir");
            if (index < 0 || index + 1 >= args.Length)
            {
                return 2;
            }

            return ProductivityDiagnostics.Run(Path.GetFullPath(args[index + 1]));
        }
        if (args.Contains("--password-ui-test"))
        {
            int index = Array.IndexOf(args, "--test-dir");
            if (index < 0 || index + 1 >= args.Length)
            {
                return 2;
            }
            return MainWindow.RunPasswordUiTest(Path.GetFullPath(args[index + 1]), args.Contains("--ordering-only"));
        }
        if (args.Contains("--password-typing-test"))
        {
            int index = Array.IndexOf(args, "--test-dir");
            if (index < 0 || index + 1 >= args.Length)
            {
                return 2;
            }
            return MainWindow.RunPasswordTypingTest(Path.GetFullPath(args[index + 1]));
        }
        if (args.Contains("--glass-preview"))
        {
            int index = Array.IndexOf(args, "--test-dir");
            if (index < 0 || index + 1 >= args.Length)
            {
                return 2;
            }
            return MainWindow.RunGlassPreview(Path.GetFullPath(args[index + 1]));
        }
        if (args.Contains("--visual-audit-test"))
        {
            int index = Array.IndexOf(args, "--test-dir");
            if (index < 0 || index + 1 >= args.Length)
            {
                return 2;
            }
            return MainWindow.RunVisualAudit(Path.GetFullPath(args[index + 1]));
        }
        if (args.Contains("--vault-test"))
        {
            int index = Array.IndexOf(args, "--test-dir");
            if (index < 0 || index + 1 >= args.Length)
            {
                return 2;
            }
            return VaultDiagnostics.Run(Path.GetFullPath(args[index + 1]));
        }
        if (args.Contains("--notification-probe"))
        {
            int index = Array.IndexOf(args, "--test-dir");
            // The probe also exits with 2 when Ipc.TestScope is empty.
            if (index < 0 || index + 1 >= args.Length || Ipc.TestScope.Length == 0)
            {
                return 2;
            }
            return NotificationProbe.Run(Path.GetFullPath(args[index + 1]));
        }
        if (args.Contains("--unregister-notifications"))
        {
            ToastNotificationManagerCompat.Uninstall();
            return 0;
        }
        if (args.Contains("--note-style-test"))
        {
            int index = Array.IndexOf(args, "--test-dir");
            if (index < 0 || index + 1 >= args.Length)
            {
                return 2;
            }
            // --skip-clipboard turns the third argument false; --note-controls-test below always
            // passes false, true instead.
            return MainWindow.RunNoteControlsTest(Path.GetFullPath(args[index + 1]), true, !args.Contains("--skip-clipboard"));
        }
        if (args.Contains("--note-controls-test"))
        {
            int index = Array.IndexOf(args, "--test-dir");
            if (index < 0 || index + 1 >= args.Length)
            {
                return 2;
            }
            return MainWindow.RunNoteControlsTest(Path.GetFullPath(args[index + 1]), false, true);
        }
        if (args.Contains("--task-checklist-test"))
        {
            int index = Array.IndexOf(args, "--test-dir");
            if (index < 0 || index + 1 >= args.Length)
            {
                return 2;
            }
            return MainWindow.RunChecklistInteractionTest(Path.GetFullPath(args[index + 1]));
        }
        if (args.Contains("--self-test"))
        {
            return SelfTests.Run(args);
        }
        if (args.Contains("--startup-test"))
        {
            int index = Array.IndexOf(args, "--test-dir");
            if (index < 0 || index + 1 >= args.Length)
            {
                return 2;
            }
            return MainWindow.RunNoteRenderingTest(Path.GetFullPath(args[index + 1]), true);
        }
        if (args.Contains("--note-rendering-test"))
        {
            int index = Array.IndexOf(args, "--test-dir");
            if (index < 0 || index + 1 >= args.Length)
            {
                return 2;
            }
            return MainWindow.RunNoteRenderingTest(Path.GetFullPath(args[index + 1]), false);
        }
        if (args.Contains("--performance-test"))
        {
            return PerformanceTests.Run(args);
        }
        if (args.Contains("--ui"))
        {
            return UiProcess.Run(args);
        }
        // Appending Ipc.TestScope to the user's SID gives each user, and each test scope, its own
        // mutex and show event; the Local\ prefix keeps both names within the current session.
        string scope = System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value + Ipc.TestScope;
        using Mutex mutex = new(true, "Local\\GallaLin-" + scope, out bool first);
        using EventWaitHandle showRequest = new(false, EventResetMode.AutoReset, "Local\\GallaLin-show-" + scope);
        // first is true only when this call created the mutex, and initiallyOwned then gives this
        // thread ownership. A later launch sets the auto-reset event so the running instance
        // reveals itself, and exits 0 without opening the store.
        if (!first)
        {
            showRequest.Set();
            return 0;
        }

        using Mutex installerLock = new(false, "Local\\GallaLin-Installer" + Ipc.TestScope);
        string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GallaLin");
        int dataIndex = Array.IndexOf(args, "--data-dir");
        if (dataIndex >= 0 && dataIndex + 1 < args.Length)
        {
            dataFolder = Path.GetFullPath(args[dataIndex + 1]);
        }
        try
        {
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            Application.EnableVisualStyles();
            using Store store = new(dataFolder);
            using BackgroundContext app = new(store, args);
            // With an infinite timeout and executeOnlyOnce false, every Set from a later launch
            // runs the callback on a thread-pool thread, which goes through app.Post instead of
            // calling Reveal there.
            RegisteredWaitHandle wait = ThreadPool.RegisterWaitForSingleObject(showRequest, (_, _) => app.Post(app.Reveal), null, Timeout.Infinite, false);
            Application.Run(app);
            // ReleaseMutex must run on the thread that acquired the mutex, which is this one,
            // after the message loop returns.
            wait.Unregister(null);
            mutex.ReleaseMutex();
            return 0;
        }
        catch (Exception exception)
        {
            // Any exception from opening the store, building the context or the message loop ends
            // here with its message shown and exit code 1.
            MessageBox.Show("Не удалось открыть «Под рукой». Данные не заменены.\n\n" + exception.Message, "Под рукой", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
