/*
 * Checks inline checklist checkboxes in the task editor with real OS mouse input rather than WPF
 * automation. RunChecklistInteractionTest builds its own Application, store and MainWindow under
 * the output folder and seeds two tasks. It then calls the local Click helper, which brings the
 * window to the foreground, moves the physical cursor over a checkbox and injects a button press
 * and release. After each click it compares the checkbox, the stored task and the task list row,
 * and records the names of the checks that passed. Results and pointer diagnostics go to JSON
 * files in the output folder, and the cursor is put back at the end.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace GallaLin;

public partial class MainWindow
{
    /// <summary>
    /// Sequential layout with two ints mirrors the Win32 POINT structure, so it can be passed by
    /// value to WindowFromPoint and filled by GetCursorPos.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ScreenPoint(int x, int y)
    {
        public int X = x;
        public int Y = y;
    }
    /// <summary>
    /// With no move flag the x and y arguments are ignored, so the event lands wherever
    /// SetCursorPos last put the cursor.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "mouse_event")] private static extern void ChecklistMouseEvent(uint flags, uint x, uint y, uint data, UIntPtr extra);
    [DllImport("user32.dll", EntryPoint = "WindowFromPoint")] private static extern IntPtr WindowAtPoint(ScreenPoint point);
    [DllImport("user32.dll", EntryPoint = "GetCursorPos")] private static extern bool GetCursorPosition(out ScreenPoint point);
    [DllImport("user32.dll", EntryPoint = "SetCursorPos")] private static extern bool SetCursorPosition(int x, int y);
    [DllImport("user32.dll", EntryPoint = "GetCursorInfo")] private static extern bool GetCursorInfo(ref CursorInfo info);
    [DllImport("user32.dll", EntryPoint = "LoadCursorW")]
    private static extern IntPtr LoadCursor(IntPtr instance, IntPtr name);

    /// <summary>
    /// Returns 0 when every check passes and 1 on the first failure; either way results.json lists
    /// the checks that passed before it stopped.
    /// </summary>
    internal static int RunChecklistInteractionTest(string output)
    {
        Directory.CreateDirectory(output);
        // OnExplicitShutdown keeps the application alive while windows open and close during the
        // run; the finally block ends it with Shutdown.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        using var store = new Store(Path.Combine(output, "data"));
        var window = new MainWindow(store, null, null, true);
        window.Reveal();
        var checks = new List<string>();
        // Throws on the first false condition, so later checks are skipped and the catch records
        // the failure; passed names accumulate in order.
        void Check(bool ok, string name)
        {
            if (!ok) throw new Exception(name);
            checks.Add(name);
        }
        // Runs the dispatcher for about 80 ms by pushing a nested frame that a one-shot timer
        // ends, letting queued input, layout and render work finish before the next step reads
        // state.
        void Pump()
        {
            var frame = new DispatcherFrame();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
            timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
            timer.Start(); Dispatcher.PushFrame(frame); window.UpdateLayout();
        }
        // Collects the checkboxes hosted inline in the editor document in document order, so index
        // 0 is the first checklist item and index 1 the second.
        CheckBox[] Boxes() => window.TaskText.Document.Blocks.OfType<Paragraph>()
            .SelectMany(p => p.Inlines.OfType<InlineUIContainer>()).Select(c => c.Child).OfType<CheckBox>().ToArray();
        // Performs one physical click on the given checkbox and logs what WPF observed; callers
        // assert on the resulting state themselves.
        void Click(CheckBox box)
        {
            var downs = 0; var ups = 0; var clicks = 0; var rootDowns = 0; var rootSource = "";
            // Passing true also receives events already marked handled, so the counters still see
            // presses the checkbox itself handles.
            box.AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler((_, _) => downs++), true);
            box.AddHandler(Mouse.PreviewMouseUpEvent, new MouseButtonEventHandler((_, _) => ups++), true);
            box.Click += (_, _) => clicks++;
            // The window-level handler records which element first received the press, showing in
            // the log whether input reached the checkbox or something over it.
            window.AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler((_, e) => {
                rootDowns++; rootSource = e.OriginalSource.GetType().FullName ?? "";
            }), true);
            var handle = new WindowInteropHelper(window).Handle;
            Point screen = default; var target = IntPtr.Zero; string visual;
            ScreenPoint physical;
            // Up to three attempts to have the OS route the cursor point to this window; each one
            // reactivates, re-centres and asks which native window lies under the point.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                window.Topmost = false; window.Topmost = true; window.Activate();
                var foreground = GetForegroundWindow();
                var owner = GetWindowThreadProcessId(foreground, out _);
                var currentThread = GetCurrentThreadId();
                // Joining the input queue of the thread that owns the foreground window lets
                // SetForegroundWindow take effect; it is skipped when no owner is found or this
                // thread already owns it, and undone in finally.
                var attached = owner != 0 && owner != currentThread && AttachThreadInput(currentThread, owner, true);
                try { SetForegroundWindow(handle); SetActiveWindow(handle); }
                finally { if (attached) AttachThreadInput(currentThread, owner, false); }
                Pump();
                // Centre of the checkbox in screen pixels; a 20 by 20 box gives the local point
                // (10, 10) before translation.
                screen = box.PointToScreen(new Point(box.ActualWidth / 2, box.ActualHeight / 2));
                SetCursorPosition((int)screen.X, (int)screen.Y);
                Pump(); Mouse.Synchronize();
                // Injected input reaches WPF only when the native window under that pixel is this
                // window's handle, so the loop stops there.
                target = WindowAtPoint(new ScreenPoint { X = (int)screen.X, Y = (int)screen.Y });
                if (target == handle) break;
            }
            // Written before the assertion so a failed placement still leaves position, handles,
            // foreground window and DPI scale on disk.
            File.WriteAllText(Path.Combine(output, "pointer-target.json"), JsonSerializer.Serialize(
                new {
                    x = screen.X, y = screen.Y, handle = handle.ToInt64(), target = target.ToInt64(),
                    foreground = GetForegroundWindow().ToInt64(), scale = VisualTreeHelper.GetDpi(window).DpiScaleX,
                    left = window.Left, top = window.Top, width = window.Width, height = window.Height
                }));
            Check(target == handle, "physical pointer targets test WPF window");
            visual = window.InputHitTest(window.PointFromScreen(screen))?.GetType().FullName ?? "";
            // Repeats the press and release up to five times but stops once Click has fired, so a
            // successful attempt toggles the box only once.
            for (var mouseAttempt = 0; mouseAttempt < 5 && clicks == 0; mouseAttempt++)
            {
                SetCursorPosition((int)screen.X, (int)screen.Y); Mouse.Synchronize();
                // 0x0002 and 0x0004 are the standard left-button down and up flags; the cursor is
                // placed again before each in case it moved.
                ChecklistMouseEvent(0x0002, 0, 0, 0, UIntPtr.Zero); Pump();
                SetCursorPosition((int)screen.X, (int)screen.Y); Mouse.Synchronize();
                ChecklistMouseEvent(0x0004, 0, 0, 0, UIntPtr.Zero); Pump();
            }
            // Appends one line per click, comparing the requested point with the actual cursor
            // position and the event counts.
            GetCursorPosition(out physical);
            File.AppendAllText(Path.Combine(output, "pointer-events.jsonl"), JsonSerializer.Serialize(new {
                x = screen.X, y = screen.Y, physicalX = physical.X, physicalY = physical.Y,
                visual, mouseVisual = Mouse.DirectlyOver?.GetType().FullName, downs, ups, clicks,
                rootDowns, rootSource, enabled = box.IsEnabled, isChecked = box.IsChecked
            }) + Environment.NewLine);
        }
        // Kept so the finally block can return the cursor to where it started.
        GetCursorPosition(out var start);
        try
        {
            window.SwitchSection(false); window.SelectView("all", 1); window.Topmost = true; window.Activate();
            // Two unchecked items in separate paragraphs, so checking one gives 1 of 2, that is 50
            // percent.
            var first = new TaskItem { Title = "Проверка настоящего клика", ListId = 1, Description = "Обычный текст\r\n- [ ] Первый\r\n\r\nВторая группа\r\n- [ ] Второй" };
            first.Id = store.SaveTask(first);
            var second = new TaskItem { Title = "Другая задача", ListId = 1, Description = "Не изменять" };
            second.Id = store.SaveTask(second);
            window.RefreshTasks(false); window.LoadTask(first.Id); window.RefreshTasks(false);
            Pump();
            File.WriteAllText(Path.Combine(output, "before-click.json"), JsonSerializer.Serialize(new { enabled = window.TaskText.IsDocumentEnabled, readOnly = window.TaskText.IsReadOnly, enabledCheckbox = Boxes()[0].IsEnabled }));
            Click(Boxes()[0]);
            Check(Boxes()[0].IsChecked == true, "real mouse click checks inline item");
            // Reads back from the store, confirming the click was saved and not only shown.
            Check(store.Task(first.Id).ChecklistDone == 1 && store.Task(first.Id).ChecklistPercent == 50, "real click persists marker and aggregate 50 percent");
            Check(window.TaskRows.Items.OfType<TaskItem>().Single(t => t.Id == first.Id).ChecklistPercent == 50, "visible task card progress immediately follows click");
            // Selecting the other task and then this one again reloads the editor, so the next
            // check tests saved markers rather than live control state.
            window.TaskRows.SelectedItem = window.TaskRows.Items.OfType<TaskItem>().Single(t => t.Id == second.Id);
            Pump();
            window.TaskRows.SelectedItem = window.TaskRows.Items.OfType<TaskItem>().Single(t => t.Id == first.Id);
            Pump();
            Check(Boxes()[0].IsChecked == true && Boxes()[1].IsChecked == false, "switching tasks preserves exact checklist states");
            Click(Boxes()[1]);
            // With both items checked the checklist reaches 100 percent, yet the task itself must
            // stay not done.
            Check(store.Task(first.Id).ChecklistPercent == 100 && !store.Task(first.Id).IsDone, "second checklist group reaches 100 percent without completing parent task");
            Click(Boxes()[0]);
            Check(store.Task(first.Id).ChecklistDone == 1 && Boxes()[0].IsChecked == false, "real mouse click can also uncheck and persist");
            Check(store.Task(second.Id).Description == "Не изменять", "clicks never modify another task");
            // A separate read-only editor loaded with the saved description must render every
            // checkbox disabled.
            var disabled = new TaskEditor { IsReadOnly = true, Text = store.Task(first.Id).Description };
            Check(disabled.Document.Blocks.OfType<Paragraph>().SelectMany(p => p.Inlines.OfType<InlineUIContainer>()).Select(c => c.Child).OfType<CheckBox>().All(c => !c.IsEnabled), "read-only editor keeps inline checkboxes disabled");
            File.WriteAllText(Path.Combine(output, "results.json"), JsonSerializer.Serialize(new { success = true, checks }, new JsonSerializerOptions { WriteIndented = true }));
            return 0;
        }
        catch (Exception error)
        {
            // The error text carries the failing check name, because Check throws with that name
            // as its message.
            File.WriteAllText(Path.Combine(output, "results.json"), JsonSerializer.Serialize(new { success = false, checks, error = error.ToString() }, new JsonSerializerOptions { WriteIndented = true }));
            return 1;
        }
        finally
        {
            // Runs whether checks pass or fail, restoring the cursor and ending the application
            // created above.
            SetCursorPosition(start.X, start.Y);
            window.exiting = true; window.Close(); app.Shutdown();
        }
    }
}
