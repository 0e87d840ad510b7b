/*
 * Binding converter that returns true when the bound value's text and the converter parameter's
 * text match exactly, by ordinal comparison.
 */
using System.Globalization;
using System.Windows.Data;

namespace ScreenBlackbox.Settings.Editor;

public sealed class EqualsConverter : IValueConverter
{
	/// <summary>
	/// A null value and a null parameter compare equal.
	/// </summary>
	public object Convert(
		object value,
		Type targetType,
		object parameter,
		CultureInfo culture) =>
		string.Equals(
			value?.ToString(),
			parameter?.ToString(),
			StringComparison.Ordinal);

	public object ConvertBack(
		object value,
		Type targetType,
		object parameter,
		CultureInfo culture) =>
		Binding.DoNothing;
}
