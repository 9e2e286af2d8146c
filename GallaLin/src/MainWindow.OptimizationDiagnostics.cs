/*
 * Runs two self-check routines against the live window and write their results as indented JSON
 * files into a caller-supplied output folder. One drives the notes editor to check the empty-title
 * hint, saves a PNG of the note toolbar, then writes a results file. The other seeds a throwaway
 * store with thousands of notes and tasks and checks that targeted queries and deferred controls
 * load only the rows they need. It also records median timings and returns the number of passed
 * checks. Both rely on Check, which stops a run at its first failed condition, so a results file
 * is written only after every check passes.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace GallaLin;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fixes the window at 1200 by 800 and opens a fresh plain-text note, so the toolbar capture is
    /// taken at a known layout.
    /// </summary>
    private async Task CaptureNoteTitlePlaceholder(string output)
    {
        var checks = new List<string>();
        Width = 1200;
        Height = 800;
        SwitchSection(true);
        SelectCategory(null);
        NewNote();
        SetMarkdownMode(false);
        UpdateLayout();
        // Queuing UpdateLayout at ApplicationIdle waits until the dispatcher has drained
        // higher-priority layout and render work, so visibility checks see the settled state.
        await Dispatcher.InvokeAsync(UpdateLayout, DispatcherPriority.ApplicationIdle);

        Check(NoteTitle.Text.Length == 0 && NoteTitlePlaceholder.IsVisible,
            "empty new title displays Новая заметка", checks);
        Check(!NoteTitlePlaceholder.IsHitTestVisible && NoteTitle.IsHitTestVisible,
            "hint does not intercept typing or clicks", checks);

        NoteTitle.Text = "Мой заголовок";
        UpdateLayout();
        Check(!NoteTitlePlaceholder.IsVisible, "typing hides hint immediately", checks);

        NoteTitle.Clear();
        UpdateLayout();
        Check(NoteTitlePlaceholder.IsVisible, "clearing title restores hint", checks);

        NoteText.Text = "Первая строка текста";
        // Saves with a body but no title, so the list card has to derive its title from the body.
        SaveCurrentNote();
        RefreshNotes();
        Check(store.GetNote(note.Id, false)?.Title != "Новая заметка",
            "hint is not stored as note title", checks);
        var saved = NoteRows.SelectedItem as NoteSummary;
        Check(saved is not null && saved.DisplayTitle == "Первая строка текста",
            "untitled card still uses first body line", checks);

        // A second empty note gives the capture below an unedited editor with the hint showing.
        NewNote();
        SetMarkdownMode(false);
        UpdateLayout();
        await Dispatcher.InvokeAsync(UpdateLayout, DispatcherPriority.ApplicationIdle);
        var editor = NoteEditorSurface;
        // At 96 DPI one bitmap pixel equals one device-independent unit, so ActualWidth and
        // ActualHeight map straight to pixel sizes; Ceiling keeps fractional edges inside the
        // bitmap.
        var editorBitmap = new RenderTargetBitmap(
            (int)Math.Ceiling(editor.ActualWidth), (int)Math.Ceiling(editor.ActualHeight),
            96, 96, PixelFormats.Pbgra32);
        // The editor is drawn through a VisualBrush at the origin over a white rectangle, so
        // transparent areas come out white and the editor's own offset in its parent does not
        // shift the image.
        var editorDrawing = new DrawingVisual();
        using (var ctx = editorDrawing.RenderOpen())
        {
            var editorRect = new Rect(0, 0, editor.ActualWidth, editor.ActualHeight);
            ctx.DrawRectangle(Brushes.White, null, editorRect);
            ctx.DrawRectangle(new VisualBrush(editor) { Stretch = Stretch.Fill }, null, editorRect);
        }
        editorBitmap.Render(editorDrawing);
        // Finds the toolbar's top-left corner in editor coordinates, which are the bitmap's
        // coordinates, so it can be cut out of the editor image.
        Point toolbarInEditor = NoteToolbar.TranslatePoint(new Point(), editor);
        // Floor on width and height keeps the crop from extending past the toolbar's measured
        // size.
        var toolbarBitmap = new CroppedBitmap(editorBitmap, new Int32Rect(
            (int)Math.Round(toolbarInEditor.X), (int)Math.Round(toolbarInEditor.Y),
            (int)Math.Floor(NoteToolbar.ActualWidth), (int)Math.Floor(NoteToolbar.ActualHeight)));
        var toolbarEncoder = new PngBitmapEncoder();
        toolbarEncoder.Frames.Add(BitmapFrame.Create(toolbarBitmap));
        using (var stream = File.Create(Path.Combine(output, "new-note-title-wpf.png")))
            toolbarEncoder.Save(stream);
        File.WriteAllText(Path.Combine(output, "note-title-hint-results.json"),
            JsonSerializer.Serialize(new { ok = true, checks }, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Records a passed check in checks. The first failure throws with its name, so the results
    /// files written with ok = true only ever follow a complete run.
    /// </summary>
    private static void Check(bool passed, string name, List<string> checks)
    {
        if (!passed) throw new InvalidOperationException("Check failed: " + name);
        checks.Add(name);
    }
    private int RunOptimizationDiagnostics(string output)
    {
        // Calls the action once untimed as a warm-up, then times seven runs and returns the middle
        // one after sorting; for samples 5, 1, 9, 3, 4, 2, 8 the sorted list is 1, 2, 3, 4, 5, 8,
        // 9 and index 3 gives 4 ms.
        double Measure(Action action)
        {
            action();
            var samples = new List<double>();
            for (var i = 0; i < 7; i++)
            {
                var w = Stopwatch.StartNew();
                action();
                samples.Add(w.Elapsed.TotalMilliseconds);
            }
            return samples.Order().ElementAt(3);
        }
        var checks = new List<string>();
        var metrics = new Dictionary<string, double>();
        // A separate store under the output folder, so seeding and edits never touch the window's
        // own data.
        var sample = new Store(Path.Combine(output, "optimization-data"));
        try
        {
            // With pooling off, disposing the connection closes it outright instead of returning
            // it to a pool.
            using (var connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + sample.DatabasePath + ";Pooling=False"))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                // Recursive CTEs generate 5,000 notes and 10,000 completed tasks in list 1 inside
                // one transaction. Three open tasks follow: 10001 in list 1 with a checked
                // checklist item, 10002 in list 2, and 10003 in list 1, due two days later.
                command.CommandText = @"
                    BEGIN;
                    WITH RECURSIVE seq(x) AS(SELECT 1 UNION ALL SELECT x+1 FROM seq WHERE x<5000)
                    INSERT INTO notes(id,title,category_id,text,created,updated) SELECT x,'Note '||x,1,'Body '||x,1,1 FROM seq;
                    WITH RECURSIVE seq(x) AS(SELECT 1 UNION ALL SELECT x+1 FROM seq WHERE x<10000)
                    INSERT INTO tasks(id,title,list_id,description,due,created,updated,completed)
                        SELECT x,'Completed '||x,1,'Body',date('now'),1,1,1 FROM seq;
                    INSERT INTO tasks(id,title,list_id,description,due,created,updated)
                        VALUES(10001,'Active first',1,'- [x] Done',date('now'),1,1),
                              (10002,'Active second',2,'',date('now'),1,1),
                              (10003,'Active third',1,'',date('now','+2 days'),1,1);
                    COMMIT;";
                command.ExecuteNonQuery();
            }
            // Links task 10001 to the last two notes and gives them manual order keys 0 and 1, so
            // the linked query has to return 4999 before 5000.
            sample.SetLinkedNotes(10001, new[] { 4999L, 5000L });
            sample.Set("order.notes.4999", "0");
            sample.Set("order.notes.5000", "1");
            sample.SetFavorite("task", 1, true);
            sample.SetFavorite("task", 10001, true);

            // MaterializedNoteRows is read before and after the query, so the difference counts
            // the rows this query alone built.
            var materializedBefore = sample.MaterializedNoteRows;
            var linked = sample.LinkedNotes(10001);
            Check(sample.MaterializedNoteRows - materializedBefore == 2 &&
                linked.Select(n => n.Id).SequenceEqual(new long[] { 4999, 5000 }),
                "two linked notes materialize exactly two of 5000 rows and retain manual order", checks);
            Check(sample.LinkedTasks(4999).Single().Description == "- [x] Done",
                "reverse link query preserves task description and checklist metadata", checks);
            sample.DeleteNote(4999);
            Check(sample.LinkedNotes(10001).Single().Id == 5000,
                "targeted link query excludes trashed notes", checks);
            // Restores the trashed note so that later checks and timings again see all 5,000
            // notes.
            sample.RestoreNote(4999);

            var views = new[] { "all", "today", "upcoming", "missed", "list", "archive", "favorites" };
            // 7 views × 3 queries × 2 hide settings give 42 checks that the count query and the
            // list query apply the same filters.
            foreach (var view in views)
            foreach (var query in new[] { "", "first", "Completed 99" })
            foreach (var hideCompleted in new[] { false, true })
                Check(sample.TaskCount(view, 1, query, hideCompleted) == sample.Tasks(view, 1, query, hideCompleted).Count,
                    "count shares filters " + view + "/" + query + "/" + hideCompleted, checks);

            // Each pair times a full-list approach against the targeted query that replaces it,
            // both over the same seeded data.
            metrics["completed_full_list_median_ms"] = Measure(() => sample.Tasks("all", 1).Count(t => !t.Open));
            metrics["completed_count_median_ms"] = Measure(() => sample.TaskCount("all", 1, "", true));
            metrics["linked_notes_full_list_median_ms"] = Measure(() => sample.Notes().Count(n => linked.Select(l => l.Id).Contains(n.Id)));
            metrics["linked_notes_targeted_median_ms"] = Measure(() => sample.LinkedNotes(10001));

            var window = new MainWindow(sample, null, null, true);
            try
            {
                // At this point nothing is selected, so lazily built controls such as the task
                // view and the rich note editor should still be null.
                window.Reveal();
                window.UpdateLayout();
                Check(window.taskView is null && window.taskEditor is null && window.noteSource is null,
                    "empty selection builds no hidden task workspace or rich text editor", checks);
                window.SaveUi();
                Check(window.taskView is null && window.noteSource is null,
                    "saving window state does not instantiate unused controls", checks);
                // Captured before the first tasks visit so the later check can show that building
                // the workspace leaves the window's size and position unchanged.
                var initialBounds = (window.Width, window.Height, window.Left, window.Top);
                window.SwitchSection(false);
                window.SelectView("all", 1);
                window.UpdateLayout();
                Check(window.taskView is not null && window.taskEditor is null,
                    "first tasks visit creates workspace but defers empty editor", checks);
                materializedBefore = sample.MaterializedTaskRows;
                // Three open tasks plus a collapsed completed section means only three rows are
                // built, while the header still shows the full total of 10000.
                window.RefreshTasks(false);
                Check(sample.MaterializedTaskRows - materializedBefore == 3 &&
                    window.DoneRows.ItemsSource is null && window.DoneExpander.Header.ToString() == "Выполнено · 10000",
                    "collapsed completed section materializes only three active tasks, with exact count", checks);
                // Marking task 1 as completed one minute in the future keeps it in its grace
                // period, so one extra completed row is loaded, giving four.
                window.lingering[1] = DateTime.UtcNow.AddMinutes(1);
                materializedBefore = sample.MaterializedTaskRows;
                window.RefreshTasks(false);
                Check(sample.MaterializedTaskRows - materializedBefore == 4 && window.TaskRows.Items.Count == 4,
                    "completion grace period loads only the lingering completed row", checks);
                // Cleared before expanding, so the completed list is checked without any lingering
                // entries.
                window.lingering.Clear();
                window.DoneExpander.IsExpanded = true;
                Check(window.DoneRows.Items.Count == 10000, "expanding completed section loads its records on demand", checks);
                window.DoneExpander.IsExpanded = false;
                Check(window.DoneRows.ItemsSource is null, "collapsing completed section releases its row collection", checks);
                // Edits task 10001 and then switches sections without saving explicitly, to check
                // that leaving the task section saves the pending edit.
                window.LoadTask(10001);
                window.TaskTitle.Text = "Pending task edit";
                window.SwitchSection(true);
                Check(sample.Task(10001).Title == "Pending task edit",
                    "switch away from deferred task editor saves pending text", checks);
                Check((window.Width, window.Height, window.Left, window.Top) == initialBounds,
                    "deferred workspace preserves window size and position", checks);
                // Makes the same check in the other direction: a pending note edit must be saved
                // when switching to the task workspace.
                window.LoadNote(5000);
                window.NoteText.Selection.Text = "Pending note edit";
                window.SwitchSection(false);
                Check(sample.GetNote(5000, false).Text.Contains("Pending note edit"),
                    "switch to deferred task workspace saves pending note text", checks);
            }
            finally
            {
                // Runs even when a check throws, so the extra window and its background work are
                // shut down before the store is disposed.
                window.exiting = true;
                window.DisposeBackground();
                window.Close();
            }
            File.WriteAllText(Path.Combine(output, "optimization-results.json"),
                JsonSerializer.Serialize(new { ok = true, checks, metrics }, new JsonSerializerOptions { WriteIndented = true }));
            return checks.Count;
        }
        finally { sample?.Dispose(); }
    }
}
