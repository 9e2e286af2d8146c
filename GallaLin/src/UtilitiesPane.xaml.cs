/*
 * Hosts a set of developer utilities: a built-in two-way UNIX timestamp converter, plus JSON, URL
 * and PHP panes that are created on first use and swapped into host controls. The forward side
 * parses text with TryConvert, converts the instant into the zone chosen in ZoneChoice, and writes
 * display and ISO strings. The reverse side reads the date picker's own text box and the clock
 * text, resolves them through TryWallTime, and writes seconds and milliseconds. Each success
 * stores the strings the copy buttons send to the clipboard, and each failure nulls them and
 * disables those buttons. A shared timer briefly shows a check icon on the last used copy button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace GallaLin;

public partial class UtilitiesPane : UserControl
{
    /// <summary>
    /// These panes are built lazily by the Select*Utility handlers and then reused, so their
    /// contents survive switching between utilities; until first selection they are null.
    /// </summary>
    private TextTransformPane? urlPane;
    private TextTransformPane? phpPane;
    private JsonFormatterPane? jsonPane;
    public event EventHandler? SettingsRequested;
    public event EventHandler? UtilityChanged;
    /// <summary>
    /// Any key other than json, url or php falls through to the UNIX time name, which is also the
    /// default selection.
    /// </summary>
    internal string CurrentUtilityName => selectedUtility switch { "json" => "JSON Formatter & Validator", "url" => "URL Encode / Decode", "php" => "PHP Serialize / Unserialize", _ => "UNIX time" };
    private string selectedUtility = "unix";
    /// <summary>
    /// Hold the exact strings the copy buttons put on the clipboard; null means there is no current
    /// result, and Copy then does nothing.
    /// </summary>
    private string? dateText, isoText, secondsText, millisecondsText;
    /// <summary>
    /// Stays false until the zone list is filled and selected, so ConvertInput, ConvertDate and
    /// ClearReverse return early for any change events raised during construction.
    /// </summary>
    private bool ready;
    private DispatcherTimer? feedback;

    private sealed record ZoneItem(string Label, TimeZoneInfo Zone);
    /// <summary>
    /// Falls back to the machine's local zone when nothing, or a non-ZoneItem, is selected.
    /// </summary>
    private TimeZoneInfo SelectedZone => (ZoneChoice.SelectedItem as ZoneItem)?.Zone ?? TimeZoneInfo.Local;

    public UtilitiesPane()
    {
        InitializeComponent();
        // Local time is placed first and UTC second, so index 0 and index 1 select them;
        // SeedPreview relies on index 1 being UTC.
        var zones = new List<ZoneItem> {
            new("Местное время · " + TimeZoneInfo.Local.DisplayName, TimeZoneInfo.Local),
            new("UTC · всемирное время", TimeZoneInfo.Utc)
        };
        // The rest of the system zones are appended, skipping the two already listed by Id so that
        // neither appears twice.
        zones.AddRange(TimeZoneInfo.GetSystemTimeZones()
            .Where(z => z.Id != TimeZoneInfo.Utc.Id && z.Id != TimeZoneInfo.Local.Id)
            .Select(z => new ZoneItem(z.DisplayName, z)));
        ZoneChoice.ItemsSource = zones;
        ZoneChoice.SelectedIndex = 0;
        ready = true;
        // TextChanged is a bubbling routed event, so this catches typing inside the date picker's
        // inner text box even when no calendar day is selected.
        DateInput.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => ConvertDate()));
        SizeChanged += (_, _) => AdaptUtilityNavigation();
        Unloaded += (_, _) => { feedback?.Stop(); ResetCopyIcons(); };
        // Both sides are converted once so the initial hints and disabled copy buttons match the
        // empty inputs.
        ConvertInput(); ConvertDate();
    }

    /// <summary>
    /// The unit is the unit selector's index: 0 is auto, 2 forces milliseconds, and any other value
    /// forces seconds.
    /// </summary>
    internal static bool TryConvert(string text, int unit, out DateTimeOffset value, out bool milliseconds)
    {
        value = default;
        milliseconds = false;
        // Only an optional sign and digits are accepted, so decimals, thousands separators and
        // inner spaces make parsing fail; surrounding whitespace is trimmed first.
        if (!long.TryParse(text.Trim(), System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture, out long raw)) return false;
        // «Авто» различает секунды и миллисекунды по порядку величины: до 1973-03-03 включительно значение
        // считается секундами, иначе — миллисекундами. Явный выбор единицы всегда побеждает эвристику.
        milliseconds = unit == 2 || (unit == 0 && (raw >= 100_000_000_000 || raw <= -100_000_000_000));
        try
        {
            // Values whose instant would fall outside years 1 to 9999 make these methods throw,
            // which is turned into a false result below.
            value = milliseconds ? DateTimeOffset.FromUnixTimeMilliseconds(raw)
                                 : DateTimeOffset.FromUnixTimeSeconds(raw);
            return true;
        }
        catch (ArgumentOutOfRangeException) { return false; }
    }

    private void InputChanged(object sender, TextChangedEventArgs e) => ConvertInput();
    private void OptionsChanged(object sender, SelectionChangedEventArgs e) { ConvertInput(); ConvertDate(); }

    private void ConvertInput()
    {
        if (!ready) return;
        ResetCopyIcons();
        // Failure covers both unparsable text and out-of-range numbers; the hint below tells them
        // apart only by whether the box is blank.
        if (!TryConvert(TimestampInput.Text, UnitChoice.SelectedIndex, out var value, out bool milliseconds))
        {
            dateText = isoText = null;
            ResultDate.Text = ResultIso.Text = "—";
            ResultZone.Text = "Результат появится при вводе";
            InputHint.Text = string.IsNullOrWhiteSpace(TimestampInput.Text)
                ? "Введите timestamp. Секунды и миллисекунды определяются автоматически."
                : "Введите целое число в диапазоне дат от 0001 до 9999 года.";
            CopyDateButton.IsEnabled = CopyIsoButton.IsEnabled = false;
            return;
        }
        // ConvertTime keeps the same instant and applies the offset the selected zone has at that
        // moment, so a daylight-saving offset is used when it applies.
        var converted = TimeZoneInfo.ConvertTime(value, SelectedZone);
        // The human-readable form shows milliseconds only when the input was read as milliseconds,
        // while the ISO form always carries .fff and the zone offset.
        dateText = converted.ToString(milliseconds ? "dd.MM.yyyy · HH:mm:ss.fff" : "dd.MM.yyyy · HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture);
        isoText = converted.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", System.Globalization.CultureInfo.InvariantCulture);
        ResultDate.Text = dateText; ResultIso.Text = isoText;
        var offset = converted.ToString("zzz", System.Globalization.CultureInfo.InvariantCulture);
        // The weekday name comes from the Russian culture, while the offset is formatted
        // invariantly, for example +03:00.
        ResultZone.Text = converted.ToString("dddd", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + " · UTC" + offset;
        InputHint.Text = (UnitChoice.SelectedIndex == 0 ? "Определено автоматически: " : "Единицы: ")
            + (milliseconds ? "миллисекунды" : "секунды");
        CopyDateButton.IsEnabled = CopyIsoButton.IsEnabled = true;
    }

    private void UseNow(object sender, RoutedEventArgs e)
    {
        var now = DateTimeOffset.UtcNow;
        // Auto mode gets seconds, which TryConvert's magnitude rule reads back as seconds; only an
        // explicit milliseconds choice at index 2 produces milliseconds.
        TimestampInput.Text = (UnitChoice.SelectedIndex == 2 ? now.ToUnixTimeMilliseconds() : now.ToUnixTimeSeconds()).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private void OpenSettings(object sender, RoutedEventArgs e) => SettingsRequested?.Invoke(this, EventArgs.Empty);

    private void AdaptUtilityNavigation()
    {
        // Below 950 pixels the navigation shrinks to a 64-pixel icon rail with labels hidden; at
        // 950 or wider it uses the 224-pixel labelled layout.
        bool collapsed = ActualWidth < 950;
        UtilityNavigationColumn.Width = new GridLength(collapsed ? 64 : 224);
        UtilityNavigation.Margin = collapsed ? new Thickness(6, 18, 6, 12) : new Thickness(10, 18, 10, 12);
        foreach (var label in new[] { UnixNavigationLabel, JsonNavigationLabel, UrlNavigationLabel, PhpNavigationLabel, UtilitySettingsLabel, UtilityNavigationLabel })
            label.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        // Assumes each navigation button's content is a StackPanel whose first child is the Icon;
        // the gap after the icon is removed in the collapsed rail.
        foreach (var button in new[] { UnixNavigation, JsonNavigation, UrlNavigation, PhpNavigation })
            if (button.Content is StackPanel panel && panel.Children[0] is Icon glyph) glyph.Margin = new Thickness(0, 0, collapsed ? 0 : 12, 0);
        if (UtilitySettingsLabel.Parent is StackPanel footer && footer.Children[0] is Icon settingsGlyph) settingsGlyph.Margin = new Thickness(0, 0, collapsed ? 0 : 12, 0);
    }

    private void SelectUnixUtility(object sender, RoutedEventArgs e) => SelectUtility("unix");
    private void SelectJsonUtility(object sender, RoutedEventArgs e)
    {
        jsonPane ??= new JsonFormatterPane();
        JsonHost.Content = jsonPane;
        SelectUtility("json");
    }
    private void SelectUrlUtility(object sender, RoutedEventArgs e)
    {
        urlPane ??= new TextTransformPane(TextTransformKind.Url);
        // URL and PHP share one host, so selecting either one replaces the other's pane in it;
        // both instances are kept in their fields.
        TransformHost.Content = urlPane;
        SelectUtility("url");
    }
    private void SelectPhpUtility(object sender, RoutedEventArgs e)
    {
        phpPane ??= new TextTransformPane(TextTransformKind.Php);
        TransformHost.Content = phpPane;
        SelectUtility("php");
    }
    /// <summary>
    /// Shows exactly one workspace for the key, marks the matching navigation button with the Tag
    /// "active" and clears the others, then raises UtilityChanged so listeners can read
    /// CurrentUtilityName.
    /// </summary>
    private void SelectUtility(string key)
    {
        selectedUtility = key;
        UnixWorkspace.Visibility = key == "unix" ? Visibility.Visible : Visibility.Collapsed;
        JsonHost.Visibility = key == "json" ? Visibility.Visible : Visibility.Collapsed;
        TransformHost.Visibility = key is "url" or "php" ? Visibility.Visible : Visibility.Collapsed;
        UnixNavigation.Tag = key == "unix" ? "active" : "";
        JsonNavigation.Tag = key == "json" ? "active" : "";
        UrlNavigation.Tag = key == "url" ? "active" : "";
        PhpNavigation.Tag = key == "php" ? "active" : "";
        UtilityChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Интерпретирует локальное календарное время без присваивания текущего смещения. Для времени, которое встречается
    /// дважды при переходе на летнее время, показывается выбор вхождения; пропущенное время не подменяется.
    /// </summary>
    internal static bool TryWallTime(DateTime? day, string time, TimeZoneInfo zone, int occurrence, out DateTimeOffset value, out bool ambiguous, out string error)
    {
        value = default; ambiguous = false;
        error = "Выберите дату и введите время в формате ЧЧ:ММ:СС.";
        // A missing date or a time outside the listed patterns returns false with the generic
        // prompt already set in error; NoCurrentDateDefault keeps only the parsed time of day in
        // use.
        if (day is not DateTime date || !DateTime.TryParseExact(time, ["H:mm", "HH:mm", "H:mm:ss", "HH:mm:ss", "H:mm:ss.fff", "HH:mm:ss.fff"],
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.NoCurrentDateDefault, out var timeOfDay)) return false;
        // The kind is forced to Unspecified so the zone queries treat the value as wall-clock time
        // in the given zone rather than as machine-local or UTC.
        var unspecified = DateTime.SpecifyKind(date.Date.Add(timeOfDay.TimeOfDay), DateTimeKind.Unspecified);
        // A skipped time, such as one inside a spring-forward gap, is rejected rather than shifted
        // to a nearby valid time.
        if (zone.IsInvalidTime(unspecified))
        {
            error = "Это время пропущено при переводе часов. Выберите другое время.";
            return false;
        }
        ambiguous = zone.IsAmbiguousTime(unspecified);
        // Offsets are sorted largest first: occurrence 0 takes the larger offset, which is the
        // earlier instant, and occurrence 1 takes the smaller. For example, with +03:00 and
        // +02:00, 02:30 maps to 23:30 UTC the previous day or to 00:30 UTC.
        var offset = ambiguous
            ? zone.GetAmbiguousTimeOffsets(unspecified).OrderByDescending(o => o).ElementAt(occurrence == 1 ? 1 : 0)
            : zone.GetUtcOffset(unspecified);
        try
        {
            // Throws when the resulting UTC instant leaves the supported range, for example year
            // 1, January 1 at 00:30 with a positive offset.
            value = new DateTimeOffset(unspecified, offset);
            error = ambiguous ? "Время встречается дважды при переводе часов. Выберите вхождение." : "Время в выбранном часовом поясе";
            return true;
        }
        catch (ArgumentOutOfRangeException) { error = "Дата выходит за допустимый диапазон в этом часовом поясе."; return false; }
    }

    private void DateChanged(object sender, SelectionChangedEventArgs e) => ConvertDate();
    private void DateTimeChanged(object sender, TextChangedEventArgs e) => ConvertDate();
    private void DateValidationFailed(object sender, DatePickerDateValidationErrorEventArgs e)
    {
        // Suppressing the exception keeps a badly typed date from propagating out of the picker;
        // results are cleared instead.
        e.ThrowException = false;
        ClearReverse("Проверьте дату. Формат: ДД.ММ.ГГГГ.");
    }
    /// <summary>
    /// Empties both reverse results and disables their copy buttons, so no earlier timestamp stays
    /// visible or copyable next to invalid input.
    /// </summary>
    private void ClearReverse(string hint)
    {
        if (!ready) return;
        secondsText = millisecondsText = null;
        ResultSeconds.Text = ResultMilliseconds.Text = "—";
        CopySecondsButton.IsEnabled = CopyMillisecondsButton.IsEnabled = false;
        ReverseHint.Text = hint;
    }

    private void ConvertDate()
    {
        if (!ready) return;
        ResetCopyIcons();
        // DatePicker оставляет несформированный ввод в TextBox и не обновляет SelectedDate. Читать только выбор
        // календаря недостаточно: стал бы доступен старый результат от предыдущей даты.
        var dateField = DateInput.Template?.FindName("PART_TextBox", DateInput) as TextBox;
        // Day-first dotted dates with or without leading zeros and ISO dates are accepted;
        // impossible dates such as 31.02 fail, leave day null and take the error path.
        DateTime? day = DateTime.TryParseExact(dateField?.Text ?? DateInput.Text, ["dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd"],
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedDay)
            ? parsedDay : null;
        bool ok = TryWallTime(day, TimeInput.Text, SelectedZone,
            AmbiguousChoice.SelectedIndex, out var local, out bool ambiguous, out string message);
        // The occurrence selector is shown only while the entered time is ambiguous in the
        // selected zone, and is hidden on both failure and success otherwise.
        AmbiguousChoice.Visibility = ambiguous ? Visibility.Visible : Visibility.Collapsed;
        if (!ok) { ClearReverse(message); return; }
        secondsText = local.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
        millisecondsText = local.ToUnixTimeMilliseconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
        ResultSeconds.Text = secondsText; ResultMilliseconds.Text = millisecondsText;
        // An ambiguous result keeps the prompt to choose an occurrence; otherwise the hint shows
        // the resolved offset and the Russian weekday.
        ReverseHint.Text = ambiguous ? message
            : $"UTC{local.ToString("zzz", System.Globalization.CultureInfo.InvariantCulture)} · {local.ToString("dddd", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"))}";
        CopySecondsButton.IsEnabled = CopyMillisecondsButton.IsEnabled = true;
    }

    private void UseDateNow(object sender, RoutedEventArgs e)
    {
        // The current instant is converted into the selected zone first, so the date and clock
        // fields receive wall time in that zone rather than machine-local time.
        var local = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, SelectedZone);
        DateInput.SelectedDate = local.Date;
        TimeInput.Text = local.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    }

    private void TimeKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is not Key.Up and not Key.Down) return;
        // Only two-digit hours are recognised here, so text like 9:05 accepted by TryWallTime is
        // left alone by the arrow keys.
        if (!DateTime.TryParseExact(TimeInput.Text, ["HH:mm", "HH:mm:ss", "HH:mm:ss.fff"],
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.NoCurrentDateDefault, out var time)) return;
        // Caret positions 0 to 2 adjust hours, 3 to 5 minutes, 6 to 8 seconds, and 9 onward
        // milliseconds, matching the HH:mm:ss.fff layout.
        int caret = TimeInput.CaretIndex;
        int delta = e.Key == Key.Up ? 1 : -1;
        // The arithmetic runs on a dummy day and only the time is formatted back, so the value
        // wraps around midnight. For example, 00:00:00 with the caret at 6 and Down gives the
        // previous day's 23:59:59, shown as 23:59:59.
        var baseTime = new DateTime(2000, 1, 2).Add(time.TimeOfDay);
        var adjusted = caret < 3 ? baseTime.AddHours(delta) : caret < 6 ? baseTime.AddMinutes(delta)
                     : caret < 9 ? baseTime.AddSeconds(delta) : baseTime.AddMilliseconds(delta);
        // Milliseconds are written back only when the text already had a fraction; a value typed
        // as HH:mm gains seconds after the first adjustment.
        TimeInput.Text = adjusted.ToString(TimeInput.Text.Contains('.') ? "HH:mm:ss.fff" : "HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture);
        int position = caret < 3 ? 0 : caret < 6 ? 3 : caret < 9 ? 6 : 9;
        // The edited field is reselected so repeated arrow presses keep working on the same part:
        // two characters, or three for milliseconds.
        TimeInput.Select(position, position == 9 ? 3 : 2);
        e.Handled = true;
    }

    private void ConverterResized(object sender, SizeChangedEventArgs e)
    {
        // Below 800 pixels the reverse card moves under the forward converter in column 0, row 1,
        // and the gap and right-hand column collapse to zero width.
        bool stacked = ConverterGrid.ActualWidth < 800;
        ConverterGap.Width = new GridLength(stacked ? 0 : 16);
        ReverseColumn.Width = stacked ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        var reverse = ReverseCard;
        Grid.SetColumn(reverse, stacked ? 0 : 2);
        Grid.SetRow(reverse, stacked ? 1 : 0);
        reverse.Margin = new Thickness(0, stacked ? 16 : 0, 0, 0);
    }

    private void CopyDate(object sender, RoutedEventArgs e) => Copy(dateText, CopyDateIcon);
    private void CopyIso(object sender, RoutedEventArgs e) => Copy(isoText, CopyIsoIcon);
    private void CopySeconds(object sender, RoutedEventArgs e) => Copy(secondsText, CopySecondsIcon);
    private void CopyMilliseconds(object sender, RoutedEventArgs e) => Copy(millisecondsText, CopyMillisecondsIcon);

    private void Copy(string? text, Icon icon)
    {
        if (text is null) return;
        // A COMException from the clipboard ends the copy without showing the check icon.
        try { Clipboard.SetText(text); }
        catch (System.Runtime.InteropServices.COMException) { return; }
        ResetCopyIcons();
        icon.Kind = "check";
        // One timer is shared by all copy buttons; the handler is removed before it is added so it
        // is attached only once, and restarting it gives each new copy a full two seconds.
        feedback ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        feedback.Stop();
        feedback.Tick -= FeedbackTick;
        feedback.Tick += FeedbackTick;
        feedback.Start();
    }

    private void FeedbackTick(object? sender, EventArgs e)
    {
        feedback?.Stop();
        ResetCopyIcons();
    }

    /// <summary>
    /// Each icon is checked for null before use, so this can be called at any point in the
    /// control's lifetime, including from Unloaded.
    /// </summary>
    private void ResetCopyIcons()
    {
        if (CopyDateIcon is not null) CopyDateIcon.Kind = "copy";
        if (CopyIsoIcon is not null) CopyIsoIcon.Kind = "copy";
        if (CopySecondsIcon is not null) CopySecondsIcon.Kind = "copy";
        if (CopyMillisecondsIcon is not null) CopyMillisecondsIcon.Kind = "copy";
    }

    internal void SeedPreview()
    {
        // Switches to UTC, the second entry in the zone list, before filling the inputs, so both
        // conversions resolve in UTC.
        ZoneChoice.SelectedIndex = 1;
        TimestampInput.Text = "1793356200";
        DateInput.SelectedDate = new DateTime(2026,10,30);
        TimeInput.Text = "10:30:00";
    }

    internal void FocusInput()
    {
        // Focus goes to the active utility's pane when one has been created, and otherwise to the
        // timestamp box.
        if (selectedUtility == "json") { jsonPane?.FocusInput(); return; }
        if (selectedUtility == "url") { urlPane?.FocusInput(); return; }
        if (selectedUtility == "php") { phpPane?.FocusInput(); return; }
        TimestampInput.Focus();
    }

    internal TextTransformPane ShowTransformPreview(TextTransformKind kind)
    {
        // Any kind other than Url opens the PHP pane; the field is non-null here because the
        // select handler has just assigned it.
        if (kind == TextTransformKind.Url) { SelectUrlUtility(this, new RoutedEventArgs()); return urlPane!; }
        SelectPhpUtility(this, new RoutedEventArgs()); return phpPane!;
    }

    internal async Task<JsonFormatterPane> ShowJsonPreviewAsync()
    {
        SelectJsonUtility(this, new RoutedEventArgs());
        // The pane has been assigned by SelectJsonUtility, and it is returned only after its own
        // seeding completes.
        await jsonPane!.SeedPreviewAsync();
        return jsonPane;
    }

    /// <summary>
    /// Runs lazily as an iterator: each check executes only when the caller asks for the next item,
    /// a failed check throws, and each passing check yields one description.
    /// </summary>
    internal IEnumerable<string> AuditReverseInputs()
    {
        // Layout is updated after seeding so the date picker template and the change handlers have
        // run before the result text is checked.
        SeedPreview(); UpdateLayout();
        if (ResultSeconds.Text != "1793356200") throw new Exception("Reverse date input did not convert");
        yield return "calendar and clock produce expected UNIX seconds";
        TimeInput.Text = "25:00:00";
        if (CopySecondsButton.IsEnabled || ResultSeconds.Text != "—") throw new Exception("Invalid clock exposes stale timestamp");
        yield return "invalid clock clears results and disables copying";
        TimeInput.Text = "10:30:00";
        // The template is applied explicitly so that FindName can locate the picker's inner text
        // box.
        DateInput.ApplyTemplate();
        var field = (TextBox)DateInput.Template.FindName("PART_TextBox", DateInput)!;
        field.Text = "31.02.2026";
        if (CopySecondsButton.IsEnabled || ResultSeconds.Text != "—") throw new Exception("Invalid date exposes stale timestamp");
        yield return "invalid date typed into calendar clears stale results";
        field.Text = "30.10.2026";
        if (ResultSeconds.Text != "1793356200") throw new Exception("Valid typed date did not restore results");
        yield return "date can be typed without selecting a calendar day";
        TimeInput.Text = "00:00:00"; TimeInput.CaretIndex = 6;
        // The key handler is called directly with a synthetic Down key event, with the caret in
        // the seconds field.
        TimeKeyDown(TimeInput, new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(TimeInput)!, 0, Key.Down) { RoutedEvent = Keyboard.PreviewKeyDownEvent });
        if (TimeInput.Text != "23:59:59") throw new Exception("Clock decrement failed at midnight");
        yield return "clock arrow adjustment wraps safely at midnight";
        // Reseeding at the end leaves the pane in the same state as a plain SeedPreview call.
        SeedPreview();
    }
}
