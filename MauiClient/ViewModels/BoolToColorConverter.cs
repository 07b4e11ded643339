/*
 * Maps a bound bool to a display color: blue for true, gray for false. Any non-bool value, null
 * included, also falls back to gray.
 */
namespace MauiClient.ViewModels;
using System;
using System.Globalization;

public class BoolToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool b)
            return b ? Colors.Blue : Colors.Gray;
        return Colors.Gray;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
