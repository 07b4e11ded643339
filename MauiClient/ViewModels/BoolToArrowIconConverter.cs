/*
 * Converts a bound bool into an icon-font glyph string for display. Non-bool input yields null,
 * and converting back is not supported.
 */
using System.Globalization;

namespace MauiClient.ViewModels;

public class BoolToArrowIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool isExpanded)
        {
            return isExpanded ? "\uF0AB" : "\uF0AB";
        }
        return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
