/*
 * Keeps the task editor pane in step with the store. LoadTask fills the fields under a loading
 * flag. Edits mark the task dirty and restart an autosave timer, and SaveTaskDraft writes the
 * draft back and then refreshes the open row and the schedule. FlushTask wraps a save in a retry,
 * cancel or discard choice, so code that leaves the task learns whether it may go on. Date,
 * reminder and list changes save at once, and date and list changes also rebuild the lists when
 * the save succeeds. RunTaskWorkspaceDiagnostics drives the live window and store through these
 * paths and records each passed check.
 */
using System.Data;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;

namespace GallaLin;

public partial class MainWindow
{
    /// <summary>
    /// Returns true when there is nothing to save or the write succeeds, and false when the draft
    /// stays unsaved in the editor. The timer is stopped first so a pending autosave does not
    /// repeat this save later.
    /// </summary>
    private bool SaveTaskDraft(){
        taskAutosave.Stop();
        if(editingTask==null||!taskDirty)return true;
        try{
            // The stored row is reloaded and only the edited fields are overwritten, so values the
            // editor does not touch come from the store. A deleted task throws here and lands in
            // the catch with the draft left untouched.
            var task=store.Task(editingTask.Id)??throw new InvalidOperationException("Задача больше не существует. Текст остаётся в редакторе.");
            task.Title=TaskTitle.Text;
            task.Description=TaskText.Text;
            // If the combo holds no long value, the list the task was opened with is kept.
            task.ListId=TaskListChoice.SelectedValue is long listId?listId:editingTask.ListId;
            task.Due=editingTask.Due;
            // The reminder is copied only after the reminder dialog changed it; otherwise the
            // stored value stands.
            if(taskReminderEdited)task.Reminder=editingTask.Reminder;
            store.SaveTask(task);
            // editingTask becomes the saved copy, which is what UpdateLiveTaskRow reads next.
            editingTask=task;
            taskDirty=taskReminderEdited=false;
            TaskSaveStatus.Text="Сохранено";
            TaskRetry.Visibility=Visibility.Collapsed;
            UpdateLiveTaskRow();
            // ScheduleNext runs after every successful save, since the date or reminder may have
            // just changed.
            ScheduleNext();
            return true;
        }catch(Exception ex){
            // An ArgumentException shows its own message. Any other failure gets a generic
            // write-error text, and the retry button becomes visible.
            TaskSaveStatus.Text=ex is ArgumentException?ex.Message:"Ошибка записи. Изменения остаются в редакторе.";
            TaskRetry.Visibility=Visibility.Visible;
            return false;
        }
    }

    /// <summary>
    /// Called before leaving the open task; true means the caller may proceed. On failure the
    /// dialog offers a retry, which returns the second save's result. It also offers a cancel,
    /// which returns false, and a discard, which reloads the stored task over the draft and returns
    /// true.
    /// </summary>
    private bool FlushTask(){
        if(SaveTaskDraft())return true;
        var dialog=new ChoiceDialog(this,"Не удалось сохранить задачу",new[]{"Повторить","Отменить переход","Не сохранять"});
        dialog.ShowDialog();
        if(dialog.Choice==0)return SaveTaskDraft();
        if(dialog.Choice==2){
            // Reloading resets the dirty flags and editor text, so the unsaved draft is dropped.
            if(editingTask!=null)LoadTask(editingTask.Id);
            return true;
        }
        return false;
    }

    private void RetryTaskSave(object s,RoutedEventArgs e)=>SaveTaskDraft();

    private void InsertTaskChecklist(object s,RoutedEventArgs e)=>TaskText.InsertChecklist();

    private void CopyTask(object s,RoutedEventArgs e)=>Run(()=>{
        Clipboard.SetText(TaskText.Text);
        Status.Text="Описание скопировано";
    });

    private void TaskHeaderComplete(object s,RoutedEventArgs e){
        // The open task reaches CompleteTask as the DataContext of a new Border.
        if(editingTask!=null)CompleteTask(new Border{DataContext=editingTask},e);
    }

    private void TaskHeaderMenu(object s,RoutedEventArgs e){
        // The draft is flushed before the menu opens so its actions see saved content; a cancelled
        // flush leaves the menu closed.
        if(editingTask!=null&&FlushTask())OpenTaskMenu(editingTask,TaskMoreButton);
    }

