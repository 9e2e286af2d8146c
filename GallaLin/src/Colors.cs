namespace GallaLin;

/// <summary>
/// The colours a task list or a note category may take. Value is the one Store.SaveBucket accepts;
/// Label is what the picker shows.
/// </summary>
internal static class Colors
{
    private static readonly object[] Palette =
    [
        new { Label = "Фиолетовый", Value = "#9859DA" },
        new { Label = "Синий", Value = "#377DF2" },
        new { Label = "Зелёный", Value = "#35AF63" },
        new { Label = "Оранжевый", Value = "#F08C28" },
        new { Label = "Розовый", Value = "#DC5D83" },
        new { Label = "Серый", Value = "#8291A7" },
    ];

    public static IEnumerable<object> Categories => Palette;
    public static IEnumerable<object> Filters => Palette;
}
