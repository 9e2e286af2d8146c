/*
 * Runs the task and note panes of the main window. It builds context menus for lists, categories
 * and tasks, rebuilds the task and note lists from the store, and handles quick add, completion
 * with undo, and note selection and editing. Most actions first call FlushTask or FlushNote and
 * stop if either returns false. They then write through the store and finish with RefreshTasks or
 * RefreshNotes, BuildNavigation and, where reminders may change, ScheduleNext. The
 * refreshingTasks, refreshing and loading flags are raised around updates made in code, so the
 * selection and text handlers ignore changes the code made itself.
 */
namespace GallaLin;

using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Input;
using ContextMenu=System.Windows.Controls.ContextMenu;
using KeyEventArgs=System.Windows.Input.KeyEventArgs;
using MenuItem=System.Windows.Controls.MenuItem;
using MouseButtonEventArgs=System.Windows.Input.MouseButtonEventArgs;

public partial class MainWindow {
    /// <summary>
    /// System buckets get an empty menu. A category gets rename and delete. An archived list gets
    /// rename and restore. An active list gets rename, move up or down, and archive.
    /// </summary>
    ContextMenu BucketMenu(Bucket b, bool category) {
        var m = new ContextMenu();
        if (b.System) return m;
        AddMenu(m, "Переименовать…", () => RenameBucket(b, category));
        if (category) AddMenu(m, "Удалить категорию…", () => {
            if (!FlushNote() || !FlushTask()) return;
            long? d = null;
            // A category that still holds entries needs a destination category, and the deleted
            // one is left out of the choices. Cancelling the dialog stops the deletion; an empty
            // category only needs a yes/no confirmation.
            if (b.Count > 0) { var dlg = new DestinationDialog(this, "Куда перенести записи?", store.Buckets(true).Where(x => x.Id != b.Id)); if (dlg.ShowDialog() != true) return; d = dlg.Destination; }
            else if (!Confirm("Удалить категорию «"+b.Name+"»?", this)) return;
            // If the deleted category was selected, the selection follows the destination, or
            // becomes null (all notes) when nothing was moved. The open note is reloaded because
            // its category may have changed.
            store.DeleteCategory(b.Id, d); if (categoryId == b.Id) categoryId = d; if (note!=null) LoadNote(note.Id); RefreshCurrent(); BuildNavigation();});
        else if (b.Archived) AddMenu(m, "Восстановить список", () => { store.Archive(b.Id,false); SelectView("list", b.Id); ScheduleNext(); });
        else {
            // The second argument is the step: -1 moves the list up one place and 1 moves it down.
            AddMenu(m, "Выше", () => { store.Reorder(b.Id,-1); BuildNavigation();});
            AddMenu(m, "Ниже", () => { store.Reorder(b.Id,1); BuildNavigation();});
            // After archiving, the view switches to today and reminders are rescheduled, because
            // the archived list's reminders are turned off.
            AddMenu(m, "Архивировать…", () => { if (FlushTask() && Confirm("Архивировать «"+b.Name+"»? Напоминания списка будут выключены.", this)) { store.Archive(b.Id,true); SelectView("today",1); ScheduleNext();} });
        }
        return m;
    }
    /// <summary>
    /// The icon comes from the title's wording, and the first match wins. The favourite check runs
    /// first, so both "В избранное" and "Убрать из избранного" get a star, and any title with no
    /// match gets a folder. The automation name holds the plain title because the header is a
    /// composite label. Clicks go through Run.
    /// </summary>
    void AddMenu(ItemsControl menu, string title, Action action) {
        var icon = title.Contains("избран", StringComparison.OrdinalIgnoreCase) ? "star" : title.StartsWith("Удалить") ? "trash" : title.StartsWith("Напом") ? "bell" : (title.StartsWith("На сегодня") || title.StartsWith("Выбрать дату") || title.StartsWith("Без даты")) ? "calendar" : title.StartsWith("На завтра") ? "upcoming" : title.StartsWith("Архив") ? "archive" : title.StartsWith("Импорт") ? "import" : title.StartsWith("Экспорт") ? "export" : (title.StartsWith("Переименовать") || title.StartsWith("Изменить")) ? "note" : "folder";
        var item = new MenuItem { Header = UiTheme.Label(icon,title,17d) };
        AutomationProperties.SetName(item, title);
        item.Click += (_, _) => Run(action);
        menu.Items.Add(item);
    }
    /// <summary>
    /// On success, the new bucket opens right away: a category in the notes pane, or a list in the
    /// task pane, using the dialog's SavedId.
    /// </summary>
    void CreateBucket(bool category) {
        if (!FlushNote() || !FlushTask()) return;
        var dlg = new BucketDialog(this, category, null, store);
        if (dlg.ShowDialog() != true) return;
        if (category) SelectCategory(dlg.SavedId); else SelectView("list", dlg.SavedId);
    }
    /// <summary>
    /// LoadTask(0) closes the task editor. view and listId are set before the refresh because
    /// RefreshTasks reads them, and resetDestination lets the quick-add defaults follow the new
    /// view.
    /// </summary>
    void SelectView(string name, long id = 1) {
        if (!FlushTask()) return;
        LoadTask(0); view = name; listId = id; TaskSearch.Text = ""; RefreshTasks(true); BuildNavigation();
    }
    /// <summary>
    /// Each archived list gets two entries: one opens it read-only, and one restores it. The first
    /// entry's own right-click menu offers restore through BucketMenu.
    /// </summary>
    void OpenArchive() {
        var menu = new ContextMenu();
        var archived = store.Buckets(false, true);
        if (archived.Count == 0) { Status.Text = "Архивных списков нет"; return; }
        foreach (var b in archived) {
            var item = new MenuItem { Header = b.Name, ContextMenu = BucketMenu(b, false) };
            item.Click += (_, _) => { SelectView("archive", b.Id); Status.Text = "Архив: только просмотр. Правый клик по списку — восстановить."; };
            menu.Items.Add(item);
            var restore = new MenuItem { Header = "Восстановить «"+b.Name+"»" };
            restore.Click += (_, _) => Run(() => { store.Archive(b.Id,false); SelectView("list", b.Id); ScheduleNext();});
            menu.Items.Add(restore);
        }
        menu.IsOpen = true;
    }
    void RefreshCurrent() {
        if (notesMode) RefreshNotes();
        else RefreshTasks();
    }
    /// <summary>
    /// Does nothing in notes mode or while the window is hidden. refreshingTasks stays raised
    /// during rebinding so EditTask ignores the selection changes this causes, and the finally
    /// block clears it even if the store throws.
    /// </summary>
    void RefreshTasks(bool resetDestination = false) {
        if (notesMode || !IsVisible) return;
        refreshingTasks = true;
        try {
        // Archived buckets are included only in the archive view, so the heading can name an
        // archived list. An unknown listId falls back to the default name.
        var list = store.Buckets(false, view == "archive").FirstOrDefault(b => b.Id == listId)?.Name ?? "Входящие";
        TaskHeading.Text = view switch { "favorites" => "Избранное", "all" => "Все задачи", "today" => "Сегодня", "upcoming" => "Предстоящие", "missed" => "Напоминания сработали", "archive" => list + " · архив", _ => list };
        TaskSubtitle.Text = view == "today" ? DateTime.Today.ToString("dddd, d MMMM", CultureInfo.GetCultureInfo("ru-RU")) : view == "archive" ? "Только просмотр · напоминания выключены" : "Всё нужное — под рукой";
        TaskScope.Text = "Поиск: " + (view is "list" or "archive" ? list : "все неархивные списки") + " · от двух символов";
        QuickPanel.Visibility = view == "archive" ? Visibility.Collapsed : Visibility.Visible;
        // -1 marks "no previous choice", so the quick-add list is kept across ordinary refreshes
        // but not on a reset.
        var oldDestination = QuickList.SelectedValue is long d ? d : -1;
        QuickList.ItemsSource = store.Buckets();
        // For example, after a reset in the list view with listId 7, the destination becomes 7; in
        // any other view it becomes 1.
        QuickList.SelectedValue = resetDestination || oldDestination == -1 ? (view == "list" ? listId : 1) : oldDestination;
        if (resetDestination) QuickDate.SelectedDate = view == "today" ? DateTime.Today : null;
        // If the kept id is not among the current lists (for example, it was archived or deleted),
        // SelectedIndex is -1 and the choice falls back to list 1. The 1L literal is a long,
        // matching the SelectedValue type tested above.
        if (QuickList.SelectedIndex < 0) QuickList.SelectedValue = 1L;
        // On the very first fill (TaskRows not yet bound) of the today view, the quick-add date
        // defaults to today even without a reset.
        if (!resetDestination && TaskRows.ItemsSource == null && view == "today" && QuickDate.SelectedDate == null) QuickDate.SelectedDate = DateTime.Today;
        var rows = store.Tasks(view, listId, TaskSearch.Text);
        var totalCompleted = store.TaskCount(view, listId, TaskSearch.Text, true);
        // With the expander open, all completed tasks are loaded. When it is closed, only those
        // still lingering are requested, by passing their ids.
        var completed = DoneExpander.IsExpanded || lingering.Count > 0
            ? store.Tasks(view, listId, TaskSearch.Text, true, DoneExpander.IsExpanded ? null : lingering.Keys.ToArray())
            : [];
        // Lingering completed tasks are appended to the open rows, so they stay in their group
        // until their moment passes. DoneRows below leaves them out so the same task is never
        // shown twice.
        rows.AddRange(completed.Where(t => lingering.ContainsKey(t.Id)));
        // Open rows are grouped by their Group property, which produces the section headers in
        // TaskRows.
        var tasks = new ListCollectionView(rows); tasks.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
        TaskRows.ItemsSource = tasks;
        // The count comes from TaskCount, so it stays correct while the expander is closed and
        // completed rows are not loaded.
        DoneExpander.Header = "Выполнено · " + totalCompleted;
        DoneRows.ItemsSource = DoneExpander.IsExpanded ? completed.Where(t => !lingering.ContainsKey(t.Id)).ToList() : null;
        TaskEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The "not found" text appears only when the trimmed search has at least two characters,
        // matching the scope hint.
        TaskEmpty.Text = TaskSearch.Text.Trim().Length >= 2 ? "Ничего не найдено" : view == "today" ? "На сегодня задач нет" : "В этом списке пока пусто";
        // This reselects the task being edited in the new list; it is null if the task is no
        // longer shown.
        TaskRows.SelectedItem = rows.FirstOrDefault(t => t.Id == editingTask?.Id);
        // If the edited task no longer exists in the store, the editor is cleared.
        if (editingTask != null && store.Task(editingTask.Id) == null) LoadTask(0);
        } finally { refreshingTasks = false; }
    }
    /// <summary>
    /// Expander events can fire during window initialisation, before the store exists, so they are
    /// skipped until then.
    /// </summary>
    void DoneExpanded(object s, RoutedEventArgs e) { if (store != null && IsInitialized) RefreshTasks(); }
    void QuickAdd(object s, RoutedEventArgs e) => AddTask();
    void QuickKey(object s, KeyEventArgs e) { if (e.Key == Key.Enter) { e.Handled = true; AddTask(); } }
    void AddTask() => Run(() => {
        if (string.IsNullOrWhiteSpace(QuickTitle.Text)) return;
        // A blank title adds nothing. The list falls back to 1 when nothing is selected, and the
        // picked date is normalised through Dates.Day.
        var t = new TaskItem { Title = QuickTitle.Text, ListId = QuickList.SelectedValue is long l ? l : 1, Due = QuickDate.SelectedDate is { } day ? Dates.Day(day) : null };
        // In the favourites view, the new task is marked favourite so it appears in the list that
        // just refreshed.
        var id = store.SaveQuickTask(t); if (view=="favorites") store.SetFavorite("task", id, true); QuickTitle.Clear(); RefreshTasks(); BuildNavigation(); QuickTitle.Focus(); Status.Text = "Задача сохранена";
    });
    /// <summary>
    /// The archive view is read-only, so the view first moves to list 1. The new task takes the
    /// current list in the list view and today's date in the today view, and its placeholder title
    /// is selected so typing replaces it.
    /// </summary>
    void NewTask() {
        if (!SwitchSection(false) || !FlushTask()) return;
        if (view=="archive") SelectView("list",1); Reveal();
        var t = new TaskItem { Title = "Новая задача", ListId = view == "list" ? listId : 1, Due = view == "today" ? Dates.Today : null };
        t.Id = store.SaveTask(t); if (view=="favorites") store.SetFavorite("task", t.Id, true); LoadTask(t.Id); RefreshTasks(); BuildNavigation(); TaskTitle.Focus(); TaskTitle.SelectAll();
    }
    // A row picked by the user opens its task; rows reselected by a refresh or redraw are ignored.
    void EditTask(object s, RoutedEventArgs e) { if (!refreshingTasks && (s as FrameworkElement)?.DataContext is TaskItem t && t.Id != editingTask?.Id) Run(() => OpenTask(t.Id)); }
    void OpenTask(long id) {
        if (!FlushTask()) return;
        LoadTask(id);
    }
    /// <summary>
    /// This toggles completion. Completing adds a lingering entry that expires three seconds later
    /// (in UTC), shows Undo and arms the timer. Reopening a task touches neither the lingering
    /// entries nor Undo.
    /// </summary>
    void CompleteTask(object s, RoutedEventArgs e) => Run(() => {
        if (!((s as FrameworkElement)?.DataContext is TaskItem t)) return;
        var done = !t.IsCompleted;
        store.Complete(t.Id, done);
        if (done) lingering[t.Id] = DateTime.UtcNow.AddSeconds(3);
        if (editingTask?.Id == t.Id) LoadTask(t.Id); RefreshTasks(); BuildNavigation();
        if (done) { undoId = t.Id; UndoButton.Visibility = Visibility.Visible; ScheduleCompleted(); }
    });
    void ScheduleCompleted() {
        completedTimer.Stop();
        if (lingering.Count > 0) {
            // The interval is the time until the earliest lingering expiry, and at least 1 ms so
            // an expiry already passed fires almost at once. For example, an expiry 1.2 s away
            // gives 1200 ms.
            completedTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, (lingering.Values.Min()-DateTime.UtcNow).TotalMilliseconds));
            completedTimer.Start();
        }
    }
    void UndoComplete(object s, RoutedEventArgs e) => Run(() => {
        // Only the most recently completed task can be undone. It is also removed from lingering
        // so the timer does not act on it.
        if (undoId != null) { store.Complete(undoId.Value, false); if (editingTask?.Id == undoId.Value) LoadTask(undoId.Value); lingering.Remove(undoId.Value); undoId = null; UndoButton.Visibility = Visibility.Collapsed; RefreshTasks(); BuildNavigation(); }
    });
    void TaskMenu(object s, RoutedEventArgs e) { if (s is FrameworkElement f && f.DataContext is TaskItem t) OpenTaskMenu(t, f); }
    void TaskRightClick(object s, MouseButtonEventArgs e) {
        if (e.OriginalSource is not DependencyObject item) return;
        // Walks up from the clicked element to its row container in TaskRows. Clicks outside a
        // task row pass through unhandled.
        if (ItemsControl.ContainerFromElement(TaskRows, item) is not ListBoxItem row || row.DataContext is not TaskItem t) return;
        OpenTaskMenu(t, row); e.Handled = true;
    }
    void OpenTaskMenu(TaskItem row, FrameworkElement target) {
        // No menu is shown in the archive view, or when unsaved task edits cannot be flushed.
        if (view == "archive" || !FlushTask()) return;
        var m = new ContextMenu { PlacementTarget = target };
        // The favourite state is read again when the item is clicked, so the toggle is correct
        // even if it changed after the menu opened.
        AddMenu(m, store.IsFavorite("task", row.Id) ? "Убрать из избранного" : "В избранное", () => { store.SetFavorite("task", row.Id, !store.IsFavorite("task", row.Id)); RefreshTasks(); });
        // Because ShowDialog()?.Let is used, the refresh runs after either dialog result, true or
        // false.
        AddMenu(m, store.Recurrence(row.Id) == null ? "Повтор задачи…" : "Повтор задачи · настроен…", () => { if (FlushTask()) { new RecurrenceDialog(this, store, row.Id).ShowDialog()?.Let(_ => { RefreshTasks(); ScheduleNext(); }); } });
        AddMenu(m, "Связать с заметками…", () => { if (FlushTask()) { new LinkNoteDialog(this, store, row.Id).ShowDialog()?.Let(_ => RefreshTasks()); } });
        foreach (var linked in store.LinkedNotes(row.Id)) AddMenu(m, "Открыть заметку: " + linked.DisplayTitle, () => NavigateNote(linked.Id));
        // The date change goes through MoveTasks with the task's current list, so only the due
        // date changes.
        AddMenu(m, "На сегодня", () => { row.Due = Dates.Today; store.MoveTasks([row.Id], row.ListId, row.Due); RefreshTasks(); ScheduleNext(); });
        AddMenu(m, "На завтра", () => { row.Due = Dates.Day(DateTime.Today.AddDays(1)); store.MoveTasks([row.Id], row.ListId, row.Due); RefreshTasks(); ScheduleNext(); });
        AddMenu(m, "Выбрать дату…", () => new TaskDialog(this, store, row.Id){Width = 430, Height = 180, ResizeMode=ResizeMode.NoResize}.Let(w => { if (w.ShowDialog() == true) { if (editingTask?.Id == row.Id) LoadTask(row.Id); RefreshTasks(); ScheduleNext(); } }));
        // The stored copy is reloaded and saved with both the due date and the reminder flag
        // cleared. If the task no longer exists, Also is skipped.
        AddMenu(m, "Без даты", () => { row.Due = null; row.Remind = false; store.Task(row.Id)?.Also(old => { old.Due = null; old.Remind = false; store.SaveTask(old); }); RefreshTasks(); ScheduleNext(); });
        var move = new MenuItem { Header = "Переместить в список" }; m.Items.Add(move);
        // This submenu lists the active lists. Moving keeps the task's current due date.
        foreach (var b in store.Buckets()) AddMenu(move, b.Name, () => { store.MoveTasks([row.Id], b.Id, row.Due); RefreshTasks(); });
        // The dialog starts from the task's current reminder. The new moment is saved only if the
        // task still exists when the dialog closes.
        AddMenu(m, "Напомнить…", () => { if (FlushTask()) new TaskReminderDialog(this, row.Reminder).Let(d => { if (d.ShowDialog() == true && store.Task(row.Id) is { } task) { task.Reminder = d.Moment; store.SaveTask(task); if (editingTask?.Id == row.Id) LoadTask(row.Id); RefreshTasks(); ScheduleNext(); } }); });
        AddMenu(m, "Удалить…", () => { if (FlushTask() && Confirm("Удалить задачу в «Корзину»?", this)) { store.DeleteTask(row.Id); if (editingTask?.Id == row.Id) LoadTask(0); RefreshTasks(); ScheduleNext();} });
        m.IsOpen = true;
    }
    void FocusSearch(object s, RoutedEventArgs e) => FocusSearch();
    void FocusSearch() { if (notesMode) NoteSearch.Focus(); else { TaskSearchPanel.Visibility = Visibility.Visible; TaskSearch.Focus(); } }
    /// <summary>
    /// This debounces search: each keystroke restarts searchTimer, and changes made while loading
    /// are ignored.
    /// </summary>
    void SearchChanged(object s, TextChangedEventArgs e) { if (!IsInitialized || loading) return; searchTimer.Stop(); searchTimer.Start(); }
    /// <summary>
    /// A null id means all notes. Choosing a category also leaves the favourites filter and clears
    /// the note search.
    /// </summary>
    void SelectCategory(long? id) {
        if (!FlushNote() || !FlushTask()) return;
        favoriteNotes = false; categoryId = id; NoteSearch.Text = ""; RefreshNotes(); BuildNavigation();
    }
    void CategoryMenu(object s, RoutedEventArgs e) {
        var m = new ContextMenu();
        AddMenu(m, "Все заметки", () => SelectCategory(null));
        AddMenu(m, "Избранное", SelectFavoriteNotes);
        AddMenu(m, "Корзина заметок…", OpenNoteTrash);
        foreach (var b in store.Buckets(true)) AddMenu(m, b.Name, () => SelectCategory(b.Id));
        AddMenu(m, "+ Категория", () => CreateBucket(true));
        AddMenu(m, "Настройки", OpenSettings);
        m.IsOpen = true;
    }
    /// <summary>
    /// The note list is reused without a store query when favourites, category, trimmed search and
    /// the store's ChangeStamp all match the previous pass.
    /// </summary>
    void RefreshNotes() {
        if (!notesMode) return;
        refreshing = true;
        try {
        var revision = store.ChangeStamp;
        // Searches shorter than two trimmed characters count as no search, so they also match the
        // cache key for an empty search.
        var search = NoteSearch.Text.Trim().Length >= 2 ? NoteSearch.Text.Trim() : "";
        var canReuseNoteList = favoriteNotes == cachedFavoriteNotes &&
                               cachedNoteCategory == categoryId && cachedNoteSearch == search &&
                               cachedNoteStamp == revision && noteListCache != null;
        var items = canReuseNoteList ? noteListCache! : store.Notes(categoryId, search, favoriteNotes);
        var selected = items.FirstOrDefault(n => n.Id == note?.Id);
        // When the open note has unsaved edits, its summary shows the editor's current title and
        // text instead of the stored ones.
        if (noteDirty) selected?.ShowTitle(NoteTitle.Text, NoteText.Text);
        if (!ReferenceEquals(NoteRows.ItemsSource, items)) NoteRows.ItemsSource = items;
        NoteRows.SelectedItem = selected;
        // When reusing the cache, the buckets are those bound to NoteCategory on an earlier pass.
        var buckets = canReuseNoteList ? (IEnumerable<Bucket>)NoteCategory.ItemsSource : store.Buckets(true);
        CategoryHeading.Text = favoriteNotes ? "Избранное" : categoryId == null ? "Все заметки" : buckets.FirstOrDefault(b => b.Id == categoryId)?.Name ?? "Все заметки";
        CategoryHeading.ToolTip = CategoryHeading.Text;
        NotesEmpty.Text = items.Count == 0 ? NoteSearch.Text.Trim().Length >= 2 ? "Ничего не найдено" : "В этой категории пока нет заметок" : "";
        // loading is raised so that setting the category picker does not mark the note dirty
        // through NoteCategoryChanged.
        loading = true;
        if (!canReuseNoteList) NoteCategory.ItemsSource = buckets;
        if (note != null) NoteCategory.SelectedValue = note.CategoryId;
        loading = false;
        cachedFavoriteNotes = favoriteNotes; noteListCache = items; cachedNoteCategory = categoryId; cachedNoteSearch = search; cachedNoteStamp = revision;
        } finally { refreshing = false; }
    }
    void NewNoteClick(object s, RoutedEventArgs e) => Run(NewNote);
    /// <summary>
    /// When all notes are shown (categoryId is null), the new note goes to category 1. In the
    /// favourites filter it is marked favourite.
    /// </summary>
    void NewNote() {
        if (!SwitchSection(true) || !FlushNote()) return;
        var n = new Note { CategoryId = categoryId ?? 1 }; store.SaveNote(n); if (favoriteNotes) store.SetFavorite("note", n.Id, true); LoadNote(n.Id); RefreshNotes(); Reveal(); NoteText.Focus(); Status.Text = "Заметка создана";
    }
    void NoteSelected(object s, SelectionChangedEventArgs e) {
        // Selections made by refreshes or loads, and reselecting the open note, are ignored.
        if (refreshing || loading || NoteRows.SelectedItem is not NoteSummary selected || selected.Id == note?.Id) return;
        var id = selected.Id;
        // With an active search, a dirty note or a changed store may leave the filtered list
        // stale, so the list is refreshed after the new note loads.
        var refreshFilter = NoteSearch.Text.Trim().Length >= 2 && (noteDirty || store.ChangeStamp != cachedNoteStamp);
        if (!FlushNote()) {
            // If the pending note cannot be saved, the selection goes back to the open note.
            // refreshing is raised so this handler ignores that change.
            refreshing = true; NoteRows.SelectedItem = NoteRows.Items.OfType<NoteSummary>().FirstOrDefault(n => n.Id == note?.Id);
            refreshing = false; return;
        }
        Run(() => { LoadNote(id); if (refreshFilter) RefreshNotes(); });
    }
    /// <summary>
    /// An id with no stored note leaves note null and shows the placeholder instead of the editor.
    /// loading suppresses the change handlers while the fields are filled.
    /// </summary>
    void LoadNote(long id) {
        noteSelectionLoaded = true;
        note = store.GetNote(id, false); loading = true;
        try {
        NoteEditorPanel.Visibility = note == null ? Visibility.Collapsed : Visibility.Visible; NotePlaceholder.Visibility = note == null ? Visibility.Visible : Visibility.Collapsed;
        HeaderNoteIcon.Key = NoteIcons.Get(store.Setting("note.icon."+id,"note")).Key;
        // The stored default title "Без названия" is shown as an empty field.
        NoteTitle.Text = note?.Title == "Без названия" ? "" : note?.Title ?? "";
        if (note != null || noteSource != null) {
            // Undo is off while the text is replaced, so loading a note cannot be undone in the
            // editor.
            NoteText.IsUndoEnabled = false;
            NoteText.Text = note?.Text ?? "";
            if (NotePreviewHost.Visibility == Visibility.Visible) UpdateMarkdownPreview();
            NoteText.IsUndoEnabled = true;
        }
        if (NoteCategory.ItemsSource == null) NoteCategory.ItemsSource = store.Buckets(true);
        NoteCategory.SelectedValue = note?.CategoryId;
        // The caret is restored only when the saved "note" setting names this same note. It is
        // clamped to the text length, so a shorter text cannot push it out of range.
        if (note != null && long.TryParse(store.Setting("note",""), out var last) && last == id && int.TryParse(store.Setting("caret",""), out var caret)) NoteText.CaretIndex = Math.Clamp(caret, 0, NoteText.Text.Length);
        noteDirty = false; SaveStatus.Text = "Сохранено"; RetrySave.Visibility = Visibility.Collapsed; } finally { loading = false; }
    }
    void NoteChanged(object s, TextChangedEventArgs e) {
        if (loading || note == null) return;
        // The list entry follows the editor live while typing.
        if (NoteRows.SelectedItem is NoteSummary selected && selected.Id == note.Id) selected.ShowTitle(NoteTitle.Text, NoteText.Text);
        MarkNoteDirty();
        // Only body edits refresh the Markdown preview; title edits do not.
        if (s == NoteText && NotePreviewHost.Visibility == Visibility.Visible) UpdateMarkdownPreview();
    }
    void NoteCategoryChanged(object s, SelectionChangedEventArgs e) => MarkNoteDirty();
    void MarkNoteDirty() {
        if (loading || note == null) return;
        // Restarting autosave on each change debounces saving until typing pauses.
        noteDirty = true; SaveStatus.Text = "Сохранение…"; autosave.Stop(); autosave.Start();
    }
}

/// <summary>
/// Also runs the block on the value and returns the value. Let runs the block and returns nothing.
/// </summary>
static class Extensions { public static T Also<T>(this T value, Action<T> block) { block(value); return value; } public static void Let<T>(this T value, Action<T> block) => block(value); }
