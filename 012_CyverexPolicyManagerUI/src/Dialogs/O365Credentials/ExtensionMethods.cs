/*
 * Runs an action on a WPF element once it has loaded. If the element is already loaded, the action
 * runs at once; otherwise a one-shot Loaded handler runs it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.Dialogs.O365Credentials
{
    public static class ExtensionMethods
    {
        public static void DoWhenLoaded<T>(this T element, Action<T> action)
            where T : FrameworkElement
        {
            if (element.IsLoaded)
            {
                action.Invoke(element);
            }
            else
            {
                // The handler is declared as null first so the lambda can refer to itself and
                // detach before it runs the action. Without this, later Loaded events would run
                // the action again.
                RoutedEventHandler handler = null;

                handler = (sender, e) =>
                {
                    element.Loaded -= handler;
                    action.Invoke(element);
                };

                element.Loaded += handler;
            }

        }
    }
}
