/*
 * Edits one stored task, loaded by id: title, list, due date, an optional reminder and a
 * description. Save checks the reminder and list before writing the task and closing with success.
 * A text snapshot taken once the form is filled lets closing detect edits; unsaved changes prompt
 * to save, discard or stay.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace GallaLin;

internal sealed class TaskDialog : FormDialog
{
    private readonly TaskItem task;
    private readonly TextBox title;
    private readonly TextBox description;
    private readonly TextBox time;
    private readonly ComboBox list;
    private readonly DatePicker due;
    private readonly DatePicker reminderDate;
    private readonly CheckBox reminder;
    private readonly Store store;
    /// <summary>
    /// Set by a successful Save so the close it triggers skips the unsaved-changes prompt.
    /// </summary>
    private bool committed;
    private readonly string initial;

    public TaskDialog(MainWindow owner, Store store, long taskId) : base(owner, "Задача", 480)
    {
        this.store = store;
        task = store.Task(taskId) ?? throw new ArgumentException("Задача не найдена.");
        title = Field("Название", new TextBox { MaxLength = 300, Text = task.Title });
        list = Field("Список", new ComboBox { ItemsSource = store.Buckets(), DisplayMemberPath = "Name", SelectedValuePath = "Id", SelectedValue = task.ListId });
        // Due is read as an invariant yyyy-MM-dd string; another format throws FormatException
        // here.
        due = Field("Срок", new DatePicker { SelectedDate = task.Due is null ? null : DateTime.ParseExact(task.Due, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) });
        // With no reminder the form offers one hour from now, as the reminder dialog does.
        var local = task.Reminder is long moment ? DateTimeOffset.FromUnixTimeSeconds(moment).LocalDateTime : DateTime.Now.AddHours(1);
        reminder = Field("Напоминание", new CheckBox { Content = "Напомнить о задаче", IsChecked = task.Reminder.HasValue });
        reminderDate = Field("Дата напоминания", new DatePicker { SelectedDate = local.Date });
        time = Field("Время · ЧЧ:ММ", new TextBox { Text = local.ToString("HH:mm"), MaxLength = 5 });
        description = Field("Описание", new TextBox { Text = task.Description, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 100 });
        Action("Отмена", Close);
        Action("Сохранить", Save, primary: true);
        Finish();
        // Taken after every field is filled, so an untouched form matches it exactly.
        initial = Snapshot();
        Closing += AskSave;
        EscapeClose();
    }
    private string Snapshot()
    {
        const string separator = "\u0001";
        // Null selections join as empty strings; the control-character separator keeps field
        // boundaries from blending.
        return string.Join(separator, [title.Text, list.SelectedValue, due.SelectedDate, reminder.IsChecked, reminderDate.SelectedDate, time.Text, description.Text]);
    }

    private void Save()
    {
        long? moment = null;
        if (reminder.IsChecked == true)
        {
            // A picked date and an HH:MM time are needed only when the reminder is checked; e.g.
            // 07:30 adds 7 h 30 min to the date.
            if (reminderDate.SelectedDate is not DateTime date ||
                !TimeSpan.TryParseExact(time.Text.Trim(), "hh\\:mm", System.Globalization.CultureInfo.InvariantCulture, out var schedule))
                throw new ArgumentException("Укажите дату и время напоминания в формате ЧЧ:ММ.");
            // Unspecified kind makes the local zone read it as wall-clock time.
            var scheduled = DateTime.SpecifyKind(date.Date + schedule, DateTimeKind.Unspecified);
            // Times skipped or repeated by a clock change are refused, so the offset below is
            // unique.
            if (TimeZoneInfo.Local.IsInvalidTime(scheduled))
                throw new ArgumentException("Это время отсутствует при переводе часов. Выберите другое.");
            if (TimeZoneInfo.Local.IsAmbiguousTime(scheduled))
                throw new ArgumentException("Это время встречается дважды при переводе часов. Выберите другое время.");
            // E.g. 09:00 local in a +03:00 zone becomes 06:00 UTC, stored as Unix seconds.
            moment = new DateTimeOffset(scheduled, TimeZoneInfo.Local.GetUtcOffset(scheduled)).ToUnixTimeSeconds();
        }
        long listId = list.SelectedValue is long value ? value : throw new ArgumentException("Выберите список.");
        store.SaveTask(new() { Id = task.Id, Title = title.Text, ListId = listId, Due = due.SelectedDate is DateTime day ? Dates.Day(day) : null, Description = description.Text, Reminder = moment });
        // Must precede DialogResult, whose close raises Closing and reaches AskSave.
        committed = true;
        DialogResult = true;
    }

    private void AskSave(object? sender, CancelEventArgs e)
    {
        if (committed || Snapshot() == initial) return;
        var choice = new ChoiceDialog(this, "Сохранить изменения?", "Сохранить", "Не сохранять", "Отмена");
        choice.ShowDialog();
        if (choice.Choice == 0)
        {
            // The close is cancelled and Save runs after this handler returns; if it throws, the
            // message shows and the dialog stays open, otherwise its own DialogResult closes it.
            e.Cancel = true;
            Dispatcher.BeginInvoke(() =>
            {
                try { Save(); }
                catch (Exception error) { Error.Text = error.Message; }
            });
            return;
        }
        // Discard lets the close proceed; Cancel, or closing the prompt (Choice -1), keeps the
        // dialog open.
        if (choice.Choice != 1) e.Cancel = true;
    }
}
