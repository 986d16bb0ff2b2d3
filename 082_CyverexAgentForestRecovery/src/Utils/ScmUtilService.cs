/*
 * Starts, stops, enables and disables Windows services through ServiceController and PowerShell.
 * StartService and StopService both go through ServiceControl, which skips disabled services and
 * repeats the action until the target status is reached, renewing the controller after each
 * failure up to the configured attempt count. Status waits are split into five-second polls, so
 * CancellationToken and OperationContext, both set by callers after construction, can abort a long
 * wait. Stopping a service first stops its dependent services, recursively.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Options;
using log4net;
using Microsoft.Extensions.Options;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace Cyverex.Agent.ForestRecovery.Utils
{        
    /// <summary>
    /// Implementation of <see cref="IScmUtilService"/> interface, backed by System.ServiceProcess.ServiceController.
    /// </summary>
    public class ScmUtilService : IScmUtilService
    {
        private readonly ILog _log;
        private readonly TimeSpan _timeout;
        private readonly int _maxAttempts;
        private readonly IRegistry _registry;
        private readonly IPowerShellEngine _powerShellEngine;
        private readonly TimeSpan _scmTimeout = TimeSpan.FromSeconds(30);
        /// <inheritdoc/>
        public CancellationToken CancellationToken { get; set; } = CancellationToken.None;
        /// <inheritdoc/>
        public IOperationContext OperationContext { get; set; }

        public ScmUtilService(ILog log, IOptions<WorkerConfig> options, IRegistry registry, IPowerShellEngine powerShellEngine)
        {
            // ServiceControlTimeout is read as milliseconds and bounds each status wait;
            // ServiceControlAttempts caps the tries made in ServiceControl.
            this._timeout = TimeSpan.FromMilliseconds(options.Value.ServiceControlTimeout);
            this._maxAttempts = options.Value.ServiceControlAttempts;
            this._log = log;
            this._registry = registry;
            this._powerShellEngine = powerShellEngine;
        }

        /// <inheritdoc />
        public bool IsServiceInstalled(string serviceName)
        {
            // Matches the service key name, ignoring case; display names are not compared.
            return ServiceController.GetServices().Any(a => a.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase));
        }

        /// <inheritdoc/>
        public void StopService(string serviceName)
        {
            this.ServiceControl(serviceName, this.StopService, ServiceControllerStatus.Stopped);
        }

        /// <inheritdoc/>
        public void StartService(string serviceName)
        {
            this.ServiceControl(serviceName, this.StartService, ServiceControllerStatus.Running);
        }

        private void StartService(ServiceController sc)
        {
            try
            {
                if (sc.Status != ServiceControllerStatus.Running || sc.Status != ServiceControllerStatus.StartPending)
                {
                    sc.Start();
                }
            }
            catch (Exception ex)
            {
                // Start failures arrive wrapped, so the native code is read from the inner
                // Win32Exception. Any other error propagates to the retry loop in ServiceControl.
                if (ex.InnerException is Win32Exception e)
                {
                    if (e.NativeErrorCode == 1056)
                    {
                        // Service has already been started.
                        return;
                    }
                }

                throw;
            }
        }

        private void StopService(ServiceController sc)
        {
            try
            {
                // Each dependent goes through ServiceControl with its own attempts and waits. If a
                // dependent ultimately fails, its exception reaches the catch below and usually
                // ends this stop attempt too.
                foreach (var dependentService in sc.DependentServices)
                {
                    ServiceControl(dependentService.ServiceName, this.StopService, ServiceControllerStatus.Stopped);
                }

                _log.Debug($"{sc.ServiceName} is {sc.Status}. CanStop {sc.CanStop}");

                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    return;
                }

                // A pending stop is awaited, and a pending start is allowed to reach Running,
                // before Stop is called.
                if (sc.Status == ServiceControllerStatus.StopPending)
                {
                    WaitForStatusWithPolling(sc, ServiceControllerStatus.Stopped);
                }

                if (sc.Status == ServiceControllerStatus.StartPending)
                {
                    WaitForStatusWithPolling(sc, ServiceControllerStatus.Running);
                }

                if (sc.CanStop && sc.Status != ServiceControllerStatus.StopPending)
                {
                    sc.Stop();
                }
            }
            catch (Exception ex)
            {
                if (ex.InnerException is Win32Exception e)
                {
                    if (e.NativeErrorCode == 1062)
                    {
                        // Service has not been started.
                        return;
                    }

                    if (e.NativeErrorCode == 1061)
                    {
                        // This code is tolerated. After a warning, the thread waits 30 seconds, or
                        // less if CancellationToken fires, then returns, leaving ServiceControl to
                        // wait for the status and retry.
                        _log.Warn(ex.Message);
                        _log.Debug($"Waiting {_scmTimeout}");
                        this.CancellationToken.WaitHandle.WaitOne(this._scmTimeout);
                        return;
                    }
                }

                throw;
            }
        }

        private void ServiceControl(string serviceName, Action<ServiceController> action, ServiceControllerStatus desiredStatus)
        {
            var ssc = new ServiceController
            {
                ServiceName = serviceName
            };

            // Disabled services are left alone, and the call returns without error whatever status
            // they are in.
            if (ssc.StartType == ServiceStartMode.Disabled)
            {
                return;
            }

            int i = 0;

            while (ssc.Status != desiredStatus)
            {
                try
                {
                    // i counts attempts. With ServiceControlAttempts set to 3, the third failure
                    // is rethrown, while the first two only log a warning.
                    _log.Debug($"Trying to {action.Method.Name}:  {ssc.DisplayName}. Attempt {++i}");
                    action.Invoke(ssc);
                    WaitForStatusWithPolling(ssc, desiredStatus);
                }
                catch (Exception ex)
                {
                    // A fresh controller gives the next loop check a newly read status rather than
                    // the one held by the instance that failed.
                    ssc = new ServiceController { ServiceName = serviceName }; // Refresh the controller
                    _log.Warn(ex.Message);
                    if (i >= _maxAttempts)
                    {
                        throw;
                    }
                }
            }
        }

        private void WaitForStatusWithPolling(ServiceController service, ServiceControllerStatus desiredStatus, int pollingDelay = 5)
        {
            _log.Debug($"Waiting for {desiredStatus}. Timeout: {_timeout}");

            var pollingTimeout = TimeSpan.FromSeconds(pollingDelay);
            // TimeSpan division yields a fraction. A 60-second timeout gives 12 polls, 62 seconds
            // gives 12.4 and so 13 polls, and a timeout of 5 seconds or less gives one poll.
            var iterations = pollingTimeout < _timeout ? _timeout / pollingTimeout : 1;

            while (iterations-- > 0)
            {
                // Cancellation is checked before every poll, so an abort is noticed within one
                // polling interval.
                CancellationToken.ThrowIfCancellationRequested();
                OperationContext?.ThrowIfCancelled();

                try
                {
                    service.WaitForStatus(desiredStatus, pollingTimeout);
                    break;
                }
                catch (System.ServiceProcess.TimeoutException)
                {
                    // Only the last poll's timeout escapes; earlier ones just start the next poll.
                    if (iterations <= 0)
                    {
                        throw;
                    }
                }
            }
        }

        /// <inheritdoc/>
        public void DisableService(string serviceName)
        {
            var ssc = new ServiceController
            {
                ServiceName = serviceName
            };

            if (ssc.StartType == ServiceStartMode.Disabled)
            {
                return;
            }

            // Single quotes in the name are doubled, as PowerShell single-quoted strings require,
            // so the name stays one literal.
            _powerShellEngine.InvokePSScript($"Set-Service -Name '{serviceName.Replace("'", "''")}' -StartType Disabled");
        }

        /// <inheritdoc/>
        public void EnableService(string serviceName, int startMode)
        {
            var ssc = new ServiceController
            {
                ServiceName = serviceName
            };

            // startMode uses the same numbering that GetServiceStartMode returns; when the value
            // already matches, no script runs.
            if ((int)ssc.StartType == startMode)
            {
                return;
            }

            _powerShellEngine.InvokePSScript($"Set-Service -Name '{serviceName.Replace("'", "''")}' -StartType {startMode}");
        }

        /// <inheritdoc/>
        public int GetServiceStartMode(string serviceName)
        {
            var ssc = new ServiceController
            {
                ServiceName = serviceName
            };

            return (int)ssc.StartType;
        }
    }
}
