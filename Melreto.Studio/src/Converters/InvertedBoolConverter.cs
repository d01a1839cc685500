/*
 * Negates a boolean for bindings in both directions through one shared instance; a value that is
 * not a bool, including null, converts to true but converts back to false.
 */
using System.Globalization;

namespace Melreto.Studio.Converters;

internal sealed class InvertedBoolConverter : IValueConverter
{
	internal static InvertedBoolConverter Instance { get; } = new();

	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		return value is not bool switchValue || !switchValue;
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		return value is bool boolValue && !boolValue;
	}
}
