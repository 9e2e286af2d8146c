/*
 * Lets the user switch a task reminder on or off and pick its local date and time. The choice is
 * exposed as Unix seconds in Moment, or null when the reminder is off.
 */
using System.Windows.Controls;

namespace GallaLin;

internal sealed class TaskReminderDialog : FormDialog
{
    public long? Moment { get; private set; }

    public TaskReminderDialog(MainWindow owner, long? moment) : base(owner, "Напоминание", 390)
    {
        // A stored moment is shown in local time. With no stored moment, the fields default to one
        // hour from now.
        var local = moment.HasValue ? DateTimeOffset.FromUnixTimeSeconds(moment.Value).LocalDateTime : DateTime.Now.AddHours(1);
        var enabled = Field("Включить напоминание", new CheckBox { IsChecked = moment.HasValue, Content = "Напомнить о задаче" });
        var date = Field("Дата", new DatePicker { SelectedDate = local.Date });
        var time = Field("Время · ЧЧ:ММ", new TextBox { Text = local.ToString("HH:mm"), MaxLength = 5 });
        Action("Отмена", Close);
        Action("Сохранить", () =>
        {
            // Resetting Moment first means an unchecked box saves as "no reminder" rather than
            // keeping an earlier value.
            Moment = null;
            if (enabled.IsChecked == true)
            {
                if (date.SelectedDate is not { } selectedDate ||
                    !TimeSpan.TryParseExact(time.Text.Trim(), @"hh\:mm", System.Globalization.CultureInfo.InvariantCulture, out var clock))
                    throw new ArgumentException("Укажите дату и время ЧЧ:ММ.");
                var unspecified = DateTime.SpecifyKind(selectedDate.Date + clock, DateTimeKind.Unspecified);
                // A wall-clock time that is skipped or repeated by a daylight-saving change has no
                // single UTC offset. It is rejected here, before GetUtcOffset would silently pick
                // one.
                if (TimeZoneInfo.Local.IsInvalidTime(unspecified) || TimeZoneInfo.Local.IsAmbiguousTime(unspecified))
                    throw new ArgumentException("Выберите однозначное местное время.");
                Moment = new DateTimeOffset(unspecified, TimeZoneInfo.Local.GetUtcOffset(unspecified)).ToUnixTimeSeconds();
                // The past-time check runs after Moment is assigned, so an exception here leaves
                // that past value in Moment.
                if (Moment <= Dates.Now) throw new ArgumentException("Выберите время в будущем.");
            }
            DialogResult = true;
        }, primary: true);
        Finish(); EscapeClose();
    }
}
