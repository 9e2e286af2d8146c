/*
 * Sets up the main window: restoring saved state, building editors and the task pane on demand,
 * and running a JSON-utility self-check that saves a screenshot. The constructor reads persisted
 * settings and wires the debounce and expiry timers before any XAML exists. EnsureUi then loads
 * the XAML once and applies the restored section and selection. The note and task editors and
 * every task-pane control are created on first access, so merely reading one of those properties
 * builds its host. CaptureJsonPreview asserts JsonUtility behaviour, drives the utilities pane
 * through real button events, and writes its results to the output folder.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace GallaLin;

public partial class MainWindow : Window
{
    /// <summary>
    /// Check throws on the first failed assertion, so the results file at the end, which always
    /// says passed=true, is written only when every check has passed; the check names are kept in
    /// the order they ran.
    /// </summary>
    private async Task CaptureJsonPreview(string output)
    {
        var checks = new List<string>();
        void Check(bool passed, string name)
        {
            if (!passed) throw new InvalidOperationException("JSON preview check failed: " + name);
            checks.Add(name);
        }

        // The sample holds Cyrillic text, an integer too large for a 64-bit type, and an exponent
        // literal, so the later Contains checks only pass if number tokens are copied as written
        // rather than parsed and re-printed.
        var sample = "{\"текст\":\"Привет\",\"big\":123456789012345678901234567890,\"n\":1.2300e+42,\"items\":[true,null]}";
        // From the calls below, the second argument selects compact output, the third is the
        // indent width, the fourth is a cancellation token, and a true fifth argument yields no
        // Output text.
        var formatted = JsonUtility.Process(sample, false, 2, default, false);
        Check(formatted.Success && formatted.Output.Contains("Привет") && formatted.Output.Contains("123456789012345678901234567890")
            && formatted.Output.Contains("1.2300e+42"), "format preserves Unicode and exact numeric tokens");
        Check(JsonUtility.Process("{\"x\":1}", false, 4, default, false).Output.Contains("    \"x\""), "four-space indentation");
        // Exact equality is required here, so whitespace both around the root and between tokens
        // must be removed.
        Check(JsonUtility.Process(" { \"x\" : [ 1, 2 ] } ", true, 2, default, false).Output == "{\"x\":[1,2]}", "compact removes only insignificant whitespace");
        foreach (var root in new[] { "[]", "{}", "null", "true", "123", "\"text\"" })
            Check(JsonUtility.Process(root, false, 2, default, false).Success, "valid root: " + root);
        // Each case must fail: empty input, a trailing comma, an unquoted key, a comment, NaN, two
        // roots and an unterminated string.
        foreach (var invalid in new[] { "", "{\"x\":1,}", "{x:1}", "// comment\n{}", "[NaN]", "{}{}", "{\"x\":\"unterminated}" })
            Check(!JsonUtility.Process(invalid, false, 2, default, false).Success, "strict validation: " + invalid);
        const string broken = "{\"имя\": 1, ?}";
        var error = JsonUtility.Process(broken, false, 2, default, false);
        // The offset must be a character index, not a byte index: '?' is character 11, but each of
        // the three Cyrillic letters takes two bytes in UTF-8, so its byte position would be 14.
        Check(!error.Success && error.ErrorOffset == broken.IndexOf('?'), "UTF-8 error byte offset maps to WPF character position");
        Check(!JsonUtility.Process(new string(' ', JsonUtility.MaximumCharacters + 1), false, 2, default, false).Success, "input size is bounded");
        // Nesting 129 levels deep must be rejected even though the content is trivial.
        var deep = new string('[', 129) + "0" + new string(']', 129);
        Check(!JsonUtility.Process(deep, false, 2, default, false).Success, "nesting depth is bounded");
        // At 4-space indent, each of the 40000 zeros sits 64 levels deep, which means 256 spaces
        // apiece, or about 10.2 million indentation characters in total. Indented output must be
        // refused while the compact form of the same input still succeeds.
        var wide = new string('[', 64) + string.Join(',', Enumerable.Repeat("0", 40000)) + new string(']', 64);
        Check(!JsonUtility.Process(wide, false, 4, default, false).Success && JsonUtility.Process(wide, true, 2, default, false).Success,
            "output growth is bounded while compact remains available");
        // Only the null Output is asserted for this call, not Success.
        Check(JsonUtility.Process(wide, false, 4, default, true).Output == null, "validation does not allocate formatted output");
        using (var cancel = new CancellationTokenSource())
        {
            // The token is already cancelled, so Process must throw even for "{}"; if it returns
            // normally, cancelled stays false and the check fails.
            cancel.Cancel();
            var cancelled = false;
            try { JsonUtility.Process("{}", false, 2, cancel.Token, false); }
            catch (OperationCanceledException) { cancelled = true; }
            Check(cancelled, "cancellation is observed");
        }

        // The same handler as the UI button opens the utilities pane, and the pane's own audit
        // appends its check names to this list.
        ShowUtilities(this, new RoutedEventArgs());
        var pane = await utilitiesPane.ShowJsonPreviewAsync();
        checks.AddRange(await pane.AuditJsonAsync());
        // The draft is captured so that switching to UNIX and back can be shown to keep the editor
        // text.
        var draft = pane.JsonInput.Text;
        // Raising ClickEvent runs the navigation button's real click handlers instead of toggling
        // visibility directly.
        utilitiesPane.UnixNavigation.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        Check(utilitiesPane.UnixWorkspace.Visibility == Visibility.Visible && utilitiesPane.JsonHost.Visibility == Visibility.Collapsed,
            "switch to UNIX hides JSON surface");
        utilitiesPane.JsonNavigation.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        Check(pane.JsonInput.Text == draft && utilitiesPane.JsonHost.Visibility == Visibility.Visible && Status.Text.Contains("JSON"),
            "switch back preserves JSON draft and updates title");
        foreach (var width in new[] { 720, 900, 1200, 1440 })
        {
            // After each resize, UpdateLayout plus a short delay lets measurement finish before
            // the ActualWidth and ActualHeight values are read.
            Width = width;
            UpdateLayout();
            await Task.Delay(50);
            Check(utilitiesPane.JsonNavigation.IsVisible && utilitiesPane.JsonNavigation.ActualWidth > 20, "utility navigation remains usable at " + width);
            Check(pane.JsonInput.ActualWidth > 100 && pane.JsonOutput.ActualWidth > 100, "both editors have usable width at " + width);
            Check(pane.JsonInput.ActualHeight > 60 && pane.JsonOutput.ActualHeight > 60, "both editors have usable height at " + width);
            Check(pane.ValidationStatus.ActualWidth > 150, "validation message has readable width at " + width);
        }
        // The window returns to 1200 wide and the pane is seeded with sample and folding content
        // for the screenshot.
        Width = 1200;
        await pane.SeedPreviewAsync();
        await pane.PrepareFoldingPreviewAsync();
        UpdateLayout();
        // CopyFromScreen copies whatever is visible in that rectangle, so the window is raised
        // above others, activated, and has keyboard focus cleared. The 600 ms wait lets rendering
        // settle first.
        Topmost = false;
        Topmost = true;
        Activate();
        Keyboard.ClearFocus();
        await Task.Delay(600);

        // The bitmap is sized in device pixels: WPF sizes are scaled by the DPI factor, so at 150%
        // scaling a 1200-wide window gives an 1800-pixel-wide image. PointToScreen already returns
        // device coordinates.
        var dpi = VisualTreeHelper.GetDpi(this);
        var origin = PointToScreen(new System.Windows.Point());
        using (var shot = new System.Drawing.Bitmap((int)(ActualWidth * dpi.DpiScaleX), (int)(ActualHeight * dpi.DpiScaleY)))
        using (var graphics = System.Drawing.Graphics.FromImage(shot))
        {
            graphics.CopyFromScreen((int)origin.X, (int)origin.Y, 0, 0, shot.Size);
            shot.Save(Path.Combine(output, "utilities-json-wpf.png"), System.Drawing.Imaging.ImageFormat.Png);
        }
        // This is reached only when no Check threw, which is why passed is written as a constant.
        File.WriteAllText(Path.Combine(output, "json-utility-results.json"),
            JsonSerializer.Serialize(new { passed = true, checks }, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Each accessor assigns its backing field on first use, so every editor is created and placed
    /// in its host exactly once.
    /// </summary>
    private NoteEditor NoteText => noteSource ??= CreateNoteEditor(false);
    private NoteEditor NotePreview => notePreview ??= CreateNoteEditor(true);
    private TaskEditor TaskText => taskEditor ??= CreateTaskEditor();

    /// <summary>
    /// The preview editor is read-only, collapsed, has no undo, and gets no change or key handlers;
    /// only the source editor marks the note as changed. Wrapping defaults to Wrap unless WrapNote
    /// exists and is explicitly unchecked, which covers editors built before the XAML has loaded.
    /// </summary>
    private NoteEditor CreateNoteEditor(bool preview)
    {
        var editor = new NoteEditor
        {
            FontFamily = UiTheme.NoteFont, FontSize = 15,
            FontWeight = FontWeights.Normal, FontStyle = FontStyles.Normal,
            DocumentLineHeight = 24,
            Foreground = UiTheme.EditorInk, Padding = UiTheme.EditorPadding,
            AcceptsTab = !preview, IsReadOnly = preview,
            Visibility = preview ? Visibility.Collapsed : Visibility.Visible,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            TextWrapping = WrapNote?.IsChecked == false ? TextWrapping.NoWrap : TextWrapping.Wrap,
            IsUndoEnabled = !preview, UndoLimit = 100
        };
        SpellCheck.SetIsEnabled(editor, false);
        AutomationProperties.SetName(editor, preview ? "Просмотр заметки" : "Текст заметки");
        // Only the source editor subscribes to TextChanged and PreviewKeyDown, so edits shown in
        // the preview never trigger note saving.
        if (preview) NotePreviewHost.Content = editor; else
        {
            editor.TextChanged += NoteChanged;
            editor.PreviewKeyDown += EditorKey;
            NoteTextHost.Content = editor;
        }
        return editor;
    }

    /// <summary>
    /// The task editor is built once through TaskText, and its host lookup forces the task pane to
    /// be created first.
    /// </summary>
    private TaskEditor CreateTaskEditor()
    {
        var editor = new TaskEditor
        {
            FontFamily = UiTheme.NoteFont, FontSize = 15, FontWeight = FontWeights.Normal,
            FontStyle = FontStyles.Normal, Foreground = UiTheme.EditorInk, Padding = UiTheme.EditorPadding,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            IsUndoEnabled = true, UndoLimit = 100
        };
        SpellCheck.SetIsEnabled(editor, false);
        AutomationProperties.SetName(editor, "Текст задачи");
        editor.TextChanged += TaskContentChanged;
        // A checklist toggle saves the draft unless taskLoading is set, so filling the editor
        // while loading a task does not write back to the store.
        editor.ChecklistToggled += (_, _) => { if (!taskLoading) SaveTaskDraft(); };
        TaskTextHost.Content = editor;
        return editor;
    }

    /// <summary>
    /// Only editors that already exist are updated; editors created later read WrapNote themselves
    /// in CreateNoteEditor.
    /// </summary>
    private void ApplyNoteWrapping()
    {
        var wrapping = WrapNote.IsChecked == true ? TextWrapping.Wrap : TextWrapping.NoWrap;
        if (noteSource != null) noteSource.TextWrapping = wrapping;
        if (notePreview != null) notePreview.TextWrapping = wrapping;
    }

    /// <summary>
    /// The pane is built from the DeferredTaskPane template on first call. taskView is assigned
    /// before SetupTaskWorkspace and the other setup calls, because they use the accessors below,
    /// which call back into this method; setting it first makes those calls return early instead of
    /// recursing.
    /// </summary>
    private Grid EnsureTaskPane()
    {
        if (taskView != null) return taskView;
        taskView = (Grid)((DataTemplate)FindResource("DeferredTaskPane")).LoadContent();
        TaskPaneHost.Content = taskView;
        SetupTaskWorkspace();
        EnableRowDragging(TaskRows);
        EnableRowDragging(DoneRows);
        // Collapsing the completed section unbinds its rows so they are not kept in the visual
        // tree.
        DoneExpander.Collapsed += (_, _) => DoneRows.ItemsSource = null;
        AdaptLayout();
        return taskView;
    }

    /// <summary>
    /// Each accessor runs EnsureTaskPane and then a FindName lookup on every access, so touching
    /// any of them builds the task pane.
    /// </summary>
    private Grid TaskPane => EnsureTaskPane();
    private ColumnDefinition TaskListColumn => (ColumnDefinition)EnsureTaskPane().FindName("TaskListColumn");
    private Grid TaskListHeader => (Grid)EnsureTaskPane().FindName("TaskListHeader");
    private TextBlock TaskHeading => (TextBlock)EnsureTaskPane().FindName("TaskHeading");
    private ListBox TaskRows => (ListBox)EnsureTaskPane().FindName("TaskRows");
    private TextBlock TaskEmpty => (TextBlock)EnsureTaskPane().FindName("TaskEmpty");
    private Expander DoneExpander => (Expander)EnsureTaskPane().FindName("DoneExpander");
    private ListBox DoneRows => (ListBox)EnsureTaskPane().FindName("DoneRows");
    private TextBlock TaskSubtitle => (TextBlock)EnsureTaskPane().FindName("TaskSubtitle");
    private StackPanel TaskSearchPanel => (StackPanel)EnsureTaskPane().FindName("TaskSearchPanel");
    private TextBlock TaskScope => (TextBlock)EnsureTaskPane().FindName("TaskScope");
    private StackPanel QuickPanel => (StackPanel)EnsureTaskPane().FindName("QuickPanel");
    private TextBox QuickTitle => (TextBox)EnsureTaskPane().FindName("QuickTitle");
    private ComboBox QuickList => (ComboBox)EnsureTaskPane().FindName("QuickList");
    private DatePicker QuickDate => (DatePicker)EnsureTaskPane().FindName("QuickDate");
    private TextBlock TaskPlaceholder => (TextBlock)EnsureTaskPane().FindName("TaskPlaceholder");
    private Grid TaskEditorPanel => (Grid)EnsureTaskPane().FindName("TaskEditorPanel");
    private Grid TaskEditorHeader => (Grid)EnsureTaskPane().FindName("TaskEditorHeader");
    private CheckBox TaskDoneCheck => (CheckBox)EnsureTaskPane().FindName("TaskDoneCheck");
    private TextBox TaskTitle => (TextBox)EnsureTaskPane().FindName("TaskTitle");
    private Button TaskMoreButton => (Button)EnsureTaskPane().FindName("TaskMoreButton");
    private Border TaskBodyFrame => (Border)EnsureTaskPane().FindName("TaskBodyFrame");
    private Grid TaskMetadata => (Grid)EnsureTaskPane().FindName("TaskMetadata");
    private ComboBox TaskListChoice => (ComboBox)EnsureTaskPane().FindName("TaskListChoice");
    private Button TaskDueButton => (Button)EnsureTaskPane().FindName("TaskDueButton");
    private TextBlock TaskDueLabel => (TextBlock)EnsureTaskPane().FindName("TaskDueLabel");
    private Button TaskReminderButton => (Button)EnsureTaskPane().FindName("TaskReminderButton");
    private TextBlock TaskReminderLabel => (TextBlock)EnsureTaskPane().FindName("TaskReminderLabel");
    private Button TaskChecklistButton => (Button)EnsureTaskPane().FindName("TaskChecklistButton");
    private TextBlock TaskChecklistLabel => (TextBlock)EnsureTaskPane().FindName("TaskChecklistLabel");
    private ContentControl TaskTextHost => (ContentControl)EnsureTaskPane().FindName("TaskTextHost");
    private TextBlock TaskSaveStatus => (TextBlock)EnsureTaskPane().FindName("TaskSaveStatus");
    private Button TaskRetry => (Button)EnsureTaskPane().FindName("TaskRetry");

    /// <summary>
    /// This is read from the store on every access, defaulting to enabled.
    /// </summary>
    private bool FastOpenEnabled => store.Setting("ui.fastOpen", "1") == "1";

    private string view = "today", lastDay = Dates.Today;
    private long listId = 1;
    /// <summary>
    /// Maps a task id to the UTC time until which it lingers; completedTimer drops entries whose
    /// time has passed.
    /// </summary>
    private readonly Dictionary<long, DateTime> lingering = new();
    private readonly DispatcherTimer autosave = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly DispatcherTimer searchTimer = new() { Interval = TimeSpan.FromMilliseconds(160) };
    /// <summary>
    /// No interval is set here, unlike the other timers.
    /// </summary>
    private readonly DispatcherTimer completedTimer = new();
    /// <summary>
    /// Holds one saved size and position for each key, false and true; both are read in the
    /// constructor with a 1100×740 default.
    /// </summary>
    private readonly Dictionary<bool, (double Width, double Height, double Left, double Top)> geometry = new();
    private string cachedNoteSearch = "";
    private readonly DispatcherTimer taskAutosave = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private int backdropResult = -1;
    /// <summary>
    /// Settings are validated as they are read. Unknown views fall back to "today". A stale
    /// category is cleared. If the chosen list is missing among the buckets for the current view
    /// (archived ones when the view is "archive"), both view and list reset to today and list 1.
    /// </summary>
    internal MainWindow(Store store, IWindowServices? background = null, bool? initialNotes = null, bool restoreInitialSelection = true)
    {
        this.store = store;
        this.background = background;
        this.restoreInitialSelection = restoreInitialSelection;
        hotkey = background?.Hotkey;
        UiTheme.Ensure();
        SystemEvents.DisplaySettingsChanged += DisplayChanged;
        // The culture is forced to Russian, which affects date and number formatting across the
        // window.
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
        // An explicit initialNotes wins. Otherwise any stored section other than "tasks",
        // including passwords or utilities, starts in notes mode, and those two sections are
        // reopened later in EnsureUi.
        notesMode = initialNotes ?? store.Setting("ui.hiddenSection", "notes") != "tasks";
        restoreHiddenPasswords = initialNotes is null && store.Setting("ui.hiddenSection", "") == "passwords";
        restoreHiddenUtilities = initialNotes is null && store.Setting("ui.hiddenSection", "") == "utilities";
        view = store.Setting("view", "today");
        if (!new[] { "today", "all", "favorites", "upcoming", "list", "archive", "missed" }.Contains(view)) view = "today";
        // A failed parse leaves listId at 0, which the bucket check below then usually replaces
        // with list 1.
        long.TryParse(store.Setting("list", "1"), out listId);
        if (long.TryParse(store.Setting("category", ""), out var parsedCategory)) categoryId = parsedCategory;
        if (categoryId is not null && !store.Buckets(true, false).Any(b => b.Id == categoryId)) categoryId = null;
        if (!store.Buckets(false, view == "archive").Any(b => b.Id == listId)) { view = "today"; listId = 1; }
        Topmost = store.Setting("topmost", "") == "1";
        ReadGeometry(false, 1100, 740); ReadGeometry(true, 1100, 740);
        RestoreGeometry();
        // The timer stops itself, so each restart produces one save 500 ms after the last change.
        autosave.Tick += (_, _) => { autosave.Stop(); SaveCurrentNote(); };
        taskAutosave.Tick += (_, _) => SaveTaskDraft();
        // This is a 160 ms debounce: the search refreshes only whichever section is currently
        // active.
        searchTimer.Tick += (_, _) =>
        {
            searchTimer.Stop();
            if (notesMode) RefreshNotes(); else RefreshTasks(false);
        };
        completedTimer.Tick += (_, _) =>
        {
            completedTimer.Stop();
            // ToList takes a copy of the expired ids first, so removing them does not alter the
            // dictionary while it is being enumerated.
            foreach (var id in lingering.Where(x => x.Value <= DateTime.UtcNow).Select(x => x.Key).ToList()) lingering.Remove(id);
            if (IsVisible && !notesMode) RefreshTasks(false);
            ScheduleCompleted();
        };
        SizeChanged += (_, _) => AdaptLayout();
        // Secrets in the password pane are hidden whenever the window loses activation.
        Deactivated += (_, _) => passwordPane?.HideSecret();
        // Count rendered frames so smoke tests can prove that a newly shown
        // window is actually on screen rather than merely constructed.
        ContentRendered += (_, _) => renderedFrames++;
    }

    /// <summary>
    /// Runs once: the loading flag is set during InitializeComponent so handlers fired by XAML
    /// setup can ignore those events. Geometry is restored again after the XAML loads, with manual
    /// startup location so the restored position is used.
    /// </summary>
    private void EnsureUi()
    {
        if (uiReady) return;
        StartupTrace.Mark("ui-xaml-start");
        loading = true;
        InitializeComponent();
        loading = false;
        uiReady = true;
        StartupTrace.Mark("ui-xaml-ready");
        WindowStartupLocation = WindowStartupLocation.Manual;

        HotkeyLabel.Text = hotkey?.Combination ?? "Ctrl + Alt + Space";
        UpdatePin();
        WrapNote.IsChecked = store.Setting("notes.wrap", "1") == "1";
        ApplyNoteWrapping();
        RestoreGeometry();

        ApplySection(refresh: false);
        SetupNativeFrame();
        if (restoreInitialSelection) RestoreSectionSelection();
        // Each restore flag is cleared before its section opens, so the saved section is reopened
        // only on the first UI build.
        if (restoreHiddenPasswords) { restoreHiddenPasswords = false; ShowPasswords(this, new RoutedEventArgs()); }
        if (restoreHiddenUtilities) { restoreHiddenUtilities = false; ShowUtilities(this, new RoutedEventArgs()); }

        NoteRows.PreviewMouseRightButtonUp += NoteRightClick;
        EnableRowDragging(NoteRows);
        CategoryMenuButton.AllowDrop = true;
        CategoryMenuButton.DragEnter += CompactCategoryDrag;
        // When the window hides and fast open is off, the lists are unbound and the note cache is
        // dropped. Task lists are touched only if the pane exists, because the accessors would
        // otherwise create it.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible && !FastOpenEnabled)
            {
                if (taskView != null)
                {
                    TaskRows.ItemsSource = null;
                    DoneRows.ItemsSource = null;
                }
                NoteRows.ItemsSource = null;
                noteListCache = null;
            }
        };
    }

    /// <summary>
    /// Any SqliteException gets a fixed storage message in place of its own text; every other
    /// exception shows its Message.
    /// </summary>
    public static void Report(Exception ex) => System.Windows.MessageBox.Show(
        ex is SqliteException ? "Не удалось записать или прочитать данные. Проверьте свободное место и доступ к папке данных. Изменения не подтверждены." : ex.Message,
        "Под рукой", MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>
    /// No is the default button, and only an explicit Yes returns true.
    /// </summary>
    public static bool Confirm(string message, Window owner) =>
        System.Windows.MessageBox.Show(owner, message, "Под рукой", MessageBoxButton.YesNo,
            MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;

    /// <summary>
    /// Every exception is caught and reported; the status line is only written once the UI has
    /// loaded, because Status exists only after InitializeComponent.
    /// </summary>
    private void Run(Action action)
    {
        try { action(); }
        catch (Exception ex) { if (uiReady) Status.Text = "Ошибка: действие не выполнено"; Report(ex); }
    }

    /// <summary>
    /// SystemEvents is static and keeps a reference to the window through this handler until it is
    /// removed here.
    /// </summary>
    public void DisposeBackground()
    {
        passwordPane?.DisposePane();
        if (revealFrameProbe != null) CompositionTarget.Rendering -= revealFrameProbe;
        revealFrameProbe = null;
        autosave.Stop(); taskAutosave.Stop(); searchTimer.Stop(); completedTimer.Stop();
        SystemEvents.DisplaySettingsChanged -= DisplayChanged;
    }

    private void DisplayChanged(object? sender, EventArgs e)
    {
        // The display change may arrive off the UI thread, so clamping and re-layout are posted to
        // the dispatcher.
        Dispatcher.BeginInvoke(() => { ClampWindow(); AdaptLayout(); });
    }

    /// <summary>
    /// The cached time-zone data is cleared first so Dates.Today reflects any zone change. If the
    /// day has rolled over and the quick-add box is empty with its date still on the old day, the
    /// date moves to today: for example, a date left on the 4th becomes the 5th after midnight.
    /// </summary>
    internal void EventsChanged()
    {
        TimeZoneInfo.ClearCachedData();
        var day = Dates.Today;
        if (uiReady && taskView != null && view == "today" && string.IsNullOrWhiteSpace(QuickTitle.Text)
            && QuickDate.SelectedDate is { } quickDate && Dates.Day(quickDate) == lastDay && day != lastDay)
            QuickDate.SelectedDate = DateTime.Today;
        lastDay = day;
        if (IsVisible)
        {
            BuildNavigation();
            if (!notesMode) RefreshTasks(false);
        }
    }

    /// <summary>
    /// These internal entry points forward tray and test calls to the window's existing actions.
    /// </summary>
    internal void ToggleFromTray() => Toggle();

    internal void HideForTest() => HideSafely();

    internal void FocusIdleHeader() => NoteMoreButton.Focus();

    internal void NewTaskFromTray() => NewTask();

    internal void NewNoteFromTray() => NewNote();

    internal void SettingsFromTray() => OpenSettings();
}
