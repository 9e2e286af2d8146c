using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
namespace GallaLin;
public partial class MainWindow : Window
{
    sealed record BucketTarget(bool Category, long Id);
    /// <summary>
    /// Show with a point marks the half of the target the point is in. Hide clears a line on the
    /// scope or inside it.
    /// Show returns early when the line already marks the same element and side, so repeated
    /// drag-over events don't flicker or stack adorners. GetAdornerLayer can return null; then
    /// nothing is drawn and Clear stays a no-op.
    /// </summary>
    internal sealed class InsertionHint { InsertLine? line; AdornerLayer? layer; internal void Show(FrameworkElement target, bool after) { if (ReferenceEquals(line?.AdornedElement, target) && line.After == after) return; Clear(); layer = AdornerLayer.GetAdornerLayer(target); if (layer is not null) { line = new(target, after); layer.Add(line); } } internal void Clear() { if (line is not null) layer?.Remove(line); line = null; layer = null; } internal void Show(FrameworkElement target, Point point) => Show(target, point.Y >= target.ActualHeight / 2); internal void Hide(FrameworkElement scope) { if (line is not null && (ReferenceEquals(line.AdornedElement, scope) || scope.IsAncestorOf(line.AdornedElement))) Clear(); } }
    /// <summary>
    /// The line is not hit-testable so it can't intercept drag events. Y is clamped to at least 1
    /// so a zero-height row still shows the line.
    /// </summary>
    sealed class InsertLine : Adorner { internal bool After { get; } internal InsertLine(FrameworkElement target, bool after) : base(target) { After = after; IsHitTestVisible = false; } protected override void OnRender(DrawingContext dc) { var y = After ? Math.Max(1, AdornedElement.RenderSize.Height - 1) : 1; dc.DrawLine(new(new SolidColorBrush(Color.FromRgb(9,102,250)), 2), new(2,y), new(Math.Max(2,AdornedElement.RenderSize.Width-2),y)); } }
    /// <summary>
    /// Register accepts any combination and always reports success.
    /// </summary>
    sealed class DiagnosticHotkey : IHotkey { public string Combination { get; private set; } = "Ctrl + Alt + Space"; public bool Register(string key) { Combination = key; return true; } }
}
