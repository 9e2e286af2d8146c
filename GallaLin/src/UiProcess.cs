/*
 * Runs the UI process. A named mutex keeps it to a single instance, and the process opens the
 * store from `--data-dir`, builds MainWindow and runs WPF until an explicit shutdown. Commands
 * from the host arrive through a pipe endpoint and are marshalled onto the dispatcher, where the
 * local Handle function turns each one into a window call plus a reply string. An optional startup
 * cover window, passed as `--loading-hwnd`, is polled while the UI starts. Once the first frame
 * has rendered, the window handle is handed over to it, and if the cover has gone the UI shuts
 * itself down. UiBridge and RemoteHotkey forward change notices and hotkey requests to the host
 * over Ipc.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace GallaLin;

internal static class UiProcess
{
    public static int Run(string[] args)
    {
        // A second instance returns 0 at once; the first instance keeps the mutex until it
        // releases it after app.Run returns.
        using var mutex = new System.Threading.Mutex(true, "Local\\" + Ipc.Name("UI"), out bool created);
        if (!created) return 0;
        int coverIndex = Array.IndexOf(args, "--loading-hwnd");
        // The cover handle is the value after `--loading-hwnd`; when that value is missing or not
        // numeric the handle is zero, which turns off all cover checks.
        nint cover = coverIndex >= 0 && coverIndex + 1 < args.Length && long.TryParse(args[coverIndex + 1], out long coverValue)
            ? new nint(coverValue) : nint.Zero;
        try
        {
            if (Ipc.TestScope.Length > 0)
            {
                if (Environment.GetEnvironmentVariable("GALLALIN_TEST_STARTUP_FAIL") == "1") return 23;
                // A test delay is clamped to 0–5000 ms and slept in 50 ms slices, so 120 sleeps
                // 50, 50 and 20. Each slice first checks that the cover is still alive, so an
                // abandoned start ends early with 0.
                if (int.TryParse(Environment.GetEnvironmentVariable("GALLALIN_TEST_STARTUP_DELAY_MS"), out int delay))
                    for (int remaining = Math.Clamp(delay, 0, 5000); remaining > 0; remaining -= 50)
                    {
                        if (cover != nint.Zero && !StartupCover.Alive(cover)) return 0;
                        System.Threading.Thread.Sleep(Math.Min(50, remaining));
                    }
            }
            int index = Array.IndexOf(args, "--data-dir");
            // Without a data directory the process returns 2 before any window exists; this path,
            // like the test return of 23, bypasses the cover failure report.
            if (index < 0 || index + 1 >= args.Length) return 2;
            StartupTrace.Mark("ui-store-start");
            using Store store = Store.OpenUi(System.IO.Path.GetFullPath(args[index + 1]));
            StartupTrace.Mark("ui-store-ready");
            // With explicit shutdown, closing or hiding windows never ends app.Run by itself.
            Application app = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // Dispatcher exceptions are reported and marked handled so the UI process keeps
            // running.
            app.DispatcherUnhandledException += (_, e) => { MainWindow.Report(e.Exception); e.Handled = true; };
            index = Array.IndexOf(args, "--hotkey");
            string? keyCombination = index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
            index = Array.IndexOf(args, "--command");
            string? initial = index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
            UiBridge bridge = new(keyCombination);
            StartupTrace.Mark("ui-bridge-ready");
            // A `--command` of newnote passes true, newtask passes false and anything else passes
            // null. The last argument is false only for those two commands.
            MainWindow window = new(store, bridge,
                initial == "newnote" ? true : initial == "newtask" ? false : null,
                initial is not ("newnote" or "newtask"));
            app.MainWindow = window;
            index = Array.IndexOf(args, "--placement");
            if (index >= 0 && index + 1 < args.Length && StartupPlacement.Parse(args[index + 1]) is StartupPlacement startup)
                window.PrepareStartup(startup, cover);
            StartupTrace.Mark("ui-window-constructed");
            // The flag makes the handover run only on the first ContentRendered.
            bool firstFrame = true;
            window.ContentRendered += (_, _) =>
            {
                if (!firstFrame) return;
                firstFrame = false;
                StartupTrace.Mark("ui-content-rendered");
                // Draw the real first frame before exposing the passive host
                // placeholder, so activating the window never shows empty chrome.
                window.ReleaseStartup();
                // If the cover closed while the window was rendering, the UI exits instead of
                // announcing itself as ready.
                if (cover != nint.Zero && !StartupCover.Alive(cover))
                {
                    window.Exit();
                    return;
                }
                StartupCover.Ready(cover, new WindowInteropHelper(window).Handle);
            };
            app.SessionEnding += (_, e) =>
            {
                // Session end is cancelled whenever the window refuses to prepare for it.
                if (!window.PrepareSessionEnd()) e.Cancel = true;
            };

            // Handle runs on the dispatcher thread, both from the pipe and from the startup code
            // below. Its return value is the reply string: "ok", "cancel", "error" or a test
            // state.
            string Handle(string? command, string argument)
            {
                switch (command)
                {
                    case "toggle": window.ToggleFromTray(); break;
                    case "newtask": window.NewTaskFromTray(); break;
                    case "newnote": window.NewNoteFromTray(); break;
                    // Settings and toast are queued after the current call, so the reply is
                    // produced before the window reveals itself and acts.
                    case "settings": app.Dispatcher.BeginInvoke(new Action(() => { window.Reveal(); window.SettingsFromTray(); })); break;
                    case "toast": app.Dispatcher.BeginInvoke(new Action(() => { window.Reveal(); window.HandleToast(argument); })); break;
                    case "events": window.EventsChanged(); break;
                    case "test-note-draft" when Ipc.TestScope.Length > 0: window.WarmDraftForTest(false); return "ok";
                    case "test-task-draft" when Ipc.TestScope.Length > 0: window.WarmDraftForTest(true); return "ok";
                    case "test-state" when Ipc.TestScope.Length > 0: return window.WarmStateForTest();
                    // Only the exact arguments "0" and "1" match, and only in test scope; any
                    // other argument falls through to default and reveals the window.
                    case "test-fast-open" when Ipc.TestScope.Length > 0 && argument is "0" or "1":
                        store.Set("ui.fastOpen", argument); return "ok";
                    case "test-hide" when Ipc.TestScope.Length > 0: window.HideForTest(); break;
                    case "test-focus-header" when Ipc.TestScope.Length > 0:
                        window.FocusIdleHeader(); break;
                    case "exit":
                        // While an owned dialog is open, exit brings the first dialog forward and
                        // answers "cancel" instead of quitting.
                        if (window.OwnedWindows.Count > 0)
                        {
                            window.OwnedWindows[0].Activate();
                            return "cancel";
                        }
                        if (!window.AllowRemoteExit()) return "cancel";
                        // Exit is delayed by 100 ms, so "ok" is returned and the pipe reply
                        // completes before the window exits.
                        DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
                        timer.Tick += (_, _) => { timer.Stop(); window.Exit(); };
                        timer.Start();
                        break;
                    default: window.Reveal(); break;
                }
                return "ok";
            }

            using PipeEndpoint endpoint = new("UI", (command, argument) =>
            {
                // Asynchronous continuations keep the pipe's awaiting code from running inline on
                // the UI thread inside SetResult.
                TaskCompletionSource<string> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
                app.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // A failed command is reported and answered with "error", so the completion is
                    // always set and the caller never hangs.
                    try { completion.SetResult(Handle(command, argument)); }
                    catch (Exception exception)
                    {
                        MainWindow.Report(exception);
                        completion.SetResult("error");
                    }
                }));
                return completion.Task;
            });
            // If the cover vanished during setup, background work is disposed and the process ends
            // without running the app loop.
            if (cover != nint.Zero && !StartupCover.Alive(cover))
            {
                window.DisposeBackground();
                return 0;
            }
            // Preload only prepares the window while it stays hidden. Newnote and newtask are
            // handled at once. Any other command runs after Reveal, once the dispatcher starts
            // pumping.
            if (Array.IndexOf(args, "--preload") >= 0) window.PrepareHiddenUi();
            else if (initial is "newnote" or "newtask") Handle(initial, "");
            else
            {
                window.Reveal();
                if (initial is not null)
                    app.Dispatcher.BeginInvoke(() => Handle(initial, ""));
            }
            StartupTrace.Mark("ui-reveal-returned");
            index = Array.IndexOf(args, "--toast");
            if (index >= 0 && index + 1 < args.Length)
            {
                string toast = args[index + 1];
                // The toast is queued, so it is handled only after app.Run has started.
                app.Dispatcher.BeginInvoke(() => Handle("toast", toast));
            }
            app.Run();
            window.DisposeBackground();
            mutex.ReleaseMutex();
            return 0;
        }
        catch (Exception exception)
        {
            // A startup failure tells the cover and shows the message box, then returns 1.
            StartupCover.Failed(cover);
            MessageBox.Show(exception.Message, "Под рукой", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
    }

    /// <summary>The UI's view of the window services: the host owns the
    /// system-wide hotkey binding.</summary>
    private sealed class UiBridge : IWindowServices
    {
        /// <summary>
        /// When no hotkey was given on the command line, RemoteHotkey asks the host for it
        /// synchronously during construction.
        /// </summary>
        public UiBridge(string? combination) => Hotkey = new RemoteHotkey(combination);
        public IHotkey Hotkey { get; }
        public bool CloseOnHide => true;

        /// <summary>The host only learns that something changed.</summary>
        public void ScheduleNext() => Notify();

        /// <summary>
        /// All send errors are swallowed. ScheduleNext discards the returned task, so the notice is
        /// fire-and-forget.
        /// </summary>
        private static async Task Notify()
        {
            try { await Ipc.Send("Host", "changed", ""); } catch { }
        }
    }

    internal sealed class RemoteHotkey : IHotkey
    {
        public string? Combination { get; private set; }
        public RemoteHotkey(string? combination) =>
            Combination = combination ?? Ipc.Send("Host", "getkey", "").GetAwaiter().GetResult();
        public bool Register(string combination)
        {
            // Only an "ok" reply from the host counts as success; on any other reply Combination
            // keeps its old value.
            bool ok = Ipc.Send("Host", "setkey", combination).GetAwaiter().GetResult() == "ok";
            if (ok) Combination = combination;
            return ok;
        }
    }
}
