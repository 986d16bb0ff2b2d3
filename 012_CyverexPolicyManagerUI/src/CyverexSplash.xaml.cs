/*
 * Shows a splash window that polls the service until a final result is reached or the user
 * dismisses it. On load it starts a one-second DispatcherTimer and queues AsyncWork on the thread
 * pool with the window's SplashVM DataContext. AsyncWork reads settings, preloads cmdlets and
 * then, on the UI dispatcher, the module, extension, rule and group caches, and writes a result
 * into the view model. Both threads lock that view model to share Result and CheckInProgress. Each
 * tick either closes the window on a final result or queues another AsyncWork when none is
 * running.
 */
#region using
using System;
using System.ServiceModel;
using System.Windows;
using System.Windows.Input;
using System.Threading;
using Cyverex.CommonUI;
using Cyverex.PolicyManagerUI.Properties;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Proxies;
using Cyverex.PolicyManager.Common.Helpers;
using System.Windows.Threading;
using Cyverex.PolicyManagerUI.CmdLetsUI;
using Cyverex.PolicyManagerUI.Utils;
#endregion

namespace Cyverex.PolicyManagerUI
{
    public partial class CyverexSplash : Window, IDisposable
    {
        /// <summary>
        /// Static so the static AsyncWork, which gets no window reference, can reach it.
        /// </summary>
        static CommunicationMgr CmMgr = CommunicationMgr.GetCommunicationManager(true);
        DispatcherTimer _timer;


        #region splash

        public CyverexSplash()
        {
            InitializeComponent();
            Loaded += SplashWindow_Loaded;
        }

        #region Dispose

        public void Dispose()
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer = null;
            }
        }


        #endregion

        #region Method - Async Work
        /// <summary>
        /// Runs on a thread-pool thread; input must be the SplashVM, which is also the lock object
        /// for every field written here.
        /// </summary>
        public static void AsyncWork(object input)
        {
            SplashVM splash = (SplashVM)input;

            try
            {
                lock (splash)
                {
                    splash.CheckInProgress = true;
                }

                using (var cli = CmMgr.GetSettingsManagerClient())
                {
                    cli.GetSettings();
                    // Service action info is fetched only when the user's role has the
                    // Administrator flag; otherwise PreLoadedSettings is left as it was.
                    if (CommunicationMgrUtils.GetUserResourcesAccessList(CmMgr).RoleType.HasFlag(RoleTypeEnum.Administrator))
                    {
                        var shclient = CmMgr.GetServiceInfoClient();
                        splash.PreLoadedSettings = shclient.GetServiceActionRequiredInfo(true, ConfigWindowViewModel.GetLastExecutionHistoryVisit());
                    }
                    
                    cli.Close();
                }
               
                lock (splash)
                {
                    try
                    {
                        // preload list of modules
                        string error;
                        CmdLetCache.GetAllCmdLets(CmMgr, false, out error);
                        // ServiceReady is set inside this UI-thread callback only after the four
                        // caches load, so the timer cannot close the window before then.
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                        {
                            RootNode.GetModulesInformation(CmMgr);
                            RootNode.GetExtensionContentData(CmMgr);
                            RootNode.GetAllRulesCache(CmMgr);
                            RootNode.GetAllGroupsCache(CmMgr);
                            splash.Result = SplashDialogResults.ServiceReady;
                        }));
                      
                    }
                    catch (Exception e)
                    {
                        // A preload failure is only logged, so Result keeps its earlier value and
                        // a later tick can retry.
                        PM.GetLog().Trace(e, "CyverexSplash AsyncWork()>>");
                    }
                }
            }
            catch (FaultException fe)
            {
                // A service fault is treated as the service still starting; ServiceIsStarting is
                // not a final result, so the timer keeps trying.
                PM.GetLog().Trace(fe, "CyverexSplash AsyncWork()>>");
                lock (splash)
                {
                    splash.CurrentOperation = Properties.Resources.Splash_Wait;
                    splash.Result = SplashDialogResults.ServiceIsStarting;
                }
            }
            catch (System.ServiceModel.Security.SecurityAccessDeniedException sade)
            {
                PM.GetLog().Trace(sade, "CyverexSplash AsyncWork()>>");
                lock (splash)
                {
                    // Access denied is final; its message is kept in ErrorDetails.
                    splash.ErrorDetails = sade.Message;
                    splash.Result = SplashDialogResults.ServiceNotStarted;
                }
            }
            catch (Exception generalException)
            {
                PM.GetLog().Trace(generalException, "CyverexSplash AsyncWork()>>");
                lock (splash)
                {
                    splash.Result = SplashDialogResults.ServiceNotStarted;
                }
            }
            finally
            {
                lock (splash)
                {
                    // Clearing the flag in finally, whatever the outcome, lets the next tick queue
                    // a new attempt.
                    splash.CheckInProgress = false;
                }
            }
        }
        #endregion

        #endregion

        #region Events
        void SplashWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _timer = new DispatcherTimer();
            _timer.Tick += TimerTick;
            _timer.Interval = new TimeSpan(0, 0, 0, 1);
            _timer.Start();
            ThreadPool.QueueUserWorkItem(AsyncWork, DataContext);
        }
        /// <summary>
        /// ServiceReady, ServiceNotStarted and ClosedByUser stop the timer and close the window;
        /// any other result falls through to the retry check below.
        /// </summary>
        private void TimerTick(object sender, EventArgs e)
        {
            SplashDialogResults innerResult = SplashDialogResults.ServiceReady;
            lock (DataContext)
            {
                innerResult = (DataContext as SplashVM).Result;
                if (innerResult == SplashDialogResults.ServiceReady ||
                innerResult == SplashDialogResults.ServiceNotStarted ||
                innerResult == SplashDialogResults.ClosedByUser)
                {
                    if (_timer != null)
                    {
                        _timer.Stop();
                        _timer = null;
                    }
                    // The version check runs only for a ready service, just before closing.
                    if ((DataContext as SplashVM).Result == SplashDialogResults.ServiceReady)
                    {
                        (DataContext as SplashVM).CheckNewVersion();
                    }
                    
                    Close();
                    return;
                }
                
            }
            var svm = (SplashVM) DataContext;
            lock (svm)
            {
                if (!svm.CheckInProgress)
                {
                    // A new attempt is queued only once the previous AsyncWork has cleared
                    // CheckInProgress.
                    ThreadPool.QueueUserWorkItem(AsyncWork, DataContext);
                }
            }

        }
        private void GridMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        /// <summary>
        /// ClosedByUser is stored before closing; the tick handler also treats this value as final.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as SplashVM).Result = SplashDialogResults.ClosedByUser;
            Close();
        }
        #endregion
    }
}
