using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace StockTracker;
/// <summary>
/// Collapsed for true and Visible otherwise, the reverse of BooleanToVisibilityConverter.
/// </summary>
public sealed class InvertedBooleanToVisibilityConverter : IValueConverter
{
	public object Convert(object? value, Type? targetType, object? parameter, CultureInfo? culture)
	{
		return value is true ? Visibility.Collapsed : Visibility.Visible;
	}

	public object? ConvertBack(object? value, Type? targetType, object? parameter, CultureInfo? culture)
	{
		throw new NotSupportedException();
	}
}
