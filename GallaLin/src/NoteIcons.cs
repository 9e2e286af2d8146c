/*
 * Defines a fixed catalogue of note icons and draws them. Each icon pairs a key, a Russian display
 * name, a hex colour and SVG-style path data laid out in a 24-unit box. NoteGlyph parses every
 * path and colour once into frozen geometry and pens, keyed by icon key. At render time it
 * resolves its Key through NoteIcons.Get, so an unknown key draws the first icon instead of
 * failing, and scales the 24-unit drawing to fit its own size.
 */
using System.Windows;
using System.Windows.Media;
namespace GallaLin;
public sealed record NoteIconSpec(string Key, string Name, string Color, string Path);
public static class NoteIcons
{
    /// <summary>
    /// Order matters: the first entry is the fallback returned by Get. A few paths reach slightly
    /// outside 0–24 (for example -3 or 27), and the render margin absorbs this.
    /// </summary>
    public static readonly NoteIconSpec[] All =
    [
        new("note","Документ","#377DF2","M5 3H14L19 8V21H5Z M14 3V8H19 M8 12H16 M8 16H14"),
        new("checklist","Список дел","#0966FA","M3 6L5 8L8 4 M11 6H21 M3 13L5 15L8 11 M11 13H21 M4 20H7 M11 20H21"),
        new("notebook","Блокнот","#20A348","M6 3H20V21H6Z M3 6H8 M3 11H8 M3 17H8 M11 7H16 M11 11H16"),
        new("bookmark","Закладка","#F07822","M6 3H18V22L12 18L6 22Z"),
        new("star","Важное","#D49A00","M12 2L15 9L23 10L17 15L19 23L12 19L5 23L7 15L1 10L9 9Z"),
        new("heart","Личное","#ED4568","M12 21L3 12C-3 3 8 0 12 7C16 0 27 3 21 12Z"),
        new("briefcase","Работа","#A86628","M3 7H21V21H3Z M8 7V3H16V7 M3 12L12 15L21 12 M11 13H13V17H11Z"),
        new("calendar","Календарь","#377DF2","M3 5H21V21H3Z M3 10H21 M7 2V7 M17 2V7"),
        new("clock","Время","#8857D8","M22 12A10 10 0 1 1 2 12A10 10 0 1 1 22 12 M12 6V12L16 14"),
        new("flag","Цель","#EF4261","M5 22V3 M5 4C10 0 14 8 20 4V15C14 19 10 11 5 15"),
        new("target","План","#EA4853","M21 12A9 9 0 1 1 12 3 M17 12A5 5 0 1 1 12 7 M12 12L22 2 M17 2H22V7"),
        new("bulb","Идея","#D49A00","M8 17C8 13 4 12 5 7C7 -1 19 -1 19 8C19 12 16 13 16 17Z M9 20H15 M10 23H14"),
        new("server","Сервер","#8857D8","M3 3H21V10H3Z M3 14H21V21H3Z M6 6H7 M10 6H11 M6 17H7 M10 17H11"),
        new("database","База данных","#08A4CC","M3 6C3 1 21 1 21 6C21 11 3 11 3 6 M3 6V18C3 23 21 23 21 18V6 M3 12C3 17 21 17 21 12"),
        new("terminal","Терминал","#526077","M2 4H22V20H2Z M6 8L10 12L6 16 M13 16H18"),
        new("code","Код","#377DF2","M7 6L1 12L7 18 M17 6L23 12L17 18 M14 3L10 21"),
        new("globe","Интернет","#159D60","M22 12A10 10 0 1 1 2 12A10 10 0 1 1 22 12 M2 12H22 M12 2C5 7 5 17 12 22C19 17 19 7 12 2"),
        new("link","Ссылка","#73849B","M10 8L14 4C20 -2 27 6 20 12L16 16 M14 16L10 20C4 26 -3 18 4 12L8 8 M8 16L16 8"),
        new("home","Дом","#377DF2","M2 11L12 2L22 11 M5 9V22H19V9 M10 22V14H14V22"),
        new("cart","Покупки","#20A348","M2 3H5L8 16H20L23 7H6 M11 21A1 1 0 1 1 9 21A1 1 0 1 1 11 21 M21 21A1 1 0 1 1 19 21A1 1 0 1 1 21 21"),
        new("wallet","Деньги","#F07822","M3 7L18 3V7 M3 7H21V21H3Z M21 11H16V17H21 M18 14H18.1"),
        new("card","Платежи","#377DF2","M2 4H22V20H2Z M2 9H22 M6 15H10"),
        new("receipt","Счёт","#DB498D","M5 2L8 4L12 2L16 4L19 2V22L16 20L12 22L8 20L5 22Z M8 8H16 M8 12H16 M8 16H14"),
        new("gift","Подарок","#8857D8","M2 8H22V13H2Z M4 13V22H20V13 M12 8V22 M12 8C-3 8 5 -5 12 8C19 -5 27 8 12 8"),
        new("person","Контакт","#377DF2","M17 7A5 5 0 1 1 7 7A5 5 0 1 1 17 7 M3 22C3 12 21 12 21 22"),
        new("users","Команда","#8857D8","M14 7A4 4 0 1 1 6 7A4 4 0 1 1 14 7 M2 22C2 12 18 12 18 22 M18 3C24 3 24 11 18 11 M20 15C23 16 24 19 24 22"),
        new("phone","Телефон","#159D60","M4 2L9 7L6 10C8 14 10 16 14 18L17 15L22 20C14 30 -6 10 4 2Z"),
        new("mail","Почта","#EF4261","M2 4H22V20H2Z M2 5L12 13L22 5"),
        new("chat","Обсуждение","#08A4CC","M3 19L4 15C-4 2 21 -3 22 10C23 18 13 22 7 18Z M7 10H7.1 M12 10H12.1 M17 10H17.1"),
        new("study","Учёба","#8857D8","M1 8L12 2L23 8L12 14Z M5 11V18C10 23 14 23 19 18V11 M23 8V18"),
        new("plane","Путешествие","#08A4CC","M2 9L9 10L9 3L12 2L15 10L22 11V14L15 15L12 23L9 22V15L2 14Z"),
        new("car","Автомобиль","#F07822","M3 9L6 3H18L21 9V20H3Z M3 10H21 M6 14H8 M16 14H18 M5 20V23 M19 20V23"),
        new("coffee","Отдых","#A86628","M3 7H17V13C17 23 3 23 3 13Z M17 8H20C25 8 25 15 17 15 M2 23H19 M6 2V4 M10 1V4 M14 2V4"),
        new("music","Музыка","#DB498D","M9 18V4L21 2V16 M9 8L21 6 M9 18C9 23 1 24 1 20C1 16 9 15 9 18 M21 16C21 21 13 22 13 18C13 14 21 13 21 16"),
        new("camera","Фото","#8857D8","M2 6H7L9 3H15L17 6H22V21H2Z M17 13A5 5 0 1 1 7 13A5 5 0 1 1 17 13"),
        new("shield","Безопасность","#20A348","M12 2L22 6V13C22 18 17 22 12 24C7 22 2 18 2 13V6Z")
    ];
    /// <summary>
    /// Linear search by exact, case-sensitive key; a null or unmatched key returns All[0], the
    /// "note" icon.
    /// </summary>
    public static NoteIconSpec Get(string key) => Array.Find(All, i => i.Key == key) ?? All[0];
}
public sealed class NoteGlyph : FrameworkElement
{
    /// <summary>
    /// AffectsRender makes a Key change redraw the glyph; the default matches the fallback icon's
    /// key.
    /// </summary>
    public static readonly DependencyProperty KeyProperty = DependencyProperty.Register(nameof(Key), typeof(string), typeof(NoteGlyph), new FrameworkPropertyMetadata("note", FrameworkPropertyMetadataOptions.AffectsRender));
    public string Key
    {
        get => (string)GetValue(KeyProperty);
        set => SetValue(KeyProperty, value);
    }
    /// <summary>
    /// Built once when the type initializes; an unparsable path or colour in All makes that
    /// initialization throw. Frozen resources can be shared by every glyph instance.
    /// </summary>
    static readonly Dictionary<string, (Geometry Geometry, Pen Pen)> Cache = Create();
    static Dictionary<string, (Geometry Geometry, Pen Pen)> Create()
    {
        var result = new Dictionary<string, (Geometry, Pen)>();
        foreach (var item in NoteIcons.All)
        {
            var geometry = Geometry.Parse(item.Path);
            geometry.Freeze();
            var brush = (Brush)new BrushConverter().ConvertFromString(item.Color)!;
            brush.Freeze();
            // Stroke width is in icon units, so it scales with the drawing: about 1.54 px at a 24
            // px glyph.
            var pen = new Pen(brush, 1.8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            pen.Freeze();
            // Indexer assignment means a duplicate key would keep the later entry rather than
            // throw.
            result[item.Key] = (geometry, pen);
        }
        return result;
    }
    /// <summary>
    /// Falls back to 24×24 when no explicit size is set and ignores the size offered by the parent.
    /// </summary>
    protected override Size MeasureOverride(Size size) => new(double.IsNaN(Width) ? 24 : Width, double.IsNaN(Height) ? 24 : Height);
    protected override void OnRender(DrawingContext dc)
    {
        // Dividing by 28 rather than 24 leaves a margin of 4 icon units. For a 24×24 glyph, scale
        // is 24/28 ≈ 0.857, the icon spans about 20.57 px, and the translation is (24 − 20.57)/2 ≈
        // 1.71 px on each axis.
        var scale = Math.Min(ActualWidth, ActualHeight) / 28;
        // The translation is pushed before the scale, so the geometry is scaled first and then
        // shifted by these device-pixel offsets to centre it.
        dc.PushTransform(new TranslateTransform((ActualWidth - 24 * scale) / 2, (ActualHeight - 24 * scale) / 2));
        dc.PushTransform(new ScaleTransform(scale, scale));
        // Going through Get guarantees a key that exists in Cache, so the dictionary lookup cannot
        // throw for unknown keys.
        var icon = Cache[NoteIcons.Get(Key).Key];
        dc.DrawGeometry(null, icon.Pen, icon.Geometry);
        // Two pops undo the two pushed transforms.
        dc.Pop();
        dc.Pop();
    }
}
