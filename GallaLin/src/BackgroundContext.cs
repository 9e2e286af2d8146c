/*
 * Runs the tray-resident host process. It owns the tray icon and menu, a global hotkey, a pipe
 * endpoint and the reminder and update timers, and it starts or signals a separate UI process that
 * runs the same executable. Pipe commands, toast activations and system events are all routed
 * through Post, so the fields here are read and written on the thread that created the dispatch
 * control. OpenUi, one call at a time through uiGate, does one of three things: preloads a hidden
 * UI, starts a UI behind a loading cover, or forwards the command to a running UI over IPC.
 * ProcessEvents takes due reminders from the store, notifies the user, then re-arms the timer for
 * the next reminder or midnight. A once-a-minute tick drives update checks that throttle
 * themselves to one a day.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;

namespace GallaLin;

internal sealed class BackgroundContext : ApplicationContext {
    private readonly Store store;
    private readonly MessageWindow messages;
    private readonly NotifyIcon tray;
    private readonly TrayIcons trayIcons;
    /// <summary>
    /// Never shown. Its handle is forced in the constructor so Post can BeginInvoke onto this
    /// thread.
    /// </summary>
    private readonly Control dispatch = new();
    /// <summary>
    /// Used one-shot: each Tick stops it before ProcessEvents, and ScheduleNext restarts it with a
    /// fresh interval.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new();
    private readonly PipeEndpoint endpoint;
    /// <summary>
    /// Lets only one OpenUi run at a time, so two quick requests cannot both see no UI and start
    /// two processes.
    /// </summary>
    private readonly SemaphoreSlim uiGate = new(1, 1);
    /// <summary>
    /// Ticks every 60000 ms. CheckUpdate itself returns early when the last automatic check is
    /// under 86400 s old.
    /// </summary>
    private readonly System.Windows.Forms.Timer updateTimer = new() { Interval = 60000 };
    /// <summary>
    /// Cancelled in StopUpdates so an in-flight Prepare or VerifyInstaller stops on dispose.
    /// </summary>
    private readonly CancellationTokenSource updateStop = new();
    private ClipboardExpiry? clipboardExpiry;
    /// <summary>
    /// The Exited handlers clear this only if it still refers to their own process, so a newer UI
    /// is not forgotten.
    /// </summary>
    private Process? ui;
    private LoadingWindow? loadingWindow;
    /// <summary>
    /// Set only under a test scope. It stays set after the cover closes, so test-state can still
    /// report its data.
    /// </summary>
    private LoadingWindow? lastLoadingForTest;
    /// <summary>
    /// Set by the cover's cancel callback and reset before each start. CancelStartingUi does
    /// nothing unless it is set.
    /// </summary>
    private bool startupCancelled;
    private readonly Hotkey hotkey;
    private bool disposed;
    /// <summary>
    /// The release whose installer is ready. RestartForUpdate refuses to run while this is null.
    /// </summary>
    private AppUpdate.Release? stagedUpdate;
    private string updateStatus = "Обновления ещё не проверялись.";
    private bool checkingUpdate;
    private bool restartingForUpdate;
    /// <summary>
    /// True only while the update-offer balloon is up, so clicking an error balloon does not
    /// trigger a restart.
    /// </summary>
    private bool updateBalloon;

    public BackgroundContext(Store store, string[] args) {
        // Under a test scope the store is seeded from environment variables before anything reads
        // it. A value that fails to parse yields no placement and writes nothing.
        if (Ipc.TestScope.Length > 0) {
            if (StartupPlacement.Parse(Environment.GetEnvironmentVariable("GALLALIN_TEST_GEOMETRY") ?? "") is StartupPlacement placement)
                store.SetMany(
                    ("window.x", placement.Bounds.X.ToString()), ("window.y", placement.Bounds.Y.ToString()),
                    ("window.w", placement.Bounds.Width.ToString()), ("window.h", placement.Bounds.Height.ToString()));
            if (Environment.GetEnvironmentVariable("GALLALIN_TEST_SECTION") == "notes")
                store.Set("section", "notes");
            string fastOpen = Environment.GetEnvironmentVariable("GALLALIN_TEST_FAST_OPEN") ?? "";
            // Only "0" or "1" overwrite the setting; any other value leaves it as stored.
            if (fastOpen is "0" or "1") store.Set("ui.fastOpen", fastOpen);
        }
        this.store = store;
        // Reading Handle creates the window handle now, on this thread. BeginInvoke in Post needs
        // an existing handle.
        _ = dispatch.Handle;
        messages = new MessageWindow();
        hotkey = new Hotkey(messages.Handle, () => ShowUi("toggle"));
        messages.Hotkey = hotkey;
        // No hotkey is registered under a test scope. Otherwise, if the saved combination fails,
        // the default is registered instead and the user is told.
        if (Ipc.TestScope.Length == 0 && !hotkey.Register(store.Setting("hotkey", "Ctrl + Alt + Space"))) {
            hotkey.Register("Ctrl + Alt + Space");
            System.Windows.Forms.MessageBox.Show("Горячая клавиша занята. Выберите другую в настройках.", "Под рукой");
        }
        trayIcons = new TrayIcons();
        tray = new NotifyIcon {
            Icon = trayIcons.Current,
            Text = "Под рукой",
            Visible = true
        };
        // Theme changes arrive from SystemEvents and go through Post before the tray icon is
        // swapped.
        SystemEvents.UserPreferenceChanged += ThemeChanged;
        var menu = new ContextMenuStrip {
            Renderer = new ToolStripProfessionalRenderer(new NeutralMenuColors())
        };
        Add(menu, "Открыть", Reveal);
        Add(menu, "Новая задача", () => ShowUi("newtask"));
        Add(menu, "Новая заметка", () => ShowUi("newnote"));
        Add(menu, "Настройки", () => ShowUi("settings"));
        menu.Items.Add(new ToolStripSeparator());
        Add(menu, "Выход", () => _ = ExitSafely());
        tray.ContextMenuStrip = menu;
        tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowUi("toggle"); };
        // Toast activation can arrive off the UI thread, hence Post.
        ToastNotificationManagerCompat.OnActivated += e => Post(() => HandleToast(e.Argument));
        // Each pipe request runs on the UI thread through Post, and the pipe side awaits this
        // completion source. RunContinuationsAsynchronously keeps the awaiting pipe code from
        // running inline inside TrySetResult on the UI thread.
        endpoint = new PipeEndpoint("Host", (command, argument) => {
            var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() => {
                string result = "ok";
                switch (command) {
                    case "getkey": result = hotkey.Combination; break;
                    case "setkey": result = hotkey.Register(argument) ? "ok" : "conflict"; break;
                    case "ui-toggle": ShowUi("toggle"); break;
                    case "ui-newtask": ShowUi("newtask"); break;
                    case "ui-newnote": ShowUi("newnote"); break;
                    // The test-only cases match only under a test scope; otherwise they fall to
                    // default and reply "unknown".
                    case "test-state" when Ipc.TestScope.Length > 0: result = LoadingState(); break;
                    case "test-cancel-loading" when Ipc.TestScope.Length > 0: loadingWindow?.Close(); break;
                    case "test-capture-loading" when Ipc.TestScope.Length > 0: {
                        string target = Path.GetFullPath(argument);
                        // GetFullPath resolves ".." first, so a path that climbs out of the data
                        // directory is rejected. The appended separator keeps a sibling folder
                        // that shares the prefix from matching.
                        if (loadingWindow is null || !target.StartsWith(store.DirectoryPath + Path.DirectorySeparatorChar,
                            StringComparison.OrdinalIgnoreCase)) result = "unavailable";
                        else {
                            var loading = loadingWindow;
                            using var image = new System.Drawing.Bitmap(loading.Width, loading.Height);
                            loading.DrawToBitmap(image, new System.Drawing.Rectangle(System.Drawing.Point.Empty, image.Size));
                            image.Save(target, System.Drawing.Imaging.ImageFormat.Png);
                        }
                        break;
                    }
                    case "changed":
                        ProcessEvents();
                        break;
                    case "clipboard-lease":
                        // A missing, non-numeric or zero count is ignored. The expiry object is
                        // created on the first valid lease.
                        if (uint.TryParse(argument, out uint count) && count > 0) {
                            clipboardExpiry ??= new ClipboardExpiry();
                            clipboardExpiry.Schedule(count);
                        }
                        break;
                    case "exit": _ = ExitSafely(); break;
                    case "update-check": _ = CheckUpdate(true); break;
                    case "update-restart": _ = RestartForUpdate(); break;
                    case "update-status": result = updateStatus; break;
                    default: result = "unknown"; break;
                }
                completion.TrySetResult(result);
            });
            return completion.Task;
        });
        timer.Tick += (_, _) => { timer.Stop(); ProcessEvents(); };
        SystemEvents.PowerModeChanged += PowerChanged;
        SystemEvents.TimeChanged += TimeChanged;
        // The handler removes itself, so the startup work runs once, after the message loop has
        // begun.
        EventHandler? idle = null;
        idle = (_, _) => {
            Application.Idle -= idle;
            ProcessEvents();
            StartUpdates();
            // The UI opens at once unless started with --hidden or by a toast activation, in which
            // case the toast handler opens it. With --hidden and fastOpen on (default "1"), a
            // hidden UI is preloaded instead.
            if (!args.Contains("--hidden")
                && !ToastNotificationManagerCompat.WasCurrentProcessToastActivated()) Reveal();
            else if (args.Contains("--hidden") && store.Setting("ui.fastOpen", "1") == "1") ShowUi("preload");
            // The Unix-millisecond time is written to the path after --ready-file. The flag is
            // ignored when nothing follows it.
            int readyIndex = Array.IndexOf(args, "--ready-file");
            if (readyIndex >= 0 && readyIndex + 1 < args.Length)
                File.WriteAllText(args[readyIndex + 1], DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString());
        };
        Application.Idle += idle;
    }

    /// <summary>
    /// After dispose, actions are dropped. Each posted action runs inside Safe, so an exception
    /// shows a message box instead of escaping into the message loop.
    /// </summary>
    public void Post(System.Action action) {
        if (!disposed && !dispatch.IsDisposed)
            dispatch.BeginInvoke(() => Safe(action));
    }

    private static void Safe(System.Action action) {
        try { action(); } catch (Exception exception) { System.Windows.Forms.MessageBox.Show(exception.Message, "Под рукой", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
    public void Reveal() => ShowUi("reveal");

    /// <summary>
    /// Fire-and-forget: OpenUi catches its own exceptions.
    /// </summary>
    private void ShowUi(string command, string argument = "") => _ = OpenUi(command, argument);

    /// <summary>
    /// restartingForUpdate is checked both before and after the gate, because a restart can begin
    /// while this call waits in the queue.
    /// </summary>
    private async Task OpenUi(string command, string argument) {
        if (restartingForUpdate) return;
        await uiGate.WaitAsync();
        StartupTrace.Mark("host-open-request");
        try {
            if (restartingForUpdate) return;
            // "events" only refreshes a live UI and never launches one; "preload" does nothing
            // when a UI is already running.
            if (command == "events" && (ui is null || ui.HasExited)) return;
            if (command == "preload" && ui is not null && !ui.HasExited) return;
            if (ui is null || ui.HasExited) {
                // A previous, exited process is disposed and any stale cover is stopped before a
                // new start.
                ui?.Dispose();
                loadingWindow?.Stop();
                startupCancelled = false;
                var placement = StartupPlacement.Read(store);
                // Preload starts the UI with --preload and no loading cover, then returns without
                // sending any IPC.
                if (command == "preload") {
                    var preload = new ProcessStartInfo(Environment.ProcessPath!) {
                        UseShellExecute = false,
                        WindowStyle = ProcessWindowStyle.Hidden };
                    foreach (string preloadArgument in new[] { "--ui", "--preload", "--data-dir", store.DirectoryPath,
                        "--hotkey", hotkey.Combination, "--placement", placement.Serialize() }) preload.ArgumentList.Add(preloadArgument);
                    StartupTrace.Mark("host-preload-ui");
                    ui = Process.Start(preload);
                    if (ui is not null) {
                        var prepared = ui;
                        prepared.Exited += (_, _) => Post(() => { if (ReferenceEquals(ui, prepared)) ui = null; prepared.Dispose(); });
                        // Set after subscribing; Exited fires only once this is true.
                        prepared.EnableRaisingEvents = true;
                    }
                    return;
                }
                // The second argument is false only for "newtask". The cancel callback marks the
                // start as cancelled and asks the UI to exit.
                var cover = new LoadingWindow(placement, command != "newtask",
                    store.Setting("topmost") == "1", () => { startupCancelled = true; _ = CancelStartingUi(); });
                loadingWindow = cover;
                if (Ipc.TestScope.Length > 0) lastLoadingForTest = cover;
                // Clears the field only if this cover is still the current one.
                cover.FormClosed += (_, _) => { if (ReferenceEquals(loadingWindow, cover)) loadingWindow = null; };
                // Update paints the cover right away, before the process is started.
                cover.Show(); cover.Update();
                var started = new ProcessStartInfo(Environment.ProcessPath!) {
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden };
                started.ArgumentList.Add("--ui");
                started.ArgumentList.Add("--data-dir"); started.ArgumentList.Add(store.DirectoryPath);
                started.ArgumentList.Add("--hotkey"); started.ArgumentList.Add(hotkey.Combination);
                started.ArgumentList.Add("--placement"); started.ArgumentList.Add(placement.Serialize());
                // The UI receives the cover's window handle, and the cover is told the UI's
                // process id through ExpectProcess.
                started.ArgumentList.Add("--loading-hwnd"); started.ArgumentList.Add(cover.Handle.ToInt64().ToString());
                // "toast" passes the raw toast arguments through. "settings", "newtask" and
                // "newnote" become --command. "toggle" and "reveal" add nothing.
                if (command == "toast") { started.ArgumentList.Add("--toast"); started.ArgumentList.Add(argument); }
                else if (command is "settings" or "newtask" or "newnote")
                { started.ArgumentList.Add("--command"); started.ArgumentList.Add(command); }
                StartupTrace.Mark("host-start-ui");
                ui = Process.Start(started);
                // If Process.Start returns null, the cover is stopped and no UI is recorded as
                // running.
                if (ui is null) { cover.Stop(); return; }
                cover.ExpectProcess(ui.Id);
                var startedProcess = ui;
                // The cover is stopped whenever this UI exits, even when a newer process has
                // replaced it.
                ui.Exited += (_, _) => Post(() => { cover.Stop(); if (ReferenceEquals(ui, startedProcess)) ui = null; startedProcess.Dispose(); });
                ui.EnableRaisingEvents = true;
            } else if (loadingWindow is not null && command is "toggle" or "reveal") {
                loadingWindow.Activate();
            } else {
                try {
                    // IO and timeout errors are swallowed only when the UI died meanwhile.
                    // Otherwise they reach the outer catch and its message box.
                    await Ipc.Send("UI", command, argument);
                } catch (IOException) when (ui is null || ui.HasExited) {
                } catch (TimeoutException) when (ui is null || ui.HasExited) {
                }
            }
        } catch (Exception exception) {
            // On failure the cover is stopped and the error is shown, unless the host is being
            // disposed.
            loadingWindow?.Stop();
            if (!disposed) System.Windows.Forms.MessageBox.Show("Не удалось открыть окно: " + exception.Message, "Под рукой");
        } finally { uiGate.Release(); }
    }
    /// <summary>
    /// JSON snapshot for tests. uiPid is 0 when there is no live UI; the cover fields come from
    /// lastLoadingForTest.
    /// </summary>
    private string LoadingState() => JsonSerializer.Serialize(new {
        open = loadingWindow is not null && !loadingWindow.IsDisposed,
        loadingBounds = lastLoadingForTest?.Bounds,
        uiPid = ui is not null && !ui.HasExited ? ui.Id : 0,
        readyReceived = lastLoadingForTest?.ReadyReceived == true,
        contentBefore = lastLoadingForTest?.ContentBefore,
        contentAfter = lastLoadingForTest?.ContentAfter,
        coverFrame = lastLoadingForTest?.CoverFrame,
        contentFrame = lastLoadingForTest?.ContentFrame,
        ticks = lastLoadingForTest?.AnimationTicks ?? 0 });

    /// <summary>
    /// The flag and process are checked again here. IO and timeout errors while sending exit are
    /// ignored.
    /// </summary>
    private async Task CancelStartingUi() {
        var process = ui;
        if (!startupCancelled || process is null || process.HasExited) return;
        try { await Ipc.Send("UI", "exit", ""); }
        catch (Exception exception) when (exception is IOException or TimeoutException) { }
    }

    /// <summary>
    /// The host first asks the UI to exit. Any reply other than "ok" leaves the host running
    /// without a message. After "ok" it waits up to 3 s. On any exception, including that timeout,
    /// the host exits only if the UI is gone; otherwise the user is asked to retry.
    /// </summary>
    private async Task ExitSafely() {
        try {
            if (ui is not null && !ui.HasExited) {
                if (await Ipc.Send("UI", "exit", "") != "ok") return;
                await ui.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3));
            }
            ExitThread();
        } catch {
            if (ui is null || ui.HasExited) ExitThread();
            else System.Windows.Forms.MessageBox.Show("Завершите редактирование в открытом окне и повторите выход.", "Под рукой");
        }
    }

    private void PowerChanged(object? sender, PowerModeChangedEventArgs e) {
        // On resume, events are processed again rather than waiting for the timer.
        if (e.Mode == PowerModes.Resume) Post(ProcessEvents);
    }

    private void TimeChanged(object? sender, EventArgs e) {
        // The cached time zone data is cleared first, so local-time calculations pick up the new
        // clock or zone.
        Post(() => { TimeZoneInfo.ClearCachedData(); ProcessEvents(); });
    }

    private void ThemeChanged(object? sender, UserPreferenceChangedEventArgs e) {
        Post(() => tray.Icon = trayIcons.Current);
    }

    /// <summary>
    /// Notifications go out only when the setting is on (default "1"). The status callback is
    /// posted back to this thread. A synchronous failure records the HResult as 8 hex digits, so
    /// -2147467259 is stored as "error:80004005". ScheduleNext sits outside Safe, so the timer is
    /// re-armed even when this work throws.
    /// </summary>
    private void ProcessEvents() {
        Safe(() => {
            var due = store.TakeDue();
            if (due.Count > 0 && store.Setting("notifications", "1") == "1") {
                try {
                    ReminderNotifications.Send(due, status => Post(() => store.SetMany(
                        ("notifications.last-status", status), ("notifications.last-at", Dates.Now.ToString()))));
                } catch (Exception exception) {
                    store.SetMany(("notifications.last-status", "error:" + exception.HResult.ToString("X8")),
                        ("notifications.last-at", Dates.Now.ToString()));
                }
            }
            if (ui is not null && !ui.HasExited) ShowUi("events");
            store.DailyBackup();
        });
        ScheduleNext();
    }

    /// <summary>
    /// The timer wakes at whichever is earlier, the next reminder or local midnight, both in Unix
    /// seconds, clamped to 1–86400 s. A reminder 90 s away gives 90000 ms. A reminder already past
    /// gives 1000 ms. With no reminder at 23:00, midnight is 3600 s away, giving 3600000 ms.
    /// </summary>
    private void ScheduleNext() {
        timer.Stop();
        long midnight = new DateTimeOffset(DateTime.Today.AddDays(1)).ToUnixTimeSeconds();
        long reminder = store.NextReminder() ?? midnight;
        long due = Math.Min(reminder, midnight);
        timer.Interval = (int)(Math.Clamp(due - Dates.Now, 1, 86400) * 1000);
        timer.Start();
    }

    /// <summary>
    /// "missed" and "open" open the UI with the raw arguments. Any other action needs a numeric id
    /// for an unfinished task whose list still exists. "done" completes the task. "snooze" sets the
    /// reminder 900 s from now. Any other action only refreshes the UI and the timer.
    /// </summary>
    private void HandleToast(string arguments) {
        var parsed = ToastArguments.Parse(arguments);
        string action = parsed.Contains("action") ? parsed["action"] : "";
        if (action is "missed" or "open") {
            ShowUi("toast", arguments);
            return;
        }
        if (!parsed.Contains("id") || !long.TryParse(parsed["id"], out long id)) return;
        var task = store.Task(id);
        if (task is null || task.IsDone || !store.Buckets().Any(bucket => bucket.Id == task.ListId)) return;
        if (action == "done") store.Complete(id, true);
        else if (action == "snooze") {
            task.Reminder = Dates.Now + 15 * 60;
            store.SaveTask(task);
        }
        if (ui is not null && !ui.HasExited) ShowUi("events");
        ScheduleNext();
    }

    protected override void Dispose(bool disposing) {
        if (disposing) clipboardExpiry?.Dispose();
        if (disposing) {
            // Set first so Post, CheckUpdate and the error paths ignore work that arrives late.
            disposed = true;
            StopUpdates();
            loadingWindow?.Stop();
            timer.Stop(); timer.Dispose();
            endpoint.Dispose();
            // SystemEvents events are static, so handlers left attached would keep this instance
            // alive and still run.
            SystemEvents.PowerModeChanged -= PowerChanged;
            SystemEvents.TimeChanged -= TimeChanged;
            SystemEvents.UserPreferenceChanged -= ThemeChanged;
            hotkey.Dispose();
            tray.Visible = false;
            tray.ContextMenuStrip?.Dispose();
            tray.Dispose();
            trayIcons.Dispose();
            messages.DestroyHandle();
            dispatch.Dispose();
            ui?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Skipped under a test scope. A leftover update-error file is reported once and deleted. A
    /// cached release is offered if it is newer than the running version and its installer exists.
    /// The handlers attach only once, because this runs from the one-shot idle handler.
    /// </summary>
    private void StartUpdates() {
        if (Ipc.TestScope.Length > 0) return;
        string error = Path.Combine(store.DirectoryPath, "update-error");
        if (File.Exists(error)) {
            updateStatus = "Установка не завершилась. Проверьте обновления, чтобы повторить.";
            File.Delete(error);
            tray.ShowBalloonTip(6000, "Под рукой", updateStatus, ToolTipIcon.Warning);
        }
        var cached = AppUpdate.ReadCached(store.DirectoryPath);
        if (cached is not null && Version.Parse(cached.Version) > AppUpdate.Current
            && File.Exists(AppUpdate.InstallerPath(store.DirectoryPath, cached))) OfferUpdate(cached);
        updateTimer.Tick += (_, _) => CheckUpdate(false);
        tray.BalloonTipClicked += (_, _) => { if (updateBalloon) _ = RestartForUpdate(); };
        tray.BalloonTipClosed += (_, _) => updateBalloon = false;
        updateTimer.Start();
        _ = CheckUpdate(false);
    }

    private async Task CheckUpdate(bool manual) {
        if (disposed || checkingUpdate || restartingForUpdate || Ipc.TestScope.Length > 0) return;
        var now = DateTimeOffset.UtcNow;
        // Automatic checks skip when the last check was 0–86399 s ago. A last check 1000 s ago is
        // skipped. A negative elapsed time, from a clock set back, forces a check.
        if (!manual && long.TryParse(store.Setting("update.last-check"), out long last)) {
            long elapsed = now.ToUnixTimeSeconds() - last;
            if (elapsed is >= 0 and < 86400) return;
        }
        checkingUpdate = true;
        updateStatus = "Проверяем версию и скачиваем обновление…";
        try {
            // The timestamp is stored before Prepare, so a failed attempt also counts toward the
            // daily throttle.
            store.Set("update.last-check", now.ToUnixTimeSeconds().ToString());
            var release = await AppUpdate.Prepare(store.DirectoryPath, updateStop.Token);
            // If the host was disposed during the await, the result is discarded.
            if (disposed) return;
            if (release is not null) OfferUpdate(release);
            else updateStatus = stagedUpdate is null ? "Установлена актуальная версия."
                : ReadyStatus(stagedUpdate);
        } catch {
            if (!disposed) updateStatus = "Не удалось проверить обновление. Повторите позже.";
        } finally { checkingUpdate = false; }
    }

    private static string ReadyStatus(AppUpdate.Release release)
        => "Версия " + release.Version + " готова к установке. Перезапустите приложение.";

    /// <summary>
    /// The balloon appears only when the version differs from the staged one. Repeated checks that
    /// find the same release just refresh the status.
    /// </summary>
    private void OfferUpdate(AppUpdate.Release release) {
        bool newlyAvailable = stagedUpdate?.Version != release.Version;
        stagedUpdate = release;
        updateStatus = ReadyStatus(release);
        if (!newlyAvailable) return;
        updateBalloon = true;
        tray.ShowBalloonTip(10000, "Обновление «Под рукой»",
            updateStatus + " Нажмите на уведомление.", ToolTipIcon.Info);
    }

    /// <summary>
    /// The restart is refused while a check runs or when no update is staged. The installer is
    /// verified before the UI is touched.
    /// </summary>
    private async Task RestartForUpdate() {
        if (disposed || restartingForUpdate || checkingUpdate || stagedUpdate is not { } release) return;
        restartingForUpdate = true;
        try {
            string installer = AppUpdate.InstallerPath(store.DirectoryPath, release);
            if (!await AppUpdate.VerifyInstaller(installer, release, updateStop.Token))
                throw new IOException();
            var process = ui;
            if (process is not null && !process.HasExited) {
                // The exit wait starts before exit is sent, so an exit that happens quickly is not
                // missed. The UI gets up to 15 s to exit.
                Task exited = process.WaitForExitAsync();
                if (await Ipc.Send("UI", "exit", "") != "ok") throw new InvalidOperationException();
                await exited.WaitAsync(TimeSpan.FromSeconds(15));
            }
            AppUpdate.StartAfterExit(installer, store.DirectoryPath, release.Sha256);
            ExitThread();
        } catch {
            // Any failure clears the restart state so later checks and restarts can run, and the
            // user is told the restart was postponed.
            restartingForUpdate = false;
            updateBalloon = false;
            updateStatus = "Перезапуск отложен. Закройте открытые диалоги и повторите попытку.";
            if (!disposed) tray.ShowBalloonTip(6000, "Под рукой", updateStatus, ToolTipIcon.Warning);
        }
    }

    private void StopUpdates() {
        updateTimer.Dispose();
        updateStop.Cancel();
        updateStop.Dispose();
    }

    /// <summary>
    /// Menu clicks run inside Safe, so an exception shows a message box.
    /// </summary>
    private static void Add(ContextMenuStrip menu, string text, System.Action action) =>
        menu.Items.Add(text, null, (_, _) => Safe(action));

    /// <summary>
    /// Hidden window that receives window messages. A message with code 0x0312 forwards its WParam
    /// id to Hotkey.Dispatch, and every message then goes to the default handling.
    /// </summary>
    private sealed class MessageWindow : NativeWindow {
        public MessageWindow() =>
            CreateHandle(new CreateParams { Caption = "GallaLin.Events", Parent = new IntPtr(-3) });
        public Hotkey? Hotkey { get; set; }
        protected override void WndProc(ref Message m) {
            if (m.Msg == 0x0312) HotkeyInvoke(m.WParam);
            base.WndProc(ref m);
        }
        private void HotkeyInvoke(IntPtr id) => Hotkey?.Dispatch(id);
    }
}
