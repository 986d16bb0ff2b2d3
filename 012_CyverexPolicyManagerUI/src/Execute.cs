using System;
using System.Windows;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// Runs an action on the UI thread: at once when called from it, else through the application's dispatcher.
    /// </summary>
    public static class Execute
    {
        public static void OnUIThread(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.Invoke(action);
            }
        }
    }
}
