using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DorreRel.App.Converters;

/// <summary>
/// Collapses the bound element when the value is a null/empty string, and shows it
/// otherwise.
/// </summary>
public sealed class NullToCollapsedConverter : IValueConverter
{
    /// <summary>
    /// Whitespace-only strings collapse too; any non-string value, including an empty collection,
    /// stays visible.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is null || (value is string s && string.IsNullOrWhiteSpace(s))
            ? Visibility.Collapsed
            : Visibility.Visible;

    /// <summary>
    /// Only one-way bindings can use this converter; converting back always throws.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
