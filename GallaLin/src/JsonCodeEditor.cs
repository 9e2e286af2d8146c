/*
 * A JSON text editor built on AvalonEdit that sets a fixed look, loads one shared syntax
 * definition and limits how long the document may grow. Typed or pasted text that would go past
 * JsonUtility.MaximumCharacters is dropped, and InputLimitReached is raised instead. Each edit
 * bumps a revision counter and restarts a 250 ms timer. When the timer fires, JsonFolding.Build
 * scans a copy of the text on a worker thread. The resulting folds are applied only if no newer
 * edit, document swap or folding reinstall happened in between. Folding work stops while the
 * editor is hidden or unloaded, and restarts when it is shown again if its folds are out of date.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Folding;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;

namespace GallaLin;

public sealed class JsonCodeEditor : TextEditor
{
    public event EventHandler? InputLimitReached;

    /// <summary>
    /// The definition is parsed on first access and then shared by every editor instance and by
    /// SetJsonSyntax.
    /// </summary>
    static readonly Lazy<IHighlightingDefinition> JsonSyntax = new(() =>
    {
        using var stream = Application.GetResourceStream(new Uri("pack://application:,,,/GallaLin;component/Assets/JsonSyntax.xshd"))!.Stream;
        using var reader = XmlReader.Create(stream);
        return HighlightingLoader.Load(reader, HighlightingManager.Instance);
    });
    FoldingManager? folding;
    CancellationTokenSource? foldingWork;
    /// <summary>
    /// Each queued change increments this value, and a finished scan is applied only if it still
    /// matches the value captured when that scan started.
    /// </summary>
    int foldingRevision;
    bool foldingEnabled = true;
    readonly DispatcherTimer foldingDelay = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Starting at -1 means it never equals the initial revision of 0, so showing the editor for
    /// the first time schedules a scan.
    /// </summary>
    int appliedFoldingRevision = -1;

    public JsonCodeEditor()
    {
        FontFamily = UiTheme.CodeFont;
        FontSize = UiTheme.CodeFontSize;
        FontWeight = FontWeights.Normal;
        Foreground = UiTheme.EditorInk;
        Background = Brushes.White;
        ShowLineNumbers = true;
        WordWrap = false;
        SyntaxHighlighting = JsonSyntax.Value;
        LineNumbersForeground = Brush("#8A94A6");
        // This adjusts whichever margin is last at this point; InstallFolding later moves the
        // folding margin after it.
        if (TextArea.LeftMargins.LastOrDefault() is FrameworkElement marginLine)
            marginLine.Margin = new Thickness(4, 0, 8, 0);
        Options.IndentationSize = 2;
        Options.ConvertTabsToSpaces = true;
        Options.EnableHyperlinks = false;
        Options.EnableEmailHyperlinks = false;
        Options.HighlightCurrentLine = false;
        TextArea.SetResourceReference(TextArea.SelectionBrushProperty, SystemColors.HighlightBrushKey);
        TextArea.SetResourceReference(TextArea.SelectionForegroundProperty, SystemColors.HighlightTextBrushKey);
        TextArea.SelectionBorder = null;
        TextArea.Caret.CaretBrush = UiTheme.EditorInk;
        TextArea.TextView.CurrentLineBackground = Brush("#F5F7FA");
        TextArea.TextView.CurrentLineBorder = new Pen(Brushes.Transparent, 0);
        TextArea.GotKeyboardFocus += delegate { Options.HighlightCurrentLine = true; };
        TextArea.LostKeyboardFocus += delegate { Options.HighlightCurrentLine = false; };
        Document.UndoStack.SizeLimit = 100;
        // TextEntering fires before the text is inserted, so marking it handled keeps the
        // keystroke out of the document.
        TextArea.TextEntering += (_, e) => { if (!CanInsert(e.Text)) { e.Handled = true; InputLimitReached?.Invoke(this, EventArgs.Empty); } };
        DataObject.AddPastingHandler(this, (_, e) =>
        {
            if (e.DataObject.GetData(DataFormats.UnicodeText) is string text && !CanInsert(text))
            {
                e.CancelCommand();
                InputLimitReached?.Invoke(this, EventArgs.Empty);
            }
        });
        InitializeJsonFolding();
    }

    /// <summary>
    /// The selection is subtracted because inserting replaces it, and the long cast keeps the sum
    /// from overflowing. With a limit of 1000, a length of 990 and 5 selected characters, inserting
    /// 20 gives 1005, so the insert is rejected.
    /// </summary>
    bool CanInsert(string text) =>
        (long)(Document.TextLength - SelectionLength) + text.Length <= JsonUtility.MaximumCharacters;
    internal void SetJsonSyntax(bool enabled) => SyntaxHighlighting = enabled ? JsonSyntax.Value : null;
    static SolidColorBrush Brush(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Clamping keeps out-of-range offsets valid for GetLineByOffset, and subtracting one turns the
    /// line number into a zero-based index.
    /// </summary>
    internal int GetLineIndexFromCharacterIndex(int offset) =>
        Document.GetLineByOffset(Math.Clamp(offset, 0, Document.TextLength)).LineNumber - 1;
    public bool FoldingEnabled
    {
        get => foldingEnabled;
        set
        {
            if (foldingEnabled == value)
                return;
            foldingEnabled = value;
            // Any pending or running scan is stopped and the manager is removed, so turning
            // folding off leaves no folds behind, and turning it on starts from a fresh manager.
            foldingDelay.Stop();
            foldingWork?.Cancel();
            if (folding != null)
            {
                FoldingManager.Uninstall(folding);
                folding = null;
            }
            if (value)
            {
                InstallFolding();
                QueueFoldings();
            }
        }
    }

    internal IEnumerable<FoldingSection> Foldings => folding?.AllFoldings ?? Enumerable.Empty<FoldingSection>();

    void InitializeJsonFolding()
    {
        InstallFolding();
        // Replacing Document discards the manager and installs a new one, so folds always belong
        // to the current document.
        DocumentChanged += delegate { foldingWork?.Cancel(); if (folding != null) { FoldingManager.Uninstall(folding); folding = null; } if (FoldingEnabled) InstallFolding(); QueueFoldings(); };
        TextChanged += delegate { QueueFoldings(); };
        // The timer is stopped first so that each queued change causes at most one scan.
        foldingDelay.Tick += async (_, _) => { foldingDelay.Stop(); await RefreshFoldingsAsync(); };
        IsVisibleChanged += delegate
        {
            if (IsVisible && FoldingEnabled)
            {
                // The timer restarts only when an edit arrived after the last applied scan.
                if (appliedFoldingRevision != foldingRevision) foldingDelay.Start();
            }
            else
            {
                foldingDelay.Stop();
                foldingWork?.Cancel();
            }
        };
        Unloaded += delegate { foldingDelay.Stop(); foldingWork?.Cancel(); };
    }

    void InstallFolding()
    {
        folding = FoldingManager.Install(TextArea);
        // Single expects exactly one folding margin. Removing it and adding it again moves it to
        // the end of the left margins, next to the text.
        var margin = TextArea.LeftMargins.OfType<FoldingMargin>().Single();
        TextArea.LeftMargins.Remove(margin);
        TextArea.LeftMargins.Add(margin);
        margin.Margin = new Thickness(0, 0, 6, 0);
        FoldingMargin.SetFoldingMarkerBrush(margin, Brush("#8A94A6"));
        FoldingMargin.SetFoldingMarkerBackgroundBrush(margin, Brushes.White);
        FoldingMargin.SetSelectedFoldingMarkerBrush(margin, Brush("#536176"));
        FoldingMargin.SetSelectedFoldingMarkerBackgroundBrush(margin, Brush("#EEF1F6"));
        FoldingElementGenerator.TextBrush = Brush("#788499");
    }

    void QueueFoldings()
    {
        foldingRevision++;
        foldingWork?.Cancel();
        foldingDelay.Stop();
        if (IsVisible && FoldingEnabled)
            foldingDelay.Start();
    }

    internal async Task RefreshFoldingsAsync()
    {
        foldingDelay.Stop();
        foldingWork?.Cancel();
        if (!FoldingEnabled || folding == null)
            return;
        // The manager, document, revision and text are captured before the await so that the
        // result can be checked against the state at that time.
        var manager = folding;
        var cancellation = new CancellationTokenSource();
        foldingWork = cancellation;
        var revision = foldingRevision;
        var document = Document;
        var text = Text;
        try
        {
            var foldings = await Task.Run(() => JsonFolding.Build(text, cancellation.Token));
            // The result is dropped if the scan was cancelled, the text changed again, the
            // document was replaced or folding was reinstalled while the scan ran.
            if (!cancellation.IsCancellationRequested && revision == foldingRevision && document == Document && manager == folding)
            {
                manager.UpdateFoldings(foldings, -1);
                appliedFoldingRevision = revision;
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // The field is cleared only if no newer refresh has replaced it with its own token.
            if (foldingWork == cancellation)
                foldingWork = null;
            cancellation.Dispose();
        }
    }

    internal void RevealOffset(int offset)
    {
        if (folding == null)
            return;
        // Every fold around the clamped offset is opened, so the text at that offset becomes
        // visible.
        foreach (var fold in folding.GetFoldingsContaining(Math.Clamp(offset, 0, Document.TextLength)).ToArray())
            fold.IsFolded = false;
    }
}

internal static class JsonFolding
{
    /// <summary>
    /// A single pass keeps a stack of open brackets and skips string contents, honouring backslash
    /// escapes. Only blocks whose opening and closing brackets sit on different lines become folds.
    /// </summary>
    internal static IReadOnlyList<NewFolding> Build(string text, CancellationToken cancellation = default)
    {
        var stack = new Stack<(char Open, int ContentStart, int Line)>();
        var foldings = new List<NewFolding>();
        var inString = false;
        var escaped = false;
        var line = 0;
        for (var index = 0; index < text.Length; index++)
        {
            // Cancellation is checked once every 1024 characters, when the low ten bits of the
            // index are zero.
            if ((index & 1023) == 0)
                cancellation.ThrowIfCancellationRequested();
            var character = text[index];
            // A CRLF pair counts as one line break, at its LF; a lone CR also counts.
            if (character == '\n' || (character == '\r' && (index + 1 == text.Length || text[index + 1] != '\n')))
                line++;
            if (inString)
            {
                if (escaped)
                    escaped = false;
                else if (character == '\\')
                    escaped = true;
                else if (character == '"')
                    inString = false;
                continue;
            }
            if (character == '"') { inString = true; continue; }
            if (character is '[' or '{')
            {
                // Nesting is capped at 128. Opening bracket 129 ends the scan, and the folds found
                // so far are kept.
                if (stack.Count == 128)
                    break;
                stack.Push((character, index + 1, line));
            }
            else if (character is ']' or '}' && stack.Count > 0)
            {
                var open = stack.Pop();
                // A mismatched closing bracket clears every pending opener, and the scan carries
                // on from there.
                if (open.Open != (character == '}' ? '{' : '['))
                    stack.Clear();
                else if (open.Line != line && open.ContentStart < index)
                    foldings.Add(new NewFolding(open.ContentStart, index) { Name = " … " });
            }
        }
        // Inner blocks close before their parents, so the list is built inner-first; sorting by
        // start offset puts outer folds ahead of inner ones.
        return foldings.OrderBy(f => f.StartOffset).ToArray();
    }
}