    private void TaskListChanged(object s,SelectionChangedEventArgs e){
        // Ignores changes made while LoadTask fills the combo, an empty selection, and reselecting
        // the task's current list.
        if(taskLoading||editingTask==null||TaskListChoice.SelectedValue is not long listId||listId==editingTask.ListId)return;
        MarkTaskDirty();
        if(SaveTaskDraft()){
            // Lists and navigation are rebuilt only after a successful save, as the task may have
            // left the current view.
            RefreshTasks(false);
            BuildNavigation();
        }
    }

    private void TaskDueMenu(object s,RoutedEventArgs e){
        if(editingTask==null)return;
        var menu=new ContextMenu{PlacementTarget=TaskDueButton};
        AddMenu(menu,"Сегодня",()=>SetTaskDue(Dates.Today));
        AddMenu(menu,"Завтра",()=>SetTaskDue(Dates.Day(DateTime.Today.AddDays(1))));
        AddMenu(menu,"Без даты",()=>SetTaskDue(null));
        AddMenu(menu,"Выбрать дату…",()=>{
            // Due is stored as yyyy-MM-dd text and parsed with the invariant culture; a null Due
            // opens the calendar on today.
            var calendar=new Calendar{SelectedDate=editingTask.Due==null?DateTime.Today:DateTime.ParseExact(editingTask.Due,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture)};
            // StaysOpen=false closes the popup on an outside click without changing the date.
            var popup=new Popup{PlacementTarget=TaskDueButton,Placement=PlacementMode.Bottom,AllowsTransparency=true,StaysOpen=false,Child=calendar};
            // SelectedDate is set in the initializer before this handler is attached, so opening
            // the calendar does not save anything by itself.
            calendar.SelectedDatesChanged+=(_,_)=>{
                if(calendar.SelectedDate is DateTime day){
                    SetTaskDue(Dates.Day(day));
                    popup.IsOpen=false;
                }
            };
            popup.IsOpen=true;
        });
        menu.IsOpen=true;
    }

    private void TaskReminderMenu(object s,RoutedEventArgs e){
        if(editingTask==null)return;
        var dialog=new TaskReminderDialog(this,editingTask.Reminder);
        // Cancelling the dialog leaves the reminder and the dirty state untouched.
        if(dialog.ShowDialog()==true){
            editingTask.Reminder=dialog.Moment;
            // This flag is what lets SaveTaskDraft copy the new reminder into the stored task.
            taskReminderEdited=true;
            UpdateTaskMetadata();
            MarkTaskDirty();
            // Saved at once like the date, but the task lists are not rebuilt.
            SaveTaskDraft();
        }
    }

    /// <summary>
    /// The task pane's own wiring, done once when its template is loaded: the title autosaves like
    /// the text.
    /// </summary>
    private void SetupTaskWorkspace(){
        TaskTitle.TextChanged+=TaskContentChanged;
    }

    /// <summary>
    /// Opens a task in the editor, or clears the editor for 0 or a task that no longer exists. The
    /// loading flag keeps the fields' change handlers from marking the task dirty.
    /// </summary>
    private void LoadTask(long id){
        taskSelectionLoaded=true;
        editingTask=store.Task(id);
        // The flag is cleared in finally, so an exception while filling the fields cannot leave
        // the change handlers muted.
        taskLoading=true;
        try{
            TaskEditorPanel.Visibility=editingTask==null?Visibility.Collapsed:Visibility.Visible;
            TaskPlaceholder.Visibility=editingTask==null?Visibility.Visible:Visibility.Collapsed;
            TaskTitle.Text=editingTask?.Title??"";
            TaskDoneCheck.IsChecked=editingTask?.IsDone==true;
            // The list choices are refetched on every load, so lists added since the last load
            // appear.
            TaskListChoice.ItemsSource=store.Buckets();
            TaskListChoice.SelectedValue=editingTask?.ListId;
            // With nothing open and no editor yet, no editor is made.
            if(editingTask!=null||taskEditor!=null)TaskText.Text=editingTask?.Description??"";
            // Flags left over from the previous task are cleared so its state is not carried into
            // the newly loaded one.
            taskDirty=taskReminderEdited=false;
            TaskSaveStatus.Text="Сохранено";
            TaskRetry.Visibility=Visibility.Collapsed;
            UpdateTaskMetadata();
        }finally{taskLoading=false;}
    }

