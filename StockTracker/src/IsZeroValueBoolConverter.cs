/*
 * A binding converter that returns true when the bound value equals zero.
 */
using System.Globalization;
using System.Windows.Data;

namespace StockTracker;
public sealed class IsZeroValueBoolConverter : IValueConverter
{
	public object Convert(object? value, Type? targetType, object? parameter, CultureInfo? culture)
	{
		if (value == null)
		{
			return false;
		}

		if (value is decimal decimalValue)
		{
			return decimalValue == 0;
		}
		// Other types are parsed from their text with the current thread culture, not the
		// binding's culture argument. Null or unparsable text, such as "abc", gives false.
		if (decimal.TryParse(value.ToString(), out decimal parsedValue))
		{
			return parsedValue == 0;
		}

		return false;
	}

	public object? ConvertBack(object? value, Type? targetType, object? parameter, CultureInfo? culture)
	{
		throw new NotSupportedException();
	}
}
