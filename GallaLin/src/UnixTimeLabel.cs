using System.Globalization;
using System.Windows.Data;

namespace GallaLin;

/// <summary>
/// Shows a Unix time in the interface culture: the time of day when it falls today, else the day
/// and month.
/// </summary>
internal sealed class UnixTimeLabel : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is long seconds && DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime is var time
            ? time.ToString(time.Date == DateTime.Today ? "HH:mm" : "d MMM", CultureInfo.CurrentCulture) : "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
