/*
 * Searches a WPF visual tree depth-first for the first descendant of type T, optionally matched by
 * Name, and returns null when nothing matches.
 */
using System.Windows;
using System.Windows.Media;

namespace Cyverex.PolicyManagerUI.Utils
{
    public class WpfUtils
    {
        public static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
        {
            if (parent == null) return null;

            T foundChild = null;
            var childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // Children that are not T are searched recursively, so a deep match under an
                // earlier child wins over later siblings.
                if (!(child is T))
                {
                    foundChild = FindChild<T>(child, childName);

                    if (foundChild != null)
                        break;
                }
                else if (!string.IsNullOrEmpty(childName))
                {
                    // A T child whose Name differs is not descended into, so a matching element
                    // nested inside it is never found.
                    var frameworkElement = child as FrameworkElement;
                    // If the child's name is set for search
                    if (frameworkElement != null && frameworkElement.Name == childName)
                    {
                        foundChild = (T)child;
                        break;
                    }
                }
                else
                {
                    foundChild = (T)child;
                    break;
                }
            }

            return foundChild;
        }
    }
}
