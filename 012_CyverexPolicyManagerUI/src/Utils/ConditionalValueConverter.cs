/*
 * Converts between the strings "True" or "$True" and booleans for WPF bindings, with the
 * constructor flag choosing the dollar-prefixed form in both directions.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Cyverex.PolicyManagerUI.Utils
{
    [ValueConversion(typeof(object), typeof(object))]
    public class ConditionalValueConverter : IValueConverter
    {
        private bool startWithDollar;

        public ConditionalValueConverter(bool startWithDollar)
        {
            this.startWithDollar = startWithDollar;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var strValue = value as string;

            // Null, empty or whitespace-only strings, and values that are not strings, convert to
            // false.
            if (string.IsNullOrWhiteSpace(strValue))
            {
                return false;
            }

            var checkAgainst = this.startWithDollar ? "$True" : "True";

            // The comparison ignores case, so "true" matches, while padded text such as " True"
            // gives false.
            return string.Compare(strValue, checkAgainst, true) == 0 ? true : false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var boolValueTrue = this.startWithDollar ? "$True" : "True";
            var boolValueFalse = this.startWithDollar ? "$False" : "False";

            // A null value writes back the false string, and any other value must be a bool or the
            // cast throws.
            if (value == null)
            {
                return boolValueFalse;
            }

            if ((bool)value)
            {
                return boolValueTrue;
            }

            return boolValueFalse;
        }
    }
}
