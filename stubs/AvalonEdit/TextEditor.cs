// Stands in for ICSharpCode.AvalonEdit, which no registry here serves: only the members GallaLin
// calls, over a plain WPF TextBox.
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit;

/// <summary>
/// A code editor: the text lives in the TextBox inside <see cref="TextArea"/>, with optional line
/// numbers and folding markers to its left. Highlighting definitions are kept but not painted.
/// </summary>
public class TextEditor : Control
{
    readonly LineNumberMargin lineNumbers;

    public TextEditor()
    {
        TextArea = new TextArea();
        Document = TextArea.Document;
        lineNumbers = new LineNumberMargin(TextArea);
        // Focus() on the editor is passed to the text box, and Tab goes straight to the text box.
        IsTabStop = false;
        TextArea.SetBinding(BackgroundProperty, new Binding(nameof(Background)) { Source = this });
        TextArea.SetBinding(ForegroundProperty, new Binding(nameof(Foreground)) { Source = this });
        TextArea.Box.TextChanged += (_, _) => TextChanged?.Invoke(this, EventArgs.Empty);
        AddLogicalChild(TextArea);
        AddVisualChild(TextArea);
    }

    public TextArea TextArea { get; }
    /// <summary>The document is the text box's own text, so it is never replaced.</summary>
    public TextDocument Document { get; }
    public TextEditorOptions Options { get; } = new();
    public IHighlightingDefinition? SyntaxHighlighting { get; set; }

    /// <summary>Raised when <see cref="Document"/> is replaced, which this stand-in never does.</summary>
    public event EventHandler? DocumentChanged { add { } remove { } }
    public event EventHandler? TextChanged;

    [AllowNull]
    public string Text
    {
        get => TextArea.Box.Text;
        set => TextArea.Box.Text = value ?? "";
    }

    public bool WordWrap
    {
        get => TextArea.Box.TextWrapping == TextWrapping.Wrap;
        set => TextArea.Box.TextWrapping = value ? TextWrapping.Wrap : TextWrapping.NoWrap;
    }

    public bool IsReadOnly
    {
        get => TextArea.Box.IsReadOnly;
        set => TextArea.Box.IsReadOnly = value;
    }

    public bool ShowLineNumbers
    {
        get => TextArea.LeftMargins.Contains(lineNumbers);
        set
        {
            if (value == ShowLineNumbers) return;
            if (value) TextArea.LeftMargins.Insert(0, lineNumbers);
            else TextArea.LeftMargins.Remove(lineNumbers);
        }
    }

    public Brush LineNumbersForeground
    {
        get => lineNumbers.Foreground;
        set { lineNumbers.Foreground = value; lineNumbers.InvalidateVisual(); }
    }

    public int SelectionStart => TextArea.Box.SelectionStart;
    public int SelectionLength => TextArea.Box.SelectionLength;
    public void Select(int start, int length) => TextArea.Box.Select(start, length);
    public void Clear() => TextArea.Box.Clear();

    /// <summary>Scrolls the one-based document line into view.</summary>
    public void ScrollToLine(int line)
    {
        var index = TextArea.Box.GetLineIndexFromCharacterIndex(Utils.TextLines.OffsetOfLine(Text, line));
        if (index >= 0) TextArea.Box.ScrollToLine(index);
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (e.NewFocus == this) TextArea.Box.Focus();
    }

    protected override System.Collections.IEnumerator LogicalChildren => new[] { TextArea }.GetEnumerator();
    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => TextArea;
}

/// <summary>Editor settings. They are kept; the plain text box has no hyperlinks, tab conversion or current-line highlight.</summary>
public sealed class TextEditorOptions
{
    public int IndentationSize { get; set; } = 4;
    public bool ConvertTabsToSpaces { get; set; }
    public bool EnableHyperlinks { get; set; } = true;
    public bool EnableEmailHyperlinks { get; set; } = true;
    public bool HighlightCurrentLine { get; set; }
}
