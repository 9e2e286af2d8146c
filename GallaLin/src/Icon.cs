/*
 * Draws a stroked outline icon, chosen by a string key from a fixed table of path data laid out on
 * a 24-unit grid. The table is parsed once into frozen geometries that every instance shares.
 * Changing Kind or Foreground triggers a redraw. Layout asks for 20x20 unless Width or Height is
 * set, and rendering scales the 24-unit shape uniformly to the smaller side and centres it.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace GallaLin;

public sealed class Icon : FrameworkElement
{
    /// <summary>
    /// Defaults to "note". A key missing from Paths is not rejected here; OnRender simply draws
    /// nothing for it.
    /// </summary>
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(string), typeof(Icon),
        new FrameworkPropertyMetadata("note", FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Shares TextElement's inheritable foreground property, so a brush set on an ancestor flows
    /// down to the icon. The dark slate brush applies only when nothing is inherited or set.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(
        typeof(Icon),
        new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(54, 69, 90)),
            FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Each value uses the mini-language that Geometry.Parse reads, with coordinates inside a 0–24
    /// box. Shapes are only stroked, never filled. Entries like "more" and "bullets" draw 0.1-long
    /// segments that the round caps turn into dots.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Paths = new Dictionary<string, string>
    {
        ["star"] = "M12 2L15 9L22 10L17 15L18 22L12 19L6 22L7 15L2 10L9 9Z",
        ["tasks"] = "M6 3H18A2 2 0 0 1 20 5V19A2 2 0 0 1 18 21H6A2 2 0 0 1 4 19V5A2 2 0 0 1 6 3 M8 8H16 M8 12H16 M8 16H13",
        ["calendar"] = "M5 5H19A2 2 0 0 1 21 7V19A2 2 0 0 1 19 21H5A2 2 0 0 1 3 19V7A2 2 0 0 1 5 5 M7 3V7 M17 3V7 M3 10H21",
        ["upcoming"] = "M5 5H19A2 2 0 0 1 21 7V19A2 2 0 0 1 19 21H5A2 2 0 0 1 3 19V7A2 2 0 0 1 5 5 M7 3V7 M17 3V7 M3 10H21 M10 14L13 16L10 18",
        ["inbox"] = "M5 4H19L22 14V20H2V14Z M2 14H8L10 17H14L16 14H22",
        ["note"] = "M6 3H14L20 9V19A2 2 0 0 1 18 21H6A2 2 0 0 1 4 19V5A2 2 0 0 1 6 3 M14 3V9H20 M8 12H16 M8 16H14",
        ["folder"] = "M3 6A2 2 0 0 1 5 4H9L11 7H19A2 2 0 0 1 21 9V18A2 2 0 0 1 19 20H5A2 2 0 0 1 3 18Z",
        ["search"] = "M18 10A7 7 0 1 1 4 10A7 7 0 1 1 18 10 M15 15L21 21",
        ["settings"] = "M10 3H14L15 6L17 7L20 6L22 10L20 12V14L22 16L20 20L17 19L15 20L14 23H10L9 20L7 19L4 20L2 16L4 14V12L2 10L4 6L7 7L9 6Z M16 13A4 4 0 1 1 8 13A4 4 0 1 1 16 13",
        ["pin"] = "M8 3H16 M9 3V9L6 14H18L15 9V3 M12 14V22",
        ["close"] = "M6 6L18 18 M18 6L6 18",
        ["minimize"] = "M5 12H19",
        ["plus"] = "M12 4V20 M4 12H20",
        ["more"] = "M12 4V4.1 M12 12V12.1 M12 20V20.1",
        ["copy"] = "M9 7V4A1 1 0 0 1 10 3H19A1 1 0 0 1 20 4V15A1 1 0 0 1 19 16H16 M5 7H14A1 1 0 0 1 15 8V20A1 1 0 0 1 14 21H5A1 1 0 0 1 4 20V8A1 1 0 0 1 5 7",
        ["import"] = "M12 3V15 M8 11L12 15L16 11 M4 14V20H20V14",
        ["export"] = "M12 16V4 M8 8L12 4L16 8 M4 14V20H20V14",
        ["chevron"] = "M6 9L12 15L18 9",
        ["check"] = "M5 12L10 17L20 6",
        ["saved"] = "M22 12A10 10 0 1 1 2 12A10 10 0 1 1 22 12 M7 12L11 16L17 8",
        ["lock"] = "M6 10H18V21H6Z M8 10V6A4 4 0 0 1 16 6V10 M12 14V17",
        ["key"] = "M14 4A6 6 0 1 1 11 15L5 21H2V18L8 12A6 6 0 0 1 14 4 M16 7L17 8",
        ["user"] = "M16 7A4 4 0 1 1 8 7A4 4 0 1 1 16 7 M4 21V19A8 8 0 0 1 20 19V21",
        ["edit"] = "M12 3H5A2 2 0 0 0 3 5V19A2 2 0 0 0 5 21H19A2 2 0 0 0 21 19V12 M17 3L21 7L11 17L7 18L8 14Z M15 5L19 9",
        ["eye"] = "M2 12Q12 0 22 12Q12 24 2 12 M15 12A3 3 0 1 1 9 12A3 3 0 1 1 15 12",
        ["shuffle"] = "M3 6H6C10 6 14 18 18 18H21 M17 14L21 18L17 22 M3 18H6C10 18 14 6 18 6H21 M17 2L21 6L17 10",
        ["external"] = "M14 3H21V10 M21 3L10 14 M10 4H4V20H20V14",
        ["clock"] = "M22 12A10 10 0 1 1 2 12A10 10 0 1 1 22 12 M12 6V12L16 14",
        ["utilities"] = "M4 3H9V8H4Z M15 3H20V8H15Z M4 15H9V20H4Z M15 15H20V20H15Z",
        ["url-codec"] = "M5 20L19 4 M8 6A2 2 0 1 1 4 6A2 2 0 1 1 8 6 M20 18A2 2 0 1 1 16 18A2 2 0 1 1 20 18",
        ["serialize"] = "M7 3H3V21H7 M17 3H21V21H17 M8 9H16 M13 6L16 9L13 12 M16 16H8 M11 13L8 16L11 19",
        ["swap"] = "M4 7H20 M16 3L20 7L16 11 M20 17H4 M8 13L4 17L8 21",
        ["bullets"] = "M4 6H4.1 M4 12H4.1 M4 18H4.1 M9 6H21 M9 12H21 M9 18H21",
        ["numbered"] = "M3 3H4V8 M3 8H5 M2 12Q5 10 5 13L2 16H5 M9 5H21 M9 12H21 M9 19H21",
        ["table"] = "M3 4H21V20H3Z M3 9H21 M3 14H21 M9 4V20 M15 4V20",
        ["json"] = "M8 3H6Q4 3 4 5V9Q4 12 2 12Q4 12 4 15V19Q4 21 6 21H8 M16 3H18Q20 3 20 5V9Q20 12 22 12Q20 12 20 15V19Q20 21 18 21H16 M11 9L13 12L11 15",
        ["bell"] = "M6 9A6 6 0 0 1 18 9V15L21 18H3L6 15Z M10 21H14",
        ["archive"] = "M3 3H21V7H3Z M5 7V21H19V7 M10 12H14",
        ["trash"] = "M3 6H21 M9 6V3H15V6 M6 6L7 21H17L18 6 M10 10V17 M14 10V17"
    };

    /// <summary>
    /// Must stay below Paths, because static fields initialize in textual order and
    /// CreateGeometries reads Paths.
    /// </summary>
    private static readonly Dictionary<string, Geometry> Geometries = CreateGeometries();

    public string Kind
    {
        get => (string)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    private static Dictionary<string, Geometry> CreateGeometries()
    {
        var result = new Dictionary<string, Geometry>();
        foreach (var item in Paths)
        {
            // Any entry that fails to parse throws inside the type initializer, which makes the
            // whole Icon type unusable.
            var geometry = Geometry.Parse(item.Value);
            // Freezing makes the geometry immutable, so one instance can be shared by every Icon
            // and read across threads.
            geometry.Freeze();
            result.Add(item.Key, geometry);
        }

        return result;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Uses the explicit size where given, otherwise 20 on each axis. For example, Width=32
        // with Height unset measures as 32x20.
        return new Size(double.IsNaN(Width) ? 20 : Width, double.IsNaN(Height) ? 20 : Height);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // The smaller side sets the scale so the square grid always fits. For 32x20, scale = 20/24
        // ≈ 0.833.
        var scale = Math.Min(ActualWidth, ActualHeight) / 24;
        // A zero-size element or an unknown Kind renders nothing.
        if (scale <= 0 || !Geometries.TryGetValue(Kind, out var geometry))
        {
            return;
        }

        // Centres the scaled 24-unit box. For 32x20: x = (32 − 20)/2 = 6 and y = 0. The translate
        // is pushed first, so these offsets are in unscaled units.
        dc.PushTransform(new TranslateTransform((ActualWidth - 24 * scale) / 2, (ActualHeight - 24 * scale) / 2));
        dc.PushTransform(new ScaleTransform(scale, scale));
        // The width is in grid units and scales with the icon, so at 0.833 the line is about 1.37
        // px. The pen is rebuilt on each render to pick up the current Foreground.
        var pen = new Pen(Foreground, 1.65)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        // A null brush means closed shapes stay hollow.
        dc.DrawGeometry(null, pen, geometry);
        // Two pops balance the two pushed transforms.
        dc.Pop();
        dc.Pop();
    }
}
