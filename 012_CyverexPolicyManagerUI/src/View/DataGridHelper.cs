using System.Windows;
using System.Windows.Media;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Finds elements inside a data grid's cells.
    /// </summary>
    public static class DataGridHelper
    {
        /// <summary>
        /// The first element of type T in the visual tree below parent (the parent itself when it is one, searched
        /// depth first); null when there is none.
        /// </summary>
        public static T GetVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
                return null;
            if (parent is T found)
                return found;
            var count = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < count; i++)
            {
                var child = GetVisualChild<T>(VisualTreeHelper.GetChild(parent, i));
                if (child != null)
                    return child;
            }
            return null;
        }
    }
}
