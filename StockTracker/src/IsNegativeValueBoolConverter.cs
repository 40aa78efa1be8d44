/*
 * A binding converter that returns true when the bound value is below zero.
 */
using System.Globalization;
using System.Windows.Data;

namespace StockTracker;
public sealed class IsNegativeValueBoolConverter : IValueConverter
{
	public object Convert(object? value, Type? targetType, object? parameter, CultureInfo? culture)
	{
		if (value == null)
		{
			return false;
		}

		if (value is decimal decimalValue)
		{
			return decimalValue < 0;
		}
		// Other types are parsed from their text with the current thread culture, because the
		// culture argument is not passed to TryParse. Null or unparsable values give false.
		if (decimal.TryParse(value.ToString(), out decimal parsedValue))
		{
			return parsedValue < 0;
		}

		return false;
	}

	public object? ConvertBack(object? value, Type? targetType, object? parameter, CultureInfo? culture)
	{
		throw new NotSupportedException();
	}
}
