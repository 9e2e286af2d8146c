/*
 * Runs an end-to-end self-test of the app and writes the outcome to results.json in the folder
 * given after "--test-dir". It checks the tray and executable icons, then drives a fresh Store
 * through tasks, lists, notes, text import and export, backup and restore, write failures and
 * reminder delivery. It then reopens the data, refuses a corrupt database, times queries against
 * thousands of bulk-inserted rows and runs the WPF window's own diagnostics. The checks run in
 * order and share the checks list and measurements map, so the first failure stops every later
 * check.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace GallaLin;

internal static class SelfTests
{
    /// <summary>
    /// Returns 2 when the directory argument is missing, 0 when every check passed and 1 otherwise;
    /// results.json is written on both the pass and fail paths.
    /// </summary>
    public static int Run(string[] args)
    {
        var directoryIndex = Array.IndexOf(args, "--test-dir");
        if (directoryIndex < 0 || directoryIndex + 1 >= args.Length) return 2;
        var output = Path.GetFullPath(args[directoryIndex + 1]);
        Directory.CreateDirectory(output);
        var checks = new List<string>();
        var measurements = new Dictionary<string, double>();
        // Assert records a check's name only on success, so on failure the checks list shows
        // exactly how far the run got.
        void Assert(bool value, string name) { if (!value) throw new Exception("FAIL: " + name); checks.Add(name); }
        // Any exception thrown by the action counts as a correct rejection, whatever its type; an
        // action that completes is itself a failure.
        void Reject(Action action, string name) { try { action(); } catch { checks.Add(name); return; } throw new Exception("Accepted invalid input: " + name); }
        // Times a single run of the operation and overwrites any earlier value under the same key.
        void Measure(string key, Action operation)
        {
            var watch = Stopwatch.StartNew();
            operation();
            watch.Stop();
            measurements[key] = watch.Elapsed.TotalMilliseconds;
        }
        var results = new Dictionary<string, object?>();
        try
        {
            // Declared outside the first Store block because the restart check reuses the id after
            // that store is disposed.
            long taskId;
            // Covers 10 icons (5 sizes × 2 polarities); each must come out at exactly the
            // requested size.
            foreach (var size in new[] { 16, 20, 24, 32, 48 })
                foreach (var white in new[] { false, true })
                    using (var icon = TrayIcons.Load(white, new System.Drawing.Size(size, size)))
                    using (var bitmap = icon.ToBitmap())
                    {
                        var strong = 0;
                        var transparent = false;
                        var polarityPreserved = true;
                        for (var y = 0; y < bitmap.Height; y++)
                            for (var x = 0; x < bitmap.Width; x++)
                            {
                                var color = bitmap.GetPixel(x, y);
                                if (color.A == 0) transparent = true;
                                // Only nearly opaque pixels are checked for polarity, so
                                // antialiased edges with partial alpha don't fail the white or
                                // black test.
                                if (color.A > 240)
                                {
                                    strong++;
                                    polarityPreserved &= white
                                        ? color.R > 240 && color.G > 240 && color.B > 240
                                        : color.R < 50 && color.G < 50 && color.B < 50;
                                }
                            }
                        // Needs more than 10 solid pixels, at least one fully transparent pixel
                        // and no off-colour solid pixel; for example, a white 16×16 icon with one
                        // grey opaque pixel fails.
                        Assert(bitmap.Width == size && bitmap.Height == size && strong > 10 && transparent && polarityPreserved,
                            $"embedded-tray-{(white ? "white-" : "black-")}{size}");
                    }
            using (var embedded = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!)
            using (var bitmap = embedded.ToBitmap())
            {
                var purple = 0;
                for (var y = 0; y < bitmap.Height; y++)
                    for (var x = 0; x < bitmap.Width; x++)
                    {
                        var color = bitmap.GetPixel(x, y);
                        // Purple here means blue exceeds red by more than 40 and red exceeds green
                        // by more than 5, e.g. (120, 60, 200) counts but (60, 60, 200) doesn't.
                        if (color.A > 240 && color.B > color.R + 40 && color.R > color.G + 5) purple++;
                    }
                Assert(purple > 30, "executable-has-purple-notebook-icon");
            }
            // A new GUID folder guarantees the store starts empty, which the first-run assertion
            // depends on.
            var root = Path.Combine(output, "data-" + Guid.NewGuid().ToString("N"));
            using (var store = new Store(root))
            {
                Assert(store.Buckets(false).Count == 3 && store.Tasks("all", 1).Count == 0 && store.Notes(null).Count == 0, "empty-first-run");
                Reject(() => store.SaveTask(new TaskItem { Title = "  ", ListId = 1 }), "blank-task-rejected");
                // The stored name differs from this input only by surrounding spaces and letter
                // case, and uses Cyrillic letters, so the duplicate check has to trim and compare
                // case-insensitively beyond ASCII.
                Reject(() => store.SaveBucket(false, null, "  лИчНоЕ ", "#377DF2"), "case-insensitive-list-name");
                Reject(() => store.SaveBucket(false, 1, "Other", "#377DF2"), "system-list-protected");
                var server = store.SaveBucket(false, null, "Серверы", "#35AF63");
                // Due yesterday with a reminder an hour ahead, so the task is overdue but still
                // has a pending reminder.
                var task = new TaskItem { Title = "  Проверить сервер  ", Description = "Уникальная КОМАНДА nginx", ListId = server, Due = Dates.Day(DateTime.Today.AddDays(-1)), Reminder = Dates.Now + 3600 };
                taskId = store.SaveTask(task);
                Assert(store.Tasks("today", 1).Single().Id == taskId, "overdue-in-today");
                Assert(store.Tasks("all", 1, "команда").Count == 1, "cyrillic-description-search");
                // The same text searched only in list 1 must find nothing, because the task lives
                // in the new list.
                Assert(store.Tasks("list", 1, "команда").Count == 0, "search-scope");
                store.Complete(taskId, true);
                Assert(store.NextReminder() == null && store.Tasks("all", 1).Count == 0, "completion-cancels-reminder");
                store.Complete(taskId, false);
                // Completion clears the reminder, and reopening must not bring it back.
                Assert(store.Task(taskId)!.Reminder == null, "undo-does-not-rearm-reminder");
                var reopened = store.Task(taskId)!;
                reopened.Due = Dates.Day(DateTime.Today.AddDays(1));
                store.SaveTask(reopened);
                Assert(store.Tasks("today", 1).Count == 0 && store.Tasks("upcoming", 1).Count == 1, "future-filter");
                // A reminder is set again before archiving so the archive check proves that
                // archived lists suppress pending reminders, not just empty ones.
                reopened.Reminder = Dates.Now + 3600;
                store.SaveTask(reopened);
                store.Archive(server, true);
                Assert(store.Tasks("all", 1).Count == 0 && store.NextReminder() == null, "archive-excludes-tasks-and-reminders");
                Reject(() => store.SaveTask(store.Task(taskId)!), "archived-task-read-only");
                store.Archive(server, false);
                Assert(store.Task(taskId)!.Reminder == null, "restore-list-does-not-rearm");

                var category = store.SaveBucket(true, null, "Инструкции", "#9859DA");
                // Leading spaces, CRLF, a tab, quotes, backslashes and a trailing line break all
                // have to come back byte-for-byte.
                var literal = "  nginx -t\r\n\tpath=\"C:\\server\\cfg\"\r\n\r\n'quotes' \\\r\n";
                var note = new Note { CategoryId = category, Title = "Настройка", Text = literal };
                store.SaveNote(note);
                Assert(store.GetNote(note.Id)!.Text == literal, "literal-text-roundtrip");
                Assert(store.Notes(category, "NGINX").Count == 1 && store.Notes(1, "NGINX").Count == 0, "note-search-scope");
                Reject(() => store.DeleteCategory(category, null), "category-delete-needs-destination");
                store.DeleteCategory(category, 1);
                Assert(store.GetNote(note.Id)!.CategoryId == 1 && store.GetNote(note.Id)!.Text == literal, "category-move-atomic");
                // Each 'я' takes two bytes in UTF-8, so this text is 600000 characters but 1200000
                // bytes.
                Reject(() => store.SaveNote(new Note { CategoryId = 1, Text = new string('я', 600000) }), "utf8-note-byte-limit");

                var txt = Path.Combine(output, "roundtrip.txt");
                TxtFiles.Export(txt, literal);
                Assert(TxtFiles.Read(txt) == literal && !File.ReadAllBytes(txt).Take(3).SequenceEqual(new byte[] { 239, 187, 191 }), "txt-export-crlf-no-bom");
                // UTF-8, UTF-16 little-endian and UTF-16 big-endian, each written with a byte
                // order mark; WebName makes each check's name distinct.
                foreach (var encoding in new Encoding[] { new UTF8Encoding(true, true), new UnicodeEncoding(false, true, true), new UnicodeEncoding(true, true, true) })
                { File.WriteAllText(txt, literal, encoding); Assert(TxtFiles.Read(txt) == literal, "txt-bom-" + encoding.WebName); }
                // Code page 1251 isn't available on .NET Core without this provider registration.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                File.WriteAllText(txt, "Команды\r\n\tnginx -t", Encoding.GetEncoding(1251));
                // Without the flag the 1251 bytes must be refused as invalid UTF-8; with it they
                // must decode to the Cyrillic text.
                Reject(() => TxtFiles.Read(txt), "invalid-utf8-rejected");
                Assert(TxtFiles.Read(txt, true).StartsWith("Команды"), "cp1251-import");
                // 1048577 zero bytes must be refused on size before any decoding.
                File.WriteAllBytes(txt, new byte[1048577]); Reject(() => TxtFiles.Read(txt), "oversized-txt-rejected");

                var backup = Path.Combine(output, "backup.prbackup");
                store.Set("test", "saved"); store.Backup(backup);
                // The task, the note and a setting are all changed after the backup, so one
                // restore must bring back all three.
                store.DeleteTask(taskId); store.DeleteNote(note.Id); store.Set("test", "changed"); store.Restore(backup);
                Assert(store.Task(taskId) != null && store.GetNote(note.Id)!.Text == literal && store.Setting("test", "") == "saved", "complete-backup-restore");
                var invalid = Path.Combine(output, "invalid.prbackup");
                File.WriteAllText(invalid, "not a database");
                Reject(() => store.Restore(invalid), "invalid-backup-rejected");
                Assert(store.Task(taskId) != null, "failed-restore-preserves-data");
                var legacy = Path.Combine(output, "legacy-v1.prbackup");
                store.Backup(legacy);
                // Pooling=False releases the file handle on dispose, so Store can read the edited
                // backup right afterwards.
                using (var legacyConnection = new SqliteConnection($"Data Source={legacy};Pooling=False"))
                {
                    legacyConnection.Open();
                    using var legacyCommand = legacyConnection.CreateCommand();
                    // Dropping the note-related tables and setting user_version to 1 makes the
                    // copy look like an older schema.
                    legacyCommand.CommandText = "DROP TABLE note_trash; DROP TABLE note_versions; DROP TABLE task_notes; DROP TABLE favorites; DROP TABLE task_recurrence; DROP TABLE notes; DROP TABLE categories; PRAGMA user_version=1";
                    legacyCommand.ExecuteNonQuery();
                }
                store.Restore(legacy);
                Assert(store.Task(taskId) != null && store.Notes(null).Count == 0
                    && store.Buckets(true).Single().System, "v1-backup-imports-empty-notebook");
                // Restores the full backup again so the checks below still find the note.
                store.Restore(backup);

                var future = Path.Combine(output, "future.prbackup");
                store.Backup(future);
                using (var connection = new SqliteConnection($"Data Source={future};Pooling=False"))
                {
                    connection.Open();
                    using var command = connection.CreateCommand();
                    command.CommandText = "PRAGMA user_version=999";
                    command.ExecuteNonQuery();
                }
                // A user_version higher than the app knows must be refused, leaving the current
                // notes in place.
                Reject(() => store.Restore(future), "future-backup-rejected");
                Assert(store.GetNote(note.Id)!.Text == literal, "future-backup-preserves-notes");

                using (var locker = new SqliteConnection($"Data Source={store.DatabasePath};Pooling=False"))
                {
                    locker.Open();
                    using var command = locker.CreateCommand();
                    // The exclusive transaction on a second connection locks the database, so the
                    // store's next write has to fail.
                    command.CommandText = "BEGIN EXCLUSIVE";
                    command.ExecuteNonQuery();
                    Reject(() => store.SaveNote(new Note { Title = "Fail", CategoryId = 1, Text = "not committed" }), "sqlite-write-failure-propagates");
                    command.CommandText = "ROLLBACK";
                    command.ExecuteNonQuery();
                }
                Assert(store.Notes(null, "Fail").Count == 0, "failed-write-not-acknowledged");
                using (var connection = new SqliteConnection($"Data Source={store.DatabasePath};Pooling=False"))
                {
                    connection.Open();
                    using var command = connection.CreateCommand();
                    // Writes straight to SQL to put the reminder a minute in the past without
                    // going through the store's validation.
                    command.CommandText = "UPDATE tasks SET reminder=$when WHERE id=$id";
                    command.Parameters.AddWithValue("$when", Dates.Now - 60);
                    command.Parameters.AddWithValue("$id", taskId);
                    command.ExecuteNonQuery();
                }
                // The second TakeDue returning nothing and Delivered being set show that delivery
                // is recorded, not just returned.
                Assert(store.TakeDue().Count == 1 && store.TakeDue().Count == 0 && store.Task(taskId)!.Delivered != null, "reminder-delivered-once");
            }
            // A new Store on the same root after dispose checks that data and the delivered mark
            // survive a restart.
            using (var reopened = new Store(root))
                Assert(reopened.Task(taskId) is not null && reopened.TakeDue().Count == 0, "restart-persistence-no-duplicate");
            var corrupt = Path.Combine(output, "corrupt"); Directory.CreateDirectory(corrupt);
            var corruptBytes = Encoding.UTF8.GetBytes("KEEP THIS FILE"); File.WriteAllBytes(Path.Combine(corrupt, "gallalin.db"), corruptBytes);
            // The file holds plain text, so opening must throw rather than create a new database
            // over it.
            Reject(() => { using var damaged = new Store(corrupt); }, "corrupt-database-refused");
            Assert(File.ReadAllBytes(Path.Combine(corrupt, "gallalin.db")).SequenceEqual(corruptBytes), "corrupt-file-not-overwritten");

            // Opening and disposing a Store once creates the schema that the raw inserts below
            // depend on.
            var benchmark = Path.Combine(output, "benchmark-" + Guid.NewGuid().ToString("N")); using (new Store(benchmark)) { }
            using (var connection = new SqliteConnection($"Data Source={Path.Combine(benchmark, "gallalin.db")};Pooling=False"))
            {
                connection.Open();
                // One transaction and one reused parameterized command per table keep the 6000
                // inserts fast.
                using var transaction = connection.BeginTransaction();
                using (var insertTask = connection.CreateCommand())
                {
                    insertTask.Transaction = transaction;
                    insertTask.CommandText = "INSERT INTO tasks(title,list_id,description,due,created,updated) VALUES($title,1,'Текст задачи',$due,$now,$now)";
                    insertTask.Parameters.AddWithValue("$title", "");
                    insertTask.Parameters.AddWithValue("$due", Dates.Today);
                    insertTask.Parameters.AddWithValue("$now", Dates.Now);
                    for (var i = 0; i < 5000; i++) { insertTask.Parameters["$title"].Value = "Задача " + i; insertTask.ExecuteNonQuery(); }
                }
                using (var insertNote = connection.CreateCommand())
                {
                    insertNote.Transaction = transaction;
                    insertNote.CommandText = "INSERT INTO notes(title,category_id,text,created,updated) VALUES($title,1,$text,$now,$now)";
                    insertNote.Parameters.AddWithValue("$title", "");
                    // Each note is over 10 KB with the search word at the end, so a note search
                    // has to scan the whole text.
                    insertNote.Parameters.AddWithValue("$text", new string('x', 10 * 1024) + " nginx");
                    insertNote.Parameters.AddWithValue("$now", Dates.Now);
                    for (var i = 0; i < 1000; i++) { insertNote.Parameters["$title"].Value = "Инструкция " + i; insertNote.ExecuteNonQuery(); }
                }
                transaction.Commit();
            }
            using (var performance = new Store(benchmark))
            {
                Measure("create_task_ms", () => performance.SaveTask(new TaskItem { Title = "Новая задача", ListId = 1 }));
                // The query matches titles such as "Задача 49" and "Задача 490" through "Задача
                // 4999" only if search ignores case.
                Measure("task_search_ms", () => performance.Tasks("all", 1, "задача 49"));
                Measure("note_search_ms", () => performance.Notes(null, "nginx"));
                Measure("note_open_ms", () => performance.GetNote(500));
                Measure("note_listing_ms", () => performance.Notes(null));
            }
            // OnExplicitShutdown keeps the application alive when windows close, so the
            // diagnostics run without ending it; Shutdown is called explicitly below.
            var application = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
            using (var uiStore = new Store(Path.Combine(output, "ui-" + Guid.NewGuid().ToString("N"))))
            {
                var window = new MainWindow(uiStore, null, null, true);
                // UI timings are merged into the same map and replace any keys they share.
                foreach (var measurement in window.RunUiDiagnostics(output)) measurements[measurement.Key] = measurement.Value;
                checks.Add("wpf-ui-enter-autosave-section-error-buffer-render");
            }
            application.Shutdown();
            results["success"] = true;
            results["checks"] = checks;
            results["measurements"] = measurements;
        }
        catch (Exception exception) { results["success"] = false; results["checks"] = checks; results["error"] = exception.ToString(); }
        // OS and runtime descriptions are added on both the pass and fail paths so every result
        // file shows where it ran.
        results["os"] = Environment.OSVersion.ToString();
        results["framework"] = RuntimeInformation.FrameworkDescription;
        File.WriteAllText(Path.Combine(output, "results.json"), JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));
        return results["success"] is true ? 0 : 1;
    }
}