    /// <summary>
    /// Serves both the title (hooked in SetupTaskWorkspace) and the description, so checklist
    /// progress on the metadata button follows typing.
    /// </summary>
    private void TaskContentChanged(object s,TextChangedEventArgs e){
        if(taskLoading||editingTask==null)return;
        MarkTaskDirty();
        UpdateTaskMetadata();
    }

    /// <summary>
    /// Each edit stops and restarts the timer, so the autosave fires only once typing pauses for
    /// the timer's interval.
    /// </summary>
    private void MarkTaskDirty(){
        if(taskLoading||editingTask==null)return;
        taskDirty=true;
        TaskSaveStatus.Text="Сохранение…";
        taskAutosave.Stop();
        taskAutosave.Start();
    }

    /// <summary>
    /// The date is saved at once; the lists are rebuilt after a successful save because the task
    /// may change group or leave the view, and the today count may change.
    /// </summary>
    private void SetTaskDue(string? due){
        if(editingTask==null)return;
        editingTask.Due=due;
        UpdateTaskMetadata();
        MarkTaskDirty();
        if(SaveTaskDraft()){
            RefreshTasks(false);
            BuildNavigation();
        }
    }

    /// <summary>
    /// Shows the open task's date, reminder and checklist progress on the metadata buttons.
    /// </summary>
    private void UpdateTaskMetadata(){
        if(editingTask==null)return;
        // A due equal to Dates.Today reads as today; any other date is parsed from yyyy-MM-dd and
        // shown as day and month name in the current culture.
        TaskDueLabel.Text=editingTask.Due==null?"Без даты":editingTask.Due==Dates.Today?"Сегодня"
            :DateTime.ParseExact(editingTask.Due,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture).ToString("d MMMM");
        // Reminder holds Unix seconds and is shown in local time.
        TaskReminderLabel.Text=editingTask.Reminder is long at?DateTimeOffset.FromUnixTimeSeconds(at).LocalDateTime.ToString("d MMMM, HH:mm"):"Напомнить";
        // For a description with 3 of 5 items ticked, Total is 5, so the button shows
        // progress.Label instead of the plain checklist caption.
        var progress=ChecklistProgress.Count(TaskText.Text);
        TaskChecklistLabel.Text=progress.Total>0?progress.Label:"Чек-лист";
    }

    /// <summary>
    /// After a save, the open task's row shows the saved title, date, reminder and checklist
    /// progress without reloading the list. The rows are redrawn under refreshingTasks, so the
    /// redraw does not count as the user picking a row.
    /// </summary>
    private void UpdateLiveTaskRow(){
        // Nothing happens when the task pane is not built (taskView is null) or the open task is
        // not among the listed rows.
        if(editingTask==null||taskView==null||TaskRows.Items.OfType<TaskItem>().FirstOrDefault(t=>t.Id==editingTask.Id) is not TaskItem row)return;
        // Progress is counted from the saved description rather than the editor, so the row
        // matches what the store holds.
        var progress=ChecklistProgress.Count(editingTask.Description);
        row.Title=editingTask.Title;
        row.Due=editingTask.Due;
        row.Reminder=editingTask.Reminder;
        row.ChecklistDone=progress.Done;
        row.ChecklistTotal=progress.Total;
        refreshingTasks=true;
        // refreshingTasks is cleared in finally so a failing refresh cannot leave row selection
        // suppressed.
        try{TaskRows.Items.Refresh();}finally{refreshingTasks=false;}
    }

