/*
 * Drives the main window's life: it shows, hides and exits the window, restores its size and
 * position, switches between sections and rebuilds the navigation sidebar. Toast activations and
 * the title-bar buttons lead into Reveal, HideSafely or Exit. Before hiding or exiting, the code
 * flushes pending note and task edits and locks or prepares the password vault, and any failure
 * along the way keeps the window open. Shared state ties the members together: the mode flags
 * (notesMode, passwordsMode, utilitiesMode), the exiting flag, the geometry tuples and the startup
 * placement. When a host shows a loading cover, PrepareStartup must run before the window is shown
 * and ReleaseStartup after the first frame.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Toolkit.Uwp.Notifications;

namespace GallaLin;
public partial class MainWindow : Window
{
    /// <summary>
    /// Toast actions: "missed" opens the missed-reminders view. Every other action needs a numeric
    /// id for a task that exists, is not done and whose list is among store.Buckets(false). "done"
    /// completes the task, "snooze" sets its reminder to Dates.Now plus 900, and anything else
    /// opens the task.
    /// </summary>
    public void HandleToast(string arguments) => Run(() =>
    {
        var args = ToastArguments.Parse(arguments);
        // A missing action becomes the empty string, which falls through to the branch that opens
        // the task.
        var action = args.Contains("action") ? args["action"] : "";
        if (action == "missed")
        {
            // SwitchSection returns false when a pending note or task could not be flushed, so the
            // toast is dropped rather than discarding those edits.
            if (!SwitchSection(notes: false)) return;
            SelectView("missed");
            Reveal();
            RefreshTasks();
            return;
        }
        if (!args.Contains("id") || !long.TryParse(args["id"], out var id)) return;
        var task = store.Task(id);
        // `task?.IsDone != false` is true both for a missing task (null) and for a finished one,
        // so both are ignored here.
        if (task?.IsDone != false || !store.Buckets(false).Any(b => b.Id == task.ListId)) return;
        if (action == "done") store.Complete(id, true);
        else if (action == "snooze") { task.Reminder = Dates.Now + 900; store.SaveTask(task); }
        else
        {
            if (!SwitchSection(notes: false)) return;
            SelectView("list", task.ListId);
            Reveal();
            OpenTask(id);
        }
        // The reminder may have changed in any branch, so the scheduler is re-armed; the list is
        // redrawn only while the task section is on screen.
        ScheduleNext();
        if (IsVisible && !notesMode) RefreshTasks();
    });

    void ScheduleNext() => background?.ScheduleNext();

    /// <summary>
    /// Reveal does nothing once exiting is set, so a toast or hotkey arriving during shutdown
    /// cannot reopen the window.
    /// </summary>
    public void Reveal()
    {
        if (exiting) return;
        // This is captured before hasRevealed is set, so the quick-add draft further down is
        // restored on the first reveal only.
        var first = !hasRevealed;
        EnsureUi();
        hasRevealed = true;
        // Under a test scope, a one-shot Rendering handler counts a frame drawn while visible. Any
        // earlier probe is removed first so that at most one stays attached, and the handler
        // detaches itself on its first callback.
        if (!IsVisible && Ipc.TestScope.Length > 0)
        {
            if (revealFrameProbe != null) CompositionTarget.Rendering -= revealFrameProbe;
            revealFrameProbe = (_, _) =>
            {
                if (revealFrameProbe != null)
                    CompositionTarget.Rendering -= revealFrameProbe;
                revealFrameProbe = null;
                if (IsVisible) renderedFrames++;
            };
            CompositionTarget.Rendering += revealFrameProbe;
        }
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        ClampWindow();
        // While the startup cover is up, focus is withheld; ReleaseStartup activates the window
        // later.
        if (!startupCovered) Activate();
        BuildNavigation();
        if (utilitiesMode) ApplyUtilities();
        else if (passwordsMode) ApplyPasswords();
        else if (notesMode) RefreshNotes();
        else RefreshTasks();
        FocusPassiveHeader();
        // Restores the quick-add draft that SaveUi stored. The list is selected only if it still
        // exists, and a date that does not parse as invariant yyyy-MM-dd becomes null. After that,
        // AddTask is invoked with the restored values.
        if (first && store.Setting("draft.present", "") == "1")
        {
            QuickTitle.Text = store.Setting("draft.title", "");
            if (long.TryParse(store.Setting("draft.list", ""), out var draftList)
                && store.Buckets(false).Any(b => b.Id == draftList)) QuickList.SelectedValue = draftList;
            QuickDate.SelectedDate = DateTime.TryParseExact(store.Setting("draft.date", ""), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day : null;
            AddTask();
        }
    }

    /// <summary>
    /// The host measured the placement in physical pixels behind its loading cover. The window
    /// takes those bounds, joins the cover once it has a handle, and does not take focus until
    /// ReleaseStartup.
    /// </summary>
    internal void PrepareStartup(StartupPlacement placement, nint cover)
    {
        // RestoreGeometry reads this placement instead of the saved settings until ReleaseStartup
        // clears it.
        startupPlacement = placement;
        // A zero cover handle means there is no cover, so Reveal and ReleaseStartup behave as for
        // a normal start.
        startupCovered = cover != nint.Zero;
        RestoreGeometry();
        // This runs once the native handle exists, which is the first moment the window can be
        // placed in physical pixels and attached to the cover.
        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            StartupCover.Place(handle, placement);
            StartupCover.Attach(cover, handle);
        };
    }

    /// <summary>
    /// Called once the first real frame is drawn: later geometry comes from the settings again,
    /// and a window that started behind the cover now takes focus.
    /// </summary>
    internal void ReleaseStartup()
    {
        // Clearing the placement makes later RestoreGeometry calls fall back to geometry[false].
        startupPlacement = null;
        // The early return means Activate runs here at most once, and only for a covered start.
        if (!startupCovered) return;
        startupCovered = false;
        Activate();
    }

    /// <summary>
    /// Builds the UI, creates the native handle and runs a full measure, arrange and layout pass at
    /// the current size while the window stays hidden.
    /// </summary>
    internal void PrepareHiddenUi()
    {
        EnsureUi();
        new WindowInteropHelper(this).EnsureHandle();
        Measure(new Size(Width, Height));
        Arrange(new Rect(0, 0, Width, Height));
        UpdateLayout();
        StartupTrace.Mark("ui-preloaded");
    }

    internal void WarmDraftForTest(bool task)
    {
        if (task) { NewTask(); TaskTitle.Text = "Warm task"; TaskText.Text = "Pending warm task\r\n- [ ] Keep marker"; }
        else { NewNote(); NoteTitle.Text = "Warm note"; NoteText.Text = "Pending warm note\r\n`nginx -t`"; }
    }

    /// <summary>
    /// This is a JSON snapshot for tests. The Persisted flags compare the stored text with the
    /// editor text, so they are false when there is no open item or when unsaved edits remain.
    /// </summary>
    internal string WarmStateForTest() => System.Text.Json.JsonSerializer.Serialize(new
    {
        Pid = Environment.ProcessId,
        UiReady = uiReady,
        Visible = IsVisible,
        FastOpen = FastOpenEnabled,
        RenderedFrames = renderedFrames,
        NotePersisted = note != null && store.GetNote(note.Id)?.Text == NoteText.Text,
        TaskPersisted = editingTask != null && store.Task(editingTask.Id)?.Description == TaskText.Text,
        PasswordUnlocked = passwordPane?.IsUnlocked == true,
        Width, Height, Left, Top,
        AutosaveScheduled = autosave.IsEnabled || taskAutosave.IsEnabled,
        SearchScheduled = searchTimer.IsEnabled,
        CompletedAnimationRunning = completedTimer.IsEnabled
    });

    /// <summary>
    /// Focus moves to the active section's tab header instead of an editor. The password branch
    /// tests PasswordHost visibility rather than passwordsMode.
    /// </summary>
    void FocusPassiveHeader()
    {
        if (utilitiesMode) UtilitiesTab.Focus();
        else if (PasswordHost.Visibility == Visibility.Visible) PasswordsTab.Focus();
        else if (notesMode) NotesTab.Focus();
        else TasksTab.Focus();
    }

    void Toggle()
    {
        // A window that is visible but inactive is revealed (brought forward) rather than hidden.
        if (IsVisible && IsActive)
            HideSafely();
        else Reveal();
    }
    async void HideSafely()
    {
        // While the vault is busy, the hide is only recorded in hideWhenVaultIdle and nothing else
        // happens now.
        if (passwordPane?.IsBusy == true) { hideWhenVaultIdle = true; return; }
        // The PIN grace period applies only with fast open; otherwise 0 is passed. A false result
        // cancels the hide.
        if (passwordPane != null && !await passwordPane.PrepareHideAsync(FastOpenEnabled ? PinGracePeriod.Read(store) : 0)) return;
        if (!FlushNote() || !FlushTask()) return;
        // The hidden section is stored by name, and every timer is stopped so no autosave, search
        // or animation fires while hidden.
        Run(() => { SaveUi(); store.Set("ui.hiddenSection", utilitiesMode ? "utilities" : passwordsMode ? "passwords" : notesMode ? "notes" : "tasks");
            FocusPassiveHeader(); autosave.Stop(); taskAutosave.Stop(); searchTimer.Stop(); completedTimer.Stop();
            // With CloseOnHide and no fast open, hiding becomes a full exit. exiting is set before
            // Close so OnClosing does not turn the close back into a hide.
            if (background?.CloseOnHide == true && !FastOpenEnabled)
            {
                exiting = true;
                Close();
                System.Windows.Application.Current.Shutdown();
                return;
            }
            Hide(); });
    }
    public async void Exit()
    {
        // Exit stops when the vault lock was not saved, and also when a flush or SaveUi fails;
        // SaveUi exceptions are reported before returning.
        if (passwordPane != null)
        {
            await passwordPane.LockVaultAsync();
            if (!passwordPane.LastLockSaved) return;
        }
        if (!FlushNote() || !FlushTask()) return;
        try { SaveUi(); } catch (Exception ex) { Report(ex); return; }
        exiting = true; Close(); System.Windows.Application.Current.Shutdown();
    }
    /// <summary>
    /// For session end, the synchronous vault lock and the Save methods are used instead of Flush.
    /// Any SaveUi exception yields false without a report. exiting is set so the later close is not
    /// intercepted.
    /// </summary>
    internal bool PrepareSessionEnd()
    {
        if (passwordPane != null && !passwordPane.LockBeforeSessionEnd()) return false;
        if (!SaveCurrentNote() || !SaveTaskDraft()) return false;
        try { SaveUi(); exiting = true; return true; }
        catch { return false; }
    }
    /// <summary>
    /// Runs the same checks as PrepareSessionEnd but leaves exiting unset; closing is up to the
    /// caller.
    /// </summary>
    internal bool AllowRemoteExit()
    {
        if (passwordPane != null && !passwordPane.LockBeforeSessionEnd()) return false;
        if (!FlushNote() || !FlushTask()) return false;
        try { SaveUi(); return true; }
        catch (Exception ex) { Report(ex); return false; }
    }
    void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Only an exit in progress may really close. Any other close is cancelled and turned into
        // a hide, and BeginInvoke runs HideSafely after the Closing handler has returned.
        if (exiting) return;
        e.Cancel = true;
        Dispatcher.BeginInvoke((Action)HideSafely);
    }
    void OnStateChanged(object sender, EventArgs e)
    {
        // Minimizing is treated as hiding.
        if (WindowState == WindowState.Minimized) HideSafely();
    }
    void Pin(object sender, RoutedEventArgs e)
    {
        Topmost = !Topmost;
        UpdatePin();
        // Topmost is persisted as "1" or "0".
        Run(() => store.Set("topmost", Topmost ? "1" : "0"));
    }
    void UpdatePin()
    {
        PinButton.Foreground = (Brush)FindResource(Topmost ? "Accent" : "Ink");
        PinButton.ToolTip = Topmost ? "Открепить окно" : "Поверх других окон";
    }
    void TitleMinimize(object sender, RoutedEventArgs e) => HideSafely();
    /// <summary>
    /// Close passes through OnClosing, so this hides the window unless an exit is under way.
    /// </summary>
    void TitleClose(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Each value is looked up first in the "window." key, then in the legacy "notes." or "tasks."
    /// key, then falls back to the given default; non-finite numbers are rejected. For example,
    /// with window.w absent and tasks.w "800", the width is 800. Position defaults to NaN, which
    /// ClampWindow later centres.
    /// </summary>
    void ReadGeometry(bool notes, int w, int h)
    {
        var legacy = notesMode ? "notes." : "tasks.";
        double Read(string key, double fallback) => double.TryParse(store.Setting("window." + key, store.Setting(legacy + key, "")), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : fallback;
        geometry[notes] = (Read("w", w), Read("h", h), Read("x", double.NaN), Read("y", double.NaN));
    }
    void RememberGeometry()
    {
        // Only a normal window state is recorded, and both sections receive the same tuple. Before
        // layout ActualWidth is 0, so Width is used instead.
        if (WindowState == WindowState.Normal)
            geometry[true] = geometry[false] = (ActualWidth > 0 ? ActualWidth : Width, ActualHeight > 0 ? ActualHeight : Height, Left, Top);
    }
    void RestoreGeometry()
    {
        // The host's bounds are in physical pixels and are divided by the scale. For example, a
        // width of 1920 at scale 1.5 gives 1280, and MinWidth becomes min(720, 1280) = 720.
        // Clamping is skipped because the host measured these bounds itself.
        if (startupPlacement is { } placement)
        {
            var bounds = placement.Bounds;
            var scale = placement.Scale;
            MinWidth = Math.Min(720, bounds.Width / scale);
            MinHeight = Math.Min(560, bounds.Height / scale);
            Width = bounds.Width / scale;
            Height = bounds.Height / scale;
            Left = bounds.X / scale;
            Top = bounds.Y / scale;
            return;
        }
        // Saved sizes are clamped to the work area. For example, w 3000 on a 1920-wide area gives
        // 1920, and on a 600-wide area MinWidth becomes 600 with an upper bound of Max(600, 600).
        // Top is taken from y only when x is finite.
        var (w, h, x, y) = geometry[false];
        var area = SystemParameters.WorkArea;
        MinWidth = Math.Min(720, area.Width);
        MinHeight = Math.Min(560, area.Height);
        Width = Math.Clamp(w, MinWidth, Math.Max(MinWidth, area.Width));
        Height = Math.Clamp(h, MinHeight, Math.Max(MinHeight, area.Height));
        if (double.IsFinite(x)) { Left = x; Top = y; }
        ClampWindow();
    }
    /// <summary>
    /// Without a handle, only a NaN Left or Top is centred on SystemParameters.WorkArea. With a
    /// handle, the window's own monitor working area is converted from pixels by the DPI scale; for
    /// example, 2560 at scale 1.25 gives 2048, so a Width of 2200 shrinks to 2048.
    /// </summary>
    void ClampWindow()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == nint.Zero)
        {
            var fallback = SystemParameters.WorkArea;
            if (!double.IsFinite(Left)) Left = fallback.Left + (fallback.Width - Width) / 2;
            if (!double.IsFinite(Top)) Top = fallback.Top + (fallback.Height - Height) / 2;
            return;
        }
        var target = System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
        var dpi = VisualTreeHelper.GetDpi(this);
        double left = target.Left / dpi.DpiScaleX, top = target.Top / dpi.DpiScaleY;
        double width = target.Width / dpi.DpiScaleX, height = target.Height / dpi.DpiScaleY;
        MinWidth = Math.Min(720, width);
        MinHeight = Math.Min(560, height);
        Width = Math.Min(Width, width);
        Height = Math.Min(Height, height);
        if (!double.IsFinite(Left)) Left = left + (width - Width) / 2;
        if (!double.IsFinite(Top)) Top = top + (height - Height) / 2;
        // Math.Max keeps the upper bound at or above the lower one, because Math.Clamp throws when
        // min exceeds max.
        Left = Math.Clamp(Left, left, Math.Max(left, left + width - Width));
        Top = Math.Clamp(Top, top, Math.Max(top, top + height - Height));
    }
    void AdaptLayout()
    {
        if (!uiReady) return;
        // Below 950 wide the layout is compact. The sidebar is hidden in compact, password and
        // utilities modes, and each header search box is shown only for its own section.
        var compact = ActualWidth < 950;
        CompactAppSettings.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
        SidebarColumn.Width = new GridLength(compact || passwordsMode || utilitiesMode ? 0 : 224);
        HeaderSearch.Visibility = notesMode && !passwordsMode && !utilitiesMode ? Visibility.Visible : Visibility.Collapsed;
        HeaderSearch.Width = compact ? 170 : 210;
        HeaderTaskSearch.Visibility = notesMode || passwordsMode || utilitiesMode ? Visibility.Collapsed : Visibility.Visible;
        HeaderTaskSearch.Width = compact ? 145 : 210;
        // The task list column is sized only once the task view has been built.
        if (taskView != null) TaskListColumn.Width = new GridLength(compact ? 215 : 275);
        HeaderSearch.Width = compact ? 145 : 210;
        HeaderVaultSearch.Visibility = passwordsMode ? Visibility.Visible : Visibility.Collapsed;
        HeaderVaultSearch.Width = compact ? 145 : 210;
        HeaderBrandLabel.Visibility = HeaderLayout.ShowBrand(ActualWidth)
            ? Visibility.Visible
            : Visibility.Collapsed;
        foreach (var tab in new[] { TasksTab, NotesTab, PasswordsTab, UtilitiesTab })
            if (tab.Content is StackPanel panel)
            {
                // Below 850 wide, tab labels collapse to icons; the label text stays reachable as
                // the tab's tooltip.
                var narrow = ActualWidth < 850;
                foreach (var child in panel.Children)
                {
                    if (child is TextBlock label)
                    {
                        label.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
                        tab.ToolTip = label.Text;
                    }
                    if (child is Icon icon) icon.Margin = new Thickness(0, 0, narrow ? 0 : 9, 0);
                }
            }
        NoteListColumn.Width = new GridLength(compact ? 215 : 275);
    }
    /// <summary>
    /// Records the monitor the window is on and the position relative to its working area, in the
    /// same units as window.x and window.y, so the next start can place the window on that
    /// monitor even if the monitors were rearranged. Without a window handle nothing is added.
    /// </summary>
    void AddMonitorPlacement(List<(string, string)> values)
    {
        // No handle means no monitor entries are written, so only window.x and window.y are saved.
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == nint.Zero) return;
        var screen = System.Windows.Forms.Screen.FromHandle(handle);
        var dpi = VisualTreeHelper.GetDpi(this);
        var g = geometry[false];
        values.Add(("window.monitor", screen.DeviceName));
        // The offset is the stored Left minus the working area's left edge in the same units. For
        // example, Left 2000 with a working area starting at 1920 at scale 1.0 gives 80. It uses
        // geometry[false], so RememberGeometry must run first.
        values.Add(("window.offset.x", (g.Left - screen.WorkingArea.Left / dpi.DpiScaleX).ToString(CultureInfo.InvariantCulture)));
        values.Add(("window.offset.y", (g.Top - screen.WorkingArea.Top / dpi.DpiScaleY).ToString(CultureInfo.InvariantCulture)));
    }
    void SaveUi()
    {
        RememberGeometry();
        // A section whose selection was never loaded keeps its stored task, note and caret values,
        // so a section not opened this session does not erase them.
        var values = new List<(string, string)> {
            ("task", taskSelectionLoaded ? editingTask?.Id.ToString() ?? "" : store.Setting("task", "")), ("section", notesMode ? "notes" : "tasks"), ("view", view),
            ("list", listId.ToString()), ("category", categoryId?.ToString() ?? ""), ("note", noteSelectionLoaded ? note?.Id.ToString() ?? "" : store.Setting("note", "")),
            ("caret", noteSelectionLoaded ? (noteSource?.CaretIndex ?? 0).ToString() : store.Setting("caret", "0"))
        };
        // The draft is saved only once the task view exists. draft.present is "1" only for a
        // non-blank title, which is what Reveal checks on the first reveal.
        if (uiReady && taskView != null)
        {
            values.Add(("draft.title", QuickTitle.Text));
            values.Add(("draft.list", QuickList.SelectedValue?.ToString() ?? "1"));
            values.Add(("draft.date", QuickDate.SelectedDate is DateTime date ? Dates.Day(date) : ""));
            values.Add(("draft.present", string.IsNullOrWhiteSpace(QuickTitle.Text) ? "0" : "1"));
        }
        if (uiReady) values.Add(("notes.wrap", WrapNote.IsChecked == true ? "1" : "0"));
        // geometry[false] was just refreshed by RememberGeometry at the top of SaveUi.
        var g = geometry[false]; values.Add(("window.w", g.Width.ToString(CultureInfo.InvariantCulture))); values.Add(("window.h", g.Height.ToString(CultureInfo.InvariantCulture))); values.Add(("window.x", g.Left.ToString(CultureInfo.InvariantCulture))); values.Add(("window.y", g.Top.ToString(CultureInfo.InvariantCulture)));
        AddMonitorPlacement(values);
        // All settings are written in one SetMany call.
        store.SetMany(values.ToArray());
    }
    bool SwitchSection(bool notes)
    {
        EnsureUi();
        // If the section is already showing with no password or utilities overlay, nothing
        // changes. A failed flush returns false and leaves every mode flag as it was.
        if (notesMode == notes && !passwordsMode && !utilitiesMode) return true;
        if (!FlushNote() || !FlushTask()) return false;
        passwordsMode = false; passwordPane?.HideSecret(); PasswordHost.Visibility = Visibility.Collapsed;
        utilitiesMode = false; UtilitiesHost.Visibility = Visibility.Collapsed;
        notesMode = notes;
        RestoreSectionSelection();
        ApplySection();
        return true;
    }

    void RestoreSectionSelection()
    {
        // Each section's last selection is loaded once, on first entry. The flag is set before
        // parsing, so a missing or bad id is not retried.
        if (notesMode && !noteSelectionLoaded)
        {
            noteSelectionLoaded = true;
            if (long.TryParse(store.Setting("note", ""), out var id)) LoadNote(id);
        }
        if (!notesMode && !taskSelectionLoaded)
        {
            taskSelectionLoaded = true;
            if (long.TryParse(store.Setting("task", ""), out var id)) LoadTask(id);
        }
    }
    /// <summary>
    /// With refresh false, the navigation and lists are not rebuilt, but AdaptLayout still runs.
    /// </summary>
    void ApplySection(bool refresh = true)
    {
        if (utilitiesMode) { ApplyUtilities(); return; }
        if (passwordsMode) { ApplyPasswords(); return; }
        UtilitiesHost.Visibility = Visibility.Collapsed;
        PasswordsTab.Tag = UtilitiesTab.Tag = "";
        SidebarBorder.Visibility = Visibility.Visible;
        // The task pane is built lazily the first time the task section is shown.
        if (!notesMode) EnsureTaskPane();
        TaskPaneHost.Visibility = notesMode ? Visibility.Collapsed : Visibility.Visible;
        NotePane.Visibility = notesMode ? Visibility.Visible : Visibility.Collapsed;
        TasksTab.Tag = notesMode ? "" : "active";
        NotesTab.Tag = notesMode ? "active" : "";
        if (refresh) { BuildNavigation(); if (notesMode) RefreshNotes(); else RefreshTasks(); }
        AdaptLayout();
    }
    void ShowTasks(object? s, RoutedEventArgs e) => Run(() => SwitchSection(false));
    void ShowNotes(object? s, RoutedEventArgs e) => Run(() => SwitchSection(true));
    void BuildNavigation()
    {
        // The sidebar is rebuilt from scratch. The active item is chosen by categoryId and
        // favoriteNotes in notes mode, and by view and listId for tasks.
        Navigation.Children.Clear();
        if (notesMode)
        {
            Nav("Все заметки", categoryId == null && !favoriteNotes, () => SelectCategory(null), null, "note");
            Nav("Избранное", favoriteNotes, SelectFavoriteNotes, null, "star");
            Nav("Корзина", false, OpenNoteTrash, null, "trash");
            Header("КАТЕГОРИИ", () => CreateBucket(true));
            foreach (var bucket in store.Buckets(true))
                Nav(bucket.Name, categoryId == bucket.Id, () => SelectCategory(bucket.Id), bucket, "folder", bucket.Count);
            return;
        }
        var today = store.TodayCount();
        Nav("Все задачи", view == "all", () => SelectView("all"), null, "tasks");
        Nav("Избранное", view == "favorites", () => SelectView("favorites"), null, "star");
        Nav("Сегодня", view == "today", () => SelectView("today"), null, "calendar", today);
        Nav("Предстоящие", view == "upcoming", () => SelectView("upcoming"), null, "upcoming");
        var all = store.Buckets(false);
        // System buckets are listed above the "my lists" header and user buckets below it, both
        // from the same Buckets(false) result.
        foreach (var bucket in all.Where(b => b.System)) Nav(bucket.Name, view == "list" && listId == bucket.Id, () => SelectView("list", bucket.Id), bucket, "inbox", bucket.Count);
        Header("МОИ СПИСКИ", () => CreateBucket(false));
        foreach (var bucket in all.Where(b => !b.System)) Nav(bucket.Name, view == "list" && listId == bucket.Id, () => SelectView("list", bucket.Id), bucket, "tasks", bucket.Count);
        Nav("Напоминания сработали", view == "missed", () => SelectView("missed"), null, "bell");
        Nav("Архив списков", view == "archive", OpenArchive, null, "archive");
    }
    void Header(string title, Action add)
    {
        // A section caption with a create button docked on the right; the button's automation name
        // depends on notesMode.
        var p = new DockPanel { Margin = new Thickness(12, 24, 2, 12) };
        var create = new Button { Content = new Icon { Kind = "plus", Width = 18, Height = 18 }, Padding = new Thickness(4), Width = 28, Height = 28, MinHeight = 28, Background = Brushes.Transparent };
        AutomationProperties.SetName(create, "Создать " + (notesMode ? "категорию" : "список"));
        create.Click += (_, _) => Run(add);
        DockPanel.SetDock(create, Dock.Right);
        p.Children.Add(create);
        p.Children.Add(new TextBlock { Text = title, FontSize = 11, Foreground = (Brush)FindResource("Muted"), VerticalAlignment = VerticalAlignment.Center });
        Navigation.Children.Add(p);
    }
    /// <summary>
    /// One navigation button. A bucket's button also takes dropped rows and dragged buckets and
    /// opens the bucket's menu on right click; the count shows only when there is one.
    /// </summary>
    void Nav(string label, bool active, Action click, Bucket? bucket, string icon, long count = 0)
    {
        var content = new DockPanel();
        // The count is shown only when positive. It is docked right before the label is added, so
        // the label fills the remaining width.
        if (count > 0)
        {
            var number = new TextBlock { Text = count.ToString(CultureInfo.CurrentCulture), Foreground = (Brush)FindResource("Muted"), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(number, Dock.Right);
            content.Children.Add(number);
        }
        content.Children.Add(UiTheme.Label(icon, label, 17d));
        var button = new Button
        {
            Content = content, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(10, 7, 10, 7),
            BorderThickness = new Thickness(0), FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal,
            Background = active ? (Brush)FindResource("GlassSelection") : Brushes.Transparent
        };
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => Run(click);
        if (bucket != null)
        {
            // Only bucket buttons get the context menu and drop handling, and the section they
            // apply to is taken from notesMode when the button is built.
            button.ContextMenu = BucketMenu(bucket, notesMode);
            EnableBucketDrop(button, bucket, notesMode);
        }
        Navigation.Children.Add(button);
    }
    void RenameBucket(Bucket bucket, bool category)
    {
        // Pending edits are flushed before the dialog opens. The sidebar and the current view are
        // refreshed only when the dialog returns true.
        if (!FlushNote() || !FlushTask()) return;
        if (new BucketDialog(this, category, bucket, store).ShowDialog() == true)
        {
            BuildNavigation();
            RefreshCurrent();
        }
    }
}
