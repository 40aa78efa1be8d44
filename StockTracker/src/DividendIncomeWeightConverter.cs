/*
 * A multi-binding converter that returns the first bound value divided by the second, used as a
 * share of total dividend income.
 */
using System.Globalization;
using System.Windows.Data;

namespace StockTracker;
public sealed class DividendIncomeWeightConverter : IMultiValueConverter
{
	public object Convert(object[]? values, Type targetType, object? parameter, CultureInfo culture)
	{
		// Missing values, unparsable input or a total of zero or less give 0. For example, 25 and
		// 100 give 0.25, while 25 and 0 give 0.
		if (values == null || values.Length < 2 ||
			!TryGetDecimal(values[0], out decimal value) ||
			!TryGetDecimal(values[1], out decimal total) ||
			total <= 0m)
		{
			return 0m;
		}

		return value / total;
	}

	public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}

	private static bool TryGetDecimal(object? value, out decimal result)
	{
		if (value is decimal decimalValue)
		{
			result = decimalValue;
			return true;
		}

		// Non-decimal inputs are parsed from their text with the invariant culture, so "1,234.5"
		// parses but "1.234,5" does not.
		return decimal.TryParse(value?.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out result);
	}
}
