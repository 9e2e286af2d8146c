using System.Globalization;

namespace GallaLin;

/// <summary>
/// Now is Unix seconds; days are yyyy-MM-dd text, which the store compares as strings.
/// </summary>
public static class Dates
{
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public static string Today => Day(DateTime.Today);
    public static string Day(DateTime day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