    /// <summary>
    /// Works on the live window and the real store and creates two tasks along the way. It returns
    /// the number of passed checks; because the first failure throws, any return means every check
    /// passed. Its screenshot, backup and check list are written into output.
    /// </summary>
    private int RunTaskWorkspaceDiagnostics(string output){
        const string sample="Подготовить обновление приложения.\r\n\r\n- [x] Проверить интерфейс\r\n- [x] Проверить сохранение\r\n- [ ] Собрать установщик\r\n\r\nПосле сборки проверить ещё раз:\r\n- [x] Резервные копии\r\n- [ ] Установку обновления";
        const string linkSample="Сайт https://example.com/path?q=a_b&x=2.\r\n- [ ] Проверить www.example.org/docs";
        var checks=new List<string>();
        // Records a passed check; the first failure throws with its name.
        void Check(bool passed,string name){
            if(!passed)throw new InvalidOperationException("Task workspace check failed: "+name);
            checks.Add(name);
        }
        SwitchSection(false);
        SelectView("all",1);
        var first=new TaskItem{Title="Подготовить обновление",Description=sample,ListId=1,Due=Dates.Today};
        first.Id=store.SaveTask(first);
        var second=new TaskItem{Title="Отдельная задача",Description="Другой текст",ListId=1};
        second.Id=store.SaveTask(second);
        RefreshTasks(false);
        LoadTask(first.Id);
        RefreshTasks(false);
        Settle();
        Check(TaskText.Text==sample,"mixed paragraphs and two checklists round trip");
        // 3 of the 5 boxes across both checklists are ticked, and 3/5 gives the 60 percent
        // expected below.
        Check(ChecklistProgress.Count(TaskText.Text)==new ChecklistProgress(3,5),"all checklists contribute to 60 percent");
        Check(store.Tasks("all",1,"",false,null).First(t=>t.Id==first.Id).ChecklistPercent==60,"list reads persisted aggregate progress");
        var boxes=TaskText.Document.Blocks.OfType<Paragraph>().SelectMany(p=>p.Inlines.OfType<InlineUIContainer>()).Select(i=>(CheckBox)i.Child).ToArray();
        Check(boxes.Length==5,"five native inline checkboxes");
        Check(TaskText.IsDocumentEnabled&&boxes.All(b=>b.IsEnabled),"inline controls are enabled for actual pointer interaction");
        boxes[2].IsChecked=true;
        // Setting IsChecked does not raise Click, so the event is raised by hand to go through the
        // same handling as a user click.
        boxes[2].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        // One more tick makes 4 done; taskDirty being false shows the click was saved rather than
        // left as a draft.
        Check(store.Task(first.Id).ChecklistDone==4&&!taskDirty,"checkbox click saved immediately");
        Check(!store.Task(first.Id).IsDone,"checklist does not complete parent task");

        TaskText.Text=linkSample;
        Check(TaskText.Links.Count==2&&TaskText.Text==linkSample&&ChecklistProgress.Count(TaskText.Text).Total==1,"URL recognition preserves plain text and checklist markers");
        Uri? opened=null;
        var openLink=TaskText.OpenLink;
        // OpenLink is swapped for a recorder so a Ctrl-click records the URI instead of launching
        // it; the original is put back in finally.
        TaskText.OpenLink=uri=>opened=uri;
        try{
            var link=TaskText.Links[0];
            Check(!TaskText.TryOpenLink(link.Start,ModifierKeys.None)&&opened==null,"ordinary click keeps task editing without navigating");
            // The expected URI keeps the query string and drops the sentence's trailing period.
            Check(TaskText.TryOpenLink(link.Start,ModifierKeys.Control)&&opened!.AbsoluteUri=="https://example.com/path?q=a_b&x=2","Ctrl click opens full task URL with query and no trailing period");
            TaskText.CaretPosition=TaskText.Document.ContentEnd;
            TaskText.Selection.Text=" https://live.example.net";
            Check(TaskText.Links.Count==3,"typing a new URL refreshes clickable task links");
        }finally{
            TaskText.OpenLink=openLink;
        }

        // Each of 12 rounds edits the first task and selects the second row. The selection must
        // flush the first task's draft and load the second task's own text.
        for(var i=0;i<12;i++){
            LoadTask(first.Id);
            TaskTitle.Text="Правка "+i;
            TaskText.Text="Текст "+i+"\r\n- [ ] Пункт";
            TaskRows.SelectedItem=TaskRows.Items.OfType<TaskItem>().First(t=>t.Id==second.Id);
            Check(editingTask?.Id==second.Id&&store.Task(first.Id).Description.StartsWith("Текст "+i),"switch flushes draft "+i);
            Check(TaskText.Text=="Другой текст","second editor isolated "+i);
            TaskRows.SelectedItem=TaskRows.Items.OfType<TaskItem>().First(t=>t.Id==first.Id);
        }

        TaskText.Text="Обычный текст";
        TaskText.CaretPosition=TaskText.Document.ContentEnd;
        TaskText.InsertChecklist();
        TaskText.Selection.Text="Проверить";
        Check(TaskText.Text.Contains("- [ ] Проверить"),"insert button adds checkbox at caret");
        // The first Enter after a filled item starts a new item. A second Enter on that empty item
        // leaves the checklist and removes it, so Total stays 1.
        Check(TaskText.ChecklistEnter(),"Enter continues checklist");
        Check(TaskText.ChecklistEnter(),"Enter on empty item exits checklist");
        Check(ChecklistProgress.Count(TaskText.Text).Total==1,"empty item removed without losing completed paragraph");
        Check(SaveTaskDraft(),"native edits saved");

        TaskText.Text="Несохранённый текст\r\n- [ ] Не потерять";
        // Pooling=False opens a separate real connection, and its BEGIN EXCLUSIVE locks the
        // database file so the store's save fails.
        using(var connection=new SqliteConnection("Data Source="+store.DatabasePath+";Pooling=False")){
            connection.Open();
            using(var command=connection.CreateCommand()){
                command.CommandText="BEGIN EXCLUSIVE";
                command.ExecuteNonQuery();
                // Queued on the dispatcher so it runs inside the modal loop and closes the
                // ChoiceDialog that FlushTask shows. The check below expects that close to leave
                // the switch cancelled.
                Dispatcher.BeginInvoke(new Action(()=>{
                    foreach(var dialog in Application.Current.Windows.OfType<ChoiceDialog>().ToArray())dialog.Close();
                }));
                TaskRows.SelectedItem=TaskRows.Items.OfType<TaskItem>().First(t=>t.Id==second.Id);
                Check(editingTask?.Id==first.Id&&taskDirty&&TaskText.Text.StartsWith("Несохранённый текст"),"locked database cancels switch and retains draft");
                // Rolling back releases the lock before the retry save.
                command.CommandText="ROLLBACK";
                command.ExecuteNonQuery();
            }
        }
        Check(SaveTaskDraft()&&store.Task(first.Id).Description.StartsWith("Несохранённый текст"),"retry commits retained draft");
        Check(store.Task(second.Id).Description=="Другой текст","failed write never modifies destination task");

        // The first task's title and sample text are put back, so the layout checks and screenshot
        // show the original content.
        var restoredFirst=store.Task(first.Id);
        restoredFirst.Title=first.Title;
        restoredFirst.Description=sample;
        store.SaveTask(restoredFirst);
        LoadTask(first.Id);
        RefreshTasks(false);

        // At each width the checks require equal header heights, aligned list and editor bodies,
        // the checklist button inside the metadata row and the search box right of the notes tab,
        // each within one pixel.
        foreach(var width in new[]{720,900,950,1100,1280}){
            Width=width;
            Settle();
            Check(Math.Abs(TaskListHeader.ActualHeight-TaskEditorHeader.ActualHeight)<1,"equal header heights "+width);
            Check(Math.Abs(TaskRows.TranslatePoint(default,this).Y-TaskBodyFrame.TranslatePoint(default,this).Y)<1,"aligned list and editor "+width);
            Check(TaskChecklistButton.TranslatePoint(new Point(TaskChecklistButton.ActualWidth,0),TaskMetadata).X<=TaskMetadata.ActualWidth+1,"checklist button within metadata row "+width);
            Check(HeaderTaskSearch.TranslatePoint(default,this).X>=NotesTab.TranslatePoint(new Point(NotesTab.ActualWidth,0),this).X,"search outside tabs "+width);
        }

        Width=1100;
        Height=740;
        Settle();
        // The window is rendered at its actual size at 96 DPI and encoded as PNG.
        var bitmap=new RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32);
        bitmap.Render(this);
        var encoder=new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using(var file=File.Create(Path.Combine(output,"tasks-workspace-final.png")))encoder.Save(file);

        var backup=Path.Combine(output,"task-checklist-backup.sqlite");
        store.Backup(backup);
        // The backup is restored into a separate Store under output, checking that 60 percent
        // progress survives the round trip.
        using(var restored=new Store(Path.Combine(output,"task-checklist-restore"))){
            restored.Restore(backup);
            Check(restored.Task(first.Id).ChecklistPercent==60,"backup restores checklist source and progress");
        }
        // Only names of passed checks are recorded, in the order they ran.
        File.WriteAllText(Path.Combine(output,"task-workspace-checks.json"),JsonSerializer.Serialize(checks));
        return checks.Count;
    }
}
