/*
 * Value converters for XAML bindings. They invert booleans, turn values into Visibility and look
 * up application resources by key. Only the two inverse-bool converters convert back; the others
 * return Binding.DoNothing so the source is left unchanged.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LanriVio.UI
{
    public sealed class InverseBoolToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Only a boxed true gives Collapsed; false, null or any non-bool gives Visible. Back
        /// conversion maps Hidden and Collapsed to true.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is bool b && b ? Visibility.Collapsed : Visibility.Visible;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => value is Visibility v && v != Visibility.Visible;
    }

    public sealed class InverseBoolConverter : IValueConverter
    {
        /// <summary>
        /// Null or a non-bool counts as false and so yields true, in both directions.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => !(value is bool b && b);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => !(value is bool b && b);
    }

    public sealed class NullOrEmptyToCollapsedConverter : IValueConverter
    {
        /// <summary>
        /// Null, empty and whitespace-only strings collapse; any other object, including a
        /// non-string, is visible.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is null || (value is string s && string.IsNullOrWhiteSpace(s)) ? Visibility.Collapsed : Visibility.Visible;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }

    public sealed class ZeroToVisibleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is int i && i == 0 ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }

    /// <summary>Turns the key of an App.xaml resource (e.g. ResultRow.ChipBg) into that resource.</summary>
    public sealed class ResourceKeyConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is string key ? Application.Current.FindResource(key) : DependencyProperty.UnsetValue;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
