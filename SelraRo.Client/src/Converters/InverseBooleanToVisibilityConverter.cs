/*
 * Maps a boolean binding to visibility in reverse: exactly true collapses, anything else,
 * including null, shows; converting back is unsupported, so bindings must be one-way.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SelraRo.Client.Converters;

public sealed class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is true ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
