/*
 * Converts text in either direction with TextTransforms.Apply, for URL coding or for PHP
 * serialization against JSON, and shows the result with copy, save and reuse actions. Each run
 * snapshots the input and a revision counter, then does the work on a background task. Every input
 * edit, mode change, hide or unload cancels the pending run. An edit or mode change also bumps the
 * revision, so a result that arrives late is dropped. A semaphore lets only one Apply call run at
 * a time. A failed result can record a character offset that GoToError later selects in the input.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GallaLin;

public partial class TextTransformPane : UserControl
{
    /// <summary>
    /// Fixed at construction. It decides the labels, whether the URL mode selector is visible, line
    /// numbers, default wrapping and which transform Apply runs.
    /// </summary>
    private readonly TextTransformKind kind;
    /// <summary>
    /// Token source of the latest run. Another run, an edit, a mode change, hiding or unloading
    /// cancels it. The finally block in ConvertAsync clears it only while it is still that run's
    /// source.
    /// </summary>
    private CancellationTokenSource? pending;
    /// <summary>
    /// Lets one Apply run at a time. A run that is cancelled while waiting here ends with
    /// OperationCanceledException from WaitAsync.
    /// </summary>
    private readonly SemaphoreSlim worker = new(1, 1);
    private readonly System.Windows.Threading.DispatcherTimer copyFeedback = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Bumped on every input edit or mode change. ConvertAsync compares it with its own snapshot to
    /// tell whether its result is still current.
    /// </summary>
    private int revision;
    /// <summary>
    /// Stays false while InitializeComponent runs, so change events raised during XAML loading do
    /// not bump the revision or clear the output.
    /// </summary>
    private bool ready;
    /// <summary>
    /// -1 means no error position; GoToError does nothing and its button stays hidden.
    /// </summary>
    private int errorOffset = -1;

    internal TextTransformPane(TextTransformKind kind)
    {
        this.kind = kind;
        InitializeComponent();
        ready = true;
        Input.FontFamily = Output.FontFamily = UiTheme.NoteFont;
        Input.SetJsonSyntax(false);
        Output.SetJsonSyntax(false);
        Input.ShowLineNumbers = Output.ShowLineNumbers = kind == TextTransformKind.Php;
        ToolTitle.Text = kind == TextTransformKind.Url ? "URL Encode / Decode" : "PHP Serialize / Unserialize";
        ToolIcon.Kind = kind == TextTransformKind.Url ? "url-codec" : "serialize";
        ForwardButton.Content = kind == TextTransformKind.Url ? "Encode →" : "Serialize →";
        ReverseButton.Content = kind == TextTransformKind.Url ? "Decode →" : "Unserialize →";
        UrlMode.Visibility = kind == TextTransformKind.Url ? Visibility.Visible : Visibility.Collapsed;
        if (kind == TextTransformKind.Php) InputLabel.Text = "JSON или PHP serialized";
        HelpText.Text = kind == TextTransformKind.Url
            ? "UTF-8 · два режима пробелов · обработка на устройстве"
            : "JSON ↔ PHP: массивы, строки, числа, bool, null · без выполнения PHP-кода";
        if (kind == TextTransformKind.Php)
            HelpText.ToolTip = "JSON-объекты становятся ассоциативными PHP-массивами. Пустые {} и [] в PHP превращаются "
                + "в один тип массива. PHP-объекты, ссылки и бинарные строки не поддерживаются.";
        ForwardButton.ToolTip = "Ctrl+Enter";
        ReverseButton.ToolTip = "Ctrl+Shift+Enter";
        WrapText.IsChecked = kind == TextTransformKind.Url;
        // Called directly so both editors take the wrap state that was just set.
        WrapChanged(this, new RoutedEventArgs());
        Input.InputLimitReached += (_, _) => StatusText.Text = "Максимум — 2 млн символов.";
        copyFeedback.Tick += (_, _) => { copyFeedback.Stop(); CopyIcon.Kind = "copy"; };
        // Only hiding matters here. It stops the conversion in flight and resets the copy
        // feedback.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) return;
            pending?.Cancel();
            copyFeedback.Stop(); CopyIcon.Kind = "copy";
        };
        Unloaded += (_, _) => { pending?.Cancel(); copyFeedback.Stop(); };
    }

    private void InputChanged(object sender, EventArgs e)
    {
        if (!ready) return;
        // The revision bump, the cancel and the cleared output together mean the output shown
        // never belongs to older input.
        revision++;
        pending?.Cancel();
        InvalidateOutput();
        StatusText.Text = "Ввод изменён · выберите направление преобразования";
    }

    private void InvalidateOutput()
    {
        Output.Clear();
        SaveOutputButton.IsEnabled = UseOutputButton.IsEnabled = CopyOutputButton.IsEnabled = false;
        errorOffset = -1; GoToErrorButton.Visibility = Visibility.Collapsed;
        copyFeedback.Stop(); CopyIcon.Kind = "copy";
    }

    private void ModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ready) { pending?.Cancel(); revision++; InvalidateOutput(); StatusText.Text = "Режим изменён · выберите Encode или Decode"; }
    }

    private void WrapChanged(object sender, RoutedEventArgs e)
    {
        // Guards against running before both editors exist.
        if (Input is not null && Output is not null) Output.WordWrap = Input.WordWrap = WrapText.IsChecked == true;
    }

    internal async Task ConvertAsync(bool reverse)
    {
        pending?.Cancel();
        var cancellation = new CancellationTokenSource();
        pending = cancellation;
        var current = revision;
        var input = Input.Text;
        // The form flag is true when the first UrlMode entry is selected. It is passed to Apply
        // for both kinds.
        var form = UrlMode.SelectedIndex == 0;
        // Clears the previous output before the run, so a failed or dropped result leaves the
        // output empty.
        InvalidateOutput();
        StatusText.Text = "Преобразование…";
        if (kind == TextTransformKind.Php)
        {
            // In PHP mode, JSON highlighting follows whichever side holds JSON. For serialize that
            // is the input; for unserialize it is the output, which also gets folding.
            Input.SetJsonSyntax(!reverse); Output.SetJsonSyntax(reverse); Output.FoldingEnabled = reverse;
            InputLabel.Text = reverse ? "PHP serialized" : "Исходный JSON"; OutputLabel.Text = reverse ? "JSON" : "PHP serialized";
        }
        try
        {
            // Task.Run keeps Apply off the UI thread. The token reaches both the semaphore wait
            // and Apply.
            var result = await Task.Run(async () =>
            {
                await worker.WaitAsync(cancellation.Token);
                try { return TextTransforms.Apply(kind, input, reverse, form, cancellation.Token); }
                finally { worker.Release(); }
            });
            // Drops the result if this run was cancelled or the input changed meanwhile. Example:
            // the snapshot is revision 5 and the user types, making it 6; the output stays
            // cleared.
            if (cancellation.IsCancellationRequested || current != revision) return;
            StatusText.Text = result.Message;
            if (result.Success)
            {
                Output.Text = result.Output;
                SaveOutputButton.IsEnabled = UseOutputButton.IsEnabled = true;
                // Copying stays disabled for empty output or output containing a NUL character.
                // Save stays available, and the status text points the user to saving a file.
                var hasNul = Output.Text.Contains('\0');
                CopyOutputButton.IsEnabled = Output.Text.Length > 0 && !hasNul;
                if (hasNul) StatusText.Text += " · нулевые байты: сохраните результат в файл";
            }
            else
            {
                errorOffset = result.ErrorOffset;
                GoToErrorButton.Visibility = errorOffset >= 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        catch (OperationCanceledException) { if (current == revision) StatusText.Text = "Преобразование отменено"; }
        catch (Exception)
        {
            // Any other failure becomes a generic message and is otherwise swallowed.
            if (current == revision) StatusText.Text = "Не удалось преобразовать данные. Проверьте ввод и его размер.";
        }
        finally { if (ReferenceEquals(pending, cancellation)) pending = null; cancellation.Dispose(); }
    }

    private async void Forward(object sender, RoutedEventArgs e) => await ConvertAsync(false);
    private async void Reverse(object sender, RoutedEventArgs e) => await ConvertAsync(true);

    private async void InputKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+Enter converts forward and Ctrl+Shift+Enter converts in reverse. Any other modifier
        // combination, such as one with Alt, is ignored.
        var shortcut = e.Key == Key.Enter
            && (Keyboard.Modifiers is ModifierKeys.Control or (ModifierKeys.Control | ModifierKeys.Shift));
        if (!shortcut) return;
        e.Handled = true; await ConvertAsync(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
    }
    private void ClearInput(object sender, RoutedEventArgs e) { Input.Clear(); Input.Focus(); }
    private void UseOutput(object sender, RoutedEventArgs e)
    {
        if (UseOutputButton.IsEnabled) { Input.Text = Output.Text; Input.Focus(); }
    }
    private void GoToError(object sender, RoutedEventArgs e)
    {
        if (errorOffset < 0) return;
        // The offset is clamped to the input length. At the very end, a zero-length selection
        // places the caret instead of selecting one character.
        var offset = Math.Min(errorOffset, Input.Text.Length);
        Input.Focus();
        Input.Select(offset, offset < Input.Text.Length ? 1 : 0);
        Input.ScrollToLine(Input.GetLineIndexFromCharacterIndex(offset) + 1);
    }
    private void CopyOutput(object sender, RoutedEventArgs e)
    {
        if (!CopyOutputButton.IsEnabled) return;
        try
        {
            // WPF reports a clipboard held by another process as a COMException, caught below.
            Clipboard.SetText(Output.Text);
            CopyIcon.Kind = "check"; // «Копировать» в этом окне копирует вывод, не входные данные
            // Restarting the timer keeps the check icon for two seconds after the most recent
            // copy.
            copyFeedback.Stop(); copyFeedback.Start();
        }
        catch (System.Runtime.InteropServices.COMException) { StatusText.Text = "Буфер обмена занят. Повторите копирование."; }
    }
    private async void OpenInput(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Открыть исходные данные", Filter = "Текстовые файлы|*.txt;*.json;*.php;*.dat|Все файлы|*.*", CheckFileExists = true };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            using var stream = File.OpenRead(dialog.FileName);
            // The 8 MiB size check runs before any decoding.
            if (stream.Length > 8L * 1024 * 1024) { StatusText.Text = "Файл слишком большой."; return; }
            // The strict UTF-8 decoder throws DecoderFallbackException on invalid bytes. Because
            // BOM detection is on, a byte-order mark can switch the encoding.
            using var reader = new StreamReader(stream, new System.Text.UTF8Encoding(false, true), true);
            // One slot more than the character limit. Filling that extra slot shows the
            // file is too long without reading all of it.
            var buffer = new char[JsonUtility.MaximumCharacters + 1];
            // ReadBlockAsync fills the buffer until it is full or the file ends.
            var count = await reader.ReadBlockAsync(buffer);
            if (count > JsonUtility.MaximumCharacters) { StatusText.Text = "Максимум — 2 млн символов."; return; }
            Input.Text = new string(buffer, 0, count);
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is DecoderFallbackException)
        { StatusText.Text = "Не удалось прочитать файл. Проверьте доступ и кодировку."; }
    }
    private async void SaveOutput(object sender, RoutedEventArgs e)
    {
        if (!SaveOutputButton.IsEnabled) return;
        var dialog = new Microsoft.Win32.SaveFileDialog { Title = "Сохранить результат", Filter = "Текст UTF-8|*.txt|JSON|*.json", FileName = "result.txt", AddExtension = true, DefaultExt = ".txt" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // Writes UTF-8 without a BOM and keeps NUL characters that the clipboard path refuses.
        try { await File.WriteAllTextAsync(dialog.FileName, Output.Text, new System.Text.UTF8Encoding(false)); }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
        { StatusText.Text = "Не удалось сохранить результат. Проверьте доступ и свободное место."; }
    }

    private void EditorsResized(object sender, SizeChangedEventArgs e)
    {
        // Below 780 pixels wide, the output frame moves under the input in row 1. Otherwise it
        // sits in column 2, with a 16-pixel gap.
        var narrow = Editors.ActualWidth < 780;
        MiddleGap.Width = new GridLength(narrow ? 0 : 16);
        RightColumn.Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        BottomRow.Height = narrow ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        Grid.SetColumn(OutputFrame, narrow ? 0 : 2);
        Grid.SetRow(OutputFrame, narrow ? 1 : 0);
        OutputFrame.Margin = new Thickness(0, narrow ? 12 : 0, 0, 0);
    }

    internal void FocusInput() => Input.Focus();

    /// <summary>
    /// Drives the pane through its own UI paths and throws at the first failed check. It returns
    /// the messages of the checks that passed.
    /// </summary>
    internal async Task<IEnumerable<string>> AuditTransformAsync()
    {
        var checks = new List<string>();
        void Check(bool ok, string message)
        {
            if (!ok) throw new Exception("Transform UI: " + message);
            checks.Add(message);
        }

        var raw = kind == TextTransformKind.Url ? "Привет мир +" : "{\"name\":\"Привет\",\"ok\":true}";
        Input.Text = raw;
        await ConvertAsync(false);
        Check(Input.Text == raw && CopyOutputButton.IsEnabled && Output.Text.Length > 0, "conversion preserves input: " + kind);
        var converted = Output.Text;
        Input.Text = converted;
        await ConvertAsync(true);
        // PHP output is compared as parsed JSON trees, so formatting differences do not fail the
        // check.
        Check(kind == TextTransformKind.Url
                ? Output.Text == raw
                : System.Text.Json.Nodes.JsonNode.DeepEquals(System.Text.Json.Nodes.JsonNode.Parse(Output.Text), System.Text.Json.Nodes.JsonNode.Parse(raw)),
            "both directions work in UI: " + kind);
        // These inputs are meant to fail in the reverse direction. The check confirms that the
        // output and its buttons are cleared.
        Input.Text = kind == TextTransformKind.Url ? "%GG" : "s:2:\"Привет\";";
        await ConvertAsync(true);
        Check(!CopyOutputButton.IsEnabled && !SaveOutputButton.IsEnabled && Output.Text.Length == 0, "error removes stale output: " + kind);
        Input.Text = raw;
        // The conversion is started without awaiting it, and the input is changed straight away.
        // The edit bumps the revision, so the first result must not appear.
        var staleConversion = ConvertAsync(false);
        Input.Text = kind == TextTransformKind.Url ? "new" : "[]";
        await staleConversion;
        Check(Output.Text.Length == 0 && !CopyOutputButton.IsEnabled, "stale async result cannot replace new input: " + kind);
        if (kind == TextTransformKind.Url)
        {
            Input.Clear();
            await ConvertAsync(false);
            Check(Output.Text.Length == 0 && !CopyOutputButton.IsEnabled && SaveOutputButton.IsEnabled,
                "empty URL result can be saved without an invalid clipboard operation");
            // Decoding "%00" yields a single NUL character, which exercises the copy-disabled,
            // save-enabled path.
            Input.Text = "%00";
            await ConvertAsync(true);
            Check(Output.Text == "\0" && !CopyOutputButton.IsEnabled && SaveOutputButton.IsEnabled,
                "NUL output is saved to file rather than truncated in clipboard");
        }
        return checks;
    }

    /// <summary>
    /// Fills the pane with sample input and converts it. The PHP sample is unserialized into JSON.
    /// </summary>
    internal async Task SeedTransformPreviewAsync()
    {
        if (kind == TextTransformKind.Url)
        {
            Input.Text = "https://example.com/search?q=Привет мир&tag=работа + заметки";
            await ConvertAsync(false);
        }
        else
        {
            Input.Text = "a:3:{s:4:\"name\";s:12:\"Привет\";s:6:\"active\";b:1;s:5:\"items\";a:2:{i:0;i:10;i:1;i:20;}}";
            await ConvertAsync(true);
        }
    }
}
