// Stands in for ICSharpCode.AvalonEdit, which no registry here serves: only the members GallaLin
// calls. Folds are kept, reported and marked in the margin; the plain text box still shows folded
// text.
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Folding;

/// <summary>A fold to create: the range [StartOffset, EndOffset) of the text.</summary>
public sealed class NewFolding
{
    public NewFolding(int start, int end)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(start, end);
        StartOffset = start;
        EndOffset = end;
    }

    public int StartOffset { get; set; }
    public int EndOffset { get; set; }
    public string? Name { get; set; }
}

public sealed class FoldingSection
{
    readonly FoldingManager manager;
    bool folded;

    internal FoldingSection(FoldingManager manager, NewFolding folding, bool folded)
    {
        this.manager = manager;
        (StartOffset, EndOffset, Title, this.folded) = (folding.StartOffset, folding.EndOffset, folding.Name, folded);
    }

    public int StartOffset { get; }
    public int EndOffset { get; }
    public string? Title { get; }

    public bool IsFolded
    {
        get => folded;
        set { folded = value; manager.Margin.InvalidateVisual(); }
    }
}

/// <summary>Holds the folds of one text area and shows them in a <see cref="FoldingMargin"/>.</summary>
public sealed class FoldingManager
{
    readonly TextArea area;
    List<FoldingSection> foldings = [];

    FoldingManager(TextArea area)
    {
        this.area = area;
        Margin = new FoldingMargin(area, this);
    }

    internal FoldingMargin Margin { get; }
    /// <summary>In order of start offset.</summary>
    public IEnumerable<FoldingSection> AllFoldings => foldings;

    public static FoldingManager Install(TextArea textArea)
    {
        var manager = new FoldingManager(textArea);
        textArea.LeftMargins.Add(manager.Margin);
        return manager;
    }

    public static void Uninstall(FoldingManager manager) => manager.area.LeftMargins.Remove(manager.Margin);

    /// <summary>
    /// Replaces the folds with <paramref name="newFoldings"/>. A fold over the same range stays
    /// folded. With <paramref name="firstErrorOffset"/> at 0 or more, the new list is taken as
    /// complete only before that offset, and the old folds from there on are kept.
    /// </summary>
    public void UpdateFoldings(IEnumerable<NewFolding> newFoldings, int firstErrorOffset)
    {
        var folded = foldings.Where(f => f.IsFolded).Select(f => (f.StartOffset, f.EndOffset)).ToHashSet();
        var updated = newFoldings.Where(f => firstErrorOffset < 0 || f.StartOffset < firstErrorOffset)
            .Select(f => new FoldingSection(this, f, folded.Contains((f.StartOffset, f.EndOffset))))
            .Concat(foldings.Where(f => firstErrorOffset >= 0 && f.StartOffset >= firstErrorOffset));
        foldings = updated.OrderBy(f => f.StartOffset).ToList();
        Margin.InvalidateVisual();
    }

    public IEnumerable<FoldingSection> GetFoldingsContaining(int offset) =>
        foldings.Where(f => f.StartOffset <= offset && offset <= f.EndOffset);
}

/// <summary>Draws a marker box at each line where a fold starts: "−" when open, "+" when folded.</summary>
public sealed class FoldingMargin : FrameworkElement
{
    public static readonly DependencyProperty FoldingMarkerBrushProperty = DependencyProperty.RegisterAttached(
        "FoldingMarkerBrush", typeof(Brush), typeof(FoldingMargin), new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty FoldingMarkerBackgroundBrushProperty = DependencyProperty.RegisterAttached(
        "FoldingMarkerBackgroundBrush", typeof(Brush), typeof(FoldingMargin), new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>Kept; the stand-in draws no hover state.</summary>
    public static readonly DependencyProperty SelectedFoldingMarkerBrushProperty = DependencyProperty.RegisterAttached(
        "SelectedFoldingMarkerBrush", typeof(Brush), typeof(FoldingMargin), new FrameworkPropertyMetadata(Brushes.Black));
    public static readonly DependencyProperty SelectedFoldingMarkerBackgroundBrushProperty = DependencyProperty.RegisterAttached(
        "SelectedFoldingMarkerBackgroundBrush", typeof(Brush), typeof(FoldingMargin), new FrameworkPropertyMetadata(Brushes.White));

    public static void SetFoldingMarkerBrush(DependencyObject element, Brush value) => element.SetValue(FoldingMarkerBrushProperty, value);
    public static void SetFoldingMarkerBackgroundBrush(DependencyObject element, Brush value) => element.SetValue(FoldingMarkerBackgroundBrushProperty, value);
    public static void SetSelectedFoldingMarkerBrush(DependencyObject element, Brush value) => element.SetValue(SelectedFoldingMarkerBrushProperty, value);
    public static void SetSelectedFoldingMarkerBackgroundBrush(DependencyObject element, Brush value) => element.SetValue(SelectedFoldingMarkerBackgroundBrushProperty, value);

    readonly TextArea area;
    readonly FoldingManager manager;

    internal FoldingMargin(TextArea area, FoldingManager manager) => (this.area, this.manager) = (area, manager);

    protected override Size MeasureOverride(Size availableSize) => new(14, 0);

    protected override void OnRender(DrawingContext drawing)
    {
        var pen = new Pen((Brush)GetValue(FoldingMarkerBrushProperty), 1);
        var fill = (Brush)GetValue(FoldingMarkerBackgroundBrushProperty);
        foreach (var line in area.VisibleLines)
        {
            var fold = manager.AllFoldings.FirstOrDefault(f => f.StartOffset >= line.Offset && f.StartOffset <= line.End);
            if (fold is null) continue;
            var middle = new Point(ActualWidth / 2, line.Top + line.Height / 2);
            drawing.DrawRectangle(fill, pen, new Rect(middle.X - 4.5, middle.Y - 4.5, 9, 9));
            drawing.DrawLine(pen, new Point(middle.X - 2.5, middle.Y), new Point(middle.X + 2.5, middle.Y));
            if (fold.IsFolded) drawing.DrawLine(pen, new Point(middle.X, middle.Y - 2.5), new Point(middle.X, middle.Y + 2.5));
        }
    }
}

/// <summary>The brush of the text that stands for a folded section; kept, since nothing is folded away.</summary>
public static class FoldingElementGenerator
{
    public static Brush TextBrush { get; set; } = Brushes.Gray;
}
