/*
 * Value converters for WPF bindings. They map booleans and integers to Visibility or invert a
 * boolean, and each class is stateless and ignores the parameter and culture arguments.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ZallaNix.UIForm
{
    public class InvertedBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a real bool can collapse the element, so null or any other type falls through
            // to Visible.
            if (value is bool boolValue)
            {
                return boolValue ? Visibility.Collapsed : Visibility.Visible;
            }
            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Visibility visibleValue)
            {
                // Hidden and Visible both map back to false, and only Collapsed gives true.
                return visibleValue == Visibility.Collapsed;
            }
            return false;
        }
    }

    public class InverseBooleanConverter : IValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// A non-bool input yields UnsetValue, which makes the binding use its fallback or default
        /// value.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is bool boolValue ? !boolValue : DependencyProperty.UnsetValue;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is bool boolValue ? !boolValue : DependencyProperty.UnsetValue;

        #endregion
    }

    public class IntToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Zero, negative numbers and non-int values (null or a boxed long included) all
            // collapse. For example, 3 shows the element and 0 hides it.
            if (value is int v && v>0)
            {
                return Visibility.Visible;
            }
            else
            {
                return Visibility.Collapsed;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // This converter is one-way only, so a binding that writes back throws here.
            throw new NotSupportedException();
        }
    }
}
