/*
 * Turns a zero-based index into the one-based number a list shows beside a row.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SelsaRel.App.Resources;

/// <summary>
/// Multi-value converter whose last value is a zero-based index: 0 gives "1", 4 gives "5". Without
/// an index there is no number, and the target keeps its fallback.
/// </summary>
public sealed class IndexPlusOneConverter : IMultiValueConverter
{
    /// <summary>The shared instance markup uses through x:Static.</summary>
    public static IndexPlusOneConverter Instance { get; } = new();

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
        values is [.., int index] ? (index + 1).ToString(culture) : DependencyProperty.UnsetValue;

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
