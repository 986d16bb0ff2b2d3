using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    public static class RunInUIThread
    {
        public delegate void RunInUIThreadFunc();
        /// <summary>
        /// Runs the function directly when a synchronization context is present,
        /// otherwise queues it on the application's dispatcher.
        /// </summary>
        /// <param name="function">The function to run.</param>
        public static void RunIt(RunInUIThreadFunc function)
        {
            // A null function is ignored without error.
            if (function != null)
            {
                // A null context is taken to mean a background thread, so the call is queued and
                // returns before function has run.
                if (System.Threading.SynchronizationContext.Current == null)
                {
                    // no synchronization context available, probably running in a Task (default scheduler)
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, (Action)delegate ()
                    {
                        // Runs later on the dispatcher thread, so anything it captures is read at
                        // that time, not when RunIt was called.
                        function();
                    });
                }
                else
                {
                    // current synchronization context available
                    function();
                } 
            }
        }

    }
}
