/*
 * Runs a worker process that hosts one session service over a named pipe and stays alive until
 * told to stop, with a second entry point that registers an application through a one-off
 * PowerShell session. Exec checks its three arguments, points logging at a per-process file, loads
 * settings into static fields that other code reads, and opens a ServiceHost for a
 * PSSessionService bound to this module. It then tells the communication manager the session is
 * initialized and blocks on an event. PSSessionService.Exit calls RiseExit, which sets that event
 * so Exec can close the host and return. The module exposes its communication and database
 * managers so the service can forward calls through them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using System.Configuration;
using Cyverex.PolicyManager.Common.Domains;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager
{ 
    internal class PSSessionModule
    {
        public Guid InstanceId
        {
            get { return _instanceId; }
        }

        /// <summary>
        /// Auto-reset event that Exec waits on; RiseExit sets it to release that single wait, and
        /// it resets itself once the waiter wakes.
        /// </summary>
        readonly AutoResetEvent _stopSession = new AutoResetEvent(false);
        private Guid _instanceId;
        private ServiceHost _serviceHost;
        /// <summary>
        /// Obtained when the module is constructed and exposed through ParentService;
        /// PSSessionService forwards notifications, cache and membership calls through it.
        /// </summary>
        private CommunicationMgr _communicationMgr = CommunicationMgr.GetCommunicationManager(true);
        private PSSessionService _sessionService;
        private DbManager _dbManager = DbManager.GetDbManager();

        public CommunicationMgr ParentService
        {
            get { return _communicationMgr; }
        }

        public DbManager DbManager
        {
            get { return _dbManager; }
        }

        public void Exec(string[] args)
        {
            bool openCloseConnectionMutexCreatedNew = false;
            // Opens or creates the named mutex before anything else, including the argument check,
            // and stores it in RuleManager's static field.
            RuleManager.OpenCloseConnectionLocker = new Mutex(false, "RalmeViaOpenCloseConnectionMutex", out openCloseConnectionMutexCreatedNew);

            // Expects exactly three arguments: the literal "PSSession", a session Guid and a log
            // file name; anything else is logged and Exec returns without opening a host.
            if (args.Count() != 3 || args[0] != "PSSession")
            {
                PolicyManagerWindowsService.GetLog().Error("Wrong parameters");
                return;
            }

            // Guid.Parse sits outside the try below, so a malformed id throws out of Exec instead
            // of being traced.
            _instanceId = Guid.Parse(args[1]);
            DebugFileName = args[2];

            try
            {
                // Keeps only the text before the first dot and appends the process id, so
                // "session.log" in process 1234 becomes "session-1234.log" and "a.b.log" becomes
                // "a-1234.log".
                string[] logparts = DebugFileName.Split('.');
                DebugFileName = string.Format("{0}-{1}.log", logparts[0], Process.GetCurrentProcess().Id);

                PolicyManagerWindowsService.EnableDisableLog(DebugFileName);

               
                PolicyManagerWindowsService.GetLog().Trace("Starting session service...");

                try
                {
                    // A value containing % is read as a share of physical memory and any other
                    // value as an absolute number; empty or missing values give 0.
                    var restartSessionOnWorkingSetParam = ConfigurationManager.AppSettings["RestartSessionOnWorkingSet"];
                    PolicyManagerWindowsService.GetLog().Trace("RestartSessionOnWorkingSet = {0}", restartSessionOnWorkingSetParam ?? string.Empty);
                    if (!string.IsNullOrWhiteSpace(restartSessionOnWorkingSetParam))
                    {
                        if (restartSessionOnWorkingSetParam.Contains("%"))
                        {
                            var memory = MemoryInfo.GetPhysicalMemory();
                            PolicyManagerWindowsService.GetLog().Trace("PhysicalMemory = {0}", memory);
                            // Example: "50%" with 16000000000 from GetPhysicalMemory gives
                            // 16000000000/100*50 = 8000000000; "150%" is capped at 100 and yields
                            // the whole amount. Integer division runs first, so any remainder of
                            // memory/100 is dropped.
                            long p = Convert.ToInt64(restartSessionOnWorkingSetParam.Replace("%", ""));
                            if (p == 0)
                            {
                                _restartSessionOnWorkingSet = 0;
                            }
                            else
                            {
                                p = Math.Min(100, p);
                                _restartSessionOnWorkingSet = memory/100*p;
                            }
                        }
                        else
                        {
                            _restartSessionOnWorkingSet = Convert.ToInt64(restartSessionOnWorkingSetParam);
                        }
                    }
                    else
                    {
                        _restartSessionOnWorkingSet = 0;
                    }

                    PolicyManagerWindowsService.GetLog().Trace("RestartSessionOnWorkingSet final value = {0}", _restartSessionOnWorkingSet);
                }
                catch (Exception e)
                {
                    // Any conversion error lands here and sets the value to 0 rather than stopping
                    // startup.
                    _restartSessionOnWorkingSet = 0;
                    PolicyManagerWindowsService.GetLog().Error(e, "RestartSessionOnWorkingSet>>");
                }

                // Each call passes the default used when the key is absent; results are stored in
                // static fields read by code elsewhere in the process.
                RemoteIdleTimeOut = SessionsManager.GetConfigSettings("RemoteIdleTimeOut", RemoteIdleTimeOut);
                Office365LicenseServicesAddIns = SessionsManager.GetConfigSettings("Office365LicenseServicesAddIns", "EXCHANGEARCHIVE*,MCOMEETADV,MCOMEETADV_GOV");
                MSOnlineReconnectAttempts = SessionsManager.GetConfigSettings("MSOnlineReconnectAttempts", "2");
                MSOnlineReconnectAttemptDelay = SessionsManager.GetConfigSettings("MSOnlineReconnectAttemptDelay", "5");
                MSOnlineMsolAccountSkuAttempts = SessionsManager.GetConfigSettings("MSOnlineMsolAccountSkuAttempts", "1");
                MSOnlineMsolAccountSkuAttemptDelay = SessionsManager.GetConfigSettings("MSOnlineMsolAccountSkuAttemptDelay", "30");
                ActiveDirectoryOverrideGC = SessionsManager.GetConfigSettings("ActiveDirectoryOverrideGC", string.Empty);
                var connectEXOAttemptDelay = SessionsManager.GetConfigSettings("ConnectEXOAttemptDelay", ConnectEXOAttemptDelay.ToString());
                int newConnectEXOAttemptDelay = 0;
                // Only a positive integer replaces ConnectEXOAttemptDelay; blank, non-numeric,
                // zero or negative settings keep its current value, 0 unless set earlier.
                if (!String.IsNullOrWhiteSpace(connectEXOAttemptDelay) && Int32.TryParse(connectEXOAttemptDelay, out newConnectEXOAttemptDelay) && newConnectEXOAttemptDelay > 0)
                {
                    ConnectEXOAttemptDelay = newConnectEXOAttemptDelay;
                }

                PolicyManagerWindowsService.GetLog().Trace("Session Id:{0} Process: {1}", _instanceId, Process.GetCurrentProcess().Id);

                // The pipe address embeds the session Guid, so each worker process listens on its
                // own address.
                Uri netPipeBaseAddress = new Uri(string.Format("net.pipe://localhost/PolicyManager/pssession/{0}/service", _instanceId));
                _sessionService = new PSSessionService();
                _sessionService.Init(this);
                // Passing an instance to ServiceHost makes that one object serve every call,
                // matching the InstanceContextMode.Single behaviour on PSSessionService; Init runs
                // first because the service reaches the managers through this module.
                _serviceHost = new ServiceHost(_sessionService, netPipeBaseAddress);

                var bindings = new[] {
                        BindingFactory.GetBinding(EndpointType.NetPipeSession)
                };

                foreach (var binding in bindings)
                {
                    // An empty relative address places the ISessionControl endpoint at the base
                    // address itself.
                    _serviceHost.AddServiceEndpoint(typeof(ISessionControl), binding, string.Empty);
                }

                _serviceHost.Closing += HostClosing;
                _serviceHost.Open();
                PolicyManagerWindowsService.GetLog().Trace("Session service started:{0}", _instanceId);

                try
                {
                    // Tells the parent the host is listening; a failure is only traced, and the
                    // process still goes on to wait.
                    _communicationMgr.Notify(_instanceId, SessionStatusNotificationEnum.Initialized, string.Empty);
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "SessionStatusNotificationEnum.Initialized>>");
                }

                // Blocks this thread until RiseExit sets the event, so the host stays open for the
                // whole life of the session and is closed only afterwards.
                _stopSession.WaitOne();
                _serviceHost.Close();
                _serviceHost = null;

                
            }
            catch (Exception ex)
            {
                // Errors from setup or hosting are traced and Exec returns normally.
                PolicyManagerWindowsService.GetLog().Trace(ex, "Exec>>");
            }
        }

        /// <summary>
        /// Runs a one-off session on the calling thread instead of hosting a service: it prepares a
        /// PSGenericSession with two extensions and flags that skip parameter reading, runs a
        /// script, and disposes the session in finally even if preparation throws.
        /// </summary>
        internal void RegisterAzureApplication()
        {
            bool openCloseConnectionMutexCreatedNew = false;
            RuleManager.OpenCloseConnectionLocker = new Mutex(false, "RalmeViaOpenCloseConnectionMutex", out openCloseConnectionMutexCreatedNew);

            // Same per-process naming as Exec, e.g. DebugLog-RegisterAzureApplication-1234.log in
            // process 1234.
            DebugFileName = string.Format("DebugLog-RegisterAzureApplication-{0}.log", Process.GetCurrentProcess().Id);
            PolicyManagerWindowsService.EnableDisableLog(DebugFileName);
            var pssession = new PSGenericSession() { DbManager = DbManager, RuleManagerInstance = null };

            try
            {
                List<string> listOfExtension = new List<string>() { "Office365Ext", "PM.Ext.Utils" };
                var initInfo = new InitSessionInfo() { ListOfExtension = listOfExtension, SessionFlags = SessionFlagsEnum.NotReadParameters | SessionFlagsEnum.NotSupportO365SP | SessionFlagsEnum.Mailbox };

                var sessionSimpleAnwser = pssession.PrepareSession(initInfo);
                
                PolicyManagerWindowsService.GetLog().Trace("PrepareSession:{0}", RuleManager.GetLogFor(sessionSimpleAnwser));

                var powerShell = pssession.GetPowerShell();

                // The RegisterAADApp script runs only when GetExtDisabledStatus returns true for
                // that extension; a failure in it is traced and cleanup still runs.
                if (DbManager.GetExtDisabledStatus("Office365Ext"))
                {
                    powerShell.Commands.Clear();
                    try
                    {
                        powerShell.AddScript("RegisterAADApp").Invoke();
                        powerShell.Commands.Clear();
                    }
                    catch (Exception ex)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(ex, "RegisterAzureApplication>>");
                    }
                }

                pssession.ClearInitialVaraibles();
            }
            finally
            {
                pssession.Dispose();
                pssession = null;
            }
        }

        private static void HostClosing(object sender, EventArgs e)
        {
            PolicyManagerWindowsService.GetLog().Trace("HostClosing");
        }

        /// <summary>
        /// Called by PSSessionService.Exit; setting the event releases the wait in Exec.
        /// </summary>
        public void RiseExit()
        {
            _stopSession.Set();
        }

        /// <summary>
        /// Filled once by Exec from the RestartSessionOnWorkingSet setting; 0 when absent, zero or
        /// invalid.
        /// </summary>
        private static long _restartSessionOnWorkingSet = 0;
        public static long RestartSessionOnWorkingSet
        {
            get { return _restartSessionOnWorkingSet; }
        }
        /// <summary>
        /// Replaced in Exec by the RemoteIdleTimeOut setting when present; 900000 is the default
        /// passed to the lookup.
        /// </summary>
        public static int RemoteIdleTimeOut = 900000; // 15 min

        public static string Office365LicenseServicesAddIns = string.Empty;
        public static string MSOnlineReconnectAttempts = string.Empty;
        public static string MSOnlineReconnectAttemptDelay = string.Empty;

        public static string MSOnlineMsolAccountSkuAttempts = string.Empty;
        public static string MSOnlineMsolAccountSkuAttemptDelay = string.Empty;

        public static string ActiveDirectoryOverrideGC = string.Empty;
        /// <summary>
        /// Set by Exec or RegisterAzureApplication to the per-process log name;
        /// PSSessionService.ResetCache reuses it to reapply log settings.
        /// </summary>
        public static string DebugFileName = string.Empty;

        /// <summary>
        /// Stays 0 unless Exec reads a positive integer from the ConnectEXOAttemptDelay setting.
        /// </summary>
        public static int ConnectEXOAttemptDelay = 0;

    }
}
