using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GallaLin;

/// <summary>
/// A press in the folder or account list that may become an order drag: the drag scope and vault
/// epoch it was made in, which list, and where it started across.
/// </summary>
internal sealed record VaultDragEvent(Guid Scope, int Epoch, bool Folder, double X);

/// <summary>
/// Geometry and hints for dragging in the password pane: sites within their list, folders and
/// accounts within theirs.
/// </summary>
internal static class VaultDragVisuals
{
    /// <summary>
    /// The band, in pixels, at the top and bottom of a list where a drag scrolls it.
    /// </summary>
    internal const double ScrollZone = 24;
    /// <summary>
    /// The least time between two scroll steps, in Environment.TickCount64 units (milliseconds).
    /// </summary>
    internal const long ScrollIntervalTicks = 80;

    /// <summary>
    /// The target's row (null when not realized), its bounds in the list's coordinates and
    /// whether the pointer falls after it.
    /// </summary>
    internal sealed record InlineLayout(FrameworkElement? Row, Rect TargetBounds, bool After);

    /// <summary>
    /// The row under the pointer in an order drag, and the horizontal distance from the press,
    /// clamped.
    /// </summary>
    internal sealed record HorizontalLayout(FrameworkElement Row, double Correction);

    /// <summary>
    /// Past the middle of the target's row, along the chosen axis and moved by the correction,
    /// the pointer falls after it. A row that is not realized gives empty bounds and no hint.
    /// </summary>
    internal static InlineLayout Resolve(ListBox list, VaultSiteCard target, Point point, bool horizontal, double correction)
    {
        var row = list.ItemContainerGenerator.ContainerFromItem(target) as FrameworkElement;
        var bounds = row is null ? Rect.Empty : row.TransformToAncestor(list).TransformBounds(new Rect(row.RenderSize));
        bool after = horizontal
            ? point.X + correction > bounds.X + bounds.Width / 2
            : point.Y + correction > bounds.Y + bounds.Height / 2;
        return new(row, bounds, after);
    }

    internal static void ApplyInline(MainWindow.InsertionHint hint, InlineLayout? layout)
    {
        if (layout?.Row is { } row) hint.Show(row, layout.After);
        else hint.Clear();
    }

    internal static double HorizontalCorrection(double startX, double x) => x - startX;

    internal static HorizontalLayout? ResolveHorizontal(FrameworkElement? row, double correction, double min, double max)
        => row is null ? null : new(row, Math.Clamp(correction, min, max));

    /// <summary>
    /// Marks the row the way the drop handler places the item: after it while the correction
    /// stays under 88.
    /// </summary>
    internal static void ApplyHorizontal(MainWindow.InsertionHint hint, HorizontalLayout? layout)
    {
        if (layout is null) hint.Clear();
        else hint.Show(layout.Row, layout.Correction < 88);
    }

    /// <summary>
    /// A press on a card is armed until a move past the drag threshold disarms it, so a release
    /// while it is still armed ended near the press point: a click.
    /// </summary>
    internal static bool PointerIsNearDragStart(bool armed, MouseButtonState button)
        => armed && button == MouseButtonState.Released;

    internal static bool ExceedsThreshold(Point start, Point point, double width, double height)
        => Math.Abs(point.X - start.X) >= width || Math.Abs(point.Y - start.Y) >= height;

    /// <summary>
    /// -1 scrolls up when the point is in the top band, 1 down in the bottom band, 0 elsewhere.
    /// </summary>
    internal static int AutoScrollIntent(Rect bounds, Point point, double zone)
        => point.Y < bounds.Top + zone ? -1 : point.Y > bounds.Bottom - zone ? 1 : 0;

    /// <summary>
    /// A drag belongs to the unlock it starts in: none starts while the vault is locked, locking
    /// or busy. Site and account drags carry the open entry, so a revealed password is hidden
    /// before the modal drag loop; a folder drag leaves the editor alone.
    /// </summary>
    internal static void BeginTimelineBoundDrag(PasswordPane pane, bool folder, Func<DragDropEffects> drag)
    {
        if (!pane.IsUnlocked || pane.IsBusy) return;
        if (!folder) pane.HideSecret();
        drag();
    }
}
