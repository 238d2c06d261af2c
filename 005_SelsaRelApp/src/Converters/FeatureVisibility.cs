/*
 * Visibility helpers for XAML. A static property maps ProductFeatures.PageNotes to Visible or
 * Collapsed, and a converter turns a bool into Visibility the other way round from the usual
 * converter.
 */
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using SelsaRel.Core;

namespace SelsaRel.App.Converters
{
    /// <summary>
    /// PageNotes is computed on each read and raises no change notification.
    /// </summary>
    public static class FeatureVisibility
    {
        // visible only when the product offers page notes
        public static Visibility PageNotes => ProductFeatures.PageNotes ? Visibility.Visible : Visibility.Collapsed;
    }

    // true gives Collapsed, anything else Visible; back, anything but Visible gives true
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public sealed class InverseBooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // visible only when false
            return value is bool b && b ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is not Visibility visibility)
                return DependencyProperty.UnsetValue;

            // Both Hidden and Collapsed convert back to true.
            return visibility != Visibility.Visible;
        }
    }
}
