using System;
using System.Reflection;
using System.Windows;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// The splash's state while the console waits for the service: written by CyverexSplash.AsyncWork on a pool thread
    /// (under lock on this object) and polled by the splash's timer.
    /// </summary>
    public class SplashVM : VMBase
    {
        private string _currentOperation;
        private string _errorDetails;

        public SplashDialogResults Result { get; set; }

        /// <summary>True while a service check runs, so the timer queues no second one.</summary>
        public bool CheckInProgress { get; set; }

        /// <summary>The action-required information read for administrators while the splash shows.</summary>
        public ServiceActionRequiredInfo PreLoadedSettings { get; set; }

        public string CurrentOperation
        {
            get { return _currentOperation; }
            set
            {
                _currentOperation = value;
                Notify(() => CurrentOperation);
            }
        }

        public string ErrorDetails
        {
            get { return _errorDetails; }
            set
            {
                _errorDetails = value;
                Notify(() => ErrorDetails);
            }
        }

        /// <summary>
        /// Once the service is ready: tells the user when the service runs a newer version than this console.
        /// </summary>
        public void CheckNewVersion()
        {
            try
            {
                var info = CommunicationMgr.GetCommunicationManager(true).GetVersion();
                if (info == null)
                {
                    return;
                }
                var service = new Version(info.Major, info.Minor, Math.Max(info.Build, 0), Math.Max(info.Revision, 0));
                var console = Assembly.GetExecutingAssembly().GetName().Version;
                if (service > console)
                {
                    MessageBox.Show(string.Format(Properties.Resources.IncompatibleServiceVersion, info.Version), "", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception e)
            {
                PM.GetLog().Trace(e, "SplashVM CheckNewVersion()>>");
            }
        }
    }
}
