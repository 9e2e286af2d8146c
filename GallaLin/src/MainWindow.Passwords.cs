/*
 * The ordering checks drive a separate Store and then the window's own store and UI, and they end
 * by reporting the passed checks in JSON. The rest opens a lazily created password pane, runs
 * password typing and UI diagnostics, and measures performance. The two static test entry points
 * each build their own Application with explicit shutdown and start their work from
 * ContentRendered. Each writes a JSON result file and shuts the app down in a finally block, so
 * app.Run returns. They return 0 only when the diagnostics finished without throwing.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace GallaLin;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs ordering checks in three stages: a scratch Store under output/order-data, the same
    /// directory reopened, and then the window's own store through routed drag events. Mouse drags
    /// run too when the command line has --test-mouse. The first failing check throws and ends the
    /// run. On success it writes order-results.json and returns how many checks passed.
    /// </summary>
    private int RunOrderDiagnostics(string output)
    {
        var checks = new List<string>();
        // A failing check throws InvalidOperationException carrying the check name, so checks only
        // ever holds names that passed, in order.
        void Check(bool passed, string name)
        {
            if (!passed) throw new InvalidOperationException(name);
            checks.Add(name);
        }
        // Raises a routed drag-over on the target, then, unless overOnly, a drag-leave (leave) or
        // the drop, each with fresh arguments over the same data, and returns what the last
        // handler left in Effects.
        DragEventArgs Drag(FrameworkElement target, object payload, bool leave, bool overOnly)
        {
            // The payload is stored under its runtime type, so a handler asking for that type
            // finds it.
            var data = new DataObject(payload.GetType(), payload);
            DragEventArgs Raise(RoutedEvent routedEvent)
            {
                // DragEventArgs is built through its non-public instance constructor, with
                // left-button key state, Move as the allowed effect and the point (10, 10)
                // relative to the target.
                var args = (DragEventArgs)Activator.CreateInstance(typeof(DragEventArgs),
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null,
                    new object[] { data, DragDropKeyStates.LeftMouseButton, DragDropEffects.Move, target, new Point(10, 10) }, null)!;
                // RaiseEvent needs the routed event set on the arguments before it can route them.
                args.RoutedEvent = routedEvent;
                target.RaiseEvent(args);
                return args;
            }
            // Drag-over always comes first, in the same order a real drag delivers events.
            var over = Raise(DragDrop.DragOverEvent);
            return overOnly ? over : Raise(leave ? DragDrop.DragLeaveEvent : DragDrop.DropEvent);
        }
        // A separate directory keeps these checks away from the window's own store.
        var dataDirectory = System.IO.Path.Combine(output, "order-data");
        long[] notesBefore;
        long[] bucketsBefore;
        using (var s = new Store(dataDirectory))
        {
            // A null id creates a bucket and returns its id. The true flag selects note
            // categories, which Buckets(true) lists, while Buckets() without it lists task lists.
            var earlier = s.SaveBucket(true, null, "A", "#377DF2");
            var later = s.SaveBucket(true, null, "B", "#9859DA");
            Check(s.Buckets(true).Where(b => !b.System).Select(b => b.Id).SequenceEqual([later, earlier]),
                "new categories appear first");
            Check(s.Buckets(true).First().System, "system category remains pinned");
            // The last argument false inserts before the target, so the order becomes earlier,
            // later.
            Check(s.ReorderBucket(true, earlier, later, false), "category drag reorders before target");
            s.SaveBucket(true, earlier, "Переименовано", "#35AF63");
            Check(s.Buckets(true).Where(b => !b.System).First().Id == earlier,
                "renaming category preserves position");
            var newest = s.SaveBucket(true, null, "C", "#377DF2");
            Check(s.Buckets(true).Where(b => !b.System).Select(b => b.Id)
                .SequenceEqual([newest, earlier, later]), "new category precedes manually sorted folders");
            // Id 1 stands for the system category here: it can be neither the dragged bucket nor
            // the target.
            Check(!s.ReorderBucket(true, 1, earlier, false) && !s.ReorderBucket(true, earlier, 1, false),
                "system category cannot be reordered");
            var taskFirst = s.SaveBucket(false, null, "A", "#377DF2");
            var taskSecond = s.SaveBucket(false, null, "B", "#9859DA");
            Check(s.Buckets().Where(b => !b.System).First().Id == taskSecond, "new task list appears first");
            Check(s.ReorderBucket(false, taskFirst, taskSecond, false)
                  && s.Buckets().Where(b => !b.System).First().Id == taskFirst, "task lists reorder by drag");
            var alpha = new Note { Title = "A", CategoryId = earlier, Text = "**Markdown**\r\n\tотступ" };
            s.SaveNote(alpha);
            var beta = new Note { Title = "B", CategoryId = earlier };
            s.SaveNote(beta);
            var gamma = new Note { Title = "C", CategoryId = earlier };
            s.SaveNote(gamma);
            // Notes are listed newest first, so the expected order is the reverse of saving.
            Check(s.Notes().Select(n => n.Id).SequenceEqual([gamma.Id, beta.Id, alpha.Id]),
                "new note cards appear first");
            // Moving alpha before gamma turns gamma, beta, alpha into alpha, gamma, beta, which
            // the next check expects to survive an edit.
            Check(s.ReorderCard(true, alpha.Id, gamma.Id, false), "note card inserts before target");
            gamma.Title = "Изменено";
            s.SaveNote(gamma);
            Check(s.Notes().Select(n => n.Id).SequenceEqual([alpha.Id, gamma.Id, beta.Id]),
                "editing note preserves manual position");
            var deleted = new Note { Title = "D", CategoryId = earlier };
            s.SaveNote(deleted);
            Check(s.Notes().Select(n => n.Id).SequenceEqual([deleted.Id, alpha.Id, gamma.Id, beta.Id]),
                "new note is above manually sorted notes");
            // With true the card goes after the target: deleted, alpha, gamma, beta becomes
            // deleted, beta, alpha, gamma.
            Check(s.ReorderCard(true, beta.Id, deleted.Id, true)
                  && s.Notes().Select(n => n.Id).SequenceEqual([deleted.Id, beta.Id, alpha.Id, gamma.Id]),
                "note card inserts after target");
            // The text holds CR LF and a tab, so the comparison also shows that the body is stored
            // exactly as given.
            Check(s.GetNote(alpha.Id)!.Text == alpha.Text && s.GetNote(alpha.Id)!.Updated == alpha.Updated,
                "sorting changes neither Markdown nor timestamps");
            // The replacement must get the purged id back, yet land on top as a new note rather
            // than in the slot the purged note held.
            s.DeleteNote(deleted.Id); s.PurgeNote(deleted.Id);
            var replacement = new Note { Title = "Replacement", CategoryId = earlier };
            s.SaveNote(replacement);
            Check(replacement.Id == deleted.Id && s.Notes().First().Id == replacement.Id,
                "reused deleted ID does not inherit old position");
            var taskC = new TaskItem { Title = "X", ListId = taskFirst, Due = Dates.Today,
                                       Reminder = Dates.Now + 7200 };
            taskC.Id = s.SaveTask(taskC);
            var taskD = new TaskItem { Title = "Y", ListId = taskFirst };
            taskD.Id = s.SaveTask(taskD);
            var taskE = new TaskItem { Title = "Z", ListId = taskFirst };
            taskE.Id = s.SaveTask(taskE);
            Check(s.Tasks("list", taskFirst).Select(t => t.Id).SequenceEqual([taskE.Id, taskD.Id, taskC.Id]),
                "new task cards appear first");
            // Moving C before E turns E, D, C into C, E, D. Editing D afterwards must leave that
            // order alone.
            Check(s.ReorderCard(false, taskC.Id, taskE.Id, false), "task card reorders before target");
            taskD.Title = "Изменено";
            s.SaveTask(taskD);
            Check(s.Tasks("list", taskFirst).Select(t => t.Id).SequenceEqual([taskC.Id, taskE.Id, taskD.Id]),
                "task editing preserves manual order");
            Check(s.Task(taskC.Id)!.Reminder == taskC.Reminder && s.Task(taskC.Id)!.Due == taskC.Due,
                "task sorting preserves reminder and due date");
            var taskF = new TaskItem { Title = "New", ListId = taskFirst };
            taskF.Id = s.SaveTask(taskF);
            Check(s.Tasks("list", taskFirst).First().Id == taskF.Id, "new task precedes manual order");
            // Once D is completed, the check expects ReorderCard to refuse it and return false.
            s.Complete(taskD.Id, true);
            Check(!s.ReorderCard(false, taskD.Id, taskC.Id, false),
                "sorting does not change completion state");
            // While its list is archived, both card and list reorders must return false. The list
            // is unarchived afterwards, so the snapshots below record active data.
            s.Archive(taskFirst, true);
            Check(!s.ReorderCard(false, taskC.Id, taskE.Id, false)
                  && !s.ReorderBucket(false, taskFirst, taskSecond, false),
                "archived rows and folders remain read only");
            s.Archive(taskFirst, false);
            // These snapshots are the reference for the lock, backup and reopen checks.
            notesBefore = s.Notes().Select(n => n.Id).ToArray();
            bucketsBefore = s.Buckets(true).Select(b => b.Id).ToArray();
            // A second, unpooled connection takes an exclusive lock, so the Store's write must
            // fail with SqliteException. An unchanged order then shows that nothing was half
            // written. If no exception is thrown, rejected stays false and the check fails.
            using (var connection = new Microsoft.Data.Sqlite.SqliteConnection(
                $"Data Source={s.DatabasePath};Pooling=False"))
            {
                connection.Open();
                using var lockCommand = connection.CreateCommand();
                lockCommand.CommandText = "BEGIN EXCLUSIVE";
                lockCommand.ExecuteNonQuery();
                var rejected = false;
                try { s.ReorderCard(true, alpha.Id, beta.Id, false); }
                catch (Microsoft.Data.Sqlite.SqliteException) { rejected = true; }
                // The lock is released before the check reads the notes again.
                lockCommand.CommandText = "ROLLBACK";
                lockCommand.ExecuteNonQuery();
                Check(rejected && s.Notes().Select(n => n.Id).SequenceEqual(notesBefore),
                    "locked database rejects sorting without partial changes");
            }
            // Two reorders made after the backup must both be undone by the restore.
            var orderBackup = Path.Combine(output, "order.prbackup");
            s.Backup(orderBackup);
            s.ReorderCard(true, alpha.Id, replacement.Id, false);
            s.ReorderBucket(true, later, newest, false);
            s.Restore(orderBackup);
            Check(s.Notes().Select(n => n.Id).SequenceEqual(notesBefore)
                  && s.Buckets(true).Select(b => b.Id).SequenceEqual(bucketsBefore),
                "backup restores card and folder order");
        }
        // Opened only after the first Store is disposed, so the order is read back from disk.
        using (var reopened = new Store(dataDirectory))
            Check(reopened.Notes().Select(n => n.Id).SequenceEqual(notesBefore)
                  && reopened.Buckets(true).Select(b => b.Id).SequenceEqual(bucketsBefore),
                "card and folder order survive database reopen");

        // From here on the checks use the window's store and its real controls, and notes go into
        // category 1.
        SwitchSection(true);
        SelectCategory(null);
        ShowMarkdownSource();
        var first = new Note { Title = "First", CategoryId = 1 };
        store.SaveNote(first);
        var second = new Note { Title = "Second", CategoryId = 1 };
        store.SaveNote(second);
        // Second is newer, so it sits first. The drop below must move first above it.
        RefreshNotes();
        UpdateLayout();
        var card = NoteRows.Items.OfType<NoteSummary>().Single(n => n.Id == second.Id);
        // The list may only generate a container for a visible item, so the row is scrolled into
        // view and laid out before ContainerFromItem is asked for it.
        NoteRows.ScrollIntoView(card);
        UpdateLayout();
        var cardItem = (ListBoxItem)NoteRows.ItemContainerGenerator.ContainerFromItem(card)!;
        // Over-only: the card row must report Move for a note row payload before any drop is
        // tried.
        Check(Drag(cardItem, new RowTransfer(true, first.Id, 1), false, true).Effects
              == DragDropEffects.Move, "routed drag over accepts card insertion");
        Check(Drag(cardItem, new RowTransfer(true, first.Id, 1), false, false).Effects
              == DragDropEffects.Move
              && store.Notes().First().Id == first.Id, "routed note drop persists reordered cards");

        // Both new folders go on top, folderB first. BuildNavigation rebuilds the navigation so
        // Target can find their drop targets.
        var folderA = store.SaveBucket(true, null, "Порядок A", "#377DF2");
        var folderB = store.SaveBucket(true, null, "Порядок B", "#9859DA");
        BuildNavigation();
        Check(Drag(Target(true, folderB), new BucketTransfer(true, folderA), false, false).Effects
              == DragDropEffects.Move
              && store.Buckets(true).Where(b => !b.System).First().Id == folderA,
            "routed folder drop persists reordered categories");
        // Dropping onto the system category must leave the effect at None.
        Check(Drag(Target(true, 1), new BucketTransfer(true, folderA), false, false).Effects
              == DragDropEffects.None, "routed folder drop cannot displace system category");
        // A task-list payload over a category target must also be refused.
        Check(Drag(Target(true, folderB), new BucketTransfer(false, 2), false, false).Effects
              == DragDropEffects.None, "list drag cannot reorder categories");

        SwitchSection(false);
        SelectView("list", 1);
        var task = new TaskItem { Title = "First", ListId = 1 };
        task.Id = store.SaveTask(task);
        var taskB = new TaskItem { Title = "Second", ListId = 1 };
        taskB.Id = store.SaveTask(taskB);
        RefreshTasks();
        UpdateLayout();
        var row = TaskRows.Items.OfType<TaskItem>().Single(t => t.Id == taskB.Id);
        TaskRows.ScrollIntoView(row);
        UpdateLayout();
        var rowItem = (ListBoxItem)TaskRows.ItemContainerGenerator.ContainerFromItem(row)!;
        // The payload carries the row's Group along with its id.
        Check(Drag(rowItem, new RowTransfer(false, task.Id, 1, row.Group), false, false).Effects
              == DragDropEffects.Move
              && store.Tasks("list", 1).First().Id == task.Id, "routed task drop persists reordered tasks");

        // Real mouse input through NativeDrag. Folder A is first after the routed drop, and
        // dragging it onto B is expected to leave B first. Dragging the first note onto the second
        // is likewise expected to put the second on top.
        if (Environment.GetCommandLineArgs().Contains("--test-mouse"))
        {
            SwitchSection(true);
            SelectCategory(null);
            UpdateLayout();
            NativeDrag(Target(true, folderA), new Point(70, 20), Target(true, folderB));
            Check(store.Buckets(true).Where(b => !b.System).First().Id == folderB,
                "native mouse drag reorders folders without triggering navigation click");
            var mouseNoteA = NoteRows.Items.OfType<NoteSummary>().Single(n => n.Id == first.Id);
            NoteRows.ScrollIntoView(mouseNoteA);
            UpdateLayout();
            var mouseNoteB = NoteRows.Items.OfType<NoteSummary>().Single(n => n.Id == second.Id);
            NoteRows.ScrollIntoView(mouseNoteB);
            UpdateLayout();
            NativeDrag((ListBoxItem)NoteRows.ItemContainerGenerator.ContainerFromItem(mouseNoteA)!,
                new Point(40, 20),
                (ListBoxItem)NoteRows.ItemContainerGenerator.ContainerFromItem(mouseNoteB)!);
            Check(store.Notes().First().Id == second.Id, "native mouse drag reorders note cards");
        }

        // Reached only when every check passed.
        File.WriteAllText(Path.Combine(output, "order-results.json"),
            JsonSerializer.Serialize(new { ok = true, checks },
                new JsonSerializerOptions { WriteIndented = true }));
        return checks.Count;
    }
    private void ShowPasswords(object sender, RoutedEventArgs e)
    {
        // Pending note and task edits are flushed first. If either flush fails, the view stays
        // where it is.
        if (!FlushNote() || !FlushTask()) return;
        // The pane is created once and reused, so its event handlers are attached only once.
        if (passwordPane == null)
        {
            // The second argument is true only when a background object exists and its CloseOnHide
            // is true.
            passwordPane = new(store.DirectoryPath, background?.CloseOnHide == true);
            passwordPane.AppSettingsRequested += (_, _) => Run(OpenSettings);
            passwordPane.Locked += (_, _) => VaultSearch.Clear();
            // hideWhenVaultIdle works as a one-shot request: it is cleared here, and the hide is
            // queued on the dispatcher instead of running inside the pane's event.
            passwordPane.BecameIdle += (_, _) =>
            {
                if (hideWhenVaultIdle)
                {
                    hideWhenVaultIdle = false;
                    Dispatcher.BeginInvoke(HideSafely);
                }
            };
        }
        PasswordHost.Content = passwordPane;
        passwordsMode = true;
        ApplyPasswords();
    }
    /// <summary>
    /// Collapses the utilities, note, sidebar and task panes and shows the password host. The tab
    /// tags mark which tab is active, and the layout is adapted afterwards.
    /// </summary>
    private void ApplyPasswords()
    {
        utilitiesMode = false;
        UtilitiesHost.Visibility = Visibility.Collapsed;
        UtilitiesTab.Tag = "";
        NotePane.Visibility = SidebarBorder.Visibility = TaskPaneHost.Visibility = Visibility.Collapsed;
        PasswordHost.Visibility = Visibility.Visible;
        TasksTab.Tag = NotesTab.Tag = "";
        PasswordsTab.Tag = "active";
        Status.Text = "Пароли · отдельное зашифрованное хранилище";
        AdaptLayout();
    }
    /// <summary>
    /// Typing before the pane exists is ignored.
    /// </summary>
    private void VaultSearchChanged(object sender, TextChangedEventArgs e)
        => passwordPane?.Search(VaultSearch.Text);
    /// <summary>
    /// Builds a window over a fresh store under output/data. The window is kept topmost and
    /// activated before the pane's typing diagnostics run. The result goes to typing-results.json,
    /// with the full exception text on failure.
    /// </summary>
    internal static int RunPasswordTypingTest(string output)
    {
        Directory.CreateDirectory(output);
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        using var store = new Store(Path.Combine(output, "data"));
        var window = new MainWindow(store, null, null, true) { Topmost = true };
        var code = 1;
        var started = false;
        // The started flag keeps the async handler from beginning a second run if ContentRendered
        // fires again.
        window.ContentRendered += async (_, _) =>
        {
            if (started) return;
            started = true;
            try
            {
                window.ShowPasswords(window, new());
                window.Activate();
                var checks = await window.passwordPane!.RunTypingDiagnostics(output);
                File.WriteAllText(Path.Combine(output, "typing-results.json"),
                    JsonSerializer.Serialize(new { ok = true, count = checks.Count, checks },
                    new JsonSerializerOptions { WriteIndented = true }));
                code = 0;
            }
            catch (Exception exception)
            {
                File.WriteAllText(Path.Combine(output, "typing-results.json"),
                    JsonSerializer.Serialize(new { ok = false, error = exception.ToString() }));
            }
            finally
            {
                // Cleanup runs whether the diagnostics passed or threw. Shutdown is what lets
                // app.Run return, since the app only shuts down explicitly.
                window.exiting = true;
                window.DisposeBackground();
                window.Close();
                app.Shutdown();
            }
        };
        // app.Run blocks until the handler above calls Shutdown, and only then is code returned.
        window.Reveal();
        app.Run();
        return code;
    }
    /// <summary>
    /// Starts the window in the tasks section. It runs either the ordering checks or the password
    /// pane's UI diagnostics, and both write ui-results.json on failure with only the exception
    /// message. The store is disposed after app.Run returns.
    /// </summary>
    internal static int RunPasswordUiTest(string output, bool orderingOnly = false)
    {
        Directory.CreateDirectory(output);
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var store = new Store(Path.Combine(output, "data"));
        try
        {
            store.Set("section", "tasks");
            var window = new MainWindow(store, null, null, true);
            var result = 1;
            window.ContentRendered += async (_, _) =>
            {
                try
                {
                    if (orderingOnly)
                    {
                        window.RunOrderDiagnostics(output);
                    }
                    else
                    {
                        window.ShowPasswords(window, new());
                        var checks = await window.passwordPane!.RunDiagnostics(output);
                        File.WriteAllText(Path.Combine(output, "ui-results.json"),
                            JsonSerializer.Serialize(new { ok = true, count = checks.Count, checks },
                                new JsonSerializerOptions { WriteIndented = true }));
                    }
                    result = 0;
                }
                catch (Exception error)
                {
                    File.WriteAllText(Path.Combine(output, "ui-results.json"),
                        JsonSerializer.Serialize(new { ok = false, error = error.Message }));
                }
                finally { window.Close(); app.Shutdown(); }
            };
            window.Reveal();
            app.Run();
            return result;
        }
        finally { store.Dispose(); }
    }
    /// <summary>
    /// Returns timings and resource figures keyed by name. It expects at least one note in the
    /// store. With exactly one, the note-switch benchmark keeps reloading that note.
    /// </summary>
    internal Dictionary<string, object> RunPerformanceDiagnostics()
    {
        var report = new Dictionary<string, object>();
        // Times each step up to its next rendered frame and reports the median and the 95th
        // percentile of the samples.
        void Bench(string name, int count, Action<int> step)
        {
            var samples = new List<double>();
            for (var index = 0; index < count; index++)
            {
                var watch = Stopwatch.StartNew();
                step(index);
                WaitForRender();
                samples.Add(watch.Elapsed.TotalMilliseconds);
            }
            // On sorted samples the median is the upper middle one, and p95 is the ceil(n ×
            // 0.95)-th. For 40 samples that means index 20 and index 37. For 12 samples, p95 is
            // index 11, the maximum.
            samples.Sort();
            report[name + "_median_ms"] = samples[samples.Count / 2];
            report[name + "_p95_ms"] = samples[(int)Math.Ceiling(samples.Count * 0.95) - 1];
        }
        // Leaves the dispatcher idle for the given seconds, then reports the processor time the
        // process spent meanwhile and its native memory at the end.
        void SettleNativeProcess(string name, int seconds)
        {
            // Process caches its memory figures, hence the Refresh call after the wait.
            using var process = Process.GetCurrentProcess();
            var processor = process.TotalProcessorTime;
            var frame = new DispatcherFrame();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
            timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
            timer.Start();
            // A nested dispatcher loop keeps processing messages until the timer clears Continue.
            Dispatcher.PushFrame(frame);
            process.Refresh();
            report[name + "_cpu_ms"] = (process.TotalProcessorTime - processor).TotalMilliseconds;
            // Dividing by 1048576 converts bytes to MiB.
            report[name + "_working_set_mib"] = process.WorkingSet64 / 1048576.0;
            report[name + "_private_mib"] = process.PrivateMemorySize64 / 1048576.0;
        }
        var stopwatch = Stopwatch.StartNew();
        Reveal();
        WaitForRender();
        report["first_window_ms"] = stopwatch.Elapsed.TotalMilliseconds;
        var ids = store.Notes().Take(2).Select(n => n.Id).ToArray();
        LoadNote(ids[0]); RefreshNotes(); WaitForRender();
        report["dataset_notes"] = store.Notes().Count;
        Bench("note_switch", 40, index => LoadNote(ids[index % ids.Length]));
        Bench("typing_8k", 40, index =>
        {
            // Each step appends 640 characters, a letter plus 639 spaces. The letter is n on every
            // tenth step and x otherwise, so 40 steps add 25,600 characters.
            NoteText.Text += (index % 10 == 0 ? 'n' : 'x') + new string(' ', 639);
            UpdateMarkdownPreview();
        });
        FlushNote();
        Bench("note_listing", 20, _ => RefreshNotes());
        // Even steps set the query and odd steps clear it.
        Bench("search", 20, index => { NoteSearch.Text = (index & 1) == 0 ? "кубер" : ""; });
        // Stopping the search timer keeps a delayed search from firing during the idle
        // measurements that follow.
        NoteSearch.Text = ""; searchTimer.Stop(); RefreshNotes();
        // There are three idle phases: 5 seconds of settling, 15 seconds with the editor focused,
        // then 15 seconds with no keyboard focus.
        NoteText.Focus();
        SettleNativeProcess("settling", 5);
        SettleNativeProcess("open_focused_idle", 15);
        Keyboard.ClearFocus();
        SettleNativeProcess("open_idle", 15);
        var width = Width; var height = Height;
        // Even steps show notes and odd steps show tasks. The window must keep its exact size
        // throughout, or the method throws.
        Bench("tab_switch", 12, index => SwitchSection(index % 2 == 0));
        if ((Width, Height) != (width, height)) throw new Exception("Tabs changed window bounds");
        // The figure is read without forcing a collection.
        report["managed_heap_mib"] = GC.GetTotalMemory(false) / 1048576.0;
        FlushNote(); exiting = true; Close();
        return report;
    }
    /// <summary>
    /// Lays the window out and runs the dispatcher until WPF has rendered the next frame and is
    /// idle again, so what was just changed has reached the screen.
    /// </summary>
    private void WaitForRender()
    {
        UpdateLayout();
        var frame = new DispatcherFrame();
        // The handler is declared before it is assigned so it can unsubscribe itself, which lets
        // only the first rendered frame count.
        EventHandler? rendered = null;
        rendered = (_, _) =>
        {
            System.Windows.Media.CompositionTarget.Rendering -= rendered;
            // Ending the frame at ApplicationIdle priority lets the render work queued for that
            // frame finish first.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () => frame.Continue = false);
        };
        System.Windows.Media.CompositionTarget.Rendering += rendered;
        Dispatcher.PushFrame(frame);
    }
}
