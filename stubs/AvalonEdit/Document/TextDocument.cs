// Stands in for ICSharpCode.AvalonEdit, which no registry here serves: only the members GallaLin
// calls, over a plain WPF TextBox.
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.Utils;

namespace ICSharpCode.AvalonEdit.Document;

/// <summary>The editor's text, read from its text box.</summary>
public sealed class TextDocument
{
    readonly TextBox box;

    internal TextDocument(TextBox box)
    {
        this.box = box;
        UndoStack = new UndoStack(box);
    }

    public UndoStack UndoStack { get; }
    public int TextLength => box.Text.Length;
    public char GetCharAt(int offset) => box.Text[offset];
    public DocumentLine GetLineByOffset(int offset)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan((uint)offset, (uint)TextLength, nameof(offset));
        return new DocumentLine(TextLines.LineNumberAt(box.Text, offset));
    }
}

public sealed class DocumentLine
{
    internal DocumentLine(int lineNumber) => LineNumber = lineNumber;
    /// <summary>One-based.</summary>
    public int LineNumber { get; }
}

/// <summary>The text box's own undo: SizeLimit is its UndoLimit.</summary>
public sealed class UndoStack
{
    readonly TextBox box;
    internal UndoStack(TextBox box) => this.box = box;
    public int SizeLimit { get => box.UndoLimit; set => box.UndoLimit = value; }
}
