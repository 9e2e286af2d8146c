using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GallaLin;

/// <summary>
/// A note or task row being dragged. Presentation is the order the list would have after a drop
/// here, with this transfer standing in for the dragged row; the rows themselves do not move until
/// the drop. Only rows of the same group and done state trade places.
/// </summary>
internal sealed class RowTransfer(bool category, long id, long sourceBucket, string group = "", bool done = false)
{
    public bool Category { get; } = category;
    public long Id { get; } = id;
    public long SourceBucket { get; } = sourceBucket;
    public List<RowTransfer> Presentation { get; private set; } = [];
    /// <summary>Index of the dragged row in Presentation.</summary>
    public int Slot { get; private set; }
    /// <summary>Index of the dragged row in the list as shown.</summary>
    public int SourceIndex { get; private set; }
    public bool PredictionMoved => Slot != SourceIndex;
    private readonly string group = group;
    private readonly bool done = done;
    private ListBox? rows;
    private List<RowTransfer> shown = [];

    /// <summary>
    /// Takes the list under the pointer as the one the row is reordered in. A list that does not
    /// hold the row leaves Presentation without it, so the caller ignores the drag there.
    /// </summary>
    public void Present(ListBox list)
    {
        if (ReferenceEquals(rows, list)) return;
        rows = list;
        shown = list.Items.OfType<object>().Select(item => item switch
        {
            TaskItem task when !Category && task.Id == Id => this,
            NoteSummary note when Category && note.Id == Id => this,
            TaskItem task => new RowTransfer(false, task.Id, task.ListId, task.Group, task.IsDone),
            NoteSummary note => new RowTransfer(true, note.Id, note.CategoryId),
            _ => new RowTransfer(Category, 0, 0, "\0")
        }).ToList();
        Presentation = [.. shown];
        Slot = SourceIndex = shown.IndexOf(this);
    }

    /// <summary>
    /// Predicts the drop over a row: the upper half puts the dragged row before it, the lower half
    /// after it. Without a row, the row under p (list coordinates) is used; a point over no row, or
    /// over a row of another group or done state, keeps the shown order.
    /// </summary>
    public void PredictOver(ListBoxItem? row, Visual? hit, Point p)
    {
        if (rows is null || SourceIndex < 0) return;
        if (row is null)
            foreach (var item in rows.Items)
                if (rows.ItemContainerGenerator.ContainerFromItem(item) is ListBoxItem { IsVisible: true } container &&
                    container.TranslatePoint(new Point(), rows).Y is var top && p.Y >= top && p.Y < top + container.ActualHeight)
                {
                    row = container;
                    p = new Point(p.X, p.Y - top);
                    break;
                }
        var index = row is null ? -1 : rows.Items.IndexOf(row.DataContext);
        Presentation = [.. shown];
        Slot = SourceIndex;
        if (index < 0 || index == SourceIndex || shown[index].group != group || shown[index].done != done) return;
        Presentation.Remove(this);
        Slot = Presentation.IndexOf(shown[index]) + (p.Y >= row!.ActualHeight / 2 ? 1 : 0);
        Presentation.Insert(Slot, this);
    }
}

/// <summary>A category or list button being dragged to a new place.</summary>
internal sealed record BucketTransfer(bool Category, long Id);
