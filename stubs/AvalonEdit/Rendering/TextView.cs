// Stands in for ICSharpCode.AvalonEdit, which no registry here serves: only the members GallaLin
// calls.
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Rendering;

/// <summary>Current-line colours. They are kept; the plain text box does not draw a current line.</summary>
public sealed class TextView
{
    public Brush? CurrentLineBackground { get; set; }
    public Pen? CurrentLineBorder { get; set; }
}
