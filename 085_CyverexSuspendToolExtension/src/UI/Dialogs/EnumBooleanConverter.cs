/*
 * Converts between an enum value and a bool by comparing the value's string form with the binding
 * parameter, so several bool controls can share one enum property.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Cyverex.SuspendTool.Extension.UI.Dialogs
{
    public class EnumBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || parameter == null)
            {
                return false;
            }

            // Ordinal comparison of names: SuspendOptionsEnum.Immediately with parameter
            // "Immediately" gives true, and any other member gives false.
            return string.Equals(value.ToString(), parameter.ToString(), StringComparison.Ordinal);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a true value writes back. A false value, a missing parameter or a non-enum
            // target leaves the source unchanged through Binding.DoNothing.
            if (!(value is bool) || !(bool)value || parameter == null || !targetType.IsEnum)
            {
                return Binding.DoNothing;
            }

            string name = parameter.ToString();
            if (!Enum.IsDefined(targetType, name))
            {
                return Binding.DoNothing;
            }

            return Enum.Parse(targetType, name);
        }
    }
}
