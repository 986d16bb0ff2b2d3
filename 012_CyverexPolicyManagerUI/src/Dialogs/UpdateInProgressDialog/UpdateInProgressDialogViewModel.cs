/*
 * Waits for a server to come back by polling its replication endpoint for server info until it
 * answers or a time limit passes, then closes the dialog with the outcome. ConnectCommand runs the
 * polling on a thread-pool task and closes the window from a continuation on the UI context.
 * Result, ConnectedServerVersion, ServerFQDN and the last Exception are left for the caller to
 * read. Hwnd and CommunicationManager must be set before ConnectCommand runs.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common.Proxies;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI.Dialogs.UpdateInProgressDialog
{
    internal sealed class UpdateInProgressDialogViewModel : VMBase
    {
        public Window Hwnd { get; set; }
        internal CommunicationMgr CommunicationManager { get; set; }
        internal Exception Exception { get; set; }
        internal int SecondsToWait { get; set; }
        internal bool Result { get; set; }
        internal string ConnectedServerVersion { get; private set; }
        internal string ServerFQDN { get; private set; }
        public System.Windows.Input.ICommand CloseCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    Hwnd.DialogResult = false;
                    Hwnd.Close();
                }, () => true);
            }
        }

        public System.Windows.Input.ICommand ConnectCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // This variable is written by the polling task and read by the continuation,
                    // which starts only after the task ends.
                    bool result = false;
                    Task.Run(() =>
                    {
                        // A SecondsToWait under 1 means 600. Each pass sleeps 10 s first, so with
                        // 600 the attempts run while the counter is 0 through 60. That gives 61
                        // tries, the last after about 610 s, and then one more sleep before the
                        // loop stops.
                        int totalSecToWait = SecondsToWait < 1 ? 600 : SecondsToWait;
                        int currentSecond = 0;
                        while (!result)
                        {
                            Thread.Sleep(10000);
                            if ((currentSecond * 10) > totalSecToWait)
                            {
                                break;
                            }
                            currentSecond++;
                            result = this.Connect();
                        }
                    }).ContinueWith(x =>
                    {
                        // Runs on the UI synchronization context captured when the command fires,
                        // which lets it touch the window. It runs whether or not the task failed.
                        Result = result;
                        Hwnd.DialogResult = result;
                        Hwnd?.Close();
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                }, () => true);
            }
        }

        /// <summary>
        /// Asks the server for its info over a replication channel. A reply stores its version and
        /// FQDN; an exception is logged, kept in Exception, and makes the method return false.
        /// </summary>
        private bool Connect()
        {
            try
            {
                ConnectedServerInfo srvInfo = null;
                CommunicationManager.GetReplicationClient().Using(channel =>
                {
                    srvInfo = channel.GetServerInfo();
                });
                if (srvInfo != null)
                {
                    ConnectedServerVersion = srvInfo.Version;
                    ServerFQDN = srvInfo.Fqdn;
                    return true;
                }
            }
            catch (Exception ex)
            {
                PM.GetLog().Trace(ex, $"{nameof(UpdateInProgressDialogViewModel)} {nameof(Connect)}()>>");
                Exception = ex;
                return false;
            }
            return true;
        }

    }
}
