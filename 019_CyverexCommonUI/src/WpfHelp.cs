namespace Cyverex.CommonUI
{
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// Lookups in the visual tree and in a control's template.
    /// </summary>
    public static class WpfHelp
    {
        /// <summary>
        /// Every visual descendant of the given type, depth first.
        /// </summary>
        public static List<T> FindVisualChildren<T>(DependencyObject obj) where T : DependencyObject
        {
            var result = new List<T>();
            if (obj == null)
            {
                return result;
            }

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child is T found)
                {
                    result.Add(found);
                }

                result.AddRange(FindVisualChildren<T>(child));
            }

            return result;
        }

        /// <summary>
        /// The named part of the control's applied template, or null when there is none of that type.
        /// </summary>
        public static T GetTemplateChild<T>(Control control, string name) where T : DependencyObject
        {
            return control.Template?.FindName(name, control) as T;
        }
    }
}
