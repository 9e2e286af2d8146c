/*
 * Switches the main window into its utilities section, applies the native window frame, and runs a
 * self-check of the utilities tab. RunVisualAudit creates an Application and a Store under the
 * output folder and reveals a window. On the window's first ContentRendered it runs
 * CaptureUtilitiesPreview, retrying once, and then shuts the app down with 0 for success or 1 for
 * failure. The capture checks timestamp conversion, section switching, tab layout at several
 * widths and hide/reopen persistence, and takes a screenshot. ShowUtilities and ApplyUtilities
 * share the utilitiesMode and passwordsMode flags with the other sections.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace GallaLin;

public partial class MainWindow : Window
{
    private async Task CaptureUtilitiesPreview(string output)
    {
        // Names of passed checks collect here. The first failing check throws
        // InvalidOperationException carrying its name, which skips every later check.
        var checks = new List<string>();
        void Check(bool passed, string name)
        {
            if (!passed) throw new InvalidOperationException(name);
            checks.Add(name);
        }
        // As these cases use it, the second argument 1 reads the text as seconds, 2 as
        // milliseconds and 0 detects the unit; the last out flag is expected true whenever the
        // value is read as milliseconds.
        Check(UtilitiesPane.TryConvert("0", 1, out var epoch, out _) && epoch == DateTimeOffset.UnixEpoch, "epoch in UTC");
        Check(UtilitiesPane.TryConvert("-1", 1, out var prior, out _) && prior == DateTimeOffset.UnixEpoch.AddSeconds(-1), "negative timestamp");
        // In auto mode, 1700000000123 must be read as milliseconds and keep its .123 fraction in
        // the invariant round-trip "O" text.
        Check(UtilitiesPane.TryConvert("1700000000123", 0, out var milliseconds, out var ambiguous) && ambiguous && milliseconds.ToString("O", System.Globalization.CultureInfo.InvariantCulture) == "2023-11-14T22:13:20.1230000+00:00", "auto milliseconds preserve precision");
        Check(UtilitiesPane.TryConvert("1700000000", 0, out var secondsResult, out ambiguous) && !ambiguous && secondsResult == DateTimeOffset.FromUnixTimeSeconds(1700000000), "auto seconds");
        // With milliseconds forced, "1000" gives the epoch plus one second instead of being
        // detected as seconds.
        Check(UtilitiesPane.TryConvert("1000", 2, out var forcedMilliseconds, out ambiguous) && ambiguous && forcedMilliseconds == epoch.AddSeconds(1), "explicit units override detection");
        // The largest and smallest accepted second counts must both parse; the value one above the
        // upper bound is among the rejected inputs below.
        Check(UtilitiesPane.TryConvert("253402300799", 1, out _, out _) && UtilitiesPane.TryConvert("-62135596800", 1, out _, out _), "supported date boundaries");
        // Rejected cases are empty text, non-digits, a fraction, one past long.MaxValue, and
        // seconds beyond the upper bound.
        foreach (var invalid in new[] { "", "hello", "1.5", "9223372036854775808", "253402300800" })
            Check(!UtilitiesPane.TryConvert(invalid, 1, out _, out _), "invalid input rejected: " + invalid);
        // TryWallTime goes the other way, turning a date plus clock text in a zone into an
        // instant; the integer argument picks which occurrence of a repeated local time is used.
        Check(UtilitiesPane.TryWallTime(new DateTime(1970, 1, 1), "00:00:00", TimeZoneInfo.Utc, 0, out var reverseUtc, out _, out _) && reverseUtc.ToUnixTimeSeconds() == 0, "reverse UTC epoch");
        var offsetZone = TimeZoneInfo.CreateCustomTimeZone("Test +03", TimeSpan.FromHours(3), "Test +03", "Test +03");
        // In a fixed +3 hours zone, 03:00:00.123 local on the epoch day is 123 ms after the Unix
        // epoch, so fractional seconds in the clock text are honoured.
        Check(UtilitiesPane.TryWallTime(new DateTime(1970, 1, 1), "03:00:00.123", offsetZone, 0, out var reverseZone, out _, out _) && reverseZone.ToUnixTimeMilliseconds() == 123, "reverse timezone and milliseconds");
        Check(!UtilitiesPane.TryWallTime(new DateTime(2026, 1, 1), "25:00:00", offsetZone, 0, out _, out _, out _), "invalid wall clock rejected");
        Check(!UtilitiesPane.TryWallTime(null, "10:30", offsetZone, 0, out _, out _, out _), "missing date rejected");
        // A one-hour daylight rule gives the custom zone a local hour that is skipped in spring
        // and one that repeats in autumn.
        var skippedDaylight = TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(new DateTime(2026, 1, 1), new DateTime(2026, 12, 31), TimeSpan.FromHours(1), TimeZoneInfo.TransitionTime.CreateFixedDateRule(new DateTime(1, 1, 1, 2, 0, 0), 3, 8), TimeZoneInfo.TransitionTime.CreateFixedDateRule(new DateTime(1, 1, 1, 2, 0, 0), 11, 1));
        var spring = TimeZoneInfo.CreateCustomTimeZone("DST test", TimeSpan.FromHours(-5), "DST test", "Standard", "Summer", new[] { skippedDaylight });
        Check(!UtilitiesPane.TryWallTime(new DateTime(2026, 3, 8), "02:30:00", spring, 0, out _, out _, out _), "skipped DST time rejected");
        // 01:30 on the fall-back day occurs twice: occurrence 0 must set repeatedTime, and
        // occurrence 1 must land exactly 3600 seconds later.
        Check(UtilitiesPane.TryWallTime(new DateTime(2026, 11, 1), "01:30:00", spring, 0, out var firstOccurrence, out var repeatedTime, out _) && repeatedTime && UtilitiesPane.TryWallTime(new DateTime(2026, 11, 1), "01:30:00", spring, 1, out var secondOccurrence, out _, out _) && secondOccurrence.ToUnixTimeSeconds() - firstOccurrence.ToUnixTimeSeconds() == 3600, "both DST occurrences are explicit");
        // Starts from notes with an unsaved title and text, so the check after ShowUtilities can
        // confirm the editor was written to the store before the switch.
        SwitchSection(true);
        NewNote();
        NoteTitle.Text = "Тест перехода в утилиты";
        NoteText.Text = "Несохранённый текст перед переключением";
        var noteId = note!.Id;
        ShowUtilities(this, new());
        Check(store.GetNote(noteId)?.Text == "Несохранённый текст перед переключением", "note edits flush before opening utilities");
        utilitiesPane!.SeedPreview();
        UpdateLayout();
        // AuditReverseInputs returns further passed-check names, which are appended as they are.
        checks.AddRange(utilitiesPane.AuditReverseInputs());
        Check(utilitiesMode && !passwordsMode && UtilitiesTab.Tag as string == "active" && HeaderSearch.Visibility == Visibility.Collapsed, "fourth tab is isolated from notes and vault");
        // Each width is laid out at once and again at ApplicationIdle priority, so deferred layout
        // has finished before tab edges are measured.
        foreach (var width in new[] { 720, 900, 1100, 1440 })
        {
            Width = width;
            UpdateLayout();
            await Dispatcher.InvokeAsync(UpdateLayout, DispatcherPriority.ApplicationIdle);
            var tabs = new[] { TasksTab, NotesTab, PasswordsTab, UtilitiesTab };
            Check(tabs.Count(tab => tab.Tag as string == "active") == 1, "single active tab at " + width);
            // Compares each tab's right edge with the next tab's left edge in window coordinates;
            // equal values count as touching, not overlapping.
            for (var index = 1; index < tabs.Length; index++)
            {
                var previousEnd = tabs[index - 1].TranslatePoint(new Point(tabs[index - 1].ActualWidth, 0), this).X;
                var next = tabs[index].TranslatePoint(new Point(), this).X;
                Check(previousEnd <= next, "tabs do not overlap at " + width + "/" + index);
            }
            var lastEnd = tabs[^1].TranslatePoint(new Point(tabs[^1].ActualWidth, 0), this).X;
            var windowControl = PinButton.TranslatePoint(new Point(), this).X;
            Check(lastEnd < windowControl, "utility tab fits before window controls at " + width);
        }
        Width = 1200; UpdateLayout();
        // Activating the window and toggling Topmost brings it above other windows, so the screen
        // copy shows this window; the delay gives it time to render.
        Activate();
        Topmost = false; Topmost = true;
        Keyboard.ClearFocus();
        await Task.Delay(600);
        var dpi = VisualTreeHelper.GetDpi(this);
        var origin = PointToScreen(new Point());
        // The bitmap is sized in physical pixels: device-independent size times DPI scale, so a
        // 1200-unit width at scale 1.5 gives 1800 pixels.
        using (var image = new System.Drawing.Bitmap((int)(ActualWidth * dpi.DpiScaleX), (int)(ActualHeight * dpi.DpiScaleY)))
        using (var graphics = System.Drawing.Graphics.FromImage(image))
        {
            graphics.CopyFromScreen((int)origin.X, (int)origin.Y, 0, 0, image.Size);
            image.Save(Path.Combine(output, "utilities-unix-wpf.png"), System.Drawing.Imaging.ImageFormat.Png);
        }
        SwitchSection(true);
        Check(!utilitiesMode && UtilitiesHost.Visibility == Visibility.Collapsed && NotePane.Visibility == Visibility.Visible, "return to notes restores editor");
        ShowPasswords(this, new());
        Check(!utilitiesMode && passwordsMode && UtilitiesHost.Visibility == Visibility.Collapsed, "passwords hide utilities");
        ShowUtilities(this, new());
        HideSafely();
        // Visibility can lag HideSafely, so this polls up to 100 × 20 ms = 2 s before checking the
        // saved section.
        for (var wait = 0; wait < 100 && IsVisible; wait++) await Task.Delay(20);
        Check(!IsVisible && store.Setting("ui.hiddenSection", "") == "utilities", "hide persists utilities tab");
        // A second window over the same store must open in utilities from the "ui.hiddenSection"
        // setting; it is closed in finally with exiting set, whether or not the check throws.
        var fresh = new MainWindow(store, null, null, true);
        try
        {
            fresh.Reveal();
            Check(fresh.utilitiesMode && fresh.UtilitiesHost.Visibility == Visibility.Visible, "new window restores utilities from saved section");
        }
        finally
        {
            fresh.exiting = true;
            fresh.Close();
        }
        Reveal();
        Check(utilitiesMode && UtilitiesHost.Visibility == Visibility.Visible, "warm reopen restores utilities");
        // This line runs only when every check passed, so success is written as true here.
        File.WriteAllText(Path.Combine(output, "utilities-results.json"), System.Text.Json.JsonSerializer.Serialize(new { success = true, checks }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }

    private void ShowUtilities(object sender, RoutedEventArgs e)
    {
        EnsureUi();
        // Both flushes must succeed; if either returns false, the switch is abandoned and the
        // current section stays shown.
        if (!FlushNote() || !FlushTask()) return;
        // The pane is created once and reused on later switches, so its state survives tab
        // changes.
        utilitiesPane ??= CreateUtilities();
        UtilitiesHost.Content = utilitiesPane;
        passwordsMode = false;
        passwordPane?.HideSecret();
        utilitiesMode = true;
        ApplyUtilities();
    }
    private UtilitiesPane CreateUtilities()
    {
        var pane = new UtilitiesPane();
        pane.SettingsRequested += (_, _) => Run(OpenSettings);
        // The status line follows utility changes only while this section is active.
        pane.UtilityChanged += (_, _) => { if (utilitiesMode) Status.Text = "Утилиты · " + pane.CurrentUtilityName; };
        return pane;
    }
    private void ApplyUtilities()
    {
        // Hides every other section and clears the other tab tags, so exactly one tab holds
        // "active", which the width loop checks.
        TaskPaneHost.Visibility = NotePane.Visibility = SidebarBorder.Visibility = PasswordHost.Visibility = Visibility.Collapsed;
        UtilitiesHost.Visibility = Visibility.Visible;
        TasksTab.Tag = NotesTab.Tag = PasswordsTab.Tag = "";
        UtilitiesTab.Tag = "active";
        // utilitiesPane may still be null here, and then only the prefix is shown.
        Status.Text = "Утилиты · " + utilitiesPane?.CurrentUtilityName;
        AdaptLayout();
    }
    /// <summary>
    /// A depth-first, pre-order walk that yields every descendant of type T; root itself is never
    /// yielded.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(System.Windows.DependencyObject root) where T : System.Windows.DependencyObject
    { for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++) { var child = VisualTreeHelper.GetChild(root, index); if (child is T typed) yield return typed; foreach (var nested in Descendants<T>(child)) yield return nested; } }
    internal static int RunVisualAudit(string output)
    {
        Directory.CreateDirectory(output);
        // OnExplicitShutdown keeps the Application running until the handler calls Shutdown, so
        // closing the temporary second window does not end the run.
        var appAudit = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var audit = new Store(Path.Combine(output, "data"));
        try
        {
            var window = new MainWindow(audit, null, null, true);
            // Stays 1 unless one capture attempt completes.
            var result = 1;
            var started = false;
            window.ContentRendered += async (_, _) =>
            {
                // ContentRendered can fire more than once, and the started flag lets the capture
                // run only on the first.
                if (started) return;
                started = true;
                try { await window.CaptureUtilitiesPreview(output); result = 0; }
                catch
                {
                    // One retry after 250 ms; only a second failure is written to
                    // utilities-results.json, with success false.
                    try { await Task.Delay(250); await window.CaptureUtilitiesPreview(output); result = 0; }
                    catch (Exception failure)
                    {
                        File.WriteAllText(Path.Combine(output, "utilities-results.json"), System.Text.Json.JsonSerializer.Serialize(new { success = false, error = failure.ToString() }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                    }
                }
                finally { appAudit.Shutdown(result); }
            };
            window.Reveal();
            // Run dispatches messages until Shutdown is called in the handler's finally, after
            // which result holds the outcome.
            appAudit.Run();
            return result;
        }
        finally
        {
            audit.Dispose();
        }
    }
    private void SetupNativeFrame()
    {
        // The frame is applied once the handle exists and again on each state change, because the
        // corner choice depends on whether the window is maximized; the icon popup is closed
        // first.
        SourceInitialized += (_, _) => ApplyNativeFrame();
        StateChanged += (_, _) => { if (iconPopup is not null) iconPopup.IsOpen = false; ApplyNativeFrame(); };
    }

    private void ApplyNativeFrame()
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Before SourceInitialized there is no handle, so there is nothing to set.
        if (handle == IntPtr.Zero) return;
        var immersiveDark = 2;
        DwmSetWindowAttribute(handle, 20, ref immersiveDark, sizeof(int));
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
        {
            var cornerPreference = WindowState == WindowState.Maximized ? 1 : 2;
            DwmSetWindowAttribute(handle, 33, ref cornerPreference, sizeof(int));
            var border = 0x00DADADA;
            DwmSetWindowAttribute(handle, 34, ref border, sizeof(int));
        }
        var material = false;
        // The backdrop is requested only on build 22621 or later with high contrast off, and it
        // counts as applied only when DWM returns S_OK (0).
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22621) && !SystemParameters.HighContrast)
        {
            var backdrop = 3; // DWM acrylic; Windows may choose an equivalent opaque fallback.
            requestedBackdrop = backdrop;
            backdropResult = DwmSetWindowAttribute(handle, 38, ref backdrop, sizeof(int));
            material = backdropResult == 0;
        }
        // With the backdrop on, the window and its composition target are transparent so the
        // material shows through; otherwise both are opaque white.
        RootFrame.Background = (Brush)FindResource(material ? "GlassSidebar" : "GlassShell");
        Background = material ? Brushes.Transparent : Brushes.White;
        var source = System.Windows.Interop.HwndSource.FromHwnd(handle)?.CompositionTarget;
        if (source is not null) source.BackgroundColor = material ? System.Windows.Media.Colors.Transparent : System.Windows.Media.Colors.White;
        // A margin of -1 extends the DWM frame over the whole client area for the backdrop;
        // otherwise only a 1-pixel border is extended.
        var margins = material ? new FrameMargins { Left = -1 } : new FrameMargins { Left = 1, Right = 1, Top = 1, Bottom = 1 };
        DwmExtendFrameIntoClientArea(handle, ref margins);
    }
}
