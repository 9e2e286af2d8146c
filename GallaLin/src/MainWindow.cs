/*
 * Exercises and supports the notes and tasks workspace in three ways. A synchronous self-check
 * drives the notes editor through edits, note switches, section changes, search, a new note,
 * hiding and a save blocked by a database lock, and after each step confirms that every draft
 * reached its own note. Row and bucket drag-and-drop record a pending transfer on mouse press and
 * start the drag once the pointer passes the system drag distance. While the pointer moves, the
 * list predicts an insertion slot. On drop, ApplyReorder compares the new order with the shown
 * rows and saves the change with a single store call. A glass preview seeds a throwaway store,
 * shows a coloured backdrop and captures each tab to PNG. Both the self-check and the preview
 * write JSON results into the output folder.
 */
using System.Collections;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
namespace GallaLin;

/// <summary>Primary task/notes workspace.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Returns the number of failed checks, so zero means every check passed; the failure messages
    /// are also written to dirty-note-results.json in output. Test notes a and b are created in
    /// category 1 and remain in the store afterwards.
    /// </summary>
    private int RunDirtyNoteDiagnostics(string output)
    {
        // Keeps the method synchronous while still letting timers such as autosave fire: a nested
        // dispatcher frame pumps messages for 700 ms, and the one-shot timer ends that frame by
        // clearing Continue.
        void WaitForAutosave()
        {
            DispatcherFrame frame = new();
            DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(700) };
            timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
            timer.Start();
            Dispatcher.PushFrame(frame);
        }
        // Only failures are collected; a passing Check adds nothing.
        List<string> checks = [];
        void Check(bool condition, string message)
        {
            if (!condition) checks.Add(message);
        }
        // Starts from the notes section with any open draft flushed, no category filter and an
        // empty search. The search timer is stopped so a queued search cannot refresh the list
        // partway through the test.
        SwitchSection(true);
        FlushNote();
        ShowMarkdownSource();
        categoryId = null;
        NoteSearch.Text = "";
        searchTimer.Stop();
        // Full copies of every note that existed before the test, keyed by id, are used at the end
        // to prove the test touched none of them, including their Updated stamps.
        Dictionary<long, Note> baseline = store.Notes(null, "", false).ToDictionary(n => n.Id, n => store.GetNote(n.Id, false));
        Note a = new() { Title = "Безопасность A", Text = "Изначальный A", CategoryId = 1 };
        store.SaveNote(a);
        Note b = new() { Title = "Безопасность B", Text = "Изначальный B", CategoryId = 1 };
        store.SaveNote(b);
        // Holds, for each test note, the title and text the store must contain. EditDraft keeps
        // this current.
        Dictionary<long, (string Title, string Text)> expected = new()
        {
            [a.Id] = (a.Title, a.Text),
            [b.Id] = (b.Title, b.Text)
        };
        // Appends a letter to the title (step 0 gives 'A', step 27 gives 'B', because of step %
        // 26) and the step number to the text. It then records the editor's current contents as
        // the expected values for whichever note is open.
        void EditDraft(int step)
        {
            NoteTitle.Text += (char)('A' + step % 26);
            NoteText.Text += $" {step} выбрано";
            expected[note!.Id] = (NoteTitle.Text, NoteText.Text);
        }
        // Selecting through the list follows the same selection-change path a click would. Single
        // throws if the row is missing, which is why the search filter is cleared before later
        // switches.
        void SwitchTo(long id) =>
            NoteRows.SelectedItem = NoteRows.Items.OfType<NoteSummary>().Single(n => n.Id == id);
        // Compares both test notes in the store against expected, adding one failure per mismatch.
        void VerifyDrafts()
        {
            foreach (var saved in expected)
            {
                Note stored = store.GetNote(saved.Key, false);
                Check(stored.Title == saved.Value.Title && stored.Text == saved.Value.Text, "stored draft matches note " + saved.Key);
            }
        }
        LoadNote(a.Id);
        RefreshNotes();
        // Fifty rounds of edit-then-switch between a and b. After each switch, both drafts must
        // already be stored, and the outgoing note must be clean with its autosave timer stopped.
        // On rounds 0, 10, 20, 30 and 40 the test also lets autosave run, to confirm a late tick
        // cannot write one note's draft into the other.
        for (int i = 0; i < 50; i++)
        {
            // The note that is not currently open.
            long next = note!.Id == a.Id ? b.Id : a.Id;
            EditDraft(i);
            SwitchTo(next);
            VerifyDrafts();
            Check(!noteDirty && !autosave.IsEnabled, "outgoing timer stopped after switch " + i);
            if (i % 10 == 0) { WaitForAutosave(); VerifyDrafts(); }
        }
        // With no switch, the real autosave timer alone has to commit the open note and clear the
        // dirty flag.
        EditDraft(50);
        WaitForAutosave();
        VerifyDrafts();
        Check(!noteDirty, "real autosave commits only active note");
        // Leaving the notes section and returning must save the draft on the way out.
        EditDraft(51);
        SwitchSection(false);
        SwitchSection(true);
        VerifyDrafts();
        EditDraft(52);
        // Search may select a different note; switching back reloads before the timer can overwrite.
        string searchTitle = expected[note!.Id == a.Id ? b.Id : a.Id].Title;
        NoteSearch.Text = searchTitle;
        searchTimer.Stop();
        RefreshNotes();
        // Picks the note that is not open, which has to appear in the filtered list for SwitchTo
        // to find it.
        long returnId = note!.Id == a.Id ? b.Id : a.Id;
        SwitchTo(returnId);
        VerifyDrafts();
        // Clear the list filter before the next storage mutation.
        NoteSearch.Text = "";
        searchTimer.Stop();
        RefreshNotes();
        // A draft edited just before NewNote must be saved into its own note, and the new note
        // must start with a fresh id and empty text.
        EditDraft(53);
        NewNote();
        Check(note!.Id != a.Id && note.Id != b.Id && NoteText.Text == "", "new note does not inherit outgoing draft");
        VerifyDrafts();
        // The new note is removed directly through the store while a is open, so later edits
        // happen after a listed row has vanished.
        long deletedId = note.Id;
        LoadNote(a.Id);
        RefreshNotes();
        store.DeleteNote(deletedId);
        // Changing the category filter must also commit the open draft.
        EditDraft(54);
        SelectCategory(1);
        VerifyDrafts();
        categoryId = null;
        RefreshNotes();
        EditDraft(55);
        // HideSafely must hide the window and store the draft.
        HideSafely();
        Check(!IsVisible, "hide saves before hiding");
        VerifyDrafts();
        Reveal();
        EditDraft(56);
        // Snapshot of the open note as stored, taken before the lock, so the test can later
        // confirm the failed save wrote nothing.
        long committedId = note!.Id;
        long otherId = committedId == a.Id ? b.Id : a.Id;
        Note committed = store.GetNote(committedId, false);
        // A deliberately held write lock makes the save fail while switching notes.
        using (SqliteConnection blocker = new($"Data Source={store.DatabasePath};Pooling=False"))
        {
            // Pooling=False gives a separate physical connection; BEGIN EXCLUSIVE then holds a
            // lock on the database, so the window's next save fails.
            blocker.Open();
            using var begin = blocker.CreateCommand();
            begin.CommandText = "BEGIN EXCLUSIVE";
            begin.ExecuteNonQuery();
            // Queued rather than run now: any ChoiceDialog open when the queued call runs is
            // closed, so a modal prompt cannot stall the test. A modal window's own message loop
            // still processes queued dispatcher work.
            Dispatcher.BeginInvoke(() =>
            {
                foreach (ChoiceDialog open in Application.Current.Windows.OfType<ChoiceDialog>().ToArray())
                    open.Close();
            });
            // The selection change must be refused. The open note, the selected row and the dirty
            // flag all stay on the committed note, and the editor keeps its draft exactly as
            // typed.
            NoteRows.SelectedItem = NoteRows.Items.OfType<NoteSummary>().Single(n => n.Id == otherId);
            Check(note.Id == committedId && ((NoteSummary)NoteRows.SelectedItem).Id == committedId && noteDirty, "failed write cancels note switch");
            Check(NoteText.Text == expected[committedId].Text && NoteTitle.Text == expected[committedId].Title, "failed write retains exact editor draft");
            // Releasing the lock before the using block ends lets the retry below succeed.
            using var rollback = blocker.CreateCommand();
            rollback.CommandText = "ROLLBACK";
            rollback.ExecuteNonQuery();
        }
        Check(store.GetNote(committedId, false).Text == committed.Text, "failed write leaves database unchanged");
        // With the lock gone, an explicit save of the held draft must succeed.
        Check(SaveCurrentNote(), "retry succeeds after lock release");
        SwitchTo(otherId);
        VerifyDrafts();
        // Every note that existed before the test must match its baseline in title, text, category
        // and Updated time.
        foreach (var item in baseline)
        {
            Note current = store.GetNote(item.Key, false), before = item.Value;
            Check(current.Title == before.Title && current.Text == before.Text && current.CategoryId == before.CategoryId && current.Updated == before.Updated, "unrelated note unchanged " + item.Key);
        }
        // A second Store on the same directory reads the drafts back through a new connection,
        // showing they were written to disk.
        using (Store reopened = new(store.DirectoryPath))
            foreach (var saved in expected)
                Check(reopened.GetNote(saved.Key, false).Text == saved.Value.Text, "draft survives database reopen " + saved.Key);
        // Backs up, then restores into a separate directory. Each test id must still carry its own
        // text there.
        string notesBackup = Path.Combine(output, "dirty-notes-backup.sqlite");
        store.Backup(notesBackup);
        using (Store restored = new(Path.Combine(output, "dirty-restore")))
        {
            restored.Restore(notesBackup);
            foreach (var saved in expected)
                Check(restored.GetNote(saved.Key, false).Text == saved.Value.Text, "backup preserves correct note ownership " + saved.Key);
        }
        // Two refreshes with no change in between must return the same ItemsSource object.
        RefreshNotes();
        IEnumerable cachedRows = NoteRows.ItemsSource;
        RefreshNotes();
        Check(ReferenceEquals(cachedRows, NoteRows.ItemsSource), "unchanged list reuses rows without database reload");
        long externalId;
        // Writing through another Store instance models an outside writer; the next refresh has to
        // notice the change and build a new row list.
        using (Store external = new(store.DirectoryPath))
        {
            Note remote = new() { Title = "Внешняя запись", Text = "Отдельное соединение", CategoryId = 1 };
            externalId = external.SaveNote(remote);
        }
        RefreshNotes();
        Check(NoteRows.Items.OfType<NoteSummary>().Any(n => n.Title == "Внешняя запись") && !ReferenceEquals(cachedRows, NoteRows.ItemsSource), "external SQLite write invalidates cached list");
        // Removes the external note again; the list must drop it.
        store.DeleteNote(externalId);
        RefreshNotes();
        Check(!NoteRows.Items.OfType<NoteSummary>().Any(n => n.Title == "Внешняя запись"), "local deletion invalidates cached list");
        // Written indented, one message per failed check; an empty array means everything passed.
        File.WriteAllText(Path.Combine(output, "dirty-note-results.json"),
            JsonSerializer.Serialize(checks, new JsonSerializerOptions { WriteIndented = true }));
        return checks.Count;
    }

    /// <summary>
    /// Adds reorder-drop handling to the list, then starts drags from it. The three mouse handlers
    /// share start and pending through their closures: pending is set on press and cleared on
    /// release, and also when a move arrives without the left button held.
    /// </summary>
    private void EnableRowDragging(ListBox rows)
    {
        EnableRowReordering(rows);
        Point start = default;
        RowTransfer? pending = null;
        rows.PreviewMouseLeftButtonDown += (_, e) =>
        {
            pending = null;
            // Drag must not capture a click on a toggle or a task's icon button.
            if (e.ClickCount != 1 || e.OriginalSource is not DependencyObject source) return;
            ListBoxItem? item = ItemsControl.ContainerFromElement(rows, source) as ListBoxItem;
            if (item == null) return;
            // Walks from the hit element up to its row, using visual parents for Visuals and
            // logical parents otherwise (for text elements). A toggle, or an icon button bound to
            // a task, cancels the drag so its click still works.
            for (DependencyObject? current = source; current != null && current != item; current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
                if (current is ToggleButton || current is Button { DataContext: TaskItem } button && button.Content is Icon)
                    return;
            // Only editable tasks and note summaries produce a transfer; any other row leaves
            // pending null. A note transfer carries an empty group and false for done.
            pending = item.DataContext switch
            {
                TaskItem task when task.CanEdit => new RowTransfer(false, task.Id, task.ListId, task.Group, task.IsDone),
                NoteSummary note => new RowTransfer(true, note.Id, note.CategoryId, "", false),
                _ => null
            };
            start = e.GetPosition(rows);
        };
        rows.PreviewMouseLeftButtonUp += (_, _) => pending = null;
        rows.PreviewMouseMove += (_, e) =>
        {
            if (pending == null || e.LeftButton != MouseButtonState.Pressed)
            {
                pending = null;
                return;
            }
            // The drag starts only once the pointer has moved at least the system minimum distance
            // on one axis. While it stays under both, the press is still treated as a click.
            Point position = e.GetPosition(rows);
            if (Math.Abs(position.X - start.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(position.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // pending is cleared before the drag starts, so later moves cannot start a second
            // drag.
            RowTransfer transfer = pending;
            pending = null;
            e.Handled = true;
            Run(() =>
            {
                // A note drag first flushes both editors and is abandoned if either flush fails.
                if (transfer.Category && (!FlushNote() || !FlushTask()))
                    return;
                // Releases the capture the list took on press before entering the modal drag loop.
                Mouse.Capture(null);
                try { DragDrop.DoDragDrop(rows, new DataObject(typeof(RowTransfer), transfer), DragDropEffects.Move); }
                finally
                {
                    // DoDragDrop can return while the category sub-menu is still open.
                    if (dragCategoryMenu != null)
                    {
                        dragCategoryMenu.IsOpen = false;
                        dragCategoryMenu = null;
                    }
                }
            });
        };
    }

    /// <summary>
    /// A drop is allowed only when the row and the target are the same kind, the target is a
    /// different bucket and it is not archived; a null row is refused.
    /// </summary>
    private static bool CanDrop(RowTransfer row, Bucket target, bool category) =>
        row != null && row.Category == category && row.SourceBucket != target.Id && !target.Archived;

    /// <summary>
    /// Makes a button or menu item a drop target for rows of one kind. Tag records the kind and the
    /// bucket id, and the tooltip is built from the kind plus a right-click hint for non-system
    /// buckets.
    /// </summary>
    private void EnableBucketDrop(Control button, Bucket bucket, bool category)
    {
        button.AllowDrop = true;
        // Custom category buttons can themselves be dragged to reorder.
        if (button is Button custom && !bucket.System)
            EnableBucketDragging(custom, bucket, category);
        button.Tag = new BucketTarget(category, bucket.Id);
        button.ToolTip = (category ? "Перетащите сюда заметку." : "Перетащите сюда задачу.") +
            (bucket.System ? "" : " Правый клик — переименовать и другие действия.");
        // Original brushes are captured here, so the highlight of a passing drag can be undone.
        BucketDropHandler drop = new() { button = button, background = button.Background, border = button.BorderBrush, insertion = new InsertionHint(), category = category, bucket = bucket, window = this };
        // Enter and over share one handler, so the highlight appears on the first event.
        button.DragEnter += drop.DragOver;
        button.DragOver += drop.DragOver;
        button.DragLeave += drop.DragLeave;
        button.Drop += drop.Drop;
    }

    /// <summary>
    /// When a note is dragged over the compact category button, this opens a menu with one drop
    /// target per bucket from store.Buckets(true, false). An open menu is reused rather than
    /// rebuilt. The button itself refuses the drop, and the row drag's finally block closes the
    /// menu.
    /// </summary>
    private void CompactCategoryDrag(object? sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(RowTransfer)) is not RowTransfer { Category: true })
            return;
        if (dragCategoryMenu?.IsOpen != true)
        {
            dragCategoryMenu = new ContextMenu { PlacementTarget = CategoryMenuButton, StaysOpen = true };
            foreach (Bucket bucket in store.Buckets(true, false))
            {
                MenuItem item = new() { Header = bucket.Name };
                EnableBucketDrop(item, bucket, true);
                dragCategoryMenu.Items.Add(item);
            }
            dragCategoryMenu.IsOpen = true;
        }
        e.Effects = DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Moves a row to the bucket with id destination. Returns false if that bucket is not among
    /// store.Buckets(row.Category, false), if CanDrop refuses, if a flush fails or if the store
    /// move fails; it returns true only after the views are refreshed.
    /// </summary>
    private bool MoveRow(RowTransfer row, long destination)
    {
        Bucket? bucket = store.Buckets(row.Category, false).FirstOrDefault(b => b.Id == destination);
        if (bucket == null || !CanDrop(row, bucket, row.Category))
            return false;
        if (row.Category)
        {
            if (!FlushNote() || !FlushTask())
                return false;
            if (!store.MoveNote(row.Id, destination))
                return false;
            // If the moved note is open, its category is updated in memory and in the selector.
            // loading is true during the assignment and is reset even if the assignment throws.
            if (note?.Id == row.Id)
            {
                note.CategoryId = destination;
                loading = true;
                try { NoteCategory.SelectedValue = destination; }
                finally { loading = false; }
            }
            RefreshNotes();
        }
        else
        {
            // Tasks flush only the task editor before moving, then reload the editor if the moved
            // task is open and refresh the schedule.
            if (!FlushTask() || !store.MoveTask(row.Id, destination))
                return false;
            if (editingTask?.Id == row.Id)
                LoadTask(row.Id);
            RefreshTasks(false);
            ScheduleNext();
        }
        BuildNavigation();
        Status.Text = (row.Category ? "Заметка перенесена: " : "Задача перенесена: ") + bucket.Name;
        return true;
    }

    /// <summary>
    /// Uses the same press-then-distance rule as rows, but carries a BucketTransfer, and flushes
    /// both editors before the drag starts.
    /// </summary>
    private void EnableBucketDragging(Button button, Bucket bucket, bool category)
    {
        Point start = default;
        bool pending = false;
        button.PreviewMouseLeftButtonDown += (_, e) => { pending = e.ClickCount == 1; start = e.GetPosition(button); };
        button.PreviewMouseLeftButtonUp += (_, _) => pending = false;
        button.PreviewMouseMove += (_, e) =>
        {
            if (!pending || e.LeftButton != MouseButtonState.Pressed)
            {
                pending = false;
                return;
            }
            Point position = e.GetPosition(button);
            if (Math.Abs(position.X - start.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(position.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            pending = false;
            e.Handled = true;
            Run(() =>
            {
                if (!FlushNote() || !FlushTask()) return;
                Mouse.Capture(null);
                DragDrop.DoDragDrop(button, new DataObject(typeof(BucketTransfer), new BucketTransfer(category, bucket.Id)), DragDropEffects.Move);
            });
        };
    }

    // Rows keep ownership while dragging; the insertion hint shows the predicted
    // destination before the drop reorders them.
    private void EnableRowReordering(ListBox rows)
    {
        // insertion draws the predicted slot, lastScroll throttles auto-scrolling across DragOver
        // calls, and scroller is looked up once and then cached.
        rows.AllowDrop = true;
        var insertion = new InsertionHint();
        long lastScroll = 0;
        System.Windows.Controls.ScrollViewer? scroller = null;
        rows.DragOver += (_, e) =>
        {
            if (e.Data.GetData(typeof(RowTransfer)) is not RowTransfer transfer)
                return;
            e.Effects = DragDropEffects.Move; e.Handled = true;
            transfer.Present(rows);
            // The dragged item's index in the transfer's presentation; when it is absent, only the
            // move effect is set.
            int until = transfer.Presentation.IndexOf(transfer);
            if (until < 0) return;
            Point position = e.GetPosition(rows);
            // Scroll before prediction, so the indicator appears against the row
            // that will actually receive the pointer.
            scroller ??= FindScroll(rows);
            if (scroller != null)
            {
                // Scrolls when the pointer is within 40 px of the top or bottom, faster the deeper
                // it is: at Y = 10 the step is -ceil(30 / 5) = -6 px. Steps are at most one per 80
                // ms.
                const double edge = 40;
                double delta = position.Y < edge ? -Math.Ceiling((edge - position.Y) / 5) :
                    position.Y > rows.ActualHeight - edge ? Math.Ceiling((position.Y - rows.ActualHeight + edge) / 5) : 0;
                long tick = Environment.TickCount64;
                if (delta != 0 && tick - lastScroll >= 80) { scroller.ScrollToVerticalOffset(scroller.VerticalOffset + delta); lastScroll = tick; }
            }
            // Treats a strip up to 18 px below the last row as its bottom edge, so a row can be
            // dropped at the end of the list.
            if (rows.ItemContainerGenerator.ContainerFromIndex(rows.Items.Count - 1) is FrameworkElement lastElement)
            {
                double last = lastElement.TranslatePoint(new Point(0, lastElement.ActualHeight), rows).Y;
                if (position.Y > last && position.Y <= last + 18 &&
                    rows.ItemContainerGenerator.ContainerFromItem(lastElement.DataContext) is ListBoxItem container)
                {
                    // X comes from the container when the pointer is over it, otherwise from the
                    // list position. Either way it is clamped inside the row, and Y is pinned to
                    // the row's last pixel.
                    Point bottomPosition = container.IsMouseOver || e.OriginalSource is Visual hit && container.IsAncestorOf(hit) ?
                        new Point(Math.Min(e.GetPosition(container).X, container.ActualWidth - 1), container.ActualHeight - 1) :
                        new Point(Math.Min(position.X, container.ActualWidth), container.ActualHeight - 1);
                    insertion.Show(container, bottomPosition);
                    transfer.PredictOver(container, (Visual)VisualTreeHelper.GetChild(container, 0), bottomPosition);
                    return;
                }
            }
            // When the pointer is not inside the row at index until, the hint is hidden. If the
            // pointer is over the row at transfer.Slot, the prediction is left unchanged;
            // otherwise prediction runs with no row.
            if (e.OriginalSource is not Visual source || rows.ItemContainerGenerator.ContainerFromIndex(until) is not ListBoxItem child ||
                child.ActualHeight <= 0 || child.ActualWidth <= 0 || !child.IsAncestorOf(source))
            {
                insertion.Hide(rows);
                if (e.OriginalSource is Visual anyVisual && rows.ItemContainerGenerator.ContainerFromIndex(transfer.Slot) is ListBoxItem current &&
                    current.ActualHeight > 0 && (current.IsMouseOver || current.IsAncestorOf(anyVisual)))
                    return;
                transfer.PredictOver(null, null, position);
                return;
            }
            // Converts the pointer into row coordinates and clamps it inside the row, so both the
            // hint and the prediction stay on that row.
            Point rowPosition = rows.TranslatePoint(position, child);
            rowPosition.X = Math.Min(rowPosition.X, child.ActualWidth - 1);
            rowPosition.Y = Math.Min(rowPosition.Y, child.ActualHeight - 1);
            insertion.Show(child, rowPosition);
            transfer.PredictOver(child, source, rowPosition);
        };
        rows.DragLeave += (_, e) => insertion.Hide(rows);
        rows.Drop += (_, e) =>
        {
            insertion.Hide(rows);
            // Ignores drops whose prediction never moved the row, and any data that is not a row
            // transfer.
            if (e.Data.GetData(typeof(RowTransfer)) is not RowTransfer transfer || !transfer.PredictionMoved)
                return;
            var ordered = transfer.Presentation.Select(x => x.Id).ToArray();
            Mouse.Capture(null);
            // The selection follows the row to its slot once the list shows the saved order. If
            // saving the order fails, the selection goes back to the original row.
            if (ApplyReorder(transfer.Category, ordered)) { rows.SelectedIndex = transfer.Slot; e.Effects = DragDropEffects.Move; }
            else { rows.SelectedIndex = transfer.SourceIndex; e.Effects = DragDropEffects.None; }
            e.Handled = true;
        };
    }

    /// <summary>
    /// Saves a dragged card's new place. ids is the list's order after the drop; the rows still
    /// show the order before it, and the one card whose place differs goes before its new
    /// follower, or after its new predecessor when it ends the list.
    /// </summary>
    private bool ApplyReorder(bool category, long[] ids)
    {
        // Notes use NoteRows. For tasks, DoneRows is used when its tasks include the first id, and
        // TaskRows otherwise.
        ListBox rows = category ? NoteRows : DoneRows.Items.OfType<TaskItem>().Any(t => t.Id == ids.FirstOrDefault()) ? DoneRows : TaskRows;
        long[] shown = rows.Items.OfType<object>().Select(x => x is TaskItem t ? t.Id : ((NoteSummary)x).Id).ToArray();
        // Lengths must match, and an identical order saves nothing and returns false.
        if (shown.Length != ids.Length) return false;
        int first = 0, last = ids.Length - 1;
        while (first < ids.Length && ids[first] == shown[first]) first++;
        if (first == ids.Length) return false;
        while (ids[last] == shown[last]) last--;
        // Moved up: the card now at the first changed place came from the last one; moved down:
        // the card now at the last changed place came from the first one.
        long moved = ids[first] == shown[last] ? ids[first] : ids[last];
        int slot = Array.IndexOf(ids, moved);
        // The last card has no follower, so it is placed after its predecessor instead: for ids
        // 2,3,4,1 the call is ReorderCard(category, 1, 4, true).
        bool saved = slot + 1 < ids.Length ? store.ReorderCard(category, moved, ids[slot + 1], false)
            : store.ReorderCard(category, moved, ids[slot - 1], true);
        if (!saved) return false;
        if (category) RefreshNotes(); else RefreshTasks(false);
        return true;
    }

    /// <summary>
    /// The nearest element of type T at or above start, by visual parents where there are any and
    /// logical parents otherwise; null when there is none.
    /// </summary>
    internal static T? FindAncestor<T>(DependencyObject? start) where T : DependencyObject
    {
        for (DependencyObject? current = start; current != null; current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
            if (current is T found) return found;
        return null;
    }

    /// <summary>
    /// Depth-first, returning the first ScrollViewer found (the root itself included), or null when
    /// the tree has none.
    /// </summary>
    private static ScrollViewer? FindScroll(DependencyObject root)
    {
        if (root is ScrollViewer scroll) return scroll;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            if (FindScroll(VisualTreeHelper.GetChild(root, i)) is { } found) return found;
        return null;
    }

    /// <summary>
    /// Returns 0 when every capture succeeded and 1 otherwise. The Application shuts down only
    /// explicitly, so app.Run returns only after the capture handler calls Shutdown.
    /// </summary>
    internal static int RunGlassPreview(string output)
    {
        Directory.CreateDirectory(output);
        Application app = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        int result = 1;
        // The disposable database must outlive the visible window until every
        // capture finishes, so the window lives inside the store's using block.
        using (Store store = new(Path.Combine(output, "demo-data")))
        {
            // Seeds three note categories and three notes, and gives the planning note the
            // checklist icon through a stored setting.
            long work = store.SaveBucket(true, null, "Работа", "#377DF2");
            store.SaveBucket(true, null, "Личное", "#377DF2");
            store.SaveBucket(true, null, "Идеи", "#377DF2");
            store.SaveNote(new Note { Title = "Полезные ссылки", CategoryId = work,
                Text = "https://example.com" });
            store.SaveNote(new Note { Title = "Настройка сервера", CategoryId = work, Text = "`sudo nginx -t`" });
            long id = store.SaveNote(new Note
            {
                Title = "План работы", CategoryId = work,
                Text = "## План на неделю\r\n\r\nГлавное — сосредоточиться на важном.\r\n\r\n- [x] Обновить дизайн\r\n- [ ] Подготовить сайт\r\n- [ ] Опубликовать приложение\r\n\r\n## Идеи\r\n\r\nМеньше лишнего. Больше полезного.\r\n\r\n```\r\nnpm run build\r\n```"
            });
            store.Set("note.icon." + id, "checklist");
            // A borderless topmost window that fills up to 1440 by 960 from the screen's top-left
            // corner. It gives the acrylic coloured columns to blur.
            Window scene = new Window
            {
                WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
                Width = Math.Min(1440, SystemParameters.WorkArea.Width),
                Height = Math.Min(960, SystemParameters.WorkArea.Height),
                Left = 0, Top = 0, Background = System.Windows.Media.Brushes.DodgerBlue
            };
            Grid backdrop = new();
            for (int i = 0; i < 4; i++) backdrop.ColumnDefinitions.Add(new ColumnDefinition());
            foreach ((int column, string color) in new[]
            {
                (0, "#1778DC"), (1, "#794CD5"), (2, "#E978A2"), (3, "#F4B85F")
            })
            {
                Border block = new() { Background = (Brush)new BrushConverter().ConvertFromString(color)! };
                Grid.SetColumn(block, column);
                backdrop.Children.Add(block);
            }
            backdrop.Children.Add(new TextBlock
            {
                Text = "Цветной фон за окном · проверка Acrylic", Foreground = System.Windows.Media.Brushes.White,
                FontSize = 20, Margin = new Thickness(28), VerticalAlignment = VerticalAlignment.Bottom
            });
            // Children[^1] is the caption just added; spanning all four columns lets it run across
            // the full width.
            Grid.SetColumnSpan(backdrop.Children[^1], 4);
            scene.Content = backdrop;
            scene.Topmost = true;
            scene.Show();
            MainWindow window = new(store, null, null, true);
            app.MainWindow = window;
            bool started = false;
            // started ensures the capture runs only once. Any exception sets result back to 1, and
            // Shutdown always runs, which ends app.Run.
            window.ContentRendered += async (_, _) =>
            {
                if (started) return;
                started = true;
                try { await window.CaptureOtherGlassTabs(output, scene); result = 0; }
                catch (Exception) { result = 1; }
                finally { app.Shutdown(); }
            };
            window.Reveal();
            app.Run();
        }
        return result;
    }

    private async Task CaptureOtherGlassTabs(string output, Window scene)
    {
        // Centres a 1200 by 800 window on the backdrop with at least 20 px margin; a 1440-wide
        // scene gives Left = 120.
        Width = 1200; Height = 800;
        Left = Math.Max(20, (scene.Width - Width) / 2);
        Top = Math.Max(20, (scene.Height - Height) / 2);
        List<object> alignment = [];
        // Waits half a second, then for a Background-priority no-op, so queued layout and render
        // work has run first.
        async Task settle()
        {
            await Task.Delay(500);
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
        }
        // Records, for each pane, whether it exists, its height (stored as top), its height change
        // from the previous present pane and its shortfall from the tallest pane. Heights 600 and
        // 560 give the second pane a gap of -40 and a stretch of -40. first is the number of pages
        // recorded before this one.
        async Task measure(string page, params FrameworkElement?[] surfaces)
        {
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
            UpdateLayout();
            // Throws if every surface is null, since Max of an empty sequence fails. The panes are
            // read now, while this page is shown, not when the results are written.
            double height = surfaces.Where(s => s != null).Max(s => s!.ActualHeight);
            alignment.Add(new { page, first = alignment.Count, panes = surfaces.Select((s, i) => new
            {
                index = i, visible = s != null, top = s?.ActualHeight ?? 0d,
                gap = surfaces.Take(i).LastOrDefault(p => p != null) is { } previous && s != null ? s.ActualHeight - previous.ActualHeight : 0d,
                stretch = s != null ? s.ActualHeight - height : 0d
            }).ToArray() });
        }
        // Each shot writes two images. name.png copies the screen under the backdrop window, so it
        // shows this window over the colours; name-window.png copies this window alone. Settling
        // before and between shots lets hover and composition catch up.
        async Task shoot(string name)
        {
            await settle();
            using (var shot = RenderWindow(scene, System.Windows.Media.Brushes.Transparent))
                shot.Save(Path.Combine(output, name + ".png"), System.Drawing.Imaging.ImageFormat.Png);
            await settle();
            using (var shot = RenderWindow(this))
                shot.Save(Path.Combine(output, name + "-window.png"), System.Drawing.Imaging.ImageFormat.Png);
            await settle();
        }
        // Throws unless the brush is a solid colour equal to the named resource's colour.
        void expect(Brush brush, string key)
        {
            if (brush is not SolidColorBrush actual || FindResource(key) is not SolidColorBrush wanted || actual.Color != wanted.Color)
                throw new Exception(key + " is not applied");
        }
        // Seeds a task due today with a checklist description so the task editor has content for
        // the capture.
        TaskItem preview = new() { Title = "Подготовить сайт", ListId = 2, Due = Dates.Today, Description =
            "План запуска новой версии\r\n\r\n- [x] Выбрать оформление\r\n- [x] Подготовить тексты\r\n- [ ] Добавить скриншоты\r\n- [ ] Проверить страницу\r\n\r\nМатериалы: https://example.com/project" };
        preview.Id = store.SaveTask(preview);
        store.SaveTask(new TaskItem { Title = "Проверить резервные копии", ListId = 2,
            Description = "- [x] Создать копию\r\n- [ ] Проверить восстановление" });
        store.SaveTask(new TaskItem { Title = "Записать идеи", ListId = 1 });
        SwitchSection(false);
        SelectView("all", 1);
        LoadTask(preview.Id);
        RefreshTasks(false);
        await measure("tasks", (Border)EnsureTaskPane().FindName("TaskListSurface"),
            (Border)EnsureTaskPane().FindName("TaskEditorSurface"), TaskListHeader, TaskEditorHeader);
        await shoot("tasks-acrylic");
        ShowPasswords(this, new());
        await shoot("passwords-locked-acrylic");
        await passwordPane!.SeedGlassPreview(output);
        (FrameworkElement vault, FrameworkElement entries, FrameworkElement actions, FrameworkElement prompt) = passwordPane.GlassPreviewSurfaces();
        await measure("passwords", vault, entries, actions, prompt);
        await shoot("passwords-acrylic");
        // The cursor is parked at the folder picker's centre to capture its hover state, and is
        // always put back afterwards. The picker must be at most 36.1 px tall and narrower than
        // the action area minus 36 px.
        ScreenPoint oldCursor;
        GetCursorPosition(out oldCursor);
        try
        {
            FrameworkElement picker = passwordPane.GlassPreviewPicker();
            if (picker.ActualHeight > 36.1 || picker.ActualWidth >= actions.ActualWidth - 36) throw new Exception("Folder picker hover is oversized");
            Point point = picker.PointToScreen(new Point(picker.ActualWidth / 2, picker.ActualHeight / 2));
            SetCursorPosition((int)point.X, (int)point.Y);
            await shoot("passwords-picker-hover");
        }
        finally { SetCursorPosition(oldCursor.X, oldCursor.Y); }
        // Locks the vault before switching to the notes section.
        await passwordPane.LockVaultAsync();
        SwitchSection(true);
        RefreshNotes();
        await measure("notes", NoteListSurface, NoteEditorSurface, CategoryHeader, NoteToolbar);
        // Each focused control's template border must use FocusBorder, and the note editor must
        // select text with the system highlight colour; any mismatch throws and fails the preview.
        NotesTab.Focus(); UpdateLayout();
        expect(((Border)NotesTab.Template.FindName("TabSurface", NotesTab)).BorderBrush, "FocusBorder");
        NoteCopyButton.Focus(); UpdateLayout();
        expect(((Border)NoteCopyButton.Template.FindName("Frame", NoteCopyButton)).BorderBrush, "FocusBorder");
        NoteTitle.Focus(); UpdateLayout();
        expect(((Border)NoteTitle.Template.FindName("Frame", NoteTitle)).BorderBrush, "FocusBorder");
        if (NoteText.SelectionBrush is not SolidColorBrush selection || selection.Color != SystemColors.HighlightColor)
            throw new Exception("Note editor does not use system text selection");
        expect(((Border)WrapNote.Template.FindName("Box", WrapNote)).Background, "CheckedFill");
        Status.Text = "Готово";
        await shoot("notes-acrylic");
        // The typography audit runs only when this variable is exactly "1".
        if (Environment.GetEnvironmentVariable("GALLALIN_TYPOGRAPHY_AUDIT") == "1")
            await AuditEditorTypography(output);
        // The three true flags are fixed; pages carries the pane measurements recorded for the
        // tasks, passwords and notes pages.
        File.WriteAllText(Path.Combine(output, "shared-layout.json"), JsonSerializer.Serialize(new
        { sidebar = true, tasksHeader = true, taskColumns = true,
          pages = alignment }));
    }

    /// <summary>
    /// Raises this window above the others and copies from the screen the pixels under the
    /// visual's window, so the capture shows the acrylic as DWM composes it. Parts of that window
    /// beyond every screen cannot be copied and keep the background colour (transparent when no
    /// solid brush is given).
    /// </summary>
    private Drawing.Bitmap RenderWindow(Visual visual, Brush? background = null)
    {
        Window window = visual as Window ?? Window.GetWindow(visual);
        // Turning Topmost off and on again moves this window to the top of the topmost windows
        // before the screen is copied.
        Topmost = false;
        Topmost = true;
        DpiScale dpi = VisualTreeHelper.GetDpi(window);
        Point origin = window.PointToScreen(new Point());
        // Sized in device pixels: 1200 DIPs at a 1.5 scale make 1800 px, rounded up.
        Drawing.Bitmap bitmap = new((int)Math.Ceiling(window.ActualWidth * dpi.DpiScaleX), (int)Math.Ceiling(window.ActualHeight * dpi.DpiScaleY));
        using Drawing.Graphics graphics = Drawing.Graphics.FromImage(bitmap);
        graphics.Clear(background is SolidColorBrush solid
            ? Drawing.Color.FromArgb(solid.Color.A, solid.Color.R, solid.Color.G, solid.Color.B)
            : Drawing.Color.Transparent);
        // Only the part of the window that lies on some screen is copied, offset to its place in
        // the bitmap; origin from PointToScreen is already in device pixels.
        Drawing.Rectangle visible = Drawing.Rectangle.Intersect(Forms.SystemInformation.VirtualScreen,
            new Drawing.Rectangle((int)origin.X, (int)origin.Y, bitmap.Width, bitmap.Height));
        if (!visible.IsEmpty)
            graphics.CopyFromScreen(visible.Location, new Drawing.Point(visible.X - (int)origin.X, visible.Y - (int)origin.Y), visible.Size);
        return bitmap;
    }
}
