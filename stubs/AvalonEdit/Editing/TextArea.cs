// Stands in for ICSharpCode.AvalonEdit, which no registry here serves: only the members GallaLin
// calls, over a plain WPF TextBox.
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using ICSharpCode.AvalonEdit.Utils;

namespace ICSharpCode.AvalonEdit.Editing;

/// <summary>The text box with its left margins (line numbers, folding markers).</summary>
public class TextArea : Control
{
    public static readonly DependencyProperty SelectionBrushProperty = DependencyProperty.Register(
        nameof(SelectionBrush), typeof(Brush), typeof(TextArea),
        new FrameworkPropertyMetadata(null, (d, e) => ((TextArea)d).Box.SelectionBrush = (Brush)e.NewValue));
    public static readonly DependencyProperty SelectionForegroundProperty = DependencyProperty.Register(
        nameof(SelectionForeground), typeof(Brush), typeof(TextArea),
        new FrameworkPropertyMetadata(null, (d, e) => ((TextArea)d).Box.SelectionTextBrush = (Brush)e.NewValue));

    readonly DockPanel root = new();
    readonly StackPanel margins = new() { Orientation = Orientation.Horizontal };
    bool linesQueued;

    public TextArea()
    {
        // Keyboard focus goes to the inner text box, unlike AvalonEdit, whose TextArea itself
        // takes focus.
        Focusable = false;
        Box = new TextBox
        {
            AcceptsReturn = true, BorderThickness = new Thickness(0),
            TextWrapping = TextWrapping.NoWrap,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Box.SetBinding(BackgroundProperty, new Binding(nameof(Background)) { Source = this });
        Box.SetBinding(ForegroundProperty, new Binding(nameof(Foreground)) { Source = this });
        Document = new TextDocument(Box);
        Caret = new Caret(Box);
        Box.PreviewTextInput += (_, e) => TextEntering?.Invoke(this, e);
        Box.TextChanged += (_, _) => QueueLines();
        Box.SizeChanged += (_, _) => QueueLines();
        Box.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => QueueLines()));
        LeftMargins.CollectionChanged += (_, _) =>
        {
            margins.Children.Clear();
            foreach (var margin in LeftMargins) margins.Children.Add(margin);
        };
        DockPanel.SetDock(margins, Dock.Left);
        root.Children.Add(margins);
        root.Children.Add(Box);
        AddLogicalChild(root);
        AddVisualChild(root);
    }

    internal TextBox Box { get; }
    internal TextDocument Document { get; }
    public ObservableCollection<UIElement> LeftMargins { get; } = new();
    public Caret Caret { get; }
    /// <summary>
    /// This TextView is never added to the layout or tied to the text box, unlike AvalonEdit, where
    /// the TextArea's TextView renders the document.
    /// </summary>
    public TextView TextView { get; } = new();
    /// <summary>Kept; the text box draws its selection without a border.</summary>
    public Pen? SelectionBorder { get; set; }
    public Brush SelectionBrush { get => (Brush)GetValue(SelectionBrushProperty); set => SetValue(SelectionBrushProperty, value); }
    public Brush SelectionForeground { get => (Brush)GetValue(SelectionForegroundProperty); set => SetValue(SelectionForegroundProperty, value); }
    /// <summary>Raised before typed text is inserted; setting Handled stops the insertion.</summary>
    public event TextCompositionEventHandler? TextEntering;

    /// <summary>The document lines that start inside the view, read after the last layout.</summary>
    internal IReadOnlyList<VisibleLine> VisibleLines { get; private set; } = [];
    internal int LineCount { get; private set; } = 1;

    void QueueLines()
    {
        if (linesQueued) return;
        linesQueued = true;
        // Loaded priority runs after layout, so the text box reports the new line positions.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, ReadLines);
    }

    void ReadLines()
    {
        linesQueued = false;
        var text = Box.Text;
        var lines = new List<VisibleLine>();
        int first = Box.GetFirstVisibleLineIndex(), last = Box.GetLastVisibleLineIndex(), number = 0;
        for (var index = first; first >= 0 && index <= last; index++)
        {
            var offset = Box.GetCharacterIndexFromLineIndex(index);
            // A wrapped continuation of a longer line gets no number.
            if (offset < 0 || offset > 0 && text[offset - 1] is not ('\n' or '\r')) continue;
            var place = Box.GetRectFromCharacterIndex(offset);
            if (place.IsEmpty) continue;
            number = number == 0 ? TextLines.LineNumberAt(text, offset) : number + 1;
            var end = text.IndexOfAny(['\r', '\n'], offset);
            lines.Add(new(number, offset, end < 0 ? text.Length : end, place.Top, place.Height));
        }
        VisibleLines = lines;
        LineCount = TextLines.LineNumberAt(text, text.Length);
        foreach (var margin in LeftMargins) { margin.InvalidateMeasure(); margin.InvalidateVisual(); }
    }

    protected override System.Collections.IEnumerator LogicalChildren => new[] { root }.GetEnumerator();
    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => root;
}

/// <summary>A document line shown in the view: its number, its offsets and where it is drawn.</summary>
internal readonly record struct VisibleLine(int Number, int Offset, int End, double Top, double Height);

public sealed class Caret
{
    readonly TextBox box;
    internal Caret(TextBox box) => this.box = box;
    public Brush CaretBrush { get => box.CaretBrush; set => box.CaretBrush = value; }
}

/// <summary>Draws the document line numbers, right-aligned, beside the lines in view.</summary>
internal sealed class LineNumberMargin : FrameworkElement
{
    readonly TextArea area;
    internal LineNumberMargin(TextArea area) => this.area = area;
    internal Brush Foreground { get; set; } = Brushes.Gray;

    FormattedText Format(string text) => new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
        new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
        TextElement.GetFontSize(this), Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    protected override Size MeasureOverride(Size availableSize) =>
        new(Format(new string('9', area.LineCount.ToString(CultureInfo.InvariantCulture).Length)).Width, 0);

    protected override void OnRender(DrawingContext drawing)
    {
        foreach (var line in area.VisibleLines)
        {
            var number = Format(line.Number.ToString(CultureInfo.InvariantCulture));
            drawing.DrawText(number, new Point(ActualWidth - number.Width, line.Top));
        }
    }
}
