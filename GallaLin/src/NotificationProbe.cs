/*
 * Self-test of reminder toasts. It creates a scratch store under the output folder and saves a
 * task whose reminder falls due shortly. It then starts the background context hidden and polls
 * the Windows toast history on a WinForms message loop. Findings go into a report that is always
 * written as notifications.json.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Forms;
namespace GallaLin
{
static class NotificationProbe
{
    internal static int Run(string output)
    {
        Directory.CreateDirectory(output);
        // The tag stays empty until the task is saved, so the finally block skips history cleanup
        // if setup fails earlier.
        var report = new Dictionary<string, object?>(); var tag = "";
        try {
            // The timer polls every 250 ms. It stops once the toast is seen and 7 s have passed,
            // letting delivery state settle, or at 15 s regardless.
            System.Windows.Forms.Application.SetHighDpiMode(HighDpiMode.PerMonitorV2); System.Windows.Forms.Application.EnableVisualStyles(); using var store = new Store(Path.Combine(output, "data")); var id = store.SaveTask(new() { Title = "Проверка уведомлений «Под рукой»", ListId = 1, Reminder = Dates.Now + 4 }); tag = id.ToString(); using var context = new BackgroundContext(store, ["--hidden"]); report["windows_setting"] = ToastNotificationManagerCompat.CreateToastNotifier().Setting.ToString(); var clock = Stopwatch.StartNew(); var found = false; using var timer = new System.Windows.Forms.Timer { Interval = 250 }; timer.Tick += (_, _) => { try { var notifications = ToastNotificationManagerCompat.History.GetHistory().Where(n => n.Group == ReminderNotifications.Group && n.Tag == tag).ToList(); if (notifications.Count > 0 && !found) { found = true; report["in_windows_history"] = true; report["elapsed_ms"] = clock.Elapsed.TotalMilliseconds; report["history_count"] = notifications.Count; report["has_open_done_snooze"] = new[] { "open", "done", "snooze" }.All(action => notifications[0].Content.GetXml().Contains("action=" + action)); } if (found && clock.Elapsed.TotalSeconds > 7 || clock.Elapsed.TotalSeconds > 15) { timer.Stop(); var saved = store.Task(id); report["delivered_once"] = saved.Delivered is not null && saved.Reminder is null && store.TakeDue().Count == 0; report["send_status"] = store.Setting("notifications.last-status", ""); report["success"] = found && saved.Delivered is not null; System.Windows.Forms.Application.ExitThread(); } } catch (Exception e) { report["error"] = e.ToString(); System.Windows.Forms.Application.ExitThread(); } };
            // Run blocks until a tick calls ExitThread.
            timer.Start(); System.Windows.Forms.Application.Run(context);
        } catch (Exception e) { report["error"] = e.ToString(); } finally { try { if (tag.Length > 0) ToastNotificationManagerCompat.History.Remove(tag, ReminderNotifications.Group); } catch { } File.WriteAllText(Path.Combine(output, "notifications.json"), JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true })); }
        // Process exit code: 0 only when success was recorded as true, otherwise 1, including
        // after errors.
        return report.TryGetValue("success", out var success) && success is true ? 0 : 1;
    }
}
}
