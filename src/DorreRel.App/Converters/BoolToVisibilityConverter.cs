/*
 * Maps a binding value to WPF visibility: only a boxed true shows the element, and false, null or
 * any other value collapses it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DorreRel.App.Converters;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Only Visible converts back to true; Hidden, Collapsed and non-Visibility values give false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is Visibility v && v == Visibility.Visible;
}
