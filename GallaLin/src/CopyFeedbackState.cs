using System.Windows.Media;

namespace GallaLin;

/// <summary>
/// What a copy button's icon showed before its check mark, and the revision of its latest click.
/// </summary>
internal sealed class CopyFeedbackState(string kind, Brush foreground)
{
    public int Revision { get; set; }
    public string Kind { get; } = kind;
    public Brush Foreground { get; } = foreground;
}
