/*
 * Hosts a JSON editor pane that formats, compacts or validates the input text off the UI thread
 * and shows the outcome in the output editor, status line, icon and buttons. Every run goes
 * through ProcessAsync, which captures the input, indent choice and a revision number, then calls
 * JsonUtility.Process on a pool thread behind a one-slot semaphore. Each edit bumps the revision
 * and cancels the pending run, so a result that arrives after the input changed is dropped. A
 * syntax error leaves a character offset that GoToError uses to reveal and select the offending
 * character.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GallaLin;

public partial class JsonFormatterPane : UserControl
{
    /// <summary>
    /// Holds one permit, so only one Process call executes at a time when runs overlap; a newer run
    /// waits here and the wait observes its own token.
    /// </summary>
    private readonly SemaphoreSlim work = new(1);
    /// <summary>
    /// Restores the copy icon two seconds after a copy; CopyJson stops and restarts it so the check
    /// mark lasts a full interval after the latest click.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer copied =
        new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Token source of the most recent run, or null when none is in flight; only the run that
    /// created it clears it.
    /// </summary>
    private CancellationTokenSource? pending;
    /// <summary>
    /// Each input edit increments revision, and a run compares it before updating the UI;
    /// errorOffset is a character index into the input, or -1 when there is no error position.
    /// </summary>
    private int revision, errorOffset = -1;

    public JsonFormatterPane()
    {
        InitializeComponent();
        JsonInput.InputLimitReached += (_, _) =>
            ValidationStatus.Text = "Максимальный размер — 2 млн символов.";
        copied.Tick += (_, _) => { copied.Stop(); CopyIcon.Kind = "copy"; };
        // Cancelling here makes the run either throw a swallowed OperationCanceledException or
        // return at its cancellation check, so the cancellation message set here is not
        // overwritten.
        Unloaded += (_, _) => {
            if (pending is not null)
            {
                pending.Cancel();
                ValidationStatus.Text = "Проверка отменена · нажмите «Форматировать»";
            }
            copied.Stop(); CopyIcon.Kind = "copy";
        };
    }

    /// <summary>
    /// Resets the pane to its no-result state whenever the input text changes, and returns early
    /// while ValidationStatus is still unassigned.
    /// </summary>
    private void JsonInputChanged(object? sender, EventArgs e)
    {
        if (ValidationStatus is null) return;
        // Incrementing the revision makes an in-flight run see current != revision and discard its
        // result; cancelling also lets it stop at its next token check.
        revision++;
        pending?.Cancel();
        errorOffset = -1;
        JsonOutput.Clear();
        CopyButton.IsEnabled = SaveButton.IsEnabled = false;
        InputPlaceholder.Visibility = JsonInput.Text.Length == 0
            ? Visibility.Visible : Visibility.Collapsed;
        OutputPlaceholder.Visibility = Visibility.Visible;
        ValidationStatus.Text = "Ввод изменён · нажмите «Форматировать» или «Проверить»";
        ValidationIcon.Kind = "json";
        ErrorButton.Visibility = ErrorDetail.Visibility = Visibility.Collapsed;
        copied.Stop(); CopyIcon.Kind = "copy";
    }

    /// <summary>
    /// compact selects one-line output; validateOnly parses without producing output and leaves the
    /// output editor as it is. Text and indent are read here on the UI thread because the pool
    /// thread cannot touch the controls.
    /// </summary>
    private async Task ProcessAsync(bool compact, bool validateOnly = false)
    {
        pending?.Cancel();
        var cancellation = new CancellationTokenSource();
        pending = cancellation;
        int current = revision;
        // SelectedIndex 1 means four spaces; any other selection gives two.
        int indent = IndentChoice.SelectedIndex == 1 ? 4 : 2;
        string text = JsonInput.Text;
        ValidationStatus.Text = "Проверка JSON…";
        errorOffset = -1;
        ErrorButton.Visibility = ErrorDetail.Visibility = Visibility.Collapsed;
        try
        {
            // If the token is cancelled while waiting, WaitAsync throws before the try, so Release
            // runs only when the permit was actually acquired.
            var result = await Task.Run(async () =>
            {
                await work.WaitAsync(cancellation.Token);
                try { return JsonUtility.Process(text, compact, indent, cancellation.Token, validateOnly); }
                finally { work.Release(); }
            });
            // Drops the result when a newer run, an edit or unloading has superseded this one;
            // whoever superseded it now owns the UI state.
            if (cancellation.IsCancellationRequested || current != revision) return;
            ValidationStatus.Text = result.Message;
            ValidationIcon.Kind = result.Success ? "saved" : "json";
            if (result.Success)
            {
                // A validate-only success keeps the current output, which after an edit is empty,
                // so the placeholder stays and copy and save remain disabled.
                if (!validateOnly) JsonOutput.Text = result.Output;
                OutputPlaceholder.Visibility = JsonOutput.Text.Length == 0
                    ? Visibility.Visible : Visibility.Collapsed;
                CopyButton.IsEnabled = SaveButton.IsEnabled = JsonOutput.Text.Length > 0;
            }
            else
            {
                JsonOutput.Clear();
                CopyButton.IsEnabled = SaveButton.IsEnabled = false;
                OutputPlaceholder.Visibility = Visibility.Visible;
                // Results without a position, such as blank or oversized input, carry -1, which
                // hides the go-to-error button.
                errorOffset = result.ErrorOffset;
                ErrorButton.Visibility = errorOffset >= 0
                    ? Visibility.Visible : Visibility.Collapsed;
                ErrorDetail.Text = result.Detail ?? "";
                ErrorDetail.Visibility = result.Detail is null
                    ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            // Reports the failure only if the input is still the text that was processed.
            if (current == revision)
                ValidationStatus.Text = "Не удалось обработать JSON. Попробуйте меньший объём данных.";
        }
        finally
        {
            // The ReferenceEquals check keeps an older run from nulling a newer run's source when
            // it finishes later.
            if (ReferenceEquals(pending, cancellation)) pending = null;
            cancellation.Dispose();
        }
    }

    private async void FormatJson(object sender, RoutedEventArgs e) => await ProcessAsync(false);
    private async void CompactJson(object sender, RoutedEventArgs e) => await ProcessAsync(true);
    private async void ValidateJson(object sender, RoutedEventArgs e) => await ProcessAsync(false, true);

    private async void InputKeyDown(object sender, KeyEventArgs e)
    {
        // Only Ctrl+Enter with no other modifier formats; marking it handled keeps later handlers
        // from processing the Enter.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            await ProcessAsync(false);
        }
    }

    private void ClearJson(object sender, RoutedEventArgs e)
    {
        JsonInput.Clear();
        JsonInput.Focus();
    }

    private void GoToError(object sender, RoutedEventArgs e)
    {
        if (errorOffset < 0) return;
        // Revealing first unfolds any folded block containing the offset, so the selection below
        // is visible.
        JsonInput.RevealOffset(errorOffset);
        JsonInput.Focus();
        // The offset is clamped to the text length; the selection covers one character inside the
        // text and is empty when the error sits at the very end.
        JsonInput.Select(
            Math.Min(errorOffset, JsonInput.Text.Length),
            errorOffset < JsonInput.Text.Length ? 1 : 0);
        // GetLineIndexFromCharacterIndex is zero-based while ScrollToLine takes a one-based line
        // number.
        JsonInput.ScrollToLine(JsonInput.GetLineIndexFromCharacterIndex(JsonInput.SelectionStart) + 1);
    }

    private void CopyJson(object sender, RoutedEventArgs e)
    {
        if (!CopyButton.IsEnabled) return;
        try
        {
            Clipboard.SetText(JsonOutput.Text);
            CopyIcon.Kind = "check";
            copied.Stop();
            copied.Start();
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // Clipboard.SetText throws COMException when the clipboard cannot be opened; the icon
            // stays unchanged so the user can retry.
            ValidationStatus.Text = "Буфер обмена занят. Повторите копирование.";
        }
    }

    private async void OpenJson(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            Filter = "JSON (*.json)|*.json|Текст (*.txt)|*.txt|Все файлы (*.*)|*.*",
            Title = "Открыть JSON",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // UTF-8 needs at most three bytes per UTF-16 character, so a file larger than 2,097,152 ×
        // 4 = 8,388,608 bytes surely exceeds the limit and is rejected without reading; smaller
        // files are checked again after decoding.
        const int MaxBytes = JsonUtility.MaximumCharacters * 4;
        try
        {
            if (new FileInfo(dialog.FileName).Length > MaxBytes)
            {
                ValidationStatus.Text = "Файл слишком большой. Максимум — 2 млн символов.";
                return;
            }
            // The second argument makes invalid UTF-8 throw DecoderFallbackException, which is
            // reported below instead of being silently replaced.
            string text = await File.ReadAllTextAsync(dialog.FileName, new UTF8Encoding(false, true));
            if (text.Length > JsonUtility.MaximumCharacters) { ValidationStatus.Text = "Файл слишком большой. Максимум — 2 млн символов."; return; }
            JsonInput.Text = text;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DecoderFallbackException)
        {
            ValidationStatus.Text = "Не удалось прочитать файл. Проверьте доступ и кодировку UTF-8.";
        }
    }

    private async void SaveJson(object sender, RoutedEventArgs e)
    {
        if (!SaveButton.IsEnabled) return;
        SaveFileDialog dialog = new()
        {
            Filter = "JSON (*.json)|*.json",
            Title = "Сохранить результат",
            FileName = "formatted.json",
            AddExtension = true,
            DefaultExt = ".json"
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            // Writes UTF-8 without a byte-order mark.
            await File.WriteAllTextAsync(dialog.FileName, JsonOutput.Text, new UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ValidationStatus.Text = "Не удалось сохранить файл. Проверьте доступ и свободное место.";
        }
    }

    private void EditorsResized(object sender, SizeChangedEventArgs e)
    {
        // Below 780 pixels the output frame moves under the input: the gap and output column
        // collapse, the output row takes the remaining height and the frame gets a 12-pixel top
        // margin; otherwise it sits in column 2 after a 16-pixel gap.
        bool stack = EditorsGrid.ActualWidth < 780;
        EditorGap.Width = new GridLength(stack ? 0 : 16);
        OutputColumn.Width = stack ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        OutputRow.Height = stack ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        Grid.SetColumn(OutputFrame, stack ? 0 : 2);
        Grid.SetRow(OutputFrame, stack ? 1 : 0);
        OutputFrame.Margin = new Thickness(0, stack ? 12 : 0, 0, 0);
    }

    internal void FocusInput() => JsonInput.Focus();

    /// <summary>
    /// A self-check that drives the real pane and throws on the first failed expectation.
    /// </summary>
    internal async Task<IEnumerable<string>> AuditJsonAsync()
    {
        // Check throws on the first failure, so the returned list holds only passed checks.
        var checks = new List<string>();
        void Check(bool ok, string message)
        {
            if (!ok) throw new Exception("JSON UI: " + message);
            checks.Add(message);
        }

        const string raw = "{\"a\":[1,2],\n\"b\":{\"c\":true}}";
        // Expected output is computed with the indent the user currently selected, so the
        // comparison matches whichever width is set.
        int indent = IndentChoice.SelectedIndex == 1 ? 4 : 2;
        JsonInput.Text = raw;
        await ProcessAsync(false);
        Check(JsonInput.Text == raw && JsonOutput.Text == JsonUtility.Process(raw, false, indent).Output
            && CopyButton.IsEnabled && SaveButton.IsEnabled && ValidationIcon.Kind == "saved"
            && OutputPlaceholder.Visibility == Visibility.Collapsed, "format fills output and enables copy and save");
        await ProcessAsync(true);
        Check(JsonOutput.Text == "{\"a\":[1,2],\"b\":{\"c\":true}}", "compact removes whitespace");
        // Editing the input clears the output, and validation alone must not fill it again.
        JsonInput.Text = raw + " ";
        // Relies on the change handler clearing the output synchronously during the assignment.
        Check(JsonOutput.Text.Length == 0 && !CopyButton.IsEnabled, "edit clears stale output");
        await ProcessAsync(false, true);
        Check(JsonOutput.Text.Length == 0 && !SaveButton.IsEnabled && ValidationStatus.Text == JsonUtility.Process(raw, false, indent).Message,
            "validation reports without writing output");

        // The error sits inside multi-line blocks; folding them first shows that going to the error
        // unfolds them before selecting the character.
        const string broken = "{\"имя\": [\n1,\n?\n]}";
        JsonInput.Text = broken;
        await JsonInput.RefreshFoldingsAsync();
        Check(JsonInput.Foldings.Any(), "multi-line block is folded in the input editor");
        foreach (var fold in JsonInput.Foldings) fold.IsFolded = true;
        await ProcessAsync(false);
        Check(!CopyButton.IsEnabled && !SaveButton.IsEnabled && JsonOutput.Text.Length == 0 && ValidationIcon.Kind == "json"
            && ErrorButton.Visibility == Visibility.Visible && errorOffset == broken.IndexOf('?'), "error clears output and offers its position");
        GoToError(ErrorButton, new RoutedEventArgs());
        // Passes when no folded section still spans the error offset.
        Check(JsonInput.SelectionStart == broken.IndexOf('?') && JsonInput.SelectionLength == 1
            && JsonInput.Foldings.All(f => !f.IsFolded || f.StartOffset > errorOffset || f.EndOffset < errorOffset),
            "go to error unfolds and selects the offending character");

        JsonInput.Text = raw;
        // Not awaited, so the edit below lands while the run is in flight; its result must be
        // dropped.
        var stale = ProcessAsync(false);
        JsonInput.Text = "[]";
        await stale;
        Check(JsonOutput.Text.Length == 0 && !CopyButton.IsEnabled, "stale result cannot replace new input");
        // Reseeding puts back the preview that the checks above replaced.
        await SeedPreviewAsync();
        return checks;
    }

    internal async Task SeedPreviewAsync()
    {
        JsonInput.Text = "{\"project\":\"Под рукой\",\r\n\"tools\":[\"UNIX time\",\"JSON Formatter\"],\r\n\"settings\":{\"offline\":true,\"indent\":2},\r\n\"ready\":true}";
        await ProcessAsync(false);
    }

    /// <summary>
    /// Builds foldings for both editors, then folds the first output block that opens right after a
    /// '[' character, leaving the object blocks expanded.
    /// </summary>
    internal async Task PrepareFoldingPreviewAsync()
    {
        await JsonInput.RefreshFoldingsAsync();
        await JsonOutput.RefreshFoldingsAsync();
        var arrayFolding = JsonOutput.Foldings
            .FirstOrDefault(f => JsonOutput.Document.GetCharAt(f.StartOffset - 1) == '[');
        if (arrayFolding is not null)
            arrayFolding.IsFolded = true;
    }
}
