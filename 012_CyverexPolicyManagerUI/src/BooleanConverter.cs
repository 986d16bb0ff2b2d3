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
            // parameter must be the string "True" or "False", or Parse throws. A null value never
            // matches.
            return  (bool?)value == bool.Parse((string)parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // This hands back the parameter only when the value is true, so a checked control sets the
            // bound flag to its own parameter and an unchecked one leaves it alone.
            if ((bool?)value == true)
                return bool.Parse((string)parameter);
            return Binding.DoNothing;
        }
    }
}
