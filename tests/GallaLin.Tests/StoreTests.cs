/*
 * Drives the Store against a real SQLite file, as the window would. It covers tasks with
 * checklists, recurrence, reminders and moves; lists and categories with their palettes; notes
 * with history, trash, links and import; and backup, restore, format checks, change detection and
 * a grace-period setting. The constructor opens a Store on a fresh temporary folder for each test.
 * Dispose closes the store before deleting the folder, so no connection still holds the database
 * file. The tests rely on seeded list 1, category 1 and lists 2 and 3.
 */
using GallaLin;
using Microsoft.Data.Sqlite;

namespace GallaLin.Tests;

/// <summary>
/// The store on a real SQLite file in a temporary data folder, called as the window calls it.
/// </summary>
public sealed class StoreTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("gallalin-store-").FullName;
    private readonly Store store;

    public StoreTests() => store = new Store(folder);

    public void Dispose()
    {
        store.Dispose();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Adds a task through SaveTask, in list 1 unless told otherwise, and returns the new id.
    /// </summary>
    private long AddTask(string title, long list = 1, string? due = null, string description = "") => store.SaveTask(new TaskItem { Title = title, ListId = list, Due = due, Description = description });

    private void Raw(string sql)
    {
        // Opens its own unpooled connection, so the file is released when it is disposed. It
        // bypasses the store's checks, which lets a test set values SaveTask refuses, such as a
        // reminder in the past.
        using var connection = new SqliteConnection("Data Source=" + store.DatabasePath + ";Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    [Fact]
    public void QuickAddSavesTheTaskAndClearsTheDraft()
    {
        store.SetMany(("draft.title", "Купить хлеб"), ("draft.present", "1"));
        // The title is trimmed on save, and the draft settings are cleared: the title to empty and
        // the presence flag to 0. A blank title throws.
        var id = store.SaveQuickTask(new TaskItem { Title = "  Купить хлеб ", ListId = 2, Due = Dates.Today });
        Assert.Equal("Купить хлеб", store.Task(id)!.Title);
        Assert.Equal("", store.Setting("draft.title"));
        Assert.Equal("0", store.Setting("draft.present"));
        Assert.Throws<ArgumentException>(() => store.SaveQuickTask(new TaskItem { Title = " ", ListId = 1 }));
        Assert.Equal("0", store.Setting("draft.present"));
    }

    [Fact]
    public void SaveAndEditKeepChecklistProgressAndRejectBadFields()
    {
        // Checklist progress is counted from "- [x]" and "- [ ]" lines in the description, so one
        // of two done gives 50 percent. A description without such lines gives a total of 0.
        var id = AddTask("Отчёт", description: "- [x] Сбор\n- [ ] Текст");
        var task = store.Task(id)!;
        Assert.Equal((1, 2, 50), (task.ChecklistDone, task.ChecklistTotal, task.ChecklistPercent));
        task.Description = "без списка";
        task.Due = "2030-01-02";
        store.SaveTask(task);
        var listed = store.Tasks("all").Single();
        Assert.Equal(("2030-01-02", 0), (listed.Due, listed.ChecklistTotal));
        // Due dates must use the yyyy-MM-dd form, reminders may not lie in the past, and the list
        // must exist.
        Assert.Throws<ArgumentException>(() => store.SaveTask(new TaskItem { Title = "x", ListId = 1, Due = "02.01.2030" }));
        Assert.Throws<ArgumentException>(() => store.SaveTask(new TaskItem { Title = "x", ListId = 1, Reminder = Dates.Now - 10 }));
        Assert.Throws<ArgumentException>(() => store.SaveTask(new TaskItem { Title = "x", ListId = 99 }));
    }

    [Fact]
    public void CompleteAndUndo()
    {
        var id = AddTask("Позвонить", due: Dates.Today);
        // A completed task leaves the today view and shows only when completed tasks are asked
        // for. Undoing brings it back into TodayCount.
        store.Complete(id, true);
        Assert.True(store.Task(id)!.IsDone);
        Assert.Empty(store.Tasks("today"));
        Assert.Single(store.Tasks("all", completed: true));
        store.Complete(id, false);
        Assert.False(store.Task(id)!.IsDone);
        Assert.Equal(1, store.TodayCount());
    }

    [Fact]
    public void CompletingARecurringTaskCreatesTheNextOccurrenceAndUndoRemovesIt()
    {
        var id = AddTask("Полить цветы", due: Dates.Today, description: "- [x] Кухня");
        // Completing a weekly task creates its next occurrence seven days on, with the checklist
        // unticked and the same rule. Recurrence(id).Child links to that occurrence, and undoing
        // the completion deletes it. A kind the store does not accept, such as yearly, throws.
        store.SetRecurrence(id, "weekly", 1);
        store.Complete(id, true);
        var child = store.Task(store.Recurrence(id)!.Child!.Value)!;
        Assert.Equal(Dates.Day(DateTime.Today.AddDays(7)), child.Due);
        Assert.Equal("- [ ] Кухня", child.Description);
        Assert.Equal("weekly", store.Recurrence(child.Id)!.Kind);
        store.Complete(id, false);
        Assert.Null(store.Task(child.Id));
        Assert.Throws<ArgumentException>(() => store.SetRecurrence(id, "yearly", 1));
    }

    /// <summary>
    /// Monthly on day 31 from 31 January gives 28 February, the month's last day, and from there 31
    /// March, because the anchor is kept rather than the clamped day. Daily every 2 days from 1
    /// January skips past dates to 11 January when today is the 10th. "after" with interval 3
    /// counts from today, giving the 13th whatever the old due date was.
    /// </summary>
    [Theory]
    [InlineData("monthly", 1, 31, "2025-01-31", "2025-02-01", "2025-02-28")]
    [InlineData("monthly", 1, 31, "2025-02-28", "2025-03-01", "2025-03-31")]
    [InlineData("daily", 2, 1, "2025-01-01", "2025-01-10", "2025-01-11")]
    [InlineData("after", 3, 1, "2020-01-01", "2025-01-10", "2025-01-13")]
    public void NextOccurrenceFollowsTheRule(string kind, int interval, int anchor, string due, string today, string expected)
        => Assert.Equal(expected, Dates.Day(Store.NextOccurrence(new RepeatRule(kind, interval, anchor), DateTime.Parse(due), DateTime.Parse(today))));

    [Fact]
    public void DueRemindersAreTakenOnceAndTheNextOneIsReported()
    {
        // The past reminder is set through Raw because SaveTask refuses it. TakeDue hands it out
        // only once, the task then shows as missed, and NextReminder reports the later reminder.
        var due = AddTask("Встреча");
        var later = store.SaveTask(new TaskItem { Title = "Потом", ListId = 1, Reminder = Dates.Now + 3600 });
        Raw($"UPDATE tasks SET reminder={Dates.Now - 5} WHERE id={due}");
        Assert.Equal(due, store.TakeDue().Single().Id);
        Assert.Empty(store.TakeDue());
        Assert.Equal(due, store.Tasks("missed").Single().Id);
        Assert.Equal(store.Task(later)!.Reminder, store.NextReminder());
    }

    [Fact]
    public void MoveTasksSetsListAndDueAndMoveTaskNeedsAnActiveList()
    {
        var id = AddTask("Перенести");
        // MoveTasks sets the list and the due date together. MoveTask returns false when the task
        // is already in that list or the list is archived.
        store.MoveTasks([id], 3, Dates.Today);
        Assert.Equal((3L, Dates.Today), (store.Task(id)!.ListId, store.Task(id)!.Due));
        Assert.True(store.MoveTask(id, 2));
        Assert.False(store.MoveTask(id, 2));
        store.Archive(3, true);
        Assert.False(store.MoveTask(id, 3));
        Assert.Throws<ArgumentException>(() => store.MoveTasks([id], 3, null));
    }

    [Fact]
    public void FavoriteAndDelete()
    {
        var id = AddTask("Избранная");
        AddTask("Обычная");
        // Favourites are keyed by kind and id, and deleting the task drops its favourite.
        store.SetFavorite("task", id, true);
        Assert.Equal(id, store.Tasks("favorites").Single().Id);
        store.DeleteTask(id);
        Assert.Null(store.Task(id));
        Assert.False(store.IsFavorite("task", id));
    }

    [Fact]
    public void SearchIgnoresCaseInCyrillicAcrossTitleAndDescription()
    {
        AddTask("Купить МОЛОКО");
        AddTask("Прочее", 2, description: "взять молоко у соседей");
        AddTask("Хлеб");
        // The matches differ in case and are Cyrillic, one in a title and one in a description.
        // SQLite's own case folding covers only ASCII, yet both are found.
        Assert.Equal(2, store.Tasks("today", search: "молоко").Count);
        Assert.Equal(1, store.TaskCount("list", 2, "Молоко"));
        Assert.Equal(3, store.Tasks("all", search: "м").Count);
    }

    [Fact]
    public void ListsAreCreatedRenamedOrderedAndArchived()
    {
        // List names must be unique ignoring case, colours must come from the palette, and list 1
        // cannot be renamed.
        var id = store.SaveBucket(false, null, "Дом", "#35AF63");
        Assert.Throws<ArgumentException>(() => store.SaveBucket(false, null, "дом", "#35AF63"));
        Assert.Throws<ArgumentException>(() => store.SaveBucket(false, null, "Сад", "#000000"));
        Assert.Throws<ArgumentException>(() => store.SaveBucket(false, 1, "Вход", "#35AF63"));
        store.SaveBucket(false, id, "Дача", "#F08C28");
        Assert.Equal(["Входящие", "Дача", "Личное", "Работа"], store.Buckets().Select(b => b.Name));
        // Reorder(id, 1) puts the list at index 1 among the non-system lists. ReorderBucket then
        // moves it to the end.
        store.Reorder(id, 1);
        Assert.Equal(["Личное", "Дача", "Работа"], store.Buckets().Where(b => !b.System).Select(b => b.Name));
        Assert.True(store.ReorderBucket(false, id, 3, true));
        Assert.Equal(["Личное", "Работа", "Дача"], store.Buckets().Where(b => !b.System).Select(b => b.Name));
        var task = store.SaveTask(new TaskItem { Title = "t", ListId = id, Reminder = Dates.Now + 600 });
        // Archiving a list clears the reminders of its tasks and makes those tasks undeletable.
        // List 1 cannot be archived.
        store.Archive(id, true);
        Assert.Equal(id, store.Buckets(archived: true).Single().Id);
        Assert.Null(store.Task(task)!.Reminder);
        Assert.Throws<ArgumentException>(() => store.DeleteTask(task));
        Assert.Throws<ArgumentException>(() => store.Archive(1, true));
    }

    [Fact]
    public void TheColourPickerOffersWhatTheStoreAcceptsAndHoldsEverySeededColour()
    {
        // Reads each palette item's Value by reflection, so the test relies only on that property
        // of the items.
        static string Value(object item) => (string)item.GetType().GetProperty("Value")!.GetValue(item)!;
        foreach (var colour in Colors.Categories.Select(Value)) store.SaveBucket(true, null, "Категория " + colour, colour);
        foreach (var colour in Colors.Filters.Select(Value)) store.SaveBucket(false, null, "Список " + colour, colour);
        // Both checks run over every bucket, the seeded ones included, so the seed colours must
        // also be in the palettes.
        Assert.All(store.Buckets(true), bucket => Assert.Contains(bucket.Color, Colors.Categories.Select(Value)));
        Assert.All(store.Buckets(), bucket => Assert.Contains(bucket.Color, Colors.Filters.Select(Value)));
    }

    [Fact]
    public void ReorderCardStaysWithinOneListAndDoneState()
    {
        var a = AddTask("A");
        var b = AddTask("B");
        var other = AddTask("C", 2);
        // ReorderCard succeeds within one list and returns false when the other card is in a
        // different list.
        Assert.True(store.ReorderCard(false, a, b, false));
        Assert.Equal([a, b], store.Tasks("list", 1).Select(t => t.Id));
        Assert.False(store.ReorderCard(false, a, other, true));
    }

    [Fact]
    public void DeletingACategoryMovesItsNotesToAnother()
    {
        var category = store.SaveBucket(true, null, "Рецепты", "#DC5D83");
        var note = store.SaveNote(new Note { Title = "Борщ", Text = "свёкла", CategoryId = category });
        // Deleting a category without a target throws. With category 1 as the target, its notes
        // move there and only category 1 is left.
        Assert.Throws<ArgumentException>(() => store.DeleteCategory(category, null));
        Assert.Throws<ArgumentException>(() => store.DeleteCategory(1, null));
        store.DeleteCategory(category, 1);
        Assert.Equal(1, store.GetNote(note)!.CategoryId);
        Assert.Single(store.Buckets(true));
    }

    [Fact]
    public void NotesAreSavedLoadedAndSearched()
    {
        // A blank title is stored as the placeholder "Без названия", while the note list shows the
        // text's first line. Search also ignores case in Latin text, and 600,000 characters of
        // text is over the limit.
        var id = store.SaveNote(new Note { Title = " ", Text = "Пароль от Wi-Fi\nв шкафу", CategoryId = 1 });
        store.SaveNote(new Note { Title = "Другое", Text = "текст", CategoryId = 1 });
        var note = store.GetNote(id)!;
        Assert.Equal(("Без названия", "Пароль от Wi-Fi\nв шкафу"), (note.Title, note.Text));
        var found = store.Notes(search: "WI-FI").Single();
        Assert.Equal(("Пароль от Wi-Fi", id), (found.DisplayTitle, found.Id));
        Assert.Equal(2, store.Notes(search: "т").Count);
        Assert.Throws<ArgumentException>(() => store.SaveNote(new Note { Text = new string('я', 600_000), CategoryId = 1 }));
    }

    [Fact]
    public void HistoryKeepsTheReplacedTextAndRestoreCanBeUndone()
    {
        var note = new Note { Title = "План", Text = "первый", CategoryId = 1 };
        store.SaveNote(note);
        note.Text = "второй";
        store.SaveNote(note);
        note.Text = "третий";
        store.SaveNote(note);
        // After two edits, history holds one version: the original text. Restoring it puts the
        // text it replaced at the top of history, so the restore can be undone.
        var version = store.NoteHistory(note.Id).Single();
        Assert.Equal("первый", version.Text);
        store.RestoreNoteVersion(note.Id, version.Id);
        Assert.Equal("первый", store.GetNote(note.Id)!.Text);
        Assert.Equal("третий", store.NoteHistory(note.Id)[0].Text);
    }

    [Fact]
    public void TrashRestoreAndPurge()
    {
        var id = store.SaveNote(new Note { Title = "Черновик", CategoryId = 1 });
        // A note must be in the trash before it can be purged. GetNote(id, true) also finds
        // trashed notes and gives null once the note is purged.
        Assert.Throws<ArgumentException>(() => store.PurgeNote(id));
        store.DeleteNote(id);
        Assert.Empty(store.Notes());
        Assert.Null(store.GetNote(id));
        Assert.Equal(id, store.TrashedNotes().Single().Id);
        store.RestoreNote(id);
        Assert.Single(store.Notes());
        store.DeleteNote(id);
        store.PurgeNote(id);
        Assert.Null(store.GetNote(id, true));
        Assert.Empty(store.TrashedNotes());
    }

    [Fact]
    public void TasksLinkToNotesButNotToTrashedOnes()
    {
        var task = AddTask("Ремонт");
        var note = store.SaveNote(new Note { Title = "Смета", CategoryId = 1 });
        var trashed = store.SaveNote(new Note { Title = "Старое", CategoryId = 1 });
        store.DeleteNote(trashed);
        // The trashed note is left out of the links without an error. Links read both ways, and
        // LinkNote with false removes one.
        store.SetLinkedNotes(task, [note, trashed]);
        Assert.Equal(note, store.LinkedNotes(task).Single().Id);
        Assert.Equal(task, store.LinkedTasks(note).Single().Id);
        store.LinkNote(task, note, false);
        Assert.Empty(store.LinkedNotes(task));
    }

    [Fact]
    public void ImportAddsAllNotesOrNone()
    {
        store.ImportNotes([new Note { Title = "a", Text = "1", CategoryId = 1 }, new Note { Title = "b", Text = "2", CategoryId = 1 }]);
        Assert.Equal(2, store.Notes().Count);
        // A 201-character title fails the whole import, so the valid first note is not added
        // either.
        Assert.Throws<ArgumentException>(() => store.ImportNotes([new Note { Title = "c", CategoryId = 1 }, new Note { Title = new string('x', 201), CategoryId = 1 }]));
        Assert.Equal(2, store.Notes().Count);
    }

    [Fact]
    public void BackupValidatesAndRestores()
    {
        var task = AddTask("Сохранить");
        var note = store.SaveNote(new Note { Title = "Заметка", Text = "текст", CategoryId = 1 });
        var backup = Path.Combine(folder, "copy.prbackup");
        // Restore brings back rows deleted and purged after the backup, under their old ids.
        // Writing a backup over the live database file is refused.
        store.Backup(backup);
        Assert.Equal(Store.FormatVersion, store.ValidateBackup(backup));
        store.DeleteTask(task);
        store.DeleteNote(note);
        store.PurgeNote(note);
        store.Restore(backup);
        Assert.Equal("Сохранить", store.Task(task)!.Title);
        Assert.Equal("текст", store.GetNote(note)!.Text);
        Assert.Throws<ArgumentException>(() => store.Backup(store.DatabasePath));
    }

    [Fact]
    public void UnknownFormatsAreRefused()
    {
        var foreign = Path.Combine(folder, "foreign.db");
        using (var connection = new SqliteConnection("Data Source=" + foreign + ";Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // A SQLite file with its own table and an application_id is foreign. ValidateBackup
            // rejects it, and opening a folder that holds it as gallalin.db fails with
            // InvalidDataException.
            command.CommandText = "CREATE TABLE t(x); PRAGMA application_id=1";
            command.ExecuteNonQuery();
        }
        Assert.Throws<InvalidDataException>(() => store.ValidateBackup(foreign));
        var text = Path.Combine(folder, "text.prbackup");
        File.WriteAllText(text, "not a database");
        Assert.ThrowsAny<Exception>(() => store.Restore(text));
        var future = Path.Combine(folder, "future");
        Directory.CreateDirectory(future);
        File.Copy(foreign, Path.Combine(future, "gallalin.db"));
        Assert.Throws<InvalidDataException>(() => new Store(future));
    }

    [Fact]
    public void TheNoteListIsReloadedAfterAWriteFromThisOrAnotherConnection()
    {
        // ChangeStamp stays the same without writes. It changes after a write through this store
        // and after a write through a second Store on the same folder.
        var unchanged = store.ChangeStamp;
        Assert.Equal(unchanged, store.ChangeStamp);
        store.SaveNote(new Note { Title = "Здесь", CategoryId = 1 });
        var local = store.ChangeStamp;
        Assert.NotEqual(unchanged, local);
        using (var other = new Store(folder)) other.SaveNote(new Note { Title = "Там", CategoryId = 1 });
        Assert.NotEqual(local, store.ChangeStamp);
    }

    [Theory]
    [InlineData("900", 900)]
    [InlineData("120", 0)]
    [InlineData("час", 0)]
    public void OnlyAListedGracePeriodTakesEffect(string stored, int seconds)
    {
        // Only values on the store's list of grace periods take effect: 900 is kept, while 120 and
        // a non-number both give 0.
        store.Set("passwords.hideGraceSeconds", stored);
        Assert.Equal(seconds, PinGracePeriod.Read(store));
    }
}
