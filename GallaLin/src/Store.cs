/*
 * Stores a to-do and notes application's data in one SQLite file: lists and tasks, categories and
 * notes, settings, plus trash, note history, favorites, task–note links and repeat rules. The main
 * constructor opens or creates the file, checks its integrity and format stamp, and copies an
 * older file aside before migrating. It then creates any missing tables in one transaction and
 * takes a daily backup; OpenUi only attaches to a file already at FormatVersion. Writes go through
 * Exec, whose counter ChangeStamp pairs with SQLite's data_version. Multi-step changes run in
 * Transaction, and the private Core methods expect to be called inside one.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace GallaLin;

/// <summary>
/// Owns a single connection opened in the constructor. Dispose closes it, and a failure during
/// construction disposes it before rethrowing.
/// </summary>
public sealed class Store : IDisposable
{
    public const int FormatVersion = 3, ApplicationId = 0x50524B59;
    private readonly SqliteConnection db;
    private long mutationVersion;
    /// <summary>
    /// Tables added in format 3. Restore empties them before tasks and notes, the tables they
    /// reference, and refills them only from version 3 backups; ValidateBackup probes each of them.
    /// </summary>
    private static readonly string[] ProductivityTables = { "note_trash", "note_versions", "favorites", "task_notes", "task_recurrence" };

    public string DirectoryPath { get; }
    public string DatabasePath => Path.Combine(DirectoryPath, "gallalin.db");
    /// <summary>
    /// data_version changes when another connection commits to the file, while the internal counter
    /// covers writes on this connection. Comparing both halves with an earlier pair tells a caller
    /// whether data it has cached may be stale.
    /// </summary>
    internal (long Internal, long Database) ChangeStamp => (mutationVersion, long.Parse(Scalar("PRAGMA data_version"), CultureInfo.InvariantCulture));

    /// <summary>
    /// Registers the bundled e_sqlite3 native provider before any instance opens a connection.
    /// </summary>
    static Store() =>
        SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_e_sqlite3());

    /// <summary>
    /// Opens or creates the database and runs the full check, migration and daily backup path.
    /// </summary>
    public Store(string directory) : this(directory, false) { }

    /// <summary>
    /// Opens an existing file without creating, migrating or backing it up. Opening fails if the
    /// file is missing, and the constructor throws unless the file is already at FormatVersion.
    /// </summary>
    internal static Store OpenUi(string directory) => new(directory, true);

    private Store(string directory, bool existingOnly)
    {
        DirectoryPath = directory;
        // Creates the folder first, because ReadWriteCreate can create the file but not its
        // directory.
        Directory.CreateDirectory(directory);
        // Captured before Open, because opening in ReadWriteCreate mode creates an empty file. It
        // decides whether the format check, the pre-migration backup and the seed lists apply.
        var existed = File.Exists(DatabasePath);
        db = Open(DatabasePath, false, existingOnly);
        try
        {
            // quick_check returns the single row "ok" when no problem is found; any other text
            // aborts before anything is written. The UI path skips this check.
            if (!existingOnly && Scalar("PRAGMA quick_check") != "ok")
                throw new InvalidDataException("Проверка базы не пройдена. Исходный файл сохранён; восстановите резервную копию.");
            // A freshly created file reports user_version 0.
            var version = int.Parse(Scalar("PRAGMA user_version"), CultureInfo.InvariantCulture);
            // A new file (version 0, application_id 0) is exempt. An existing file must report a
            // version from 1 to 3 and the matching application id. For example, user_version 4 is
            // rejected before any change is made.
            if (existed && (version is < 1 or > FormatVersion || Scalar("PRAGMA application_id") != ApplicationId.ToString(CultureInfo.InvariantCulture)))
                throw new InvalidDataException("Неизвестный формат базы. Файл не изменён.");
            if (existingOnly)
            {
                if (version != FormatVersion) throw new InvalidDataException("Сначала запустите приложение из трея для проверки и обновления базы.");
                Exec("PRAGMA foreign_keys=ON; PRAGMA synchronous=FULL; PRAGMA cache_size=-2048;");
                return;
            }
            // The copy is taken before the journal mode or schema changes. Its name carries local
            // time to the second.
            if (existed && version < FormatVersion)
                Backup(Path.Combine(directory, "before-migration-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".prbackup"));
            // foreign_keys must be set on every connection, or the ON DELETE CASCADE rules below
            // do nothing. A negative cache_size is in KiB, so about 2 MiB.
            Exec("PRAGMA foreign_keys=ON; PRAGMA synchronous=FULL; PRAGMA cache_size=-2048; PRAGMA journal_mode=DELETE;");
            // Runs the whole schema step in one transaction, with user_version stamped last inside
            // it. A failed migration therefore rolls back and leaves the old version number, so
            // the next start retries.
            Transaction(() =>
            {
            Exec("CREATE TABLE IF NOT EXISTS lists(id INTEGER PRIMARY KEY,name TEXT NOT NULL,name_key TEXT NOT NULL UNIQUE,color TEXT NOT NULL,system INTEGER NOT NULL DEFAULT 0,archived INTEGER NOT NULL DEFAULT 0,position INTEGER NOT NULL);");
                Exec("CREATE TABLE IF NOT EXISTS tasks(id INTEGER PRIMARY KEY,title TEXT NOT NULL,list_id INTEGER NOT NULL REFERENCES lists(id),description TEXT NOT NULL DEFAULT '',due TEXT,reminder INTEGER,delivered INTEGER,created INTEGER NOT NULL,updated INTEGER NOT NULL,completed INTEGER);");
                Exec("CREATE INDEX IF NOT EXISTS tasks_list ON tasks(list_id,completed,due); CREATE INDEX IF NOT EXISTS tasks_reminder ON tasks(reminder) WHERE reminder IS NOT NULL;");
                Exec("CREATE TABLE IF NOT EXISTS settings(key TEXT PRIMARY KEY,value TEXT NOT NULL);");
                Exec("CREATE TABLE IF NOT EXISTS categories(id INTEGER PRIMARY KEY,name TEXT NOT NULL,name_key TEXT NOT NULL UNIQUE,color TEXT NOT NULL,system INTEGER NOT NULL DEFAULT 0,position INTEGER NOT NULL);");
                Exec("CREATE TABLE IF NOT EXISTS notes(id INTEGER PRIMARY KEY,title TEXT NOT NULL,category_id INTEGER NOT NULL REFERENCES categories(id),text TEXT NOT NULL,created INTEGER NOT NULL,updated INTEGER NOT NULL); CREATE INDEX IF NOT EXISTS notes_category ON notes(category_id,updated DESC);");
                // Seeds only a brand-new file. List 1 is the system list (fifth value 1), which
                // cannot be renamed or archived. Each name_key is the upper-case name, matching
                // what SaveBucket writes.
                if (!existed) Exec("INSERT INTO lists VALUES(1,'Входящие','ВХОДЯЩИЕ','#8291A7',1,0,0),(2,'Личное','ЛИЧНОЕ','#9859DA',0,0,1),(3,'Работа','РАБОТА','#377DF2',0,0,2)");
                // Runs on every start, so a version 1 file being upgraded gains system category 1,
                // the fallback that DeleteCategory moves notes into.
                Exec("INSERT OR IGNORE INTO categories VALUES(1,'Без категории','БЕЗ КАТЕГОРИИ','#8291A7',1,0)");
                // Fills the task.checklist.<id> cache that Tasks reads. It runs once per database
                // thanks to its flag setting.
                EnsureTaskProgressIndex();
                EnsureProductivitySchema();
            Exec($"PRAGMA user_version={FormatVersion}; PRAGMA application_id={ApplicationId}");
            });
            // Runs after the commit, so the day's copy already has the migrated schema.
            DailyBackup();
        }
        catch { db.Dispose(); throw; }
    }

    /// <summary>
    /// Opens with pooling off, so disposing the connection releases the file. That matters before
    /// Backup moves its temporary file. Commands default to a 3-second timeout. Each connection
    /// also gets the contains_ci search function.
    /// </summary>
    private static SqliteConnection Open(string path, bool readOnly, bool existingOnly = false)
    {
        var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = readOnly ? SqliteOpenMode.ReadOnly : existingOnly ? SqliteOpenMode.ReadWrite : SqliteOpenMode.ReadWriteCreate, Pooling = false, DefaultTimeout = 3 };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        // Returns false for a NULL text, and treats a NULL term as empty, which matches any
        // non-NULL text. For example, contains_ci('Купить Молоко', 'молоко') is true through the
        // ordinal case-insensitive comparison.
        connection.CreateFunction("contains_ci", (string? text, string? term) => text?.Contains(term ?? "", StringComparison.OrdinalIgnoreCase) ?? false, isDeterministic: true);
        return connection;
    }
    private SqliteCommand Command(string sql, params object?[] args) { var c = db.CreateCommand(); c.CommandText = sql; for (var i = 0; i < args.Length; i++) c.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value); return c; }
    /// <summary>
    /// The counter rises only after the statement succeeds.
    /// </summary>
    private void Exec(string sql, params object?[] args) { using var c = Command(sql, args); c.ExecuteNonQuery(); mutationVersion++; }
    /// <summary>
    /// Both a NULL value and no row come back as "". Checks such as != "0" or != "1" therefore
    /// treat a missing row like a failing one.
    /// </summary>
    private string Scalar(string sql, params object?[] args) { using var c = Command(sql, args); return Convert.ToString(c.ExecuteScalar(), CultureInfo.InvariantCulture) ?? ""; }
    /// <summary>
    /// last_insert_rowid is per connection, so it returns the row just inserted by Exec.
    /// </summary>
    private long Insert(string sql, params object?[] args) { Exec(sql, args); return long.Parse(Scalar("SELECT last_insert_rowid()")); }
    /// <summary>
    /// BEGIN IMMEDIATE takes the write lock up front. SQLite cannot begin a transaction inside
    /// another, so code already inside one calls the Core methods instead. A failed ROLLBACK is
    /// swallowed so the original exception propagates.
    /// </summary>
    private void Transaction(Action body) { Exec("BEGIN IMMEDIATE"); try { body(); Exec("COMMIT"); } catch { try { Exec("ROLLBACK"); } catch { } throw; } }

    /// <summary>
    /// A missing key and an empty stored value both yield the fallback.
    /// </summary>
    public string Setting(string key, string fallback = "") => Scalar("SELECT value FROM settings WHERE key=@p0", key) is { Length: > 0 } value ? value : fallback;
    public void Set(string key, string value) => Exec("INSERT INTO settings VALUES(@p0,@p1) ON CONFLICT(key) DO UPDATE SET value=excluded.value", key, value);
    /// <summary>
    /// Writes all pairs or none.
    /// </summary>
    public void SetMany(params (string Key,string Value)[] pairs) => Transaction(() => { foreach (var pair in pairs) Set(pair.Key, pair.Value); });
    /// <summary>
    /// Counts open tasks in active lists due on or before today. Due values are compared as text,
    /// which follows date order for the yyyy-MM-dd form SaveTaskCore enforces. A NULL due never
    /// satisfies &lt;=, so undated tasks are excluded.
    /// </summary>
    public long TodayCount() => long.Parse(Scalar("SELECT count(*) FROM tasks t JOIN lists l ON l.id=t.list_id WHERE t.completed IS NULL AND l.archived=0 AND t.due<=@p0", Dates.Today));

    public List<Bucket> Buckets(bool categories = false, bool archived = false)
    {
        using var c = Command(categories ? "SELECT c.id,c.name,c.color,c.system,0,c.position,(SELECT count(*) FROM notes n WHERE n.category_id=c.id AND NOT EXISTS(SELECT 1 FROM note_trash x WHERE x.note_id=n.id)) FROM categories c ORDER BY c.system DESC,c.position,c.id" : "SELECT l.id,l.name,l.color,l.system,l.archived,l.position,(SELECT count(*) FROM tasks t WHERE t.list_id=l.id AND t.completed IS NULL) FROM lists l WHERE l.archived=@p0 ORDER BY l.system DESC,l.position,l.id", archived ? 1 : 0);
        using var r = c.ExecuteReader();
        var items = new List<Bucket>();
        while (r.Read()) items.Add(new(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt64(3) == 1, r.GetInt64(4) == 1, r.GetInt32(5), r.GetInt64(6)));
        return items;
    }

    public long SaveBucket(bool category, long? id, string name, string color)
    {
        name = name.Trim();
        if (name.Length is < 1 or > 60) throw new ArgumentException("Название должно содержать от 1 до 60 символов.");
        // Only these six palette colours are accepted.
        if (!((ReadOnlySpan<string>)["#9859DA", "#377DF2", "#35AF63", "#F08C28", "#DC5D83", "#8291A7"]).Contains(color)) throw new ArgumentException("Выберите цвет.");
        var table = category ? "categories" : "lists";
        // Names are unique by upper-case key, excluding the item itself. A new item passes id -1,
        // which matches no row. For example, renaming to "работа" while "Работа" exists clashes on
        // key "РАБОТА".
        if (Scalar($"SELECT count(*) FROM {table} WHERE name_key=@p0 AND id<>@p1", name.ToUpperInvariant(), id ?? -1) != "0") throw new ArgumentException("Такое название уже есть.");
        if (id is { } current)
        {
            // A missing id returns "", so it is rejected the same way as a system row.
            if (Scalar($"SELECT system FROM {table} WHERE id=@p0", id) != "0") throw new ArgumentException("Системный элемент изменять нельзя.");
            Exec($"UPDATE {table} SET name=@p0,name_key=@p1,color=@p2 WHERE id=@p3", name, name.ToUpperInvariant(), color, current);
            return current;
        }
        // A new item goes one position below the current minimum, so it sorts first after the
        // system row. In an empty table it gets -1.
        return Insert($"INSERT INTO {table}(name,name_key,color,position) VALUES(@p0,@p1,@p2,(SELECT coalesce(min(position),0)-1 FROM {table}))", name, name.ToUpperInvariant(), color);
    }

    /// <summary>
    /// Works on active non-system lists only. It swaps the item with its neighbour direction steps
    /// away and renumbers them from 1. For example, [A,B,C] with Reorder(C,-1) becomes [A,C,B] at
    /// positions 1, 2, 3. A target outside the list does nothing.
    /// </summary>
    public void Reorder(long id, int direction)
    {
        var all = Buckets().Where(b => !b.System).ToList();
        var index = all.FindIndex(b => b.Id == id);
        var target = index + direction;
        if (index < 0 || target < 0 || target >= all.Count) return;
        (all[index], all[target]) = (all[target], all[index]);
        Transaction(() => { for (var i = 0; i < all.Count; i++) Exec("UPDATE lists SET position=@p0 WHERE id=@p1", i + 1, all[i].Id); });
    }

    /// <summary>
    /// Keeps one manual order per kind in settings rows order.tasks.&lt;id&gt; or
    /// order.notes.&lt;id&gt;. Two tasks can be reordered only if they share a list, share a done
    /// state and that list is active. Returns false when nothing was written.
    /// </summary>
    public bool ReorderCard(bool note, long source, long target, bool after)
    {
        if (source == target) return false;
        var changed = false;
        Transaction(() =>
        {
            if (!note)
            {
                var from = Task(source); var to = Task(target);
                if (from is null || to is null || from.ListId != to.ListId || from.IsDone != to.IsDone || !Buckets().Any(l => l.Id == from.ListId)) return;
            }
            var table = note ? "notes" : "tasks";
            var prefix = "order." + table + ".";
            // Reads every id in display order: the stored position when set, otherwise -id, with
            // ties broken by id descending. Tasks come from all active lists, and notes include
            // trashed ones.
            using var c = Command(note ? "SELECT id FROM notes ORDER BY coalesce(CAST((SELECT value FROM settings WHERE key=@p0||notes.id) AS INTEGER),-notes.id),id DESC" : "SELECT t.id FROM tasks t JOIN lists l ON l.id=t.list_id WHERE l.archived=0 ORDER BY coalesce(CAST((SELECT value FROM settings WHERE key=@p0||t.id) AS INTEGER),-t.id),t.id DESC", prefix);
            var ids = new List<long>();
            using (var r = c.ExecuteReader()) while (r.Read()) ids.Add(r.GetInt64(0));
            // When either id is absent, the transaction commits having written nothing.
            if (!InsertAt(ids, source, target, after)) return;
            // Renumbers every id from 0. An item created later has no setting and sorts by -id,
            // ahead of all numbered items. For example, with positions 0–4 stored, new task 50
            // sorts at -50, on top.
            for (var i = 0; i < ids.Count; i++) Set(prefix + ids[i], i.ToString(CultureInfo.InvariantCulture));
            changed = true;
        });
        return changed;
    }

    /// <summary>
    /// Renumbers active non-system lists, or categories, from 0. Archived lists keep their old
    /// positions.
    /// </summary>
    public bool ReorderBucket(bool category, long source, long target, bool after)
    {
        if (source == target) return false;
        var changed = false;
        Transaction(() =>
        {
            var ids = Buckets(category).Where(b => !b.System).Select(b => b.Id).ToList();
            if (!InsertAt(ids, source, target, after)) return;
            var table = category ? "categories" : "lists";
            for (var i = 0; i < ids.Count; i++) Exec("UPDATE " + table + " SET position=@p0 WHERE id=@p1", i, ids[i]);
            changed = true;
        });
        return changed;
    }

    /// <summary>
    /// Returns false unless both ids are present. For example, [1,2,3,4] with source 1, target 3
    /// and after=true removes 1 to get [2,3,4], then inserts at index 1+1, giving [2,3,1,4].
    /// </summary>
    private static bool InsertAt(List<long> ids, long source, long target, bool after)
    {
        if (!ids.Contains(source) || !ids.Contains(target)) return false;
        ids.Remove(source);
        ids.Insert(ids.IndexOf(target) + (after ? 1 : 0), source);
        return true;
    }

    /// <summary>
    /// Both archiving and unarchiving clear every task's pending and delivered reminder and touch
    /// updated, so tasks in an archived list never fire.
    /// </summary>
    public void Archive(long id, bool value)
    {
        if (Scalar("SELECT system FROM lists WHERE id=@p0", id) != "0") throw new ArgumentException("Этот список изменять нельзя.");
        Transaction(() => { Exec("UPDATE lists SET archived=@p0 WHERE id=@p1", value ? 1 : 0, id); Exec("UPDATE tasks SET reminder=NULL,delivered=NULL,updated=@p0 WHERE list_id=@p1", Dates.Now, id); });
    }
    public void DeleteCategory(long id, long? destination)
    {
        if (Scalar("SELECT system FROM categories WHERE id=@p0", id) != "0") throw new ArgumentException("Системную категорию удалять нельзя.");
        var count = long.Parse(Scalar("SELECT count(*) FROM notes WHERE category_id=@p0", id));
        // Notes(id) skips trashed notes. When every note in the category is in the trash and no
        // destination is given, they move into category 1.
        if (count > 0 && destination is null && !Notes(id).Any()) destination = 1;
        // The destination must exist and differ from the category being deleted.
        if (count > 0 && (destination is null || destination == id || Scalar("SELECT count(*) FROM categories WHERE id=@p0", destination) != "1")) throw new ArgumentException("Выберите категорию для переноса записей.");
        // The UPDATE ignores the trash, so trashed notes move too and the notes-to-categories
        // foreign key holds when the row is deleted.
        Transaction(() => { if (count > 0) Exec("UPDATE notes SET category_id=@p0,updated=@p1 WHERE category_id=@p2", destination, Dates.Now, id); Exec("DELETE FROM categories WHERE id=@p0", id); });
    }

    private static string TaskWhere(string view, string search, bool completed)
    {
        var searching = search.Trim().Length >= 2;
        var where = view is "list" or "archive" ? "t.list_id=@p0" : "l.archived=0";
        // Search spans the whole store; an open list or view must not hide a matching task.
        if (!searching && !completed) where += view == "today" ? " AND t.due<=@p1" : view == "upcoming" ? " AND t.due>@p1" : view == "missed" ? " AND t.delivered IS NOT NULL" : "";
        where += completed ? " AND t.completed IS NOT NULL" : " AND t.completed IS NULL";
        // The favorites filter applies even while searching.
        if (view == "favorites") where += " AND EXISTS(SELECT 1 FROM favorites f WHERE f.kind='task' AND f.id=t.id)";
        if (searching) where += " AND (contains_ci(t.title,@p2) OR contains_ci(t.description,@p2))";
        return where;
    }

    /// <summary>
    /// Uses the same filter and parameter order as Tasks, so counts match the lists it returns.
    /// </summary>
    public long TaskCount(string view, long listId = 1, string search = "", bool completed = false)
        => long.Parse(Scalar("SELECT count(*) FROM tasks t JOIN lists l ON l.id=t.list_id WHERE " + TaskWhere(view, search, completed), listId, Dates.Today, search.Trim()), CultureInfo.InvariantCulture);

    /// <summary>
    /// These counters only grow, by one per row read in Tasks, Notes and the Linked methods.
    /// </summary>
    internal long MaterializedTaskRows { get; private set; }
    internal long MaterializedNoteRows { get; private set; }
    public List<TaskItem> Tasks(string view, long listId = 1, string search = "", bool completed = false, IReadOnlyCollection<long>? onlyIds = null)
    {
        // An empty id set returns at once instead of building "IN ()".
        if (onlyIds is { Count: 0 }) return [];
        var where = TaskWhere(view, search, completed);
        // The ids are longs formatted with the invariant culture, so only digits and minus signs
        // enter the SQL.
        if (onlyIds is not null) where += " AND t.id IN (" + string.Join(',', onlyIds.Select(id => id.ToString(CultureInfo.InvariantCulture))) + ")";
        // Checklist progress comes from the cached setting, default '0/0', instead of parsing each
        // description. The ORDER BY matches ReorderCard.
        using var c = Command("SELECT t.id,t.title,t.list_id,l.name,l.color,t.due,t.reminder,t.delivered,t.created,t.updated,t.completed,coalesce((SELECT value FROM settings WHERE key='task.checklist.'||t.id),'0/0') FROM tasks t JOIN lists l ON l.id=t.list_id WHERE " + where + " ORDER BY coalesce(CAST((SELECT value FROM settings WHERE key='order.tasks.'||t.id) AS INTEGER),-t.id),t.id DESC", listId, Dates.Today, search.Trim());
        using var r = c.ExecuteReader();
        var result = new List<TaskItem>();
        while (r.Read())
        {
            MaterializedTaskRows++;
            var progress = ChecklistProgress.Parse(r.GetString(11));
            var item = new TaskItem { Id = r.GetInt64(0), Title = r.GetString(1), ListId = r.GetInt64(2), ListName = r.GetString(3), Color = r.GetString(4), Due = r.IsDBNull(5) ? null : r.GetString(5), Reminder = Number(r, 6), Delivered = Number(r, 7), Created = r.GetInt64(8), Updated = r.GetInt64(9), Completed = Number(r, 10), ChecklistDone = progress.Done, ChecklistTotal = progress.Total };
            // The label is the list name. In the today view, overdue tasks get an overdue prefix.
            // In the upcoming view, dated tasks get the day and ru-RU month name. Each prefix ends
            // with the separator '/' wrapped in two no-break spaces on each side.
            item.Group = (view == "today" && item.Due is not null && string.CompareOrdinal(item.Due, Dates.Today) < 0 ? "Просроченные" + '\u00a0' + '\u00a0' + '/' + '\u00a0' + '\u00a0' : view == "upcoming" && item.Due is not null ? DateTime.Parse(item.Due).ToString("d MMMM", CultureInfo.GetCultureInfo("ru-RU")) + '\u00a0' + '\u00a0' + '/' + '\u00a0' + '\u00a0' : "") + item.ListName;
            // Tasks are read-only only in the archive view.
            item.CanEdit = view != "archive";
            result.Add(item);
        }
        return result;
    }
    private static long? Number(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetInt64(i);

    /// <summary>
    /// Returns null for a missing id. Unlike Tasks, it loads the description and counts checklist
    /// progress from it directly.
    /// </summary>
    public TaskItem? Task(long id)
    {
        using var c = Command("SELECT t.id,t.title,t.list_id,t.description,t.due,t.reminder,t.delivered,t.created,t.updated,t.completed,l.name,l.color FROM tasks t JOIN lists l ON t.list_id=l.id WHERE t.id=@p0", id);
        using var r = c.ExecuteReader(); if (!r.Read()) return null;
        var description = r.GetString(3); var progress = ChecklistProgress.Count(description);
        return new() { ChecklistDone = progress.Done, ChecklistTotal = progress.Total, Id = r.GetInt64(0), Title = r.GetString(1), ListId = r.GetInt64(2), Description = description, Due = r.IsDBNull(4) ? null : r.GetString(4), Reminder = Number(r, 5), Delivered = Number(r, 6), Created = r.GetInt64(7), Updated = r.GetInt64(8), Completed = Number(r, 9), ListName = r.GetString(10), Color = r.GetString(11) };
    }

    public long SaveTask(TaskItem t) { long id = 0; Transaction(() => id = SaveTaskCore(t)); return id; }

    /// <summary>
    /// Must run inside a transaction. Id 0 inserts a new task; any other id updates that task. On
    /// success it writes back Updated, Created (for new tasks) and checklist counts to t.
    /// </summary>
    private long SaveTaskCore(TaskItem t)
    {
        t.Title = t.Title.Trim();
        if (t.Title.Length is < 1 or > 300) throw new ArgumentException("Название задачи: от 1 до 300 символов.");
        if (t.Description.Length > 10_000) throw new ArgumentException("Описание: не более 10 000 символов.");
        // Due must be exactly yyyy-MM-dd, which keeps the text comparisons in TaskWhere and
        // TodayCount in date order.
        if (t.Due is not null && !DateTime.TryParseExact(t.Due, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) throw new ArgumentException("Неверная дата задачи.");
        // The target list must exist and be active. The next check also requires the task's
        // current list to be active.
        if (Scalar("SELECT count(*) FROM lists WHERE id=@p0 AND archived=0", t.ListId) != "1") throw new ArgumentException("Выберите активный список.");
        if (t.Id != 0) EnsureEditable(t.Id);
        // A null reminder passes, because comparing null with <= is false.
        if (t.Reminder <= Dates.Now) throw new ArgumentException("Напоминание должно быть в будущем.");
        t.Updated = Dates.Now;
        var id = t.Id;
        if (id == 0)
        { t.Created = t.Updated; id = Insert("INSERT INTO tasks(title,list_id,description,due,reminder,created,updated) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p5)", t.Title, t.ListId, t.Description, t.Due, t.Reminder, t.Created); }
        else { Exec("UPDATE task_recurrence SET child_stamp=NULL WHERE child=@p0", id); Exec("UPDATE tasks SET title=@p0,list_id=@p1,description=@p2,due=@p3,delivered=CASE WHEN reminder IS @p4 THEN delivered ELSE NULL END,reminder=@p4,updated=@p5 WHERE id=@p6", t.Title, t.ListId, t.Description, t.Due, t.Reminder, t.Updated, id); }
        var progress = ChecklistProgress.Count(t.Description);
        // Keeps the checklist cache in step with the description, removing the key when there is
        // no checklist.
        if (progress.Total > 0) Set("task.checklist." + id, progress.Done + "/" + progress.Total);
        else Exec("DELETE FROM settings WHERE key=@p0", "task.checklist." + id);
        t.ChecklistDone = progress.Done;
        t.ChecklistTotal = progress.Total;
        return id;
    }
    /// <summary>
    /// A missing task fails here too, because the count is then 0.
    /// </summary>
    private void EnsureEditable(long id) { if (Scalar("SELECT count(*) FROM tasks t JOIN lists l ON t.list_id=l.id WHERE t.id=@p0 AND l.archived=0", id) != "1") throw new ArgumentException("Архив доступен только для просмотра."); }
    /// <summary>
    /// Saves the task and clears the stored draft in one transaction, so the draft is kept if the
    /// save fails.
    /// </summary>
    public long SaveQuickTask(TaskItem task) { long id = 0; Transaction(() => { id = SaveTaskCore(task); Set("draft.title", ""); Set("draft.present", "0"); }); return id; }
    /// <summary>
    /// A single guarded UPDATE. It returns false when the task is missing, already in that list, or
    /// when either list is archived or missing.
    /// </summary>
    public bool MoveTask(long id, long destination) { var changed = false; Transaction(() => { using var c = Command("UPDATE tasks SET list_id=@p1,updated=@p2 WHERE id=@p0 AND list_id<>@p1 AND EXISTS(SELECT 1 FROM lists WHERE id=tasks.list_id AND archived=0) AND EXISTS(SELECT 1 FROM lists WHERE id=@p1 AND archived=0)", id, destination, Dates.Now); changed = c.ExecuteNonQuery() == 1; if (changed) Exec("UPDATE task_recurrence SET child_stamp=NULL WHERE child=@p0", id); }); return changed; }
    /// <summary>
    /// Moves the tasks into one active list and gives them one due date, all or none.
    /// </summary>
    public void MoveTasks(IReadOnlyCollection<long> ids, long listId, string? due) => Transaction(() => { foreach (var id in ids) { var task = Task(id) ?? throw new ArgumentException("Задача не найдена."); task.ListId = listId; task.Due = due; SaveTaskCore(task); } });
    /// <summary>
    /// Refuses trashed notes, the current category and missing categories. It bumps mutationVersion
    /// itself because it bypasses Exec.
    /// </summary>
    public bool MoveNote(long id, long destination)
    {
        using var c = Command("UPDATE notes SET category_id=@p1,updated=@p2 WHERE id=@p0 AND NOT EXISTS(SELECT 1 FROM note_trash WHERE note_id=notes.id) AND category_id<>@p1 AND EXISTS(SELECT 1 FROM categories WHERE id=@p1)", id, destination, Dates.Now);
        var changed = c.ExecuteNonQuery() == 1; if (changed) mutationVersion++; return changed;
    }
    public void Complete(long id, bool done) => CompleteRecurring(id, done);
    /// <summary>
    /// Checked before the transaction starts. Clearing the parent's child pointer first keeps it
    /// from pointing at a deleted row. The task's own recurrence and link rows go by cascade;
    /// favorites and settings have no foreign key, so they are deleted explicitly.
    /// </summary>
    public void DeleteTask(long id) { EnsureEditable(id); Transaction(() => { Exec("UPDATE task_recurrence SET child=NULL,child_stamp=NULL WHERE child=@p0", id); Exec("DELETE FROM tasks WHERE id=@p0", id); Exec("DELETE FROM favorites WHERE kind='task' AND id=@p0", id); Exec("DELETE FROM settings WHERE key=@p0 OR key=@p1", "order.tasks." + id, "task.checklist." + id); }); }
    /// <summary>
    /// min() over no rows yields NULL, which Scalar turns into "", so TryParse fails and the result
    /// is null.
    /// </summary>
    public long? NextReminder() => long.TryParse(Scalar("SELECT min(t.reminder) FROM tasks t JOIN lists l ON l.id=t.list_id WHERE t.reminder IS NOT NULL AND t.completed IS NULL AND l.archived=0"), out var value) ? value : null;
    /// <summary>
    /// Collects due ids and closes the reader before updating. Each reminder moves to delivered and
    /// is cleared, so a reminder is returned once and then appears in the missed view. The returned
    /// items hold the values from before the update.
    /// </summary>
    public List<TaskItem> TakeDue()
    {
        var items = new List<TaskItem>();
        Transaction(() =>
        {
            var ids = new List<long>();
            using (var c = Command("SELECT t.id FROM tasks t JOIN lists l ON l.id=t.list_id WHERE t.reminder<=@p0 AND t.completed IS NULL AND l.archived=0", Dates.Now))
            using (var r = c.ExecuteReader()) while (r.Read()) ids.Add(r.GetInt64(0));
            foreach (var id in ids)
            { var task = Task(id)!; items.Add(task); Exec("UPDATE tasks SET delivered=reminder,reminder=NULL,updated=@p0 WHERE id=@p1", Dates.Now, id); }
        });
        return items;
    }

    public List<NoteSummary> Notes(long? category = null, string search = "", bool favorites = false)
    {
        // A search shorter than two characters becomes '' (no filter), and a null category means
        // all categories. Trashed notes are excluded. Only the first 200 characters of text are
        // read.
        using var c = Command("SELECT id,title,category_id,substr(text,1,200),updated,(SELECT value FROM settings WHERE key='note.icon.'||notes.id) FROM notes WHERE NOT EXISTS(SELECT 1 FROM note_trash x WHERE x.note_id=notes.id) AND (@p2=0 OR EXISTS(SELECT 1 FROM favorites f WHERE f.kind='note' AND f.id=notes.id)) AND (@p0 IS NULL OR category_id=@p0) AND (@p1='' OR contains_ci(title,@p1) OR contains_ci(text,@p1)) ORDER BY coalesce(CAST((SELECT value FROM settings WHERE key='order.notes.'||notes.id) AS INTEGER),-notes.id),id DESC", category, search.Trim().Length >= 2 ? search.Trim() : "", favorites ? 1 : 0);
        using var r = c.ExecuteReader();
        var result = new List<NoteSummary>();
        while (r.Read())
        {
            MaterializedNoteRows++;
            // Notes without an icon setting get "note".
            result.Add(new(r.GetInt64(0), r.GetString(1), r.GetInt64(2), r.GetString(3), r.GetInt64(4), r.IsDBNull(5) ? "note" : r.GetString(5)));
        }
        return result;
    }
    public Note? GetNote(long id, bool includeDeleted = false)
    {
        using var c = Command("SELECT id,title,category_id,text,created,updated FROM notes WHERE id=@p0 AND (@p1=1 OR NOT EXISTS(SELECT 1 FROM note_trash x WHERE x.note_id=notes.id))", id, includeDeleted ? 1 : 0);
        using var r = c.ExecuteReader(); return r.Read() ? new() { Id = r.GetInt64(0), Title = r.GetString(1), CategoryId = r.GetInt64(2), Text = r.GetString(3), Created = r.GetInt64(4), Updated = r.GetInt64(5) } : null;
    }

    public long SaveNote(Note n) { long id = 0; Transaction(() => id = SaveNoteCore(n)); return id; }

    /// <summary>
    /// Must run inside a transaction. A blank title becomes the default title. The size limit
    /// counts UTF-8 bytes: for example, 600,000 Cyrillic letters at 2 bytes each is 1.2 MB, over
    /// the 1,048,576 limit.
    /// </summary>
    private long SaveNoteCore(Note n)
    {
        var title = string.IsNullOrWhiteSpace(n.Title) ? "Без названия" : n.Title.Trim();
        if (title.Length > 200) throw new ArgumentException("Название заметки: не более 200 символов.");
        if (System.Text.Encoding.UTF8.GetByteCount(n.Text) > 1024 * 1024) throw new ArgumentException("Текст заметки: не более 1 МиБ в UTF-8.");
        var now = Dates.Now;
        if (n.Id == 0) { n.Id = Insert("INSERT INTO notes(title,category_id,text,created,updated) VALUES(@p0,@p1,@p2,@p3,@p3)", title, n.CategoryId, n.Text, now); n.Created = now; }
        else
        {
            // Without includeDeleted, a trashed note cannot be saved.
            var previous = GetNote(n.Id) ?? throw new ArgumentException("Заметка удалена или не найдена.");
            // Keeps the old content in history only when title or text changed; a category change
            // alone adds no version.
            if (previous.Title != title || previous.Text != n.Text) RememberNote(previous);
            Exec("UPDATE notes SET title=@p0,category_id=@p1,text=@p2,updated=@p3 WHERE id=@p4", title, n.CategoryId, n.Text, now, n.Id);
        }
        n.Title = title; n.Updated = now;
        return n.Id;
    }

    /// <summary>
    /// Copies each note with Id 0, so every entry is inserted new. The whole import commits or
    /// rolls back together.
    /// </summary>
    public void ImportNotes(IEnumerable<Note> notes) => Transaction(() => { foreach (var note in notes) SaveNoteCore(new() { Title = note.Title, Text = note.Text, CategoryId = note.CategoryId }); });
    /// <summary>
    /// Moves the note to the trash rather than deleting it. OR IGNORE keeps the first deletion
    /// time, and a missing id inserts nothing.
    /// </summary>
    public void DeleteNote(long id) => Exec("INSERT OR IGNORE INTO note_trash SELECT id,@p1 FROM notes WHERE id=@p0", id, Dates.Now);

    public void Backup(string path)
    {
        // Compares full paths case-insensitively so the live file cannot be chosen as the target.
        if (Path.GetFullPath(path).Equals(Path.GetFullPath(DatabasePath), StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Выберите файл вне основной базы.");
        // Finish the write in another file so an interrupted backup never replaces the target.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The using block closes the temporary connection before the move, which replaces any
        // existing target.
        try { using (var target = Open(temporary, false)) db.BackupDatabase(target); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Makes at most one copy per local day and keeps the seven newest. yyyy-MM-dd names sort
    /// chronologically, so ordering by name removes the oldest.
    /// </summary>
    public void DailyBackup()
    {
        var directory = Path.Combine(DirectoryPath, "backups"); Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "daily-" + DateTime.Now.ToString("yyyy-MM-dd") + ".prbackup");
        if (!File.Exists(path)) Backup(path);
        foreach (var old in new DirectoryInfo(directory).GetFiles("daily-*.prbackup").OrderByDescending(f => f.Name).Skip(7)) old.Delete();
    }

    /// <summary>
    /// Opens read-only and rejects files that fail integrity_check, carry another application_id or
    /// have an unsupported version. Tables and columns are probed by querying them, so a missing
    /// one raises an error. Returns the version for Restore.
    /// </summary>
    public int ValidateBackup(string path)
    {
        if (!File.Exists(path)) throw new InvalidDataException("Файл не найден.");
        using var c = Open(path, true);
        using var command = c.CreateCommand();
        object? Query(string sql) { command.CommandText = sql; return command.ExecuteScalar(); }
        if (Convert.ToString(Query("PRAGMA integrity_check")) != "ok" || Convert.ToInt32(Query("PRAGMA application_id")) != ApplicationId)
            throw new InvalidDataException("Это не резервная копия «Под рукой» или файл повреждён.");
        var version = Convert.ToInt32(Query("PRAGMA user_version"));
        if (version is < 1 or > FormatVersion) throw new InvalidDataException("Версия копии не поддерживается.");
        // Version 1 copies are checked for the first three tables only.
        foreach (var table in version == 1 ? new[] { "lists", "tasks", "settings" } : new[] { "lists", "tasks", "settings", "categories", "notes" }) Query("SELECT count(*) FROM " + table);
        Query("SELECT title,list_id,description,due,reminder,delivered,created,updated,completed FROM tasks LIMIT 1");
        Query("SELECT name,name_key,color,system,archived,position FROM lists LIMIT 1"); Query("SELECT key,value FROM settings LIMIT 1");
        if (version >= 2) { Query("SELECT title,category_id,text,created,updated FROM notes LIMIT 1"); Query("SELECT name,name_key,color,system,position FROM categories LIMIT 1"); }
        if (version >= FormatVersion) foreach (var table in ProductivityTables) Query("SELECT count(*) FROM " + table);
        // foreign_key_check reports violations even though foreign_keys is not turned on for this
        // connection; any row rejects the copy.
        command.CommandText = "PRAGMA foreign_key_check";
        using var r = command.ExecuteReader();
        if (r.Read()) throw new InvalidDataException("Нарушены связи в копии.");
        return version;
    }
    /// <summary>
    /// Validates the copy, then saves the current database under a name with milliseconds. It
    /// replaces all rows in one transaction, and the finally block detaches the copy even on
    /// failure.
    /// </summary>
    public void Restore(string path)
    {
        var version = ValidateBackup(path);
        Backup(Path.Combine(DirectoryPath, "before-restore-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".prbackup"));
        Exec("ATTACH DATABASE @p0 AS incoming", Path.GetFullPath(path));
        // Empties child tables before the tables they reference and refills parents first, so
        // foreign keys hold. INSERT … SELECT * relies on matching column order. A version 1 copy
        // gets the default category. Copies older than version 3 leave the productivity tables
        // empty.
        try { Transaction(() => { foreach (var table in ProductivityTables) Exec("DELETE FROM " + table); Exec("DELETE FROM tasks; DELETE FROM notes; DELETE FROM lists; DELETE FROM categories; DELETE FROM settings;"); Exec("INSERT INTO lists SELECT * FROM incoming.lists; INSERT INTO tasks SELECT * FROM incoming.tasks; INSERT INTO settings SELECT * FROM incoming.settings;"); if (version >= 2) Exec("INSERT INTO categories SELECT * FROM incoming.categories; INSERT INTO notes SELECT * FROM incoming.notes;"); else Exec("INSERT INTO categories VALUES(1,'Без категории','БЕЗ КАТЕГОРИИ','#8291A7',1,0)"); if (version >= FormatVersion) foreach (var table in ProductivityTables) Exec("INSERT INTO " + table + " SELECT * FROM incoming." + table); EnsureTaskProgressIndex(); }); }
        finally { Exec("DETACH DATABASE incoming"); }
    }

    /// <summary>
    /// Pooling is off, so this closes the file handle.
    /// </summary>
    public void Dispose() => db.Dispose();

    /// <summary>
    /// Called inside the constructor's transaction. Links, versions, trash and repeat rules cascade
    /// when their task or note is deleted. favorites has no foreign key, so DeleteTask, PurgeNote
    /// and CompleteRecurring remove its rows by hand.
    /// </summary>
    private void EnsureProductivitySchema()
    {
        Exec("CREATE TABLE IF NOT EXISTS note_trash(note_id INTEGER PRIMARY KEY REFERENCES notes(id) ON DELETE CASCADE,deleted INTEGER NOT NULL)");
        Exec("CREATE TABLE IF NOT EXISTS note_versions(id INTEGER PRIMARY KEY,note_id INTEGER NOT NULL REFERENCES notes(id) ON DELETE CASCADE,title TEXT NOT NULL,text TEXT NOT NULL,saved INTEGER NOT NULL); CREATE INDEX IF NOT EXISTS note_versions_note ON note_versions(note_id,id DESC)");
        Exec("CREATE TABLE IF NOT EXISTS favorites(kind TEXT NOT NULL CHECK(kind IN ('note','task')),id INTEGER NOT NULL,PRIMARY KEY(kind,id))");
        Exec("CREATE TABLE IF NOT EXISTS task_notes(task_id INTEGER NOT NULL REFERENCES tasks(id) ON DELETE CASCADE,note_id INTEGER NOT NULL REFERENCES notes(id) ON DELETE CASCADE,PRIMARY KEY(task_id,note_id))");
        Exec("CREATE INDEX IF NOT EXISTS task_notes_note ON task_notes(note_id,task_id)");
        // child holds the repeat task created when this task was completed. child_stamp holds that
        // repeat's Updated value at creation; later edits clear it.
        Exec("CREATE TABLE IF NOT EXISTS task_recurrence(task_id INTEGER PRIMARY KEY REFERENCES tasks(id) ON DELETE CASCADE,kind TEXT NOT NULL,interval INTEGER NOT NULL,anchor_day INTEGER NOT NULL,child INTEGER,child_stamp INTEGER)");
    }

    public bool IsFavorite(string kind, long id) => Scalar("SELECT count(*) FROM favorites WHERE kind=@p0 AND id=@p1", kind, id) == "1";

    /// <summary>
    /// Accepts only "note" or "task". It silently skips ids with no row, and the no-op upsert makes
    /// repeated calls harmless.
    /// </summary>
    private void AddFavorite(string kind, long id)
    {
        // Existing primary content only.
        if (kind is not ("note" or "task")) throw new ArgumentException("Неизвестный раздел.");
        if (Scalar($"SELECT count(*) FROM {(kind == "note" ? "notes" : "tasks")} WHERE id=@p0", id) != "1") return;
        Exec("INSERT INTO favorites VALUES(@p0,@p1) ON CONFLICT(kind,id) DO UPDATE SET id=id", kind, id);
    }

    /// <summary>
    /// Removal does not check kind; an unknown kind just deletes nothing.
    /// </summary>
    public void SetFavorite(string kind, long id, bool favorite)
    {
        if (favorite) { AddFavorite(kind, id); return; }
        Exec("DELETE FROM favorites WHERE kind=@p0 AND id=@p1", kind, id);
    }
    /// <summary>
    /// Newest deletions come first. The fifth field carries the deletion time, not the update time.
    /// </summary>
    public List<NoteSummary> TrashedNotes() { using var c = Command("SELECT n.id,n.title,n.category_id,substr(n.text,1,200),x.deleted FROM notes n JOIN note_trash x ON x.note_id=n.id ORDER BY x.deleted DESC,n.id DESC"); using var r = c.ExecuteReader(); var items = new List<NoteSummary>(); while (r.Read()) items.Add(new(r.GetInt64(0), r.GetString(1), r.GetInt64(2), r.GetString(3), r.GetInt64(4), "note")); return items; }
    public void RestoreNote(long id) => Exec("DELETE FROM note_trash WHERE note_id=@p0", id);
    /// <summary>
    /// Only trashed notes can be purged. Deleting the note cascades to its trash row, versions and
    /// task links; settings and favorites are cleaned up here.
    /// </summary>
    public void PurgeNote(long id) => Transaction(() => { if (Scalar("SELECT count(*) FROM note_trash WHERE note_id=@p0", id) != "1") throw new ArgumentException("Сначала переместите заметку в корзину."); Exec("DELETE FROM notes WHERE id=@p0", id); Exec("DELETE FROM settings WHERE key=@p0 OR key=@p1", "order.notes." + id, "note.icon." + id); Exec("DELETE FROM favorites WHERE kind='note' AND id=@p0", id); });
    public List<NoteVersion> NoteHistory(long id) { using var c = Command("SELECT id,title,text,saved FROM note_versions WHERE note_id=@p0 ORDER BY id DESC", id); using var r = c.ExecuteReader(); var items = new List<NoteVersion>(); while (r.Read()) items.Add(new(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt64(3))); return items; }
    /// <summary>
    /// Unless forced, it skips a snapshot taken less than 60 Dates.Now units after the previous
    /// one. It then keeps only the 30 newest versions of the note.
    /// </summary>
    private void RememberNote(Note previous, bool force = false)
    {
        var last = Scalar("SELECT saved FROM note_versions WHERE note_id=@p0 ORDER BY id DESC LIMIT 1", previous.Id);
        if (!force && long.TryParse(last, out var when) && Dates.Now - when < 60) return;
        Exec("INSERT INTO note_versions(note_id,title,text,saved) VALUES(@p0,@p1,@p2,@p3)", previous.Id, previous.Title, previous.Text, Dates.Now);
        Exec("DELETE FROM note_versions WHERE note_id=@p0 AND id NOT IN (SELECT id FROM note_versions WHERE note_id=@p0 ORDER BY id DESC LIMIT 30)", previous.Id);
    }
    /// <summary>
    /// Forces a snapshot of the current content first, so a restore can itself be undone. The
    /// version must belong to this note. The category is unchanged.
    /// </summary>
    public void RestoreNoteVersion(long noteId, long versionId) => Transaction(() => { var current = GetNote(noteId) ?? throw new ArgumentException("Заметка не найдена."); var version = NoteHistory(noteId).FirstOrDefault(v => v.Id == versionId) ?? throw new ArgumentException("Версия не найдена."); RememberNote(current, true); Exec("UPDATE notes SET title=@p0,text=@p1,updated=@p2 WHERE id=@p3", version.Title, version.Text, Dates.Now, noteId); });

    /// <summary>
    /// Skips trashed notes and follows the notes' manual order.
    /// </summary>
    public List<NoteSummary> LinkedNotes(long taskId) { using var c = Command("SELECT n.id,n.title,n.category_id,substr(n.text,1,200),n.updated,(SELECT value FROM settings WHERE key='note.icon.'||n.id) FROM task_notes x JOIN notes n ON n.id=x.note_id WHERE x.task_id=@p0 AND NOT EXISTS(SELECT 1 FROM note_trash t WHERE t.note_id=n.id) ORDER BY coalesce(CAST((SELECT value FROM settings WHERE key='order.notes.'||n.id) AS INTEGER),-n.id),n.id DESC", taskId); using var r = c.ExecuteReader(); var items = new List<NoteSummary>(); while (r.Read()) { MaterializedNoteRows++; items.Add(new(r.GetInt64(0), r.GetString(1), r.GetInt64(2), r.GetString(3), r.GetInt64(4), r.IsDBNull(5) ? "note" : r.GetString(5))); } return items; }
    /// <summary>
    /// Includes tasks in archived lists, marking them not editable, and counts their checklists
    /// from the description.
    /// </summary>
    public List<TaskItem> LinkedTasks(long noteId) { using var c = Command("SELECT t.id,t.title,t.list_id,l.name,l.color,t.due,t.reminder,t.delivered,t.created,t.updated,t.completed,l.archived,t.description FROM task_notes x JOIN tasks t ON t.id=x.task_id JOIN lists l ON l.id=t.list_id WHERE x.note_id=@p0 ORDER BY t.id", noteId); using var r = c.ExecuteReader(); var items = new List<TaskItem>(); while (r.Read()) { MaterializedTaskRows++; items.Add(new() { Id = r.GetInt64(0), Title = r.GetString(1), ListId = r.GetInt64(2), ListName = r.GetString(3), Color = r.GetString(4), Due = r.IsDBNull(5) ? null : r.GetString(5), Reminder = Number(r, 6), Delivered = Number(r, 7), Created = r.GetInt64(8), Updated = r.GetInt64(9), Completed = Number(r, 10), CanEdit = r.GetInt64(11) == 0, Description = r.GetString(12), ChecklistDone = ChecklistProgress.Count(r.GetString(12)).Done, ChecklistTotal = ChecklistProgress.Count(r.GetString(12)).Total }); } return items; }
    /// <summary>
    /// Neither direction checks that the task is editable; duplicate links are ignored.
    /// </summary>
    public void LinkNote(long taskId, long noteId, bool linked) { if (linked) Exec("INSERT OR IGNORE INTO task_notes VALUES(@p0,@p1)", taskId, noteId); else Exec("DELETE FROM task_notes WHERE task_id=@p0 AND note_id=@p1", taskId, noteId); }
    /// <summary>
    /// Replaces the whole link set. Missing or trashed note ids are skipped, and the repeat stamp
    /// is cleared as for any edit.
    /// </summary>
    public void SetLinkedNotes(long taskId, IEnumerable<long> noteIds) => Transaction(() => { EnsureEditable(taskId); Exec("DELETE FROM task_notes WHERE task_id=@p0", taskId); foreach (var noteId in noteIds.Distinct()) Exec("INSERT INTO task_notes SELECT @p0,n.id FROM notes n WHERE n.id=@p1 AND NOT EXISTS(SELECT 1 FROM note_trash WHERE note_id=n.id)", taskId, noteId); Exec("UPDATE task_recurrence SET child_stamp=NULL WHERE child=@p0", taskId); });

    public RepeatRule? Recurrence(long taskId) { using var c = Command("SELECT kind,interval,anchor_day,child,child_stamp FROM task_recurrence WHERE task_id=@p0", taskId); using var r = c.ExecuteReader(); return r.Read() ? new(r.GetString(0), r.GetInt32(1), r.GetInt32(2), Number(r, 3), Number(r, 4)) : null; }
    public void SetRecurrence(long taskId, string kind, int interval) => Transaction(() => SetRecurrenceCore(taskId, kind, interval));
    /// <summary>
    /// Clearing child_stamp first marks an edited repeat as changed. "none" removes the rule. The
    /// upsert keeps any existing child and stamp. The anchor day is taken from the due date, or
    /// today when there is none.
    /// </summary>
    private void SetRecurrenceCore(long taskId, string kind, int interval)
    {
        Exec("UPDATE task_recurrence SET child_stamp=NULL WHERE child=@p0", taskId);
        EnsureEditable(taskId);
        if (kind == "none") { Exec("DELETE FROM task_recurrence WHERE task_id=@p0", taskId); return; }
        if (kind is not ("daily" or "weekly" or "monthly" or "after") || interval is < 1 or > 365) throw new ArgumentException("Неверный интервал повтора.");
        var task = Task(taskId)!;
        var anchor = task.Due is null ? DateTime.Today.Day : DateTime.Parse(task.Due, CultureInfo.InvariantCulture).Day;
        Exec("INSERT INTO task_recurrence VALUES(@p0,@p1,@p2,@p3,NULL,NULL) ON CONFLICT(task_id) DO UPDATE SET kind=excluded.kind,interval=excluded.interval,anchor_day=excluded.anchor_day", taskId, kind, interval, anchor);
    }
    /// <summary>
    /// "after" counts from today and ignores due. Other kinds step forward from due until past
    /// today. For example, daily every 3 days with due 10 days ago steps to -7, -4, -1, then +2, so
    /// it returns today + 2.
    /// </summary>
    internal static DateTime NextOccurrence(RepeatRule rule, DateTime due, DateTime today)
    {
        if (rule.Kind == "after") return today.AddDays(rule.Interval);
        var next = due; // The next occurrence is always after today, even if the source is old.
        do
        {
            if (rule.Kind == "monthly")
            {
                var month = new DateTime(next.Year, next.Month, 1).AddMonths(rule.Interval);
                // The result is the first of the month plus the interval, then the anchor day
                // capped at that month's length. An anchor of 31 therefore lands on the 30th in a
                // 30-day month, then returns to the 31st.
                next = month.AddDays(Math.Min(rule.AnchorDay, DateTime.DaysInMonth(month.Year, month.Month)) - 1);
            }
            else next = next.AddDays(rule.Interval * (rule.Kind is "weekly" ? 7 : 1));
        } while (next <= today);
        return next;
    }

    private void CompleteRecurring(long id, bool done) => Transaction(() =>
    {
        // Completing a task that is already done, or reopening one that is open, changes nothing.
        EnsureEditable(id); var task = Task(id)!; if (task.IsDone == done) return; var rule = Recurrence(id);
        // Reopening deletes the repeat only if it is unchanged since creation and still open; an
        // edited repeat blocks the undo. The repeat's own rule row cascades with it. A missing
        // repeat just clears the pointer.
        if (!done && rule?.Child is { } childId) { var child = Task(childId); if (child is not null && child.Updated == rule.ChildStamp && !child.IsDone) { Exec("DELETE FROM tasks WHERE id=@p0", childId); Exec("DELETE FROM favorites WHERE kind='task' AND id=@p0", childId); Exec("DELETE FROM settings WHERE key=@p0 OR key=@p1", "task.checklist." + childId, "order.tasks." + childId); } else if (child is not null) throw new ArgumentException("Следующий повтор уже изменён. Удалите его вручную перед отменой выполнения."); Exec("UPDATE task_recurrence SET child=NULL,child_stamp=NULL WHERE task_id=@p0", id); }
        // Both completing and reopening clear the reminder and delivered time.
        Exec("UPDATE tasks SET completed=@p0,reminder=NULL,delivered=NULL,updated=@p1 WHERE id=@p2", done ? Dates.Now : null, Dates.Now, id);
        if (!done || rule is null) return;
        var due = task.Due is null ? DateTime.Today : DateTime.Parse(task.Due, CultureInfo.InvariantCulture);
        var next = NextOccurrence(rule, due, DateTime.Today);
        // The repeat gets the same title and list with its checklist reset: lines such as "- [x]
        // item" become "- [ ] item".
        var repeat = new TaskItem { Title = task.Title, Description = System.Text.RegularExpressions.Regex.Replace(task.Description, @"(?m)^(\s*[-*+]\s+\[)[xX](\])", "$1 $2"), ListId = task.ListId, Due = Dates.Day(next) };
        var remind = task.Reminder ?? task.Delivered;
        // Keeps the reminder's offset from the due day, so a 09:00 reminder stays at 09:00 on the
        // new day. A local time skipped by a clock change moves forward a minute at a time. A
        // stamp not in the future is dropped.
        if (remind is not null) { var previous = DateTimeOffset.FromUnixTimeSeconds(remind.Value).LocalDateTime; var local = next.Add(previous - due); while (TimeZoneInfo.Local.IsInvalidTime(local)) local = local.AddMinutes(1); var stamp = new DateTimeOffset(local).ToUnixTimeSeconds(); if (stamp > Dates.Now) repeat.Reminder = stamp; }
        // Runs the same checks as a normal save and sets repeat.Updated, which becomes the child
        // stamp.
        var newId = SaveTaskCore(repeat);
        // Gives the repeat its own copy of the rule, so completing it continues the chain.
        Exec("INSERT INTO task_recurrence VALUES(@p0,@p1,@p2,@p3,NULL,NULL)", newId, rule.Kind, rule.Interval, rule.AnchorDay);
        Exec("UPDATE task_recurrence SET child=@p0,child_stamp=@p1 WHERE task_id=@p2", newId, repeat.Updated, id);
        // Copies the note links and the favorite flag to the repeat.
        Exec("INSERT INTO task_notes SELECT @p0,note_id FROM task_notes WHERE task_id=@p1", newId, id);
        if (IsFavorite("task", id)) Exec("INSERT INTO favorites VALUES('task',@p0)", newId);
    });
    /// <summary>
    /// Builds the checklist cache from every task description, then sets a flag so later starts
    /// skip it. Restore calls it again; it rebuilds only when the restored settings lack that flag.
    /// </summary>
    private void EnsureTaskProgressIndex()
    {
        if (Setting("task.checklist.index") == "1") return;
        using var c = Command("SELECT id,description FROM tasks"); using var r = c.ExecuteReader();
        while (r.Read()) { var progress = ChecklistProgress.Count(r.GetString(1)); if (progress.Total > 0) Set("task.checklist." + r.GetInt64(0), progress.Done + "/" + progress.Total); }
        Set("task.checklist.index", "1");
    }
}
