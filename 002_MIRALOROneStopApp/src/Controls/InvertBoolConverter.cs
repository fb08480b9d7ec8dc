/*
 * Binding converter that turns true into false and false into true, both ways.
 */
using System.Globalization;

namespace MIRALOR.OneStop.App.Controls;

public sealed class InvertBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
}
