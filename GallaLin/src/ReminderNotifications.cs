/*
 * Shows Windows toasts for due reminders and reports the outcome through the status callback. When
 * notifications are not enabled for the app, only a "blocked:" status is reported. More than three
 * items collapse into one summary toast, so four due items give a single toast counting 4. Three
 * or fewer give one toast each, with Done and snooze buttons handled by background activation.
 */
using Microsoft.Toolkit.Uwp.Notifications;

namespace GallaLin;
using System.Collections.Generic;
using global::Windows.UI.Notifications;

internal static class ReminderNotifications
{
    internal static string Group => Ipc.TestScope.Length == 0 ? "reminders" : Ipc.TestScope;

    internal static void Send(IReadOnlyList<TaskItem> due, Action<string> status)
    {
        NotificationSetting setting = ToastNotificationManagerCompat.CreateToastNotifier().Setting;
        if (setting != NotificationSetting.Enabled)
        {
            status("blocked:" + setting);
            return;
        }
        if (due.Count > 3)
        {
            new ToastContentBuilder()
                .AddArgument("action", "missed")
                .AddText("Под рукой").AddText("Пропущено напоминаний: " + due.Count)
                .Show(toast => Configure(toast, "summary", status));
        }
        else foreach (TaskItem item in due)
        {
            new ToastContentBuilder()
                .AddArgument("action", "open").AddArgument("id", item.Id.ToString())
                .AddText("Под рукой").AddText(item.Title).AddText(item.ListName)
                .AddButton(new ToastButton().SetContent("Готово").AddArgument("action", "done").AddArgument("id", item.Id.ToString()).SetBackgroundActivation())
                .AddButton(new ToastButton().SetContent("Через 15 минут").AddArgument("action", "snooze").AddArgument("id", item.Id.ToString()).SetBackgroundActivation())
                .Show(toast => Configure(toast, item.Id.ToString(), status));
        }
        // "sent" is reported once the toasts are handed over, even for an empty list; a Failed
        // event may still report later.
        status("sent");
    }
    /// <summary>
    /// A toast with the same tag and group replaces an earlier one, so a repeated item id or a new
    /// summary does not stack; each toast expires after a day.
    /// </summary>
    private static void Configure(ToastNotification toast, string tag, Action<string> status)
    {
        toast.Tag = tag;
        toast.Group = Group;
        toast.ExpirationTime = DateTimeOffset.Now.AddDays(1);
        toast.Failed += (_, error) => status("failed:" + error.ErrorCode.HResult.ToString("X8"));
    }
}
