/*
 * Converts a nullable bool into whether it equals the bool named by the string converter
 * parameter.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Cyverex.PolicyManagerUI
{
    public class BooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value equals neither "true" nor "false", so it converts to false.
            return  (bool?)value == bool.Parse((string)parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Returns the parameter's bool whatever the value is, so parameter "False" always
            // writes back false.
            return bool.Parse((string)parameter);
        }
    }
}
