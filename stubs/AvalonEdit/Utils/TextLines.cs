// Stands in for ICSharpCode.AvalonEdit, which no registry here serves. MainWindow.xaml.cs imports
// this namespace; the stand-in's own line counting lives here.
namespace ICSharpCode.AvalonEdit.Utils;

/// <summary>
/// Line breaks are "\n", "\r\n" (counted once) and a lone "\r".
/// </summary>
internal static class TextLines
{
    /// <summary>The one-based number of the line holding <paramref name="offset"/>.</summary>
    internal static int LineNumberAt(string text, int offset)
    {
        var line = 1;
        for (var index = 0; index < offset; index++)
            if (text[index] == '\n' || text[index] == '\r' && (index + 1 == text.Length || text[index + 1] != '\n'))
                line++;
        return line;
    }

    /// <summary>The offset where the one-based <paramref name="line"/> starts, clamped to the text.</summary>
    internal static int OffsetOfLine(string text, int line)
    {
        for (var index = 0; index < text.Length && line > 1; index++)
            if (text[index] == '\n' || text[index] == '\r' && (index + 1 == text.Length || text[index + 1] != '\n'))
                if (--line == 1) return index + 1;
        return line > 1 ? text.Length : 0;
    }
}
