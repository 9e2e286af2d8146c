/*
 * Runs the window's self-tests and handles dropping items onto navigation buttons. The UI pass
 * reveals the window and times its first frame. It then adds a task by pressing Enter, runs the
 * note draft checks, and opens each common dialog to test its size and position. The converter
 * pass checks the URL and PHP transforms against fixed cases and an optional oracle file, then
 * checks editor layout at several widths and saves screenshots. Each pass adds the names of
 * passing checks to a list and throws on the first failure, so its results file is written only
 * when every check held. ClipboardExpiry clears the clipboard after a delay unless something else
 * was copied since.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GallaLin;

public partial class MainWindow : Window
{
    private sealed partial class UiSelfTest
    {
        /// <summary>
        /// Shows the dialog and forces a layout pass so ActualWidth and ActualHeight are real. It
        /// checks the dialog against the primary work area, runs window.CheckDialogOverWindow on
        /// it, then closes it.
        /// </summary>
        internal void CheckDialog(Window dialog, string name)
        {
            dialog.Show();
            dialog.UpdateLayout();
            // Width and height are compared separately against the primary work area; whether the
            // dialog sits over its owner is tested next, by CheckDialogOverWindow.
            Check(dialog.ActualWidth <= SystemParameters.WorkArea.Width &&
                                dialog.ActualHeight <= SystemParameters.WorkArea.Height,
                "dialog fits work area " + name);
            window.CheckDialogOverWindow(dialog, name);
            // If a check above throws, this line is not reached and the dialog stays open.
            dialog.Close();
        }

        /// <summary>
        /// Must be set before CheckDialog is called, because that method uses it to test the
        /// dialog's position.
        /// </summary>
        public MainWindow window;

        /// <summary>
        /// Must be non-null before Check is called; it holds the names of passing checks in order
        /// and is serialized into ui-self-test.json.
        /// </summary>
        public List<string> checks;

        /// <summary>
        /// Records a dialog check; the first failure throws with its name.
        /// </summary>
        internal void Check(bool passed, string name)
        {
            // The throw comes before the Add, so the list only ever holds checks that passed.
            if (!passed) throw new InvalidOperationException("Dialog check failed: " + name);
            checks.Add(name);
        }
    }

    /// <summary>
    /// UI part of the self-test, on a window that has not been shown yet: it reveals the window
    /// and times its first frame, adds a task with Enter in the quick-add box, runs the note draft
    /// checks (autosave, section switches, failed writes, the cached list) and opens the common
    /// dialogs to see that they fit the work area and open over the window. The first failure
    /// throws. The checks go to ui-self-test.json, the timings are returned, and the window is
    /// closed at the end.
    /// </summary>
    internal Dictionary<string, double> RunUiDiagnostics(string output)
    {
        // Keys end in _ms and hold elapsed milliseconds; the same dictionary is written to the
        // JSON file and returned.
        var measurements = new Dictionary<string, double>();
        var test = new UiSelfTest { window = this, checks = [] };
        var clock = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            Reveal();
            measurements["ui_reveal_ms"] = clock.Elapsed.TotalMilliseconds;
            while (renderedFrames == 0 && clock.ElapsedMilliseconds < 5000) WaitForRender();
            measurements["ui_first_frame_ms"] = clock.Elapsed.TotalMilliseconds;
            test.Check(IsVisible && renderedFrames > 0, "window renders after reveal");

            SwitchSection(false);
            // The view arguments "all" and 1 are the ones used below to read the new task back
            // from the store.
            SelectView("all", 1);
            WaitForRender();
            QuickTitle.Text = "Задача из Enter";
            QuickTitle.Focus();
            // The clock is restarted, so ui_enter_add_ms covers only the Enter handling and one
            // render wait.
            clock.Restart();
            // Enter goes through the preview and then the bubbling key event, as a key press does.
            var preview = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(this), Environment.TickCount, Key.Enter) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
            QuickTitle.RaiseEvent(preview);
            // A handler that marks the preview as handled stops the second event here, so the task
            // cannot be added twice.
            if (!preview.Handled)
                QuickTitle.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(this), Environment.TickCount, Key.Enter) { RoutedEvent = Keyboard.KeyDownEvent });
            WaitForRender();
            measurements["ui_enter_add_ms"] = clock.Elapsed.TotalMilliseconds;
            // Both conditions must hold: the task exists in the store under the same view, and the
            // quick-add box was emptied.
            test.Check(store.Tasks("all", 1).Any(task => task.Title == "Задача из Enter") && QuickTitle.Text.Length == 0,
                "Enter in the quick-add box saves the task and empties the box");

            clock.Restart();
            // The return value counts failed draft cases; any value other than zero fails the
            // check below.
            int failed = RunDirtyNoteDiagnostics(output);
            measurements["ui_note_drafts_ms"] = clock.Elapsed.TotalMilliseconds;
            test.Check(failed == 0, "note drafts survive autosave, section switches, failed writes and the cached list");

            clock.Restart();
            // Each dialog gets this window as its first argument, and CheckDialogOverWindow
            // requires the dialog's Owner to be this exact instance.
            test.CheckDialog(new ChoiceDialog(this, "Не удалось сохранить заметку", "Повторить", "Экспорт TXT", "Отменить переход", "Не сохранять"), "choice");
            test.CheckDialog(new DestinationDialog(this, "Удалить категорию", store.Buckets(true)), "destination");
            test.CheckDialog(new TxtImportDialog(this, store, 1), "txt-import");
            test.CheckDialog(new NoteTrashDialog(this, store), "note-trash");
            test.CheckDialog(new SettingsDialog(this, store, new DiagnosticHotkey(), _ => { }), "settings");
            measurements["ui_dialogs_ms"] = clock.Elapsed.TotalMilliseconds;
            // This write is reached only if every check above passed, because Check throws on the
            // first failure.
            File.WriteAllText(Path.Combine(output, "ui-self-test.json"),
                JsonSerializer.Serialize(new { test.checks, measurements }, new JsonSerializerOptions { WriteIndented = true }));
        }
        finally
        {
            // A failed run may have left a draft; it is saved without asking, since no one answers
            // dialogs here.
            SaveCurrentNote();
            exiting = true;
            DisposeBackground();
            Close();
        }
        // Timings are returned only on success; on failure the exception escapes after the finally
        // block has closed the window.
        return measurements;
    }

    /// <summary>
    /// Throws unless the shown dialog belongs to this window and opened centred over it, the way
    /// FormDialog places every dialog.
    /// </summary>
    private void CheckDialogOverWindow(Window dialog, string name)
    {
        // Both the dialog's centre and the window's corners are converted to screen coordinates so
        // they can be compared. For example, a window at screen (100,100) that is 800×600 gives a
        // rectangle from (100,100) to (900,700), and a dialog centre at (500,400) passes.
        Point centre = dialog.PointToScreen(new Point(dialog.ActualWidth / 2, dialog.ActualHeight / 2));
        Point corner = PointToScreen(new Point()), far = PointToScreen(new Point(ActualWidth, ActualHeight));
        // Ownership is compared by reference; a dialog with no owner fails even if its centre lies
        // inside the window.
        if (!ReferenceEquals(dialog.Owner, this) || centre.X < corner.X || centre.X > far.X || centre.Y < corner.Y || centre.Y > far.Y)
            throw new InvalidOperationException("Dialog does not open over its window: " + name);
    }

    /// <summary>
    /// Each navigation button is served by one handler, which accepts two kinds of drag data: a
    /// BucketTransfer reorders buckets, and a RowTransfer moves a row into this bucket.
    /// </summary>
    private sealed class BucketDropHandler
    {
        public Control button;

        /// <summary>
        /// The button's normal background and border brushes, which ClearHighlight puts back.
        /// </summary>
        public Brush background;

        public Brush border;

        public InsertionHint insertion;

        /// <summary>
        /// Marks which bucket list this button belongs to; a dragged bucket can only be reordered
        /// within a list of the same kind.
        /// </summary>
        public bool category;

        public Bucket bucket;

        public MainWindow window;

        internal void ClearHighlight()
        {
            button.Background = background;
            button.BorderBrush = border;
            insertion.Clear();
        }

        internal void DragOver(object sender, DragEventArgs e)
        {
            // A BucketTransfer is checked before a RowTransfer, so a bucket drag is never tested
            // as a row drop.
            if (e.Data.GetData(typeof(BucketTransfer)) is BucketTransfer folder)
            {
                // A bucket drop is allowed only for a Move, within the same list, onto a different
                // bucket, and never onto a system or archived bucket.
                bool allowed = e.AllowedEffects.HasFlag(DragDropEffects.Move) &&
                              folder.Category == category && folder.Id != bucket.Id &&
                              !bucket.System && !bucket.Archived;
                e.Effects = allowed ? DragDropEffects.Move : DragDropEffects.None;
                if (allowed)
                {
                    Point position = e.GetPosition(button);
                    // The lower half of the button means "insert after". For example, with a
                    // button 40 high, a pointer at Y 25 is at least 20, so the hint shows below
                    // the button.
                    insertion.Show(button, position.Y >= button.ActualHeight / 2);
                }
                else
                {
                    ClearHighlight();
                }
                e.Handled = true;
            }
            else
            {
                // When the data is not a RowTransfer, the as cast yields null, and CanDrop
                // receives that null.
                bool allowed = e.AllowedEffects.HasFlag(DragDropEffects.Move) &&
                              CanDrop(e.Data.GetData(typeof(RowTransfer)) as RowTransfer, bucket, category);
                e.Effects = allowed ? DragDropEffects.Move : DragDropEffects.None;
                if (allowed)
                {
                    // Rows are highlighted by recolouring the button itself, while bucket
                    // reordering uses the insertion hint.
                    button.Background = new SolidColorBrush(Color.FromRgb(215, 233, 255));
                    button.BorderBrush = (Brush)window.FindResource("Accent");
                }
                else
                {
                    ClearHighlight();
                }
                e.Handled = true;
            }
        }

        internal void DragLeave(object sender, DragEventArgs e)
        {
            ClearHighlight();
            e.Handled = true;
        }

        internal void Drop(object sender, DragEventArgs e)
        {
            // Effects starts as None, and only a successful reorder or move sets it to Move, so
            // every early return reports no effect to the drag source.
            ClearHighlight();
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            if (e.AllowedEffects.HasFlag(DragDropEffects.Move) &&
                e.Data.GetData(typeof(BucketTransfer)) is BucketTransfer folder)
            {
                if (folder.Category != category || bucket.System || bucket.Archived) return;
                window.Run(() =>
                {
                    // Unsaved note and task edits are flushed first; if either flush returns
                    // false, the reorder is dropped.
                    if (!window.FlushNote() || !window.FlushTask()) return;
                    // The half-button test from DragOver is made again at the drop position to
                    // choose between before and after.
                    bool after = e.GetPosition(button).Y >= button.ActualHeight / 2;
                    // Navigation is rebuilt and the status is set only when the store reports that
                    // the order changed.
                    if (window.store.ReorderBucket(category, folder.Id, bucket.Id, after))
                    {
                        window.BuildNavigation();
                        e.Effects = DragDropEffects.Move;
                        window.Status.Text = "Порядок разделов сохранён";
                    }
                });
                return;
            }
            // Returns with Effects still None when Move is not allowed, the data is not a row, or
            // CanDrop refuses it.
            if (!e.AllowedEffects.HasFlag(DragDropEffects.Move) ||
                e.Data.GetData(typeof(RowTransfer)) is not RowTransfer row ||
                !CanDrop(row, bucket, category)) return;
            window.Run(() =>
            {
                if (window.MoveRow(row, bucket.Id)) e.Effects = DragDropEffects.Move;
            });
        }

    }

    /// <summary>
    /// Holds the same drop logic as the lambdas in BucketDropHandler.Drop, with the drag data and
    /// owning handler captured as fields.
    /// </summary>
    private sealed class BucketDropAction
    {
        public BucketTransfer folder;

        public DragEventArgs e;

        public RowTransfer row;

        public BucketDropHandler handler;

        /// <summary>
        /// Every field must be set before this is called. It follows the same steps as the bucket
        /// branch of BucketDropHandler.Drop: flush, choose before or after by the half-height test,
        /// then rebuild only if the store changed the order.
        /// </summary>
        internal void Reorder()
        {
            if (!handler.window.FlushNote() || !handler.window.FlushTask()) return;
            bool after = e.GetPosition(handler.button).Y >= handler.button.ActualHeight / 2;
            if (handler.window.store.ReorderBucket(handler.category, folder.Id, handler.bucket.Id, after))
            {
                handler.window.BuildNavigation();
                e.Effects = DragDropEffects.Move;
                handler.window.Status.Text = "Порядок разделов сохранён";
            }
        }

        internal void Move()
        {
            if (handler.window.MoveRow(row, handler.bucket.Id)) e.Effects = DragDropEffects.Move;
        }

    }
    /// <summary>
    /// Fields keep this declared order, because sequential layout is the default for C# structs.
    /// </summary>
    private struct CursorInfo
    {
        public int Size;

        public int Flags;

        public nint Cursor;

        public ScreenPoint Position;
    }

    /// <summary>
    /// Declarations of user32 functions for moving and reading the cursor, for getting and setting
    /// the foreground window, and for synthesising mouse input.
    /// </summary>
    private static class DragInput
    {
        [StructLayout(LayoutKind.Sequential)]
        internal struct NativePoint
        {
            public int X;
            public int Y;
        }

        [DllImport("user32.dll")]
        internal static extern bool SetCursorPos(int x, int y);

        [DllImport("user32.dll")]
        internal static extern bool GetCursorPos(out NativePoint point);

        [DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(nint hwnd);

        [DllImport("user32.dll")]
        internal static extern nint GetForegroundWindow();

        [DllImport("user32.dll")]
        internal static extern void mouse_event(uint flags, uint x, uint y, uint data, nuint extra);
    }
    /// <summary>
    /// Checks the URL and PHP text transforms, first directly and then through the utilities pane.
    /// It throws on the first failed check and writes text-transforms-results.json only after every
    /// check has passed. In each Apply call, the third argument selects the reverse direction and
    /// the fourth selects form mode.
    /// </summary>
    private async Task RunTextTransformChecksAsync(string output)
    {
        TextTransformChecks state = new() { checks = [] };
        TextTransformKind url = TextTransformKind.Url;
        TextTransformKind php = TextTransformKind.Php;

        // Form mode encodes a space as a plus sign and also percent-encodes the tilde.
        CheckTransform(TextTransforms.Apply(url, "a b+~!*()", false, true, default).Output == "a+b%2B%7E%21%2A%28%29",
            "urlencode form rules match PHP", ref state);
        // Raw mode encodes a space as %20 and leaves the tilde as it is.
        CheckTransform(TextTransforms.Apply(url, "a b+~!*()", false, false, default).Output == "a%20b%2B~%21%2A%28%29",
            "rawurlencode preserves tilde and encodes spaces", ref state);
        foreach (bool form in new[] { true, false })
        {
            // The sample covers Cyrillic, an emoji outside the BMP, URL delimiters and CRLF, and
            // must survive the round trip unchanged in both modes.
            TextTransformResult encoded = TextTransforms.Apply(url, "Привет, мир! 🐈 + /?x=1&y=2\r\n", false, form, default);
            TextTransformResult decoded = TextTransforms.Apply(url, encoded.Output, true, form, default);
            CheckTransform(encoded.Success && decoded.Output == "Привет, мир! 🐈 + /?x=1&y=2\r\n",
                "URL UTF-8 emoji and delimiters roundtrip: " + form, ref state);
        }
        // A plus sign decodes to a space only in form mode; in raw mode it stays a plus, while %2B
        // decodes to a plus in both modes.
        CheckTransform(TextTransforms.Apply(url, "+%2B", true, true, default).Output == " +" &&
            TextTransforms.Apply(url, "+%2B", true, false, default).Output == "++",
            "plus decoding respects the selected mode", ref state);
        // These inputs cover a truncated escape, non-hex digits, a lone invalid byte and an
        // overlong UTF-8 pair; all of them must fail.
        foreach (string input in new[] { "%", "%A", "%GG", "%FF", "%C0%AF" })
        {
            CheckTransform(!TextTransforms.Apply(url, input, true, true, default).Success,
                "invalid percent or UTF-8 input rejected: " + input, ref state);
        }
        // The offset is that of the percent sign: in "ok%FF", o is at 0, k at 1 and the percent
        // sign at 2.
        CheckTransform(TextTransforms.Apply(url, "ok%FF", true, true, default).ErrorOffset == 2,
            "invalid UTF-8 points to the source percent sequence", ref state);
        // Each of the six Cyrillic letters takes two UTF-8 bytes, so the length written is 12, not
        // 6.
        CheckTransform(TextTransforms.Apply(php, "\"Привет\"", false, true, default).Output == "s:12:\"Привет\";",
            "PHP string length is UTF-8 bytes", ref state);
        foreach (string json in new[] { "null", "true", "false", "-42", "1.25", "1.0", "\"text\"", "[1,\"тест\",null]", "{\"ok\":true,\"items\":[1,2]}", "{\"0\":\"zero\",\"2\":\"two\",\"01\":\"padded\"}" })
        {
            TextTransformResult serialized = TextTransforms.Apply(php, json, false, true, default);
            TextTransformResult restored = TextTransforms.Apply(php, serialized.Output, true, true, default);
            // The results are compared with JsonNode.DeepEquals, so differences in whitespace or
            // formatting between the input and the restored JSON do not count.
            CheckTransform(serialized.Success && restored.Success && JsonNode.DeepEquals(JsonNode.Parse(json), JsonNode.Parse(restored.Output)),
                "PHP data roundtrip: " + json, ref state);
        }
        // A PHP double must come back with a decimal point, so d:1; gives 1.0 rather than 1.
        CheckTransform(TextTransforms.Apply(php, "d:1;", true, true, default).Output == "1.0",
            "PHP float type survives JSON conversion", ref state);
        // This value is long.MinValue, and it must be kept exactly.
        CheckTransform(TextTransforms.Apply(php, "i:-9223372036854775808;", true, true, default).Output == "-9223372036854775808",
            "int64 lower boundary is exact", ref state);
        // This is long.MaxValue plus one, so the conversion must fail rather than round the
        // number.
        CheckTransform(!TextTransforms.Apply(php, "9223372036854775808", false, true, default).Success,
            "large JSON integer is not silently rounded", ref state);
        // The cases are a length that does not match the UTF-8 byte count, an array with fewer
        // elements than declared, trailing data, a boolean other than 0 or 1, object and reference
        // entries, NAN, and a duplicate key.
        foreach (string input in new[] { "s:6:\"Привет\";", "a:2:{i:0;i:1;}", "N;garbage", "b:2;", "O:3:\"Foo\":0:{}", "R:1;", "d:NAN;", "a:2:{s:1:\"x\";i:1;s:1:\"x\";i:2;}" })
        {
            CheckTransform(!TextTransforms.Apply(php, input, true, true, default).Success,
                "PHP unsupported or malformed data rejected: " + input, ref state);
        }
        CheckTransform(!TextTransforms.Apply(php, "{\"a\":1,\"a\":2}", false, true, default).Success,
            "duplicate JSON keys cannot be lost in PHP array", ref state);
        // 2097153 is 2 × 1024 × 1024 + 1 characters, one character over the size being tested.
        CheckTransform(!TextTransforms.Apply(url, new string('x', 2097153), false, true, default).Success,
            "input size is bounded", ref state);
        using (CancellationTokenSource cancellation = new())
        {
            // The token is cancelled before Apply runs, so the check passes only if Apply throws
            // OperationCanceledException.
            cancellation.Cancel();
            bool cancelled = false;
            try
            {
                TextTransforms.Apply(url, "test", false, true, cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                cancelled = true;
            }
            CheckTransform(cancelled, "cancelled operation stops", ref state);
        }
        // When set, this names a JSON array of cases, each with kind, input, reverse, form, output
        // and label.
        string oracle = Environment.GetEnvironmentVariable("GALLALIN_CODEC_ORACLE");
        if (!string.IsNullOrEmpty(oracle))
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(oracle));
            foreach (JsonElement item in document.RootElement.EnumerateArray())
            {
                bool reverse = item.GetProperty("reverse").GetBoolean();
                bool form = item.GetProperty("form").GetBoolean();
                bool isPhp = item.GetProperty("kind").GetString() == "php";
                TextTransformResult result = TextTransforms.Apply(isPhp ? php : url, item.GetProperty("input").GetString(), reverse, form, default);
                string expected = item.GetProperty("output").GetString();
                // A reversed PHP case produces JSON, so it is compared structurally; every other
                // case must match the expected string exactly.
                bool matches = result.Success && (isPhp && reverse
                    ? JsonNode.DeepEquals(JsonNode.Parse(result.Output), JsonNode.Parse(expected))
                    : result.Output == expected);
                CheckTransform(matches, "native PHP oracle: " + item.GetProperty("label").GetString(), ref state);
            }
        }

        ShowUtilities(this, new RoutedEventArgs());
        foreach (TextTransformKind kind in new[] { url, php })
        {
            TextTransformPane pane = utilitiesPane.ShowTransformPreview(kind);
            // The audit results are added directly to the list, so they do not go through
            // CheckTransform and cannot throw here.
            state.checks.AddRange(await pane.AuditTransformAsync());
            foreach (int width in new[] { 720, 900, 1200, 1440 })
            {
                Width = width;
                UpdateLayout();
                await Task.Delay(40);
                CheckTransform(pane.Input.ActualWidth > 100.0 && pane.Output.ActualWidth > 100.0 &&
                    pane.Input.ActualHeight > 50.0 && pane.Output.ActualHeight > 50.0,
                    "converter editors fit at " + width + ": " + kind, ref state);
                // The label test applies only to the widths 1200 and 1440 in this list.
                if (width >= 950)
                {
                    TextBlock label = kind == url ? utilitiesPane.UrlNavigationLabel : utilitiesPane.PhpNavigationLabel;
                    Button button = kind == url ? utilitiesPane.UrlNavigation : utilitiesPane.PhpNavigation;
                    // The label's top-right corner is mapped into the button's coordinates and
                    // must stay at least 5 units inside it. For example, with a button 200 wide,
                    // the corner must be at X 195 or less.
                    Point corner = label.TranslatePoint(new Point(label.ActualWidth, 0.0), button);
                    CheckTransform(corner.X <= button.ActualWidth - 5.0,
                        "navigation label fits without font shrinking: " + kind, ref state);
                }
            }
            Width = 1200.0;
            await pane.SeedTransformPreviewAsync();
            UpdateLayout();
            // Turning Topmost off and then on again, then activating the window, puts it above
            // other windows before the screen is copied.
            Topmost = false;
            Topmost = true;
            Activate();
            Keyboard.ClearFocus();
            await Task.Delay(500);
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            Point origin = PointToScreen(default);
            using System.Drawing.Bitmap bitmap = new((int)(ActualWidth * dpi.DpiScaleX), (int)(ActualHeight * dpi.DpiScaleY));
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                graphics.CopyFromScreen((int)origin.X, (int)origin.Y, 0, 0, bitmap.Size);
                bitmap.Save(Path.Combine(output, kind == url ? "url-codec-wpf.png" : "php-serialize-wpf.png"),
                    System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        // Reads the PHP draft, switches to URL and back to PHP, and then requires the same pane to
        // still hold the same text.
        TextTransformPane phpPane = utilitiesPane.ShowTransformPreview(php);
        string draft = phpPane.Input.Text;
        utilitiesPane.ShowTransformPreview(url);
        utilitiesPane.ShowTransformPreview(php);
        CheckTransform(phpPane.Input.Text == draft, "switching tools preserves each draft", ref state);
        // ok is written as true because this line is reached only when no check has thrown.
        File.WriteAllText(Path.Combine(output, "text-transforms-results.json"), JsonSerializer.Serialize(new
        {
            ok = true,
            checks = state.checks
        }, new JsonSerializerOptions
        {
            WriteIndented = true
        }));
    }

    /// <summary>
    /// Records a converter check in state.checks; the first failure throws, so the results file is
    /// written only when every check held.
    /// </summary>
    private static void CheckTransform(bool passed, string name, ref TextTransformChecks state)
    {
        if (!passed) throw new InvalidOperationException("Text transform check failed: " + name);
        state.checks.Add(name);
    }

    [StructLayout(LayoutKind.Auto)]
    private struct TextTransformChecks
    {
        public List<string> checks;
    }

}

/// <summary>
/// Clears the clipboard 20 seconds after Schedule, but only if the clipboard sequence number has
/// not changed, that is, if nothing else was copied in the meantime.
/// </summary>
internal sealed class ClipboardExpiry : IDisposable
{
    /// <summary>
    /// Sequence number of the scheduled copy; 0 means nothing is scheduled.
    /// </summary>
    private uint sequence;

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();
    /// <summary>
    /// A Windows Forms timer raises Tick through the message loop of the thread that created it.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new();

    internal ClipboardExpiry() => timer.Tick += (_, _) => Clear();

    internal void Schedule(uint value)
    {
        // The caller's value must equal the current sequence number, so a copy that has already
        // been replaced is never scheduled.
        if (value != GetClipboardSequenceNumber()) return;
        sequence = value;
        // Stopping and then starting the timer restarts the 20-second countdown, so a later
        // Schedule replaces any earlier one.
        timer.Stop();
        timer.Interval = 20000;
        timer.Start();
    }

    private void Clear()
    {
        timer.Stop();
        // A changed sequence number means something else was copied since; that content is left
        // alone and the schedule is dropped.
        if (sequence == 0 || GetClipboardSequenceNumber() != sequence)
        {
            sequence = 0;
            return;
        }
        try
        {
            System.Windows.Forms.Clipboard.Clear();
            sequence = 0;
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            // When Clipboard.Clear throws ExternalException, it is retried every second for as
            // long as the sequence number still matches.
            timer.Interval = 1000;
            timer.Start();
        }
    }

    public void Dispose()
    {
        // Clears at once if the scheduled copy is still on the clipboard, without waiting for the
        // timer.
        Clear();
        timer.Dispose();
    }
}
