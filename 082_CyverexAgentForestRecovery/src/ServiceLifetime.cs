/*
 * Extends the Windows service lifetime so each service control event is logged around the base
 * handling, while start, stop, shutdown and session changes still go through the base lifetime.
 */
using System;
using System.ServiceProcess;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using log4net;

namespace Cyverex.Agent.ForestRecovery
{
    public class ServiceLifetime : WindowsServiceLifetime {
        private readonly ILog logger;
        private readonly IHostApplicationLifetime applicationLifetime;

        /// <summary>
        /// Construction is itself logged, which happens when the host resolves its IHostLifetime in
        /// service mode.
        /// </summary>
        public ServiceLifetime(ILog logger, IHostEnvironment environment, IHostApplicationLifetime applicationLifetime, ILoggerFactory loggerFactory, 
                                IOptions<HostOptions> optionsAccessor, IOptions<WindowsServiceLifetimeOptions> windowsServiceOptionsAccessor) 
                : base( environment, applicationLifetime, loggerFactory, optionsAccessor, windowsServiceOptionsAccessor ) {                
            this.logger = logger;
            this.applicationLifetime = applicationLifetime;
            this.logger.Info("Initializing Windows service");
        }

        protected override void OnStart(string[] args) {
            logger.Info($"Service OnStart event. Args: {string.Join(", ", args ?? Array.Empty<string>())}" );
            // Asks the service control manager for 120 * 1000 ms, that is two minutes, of extra
            // start time before the base start runs.
            RequestAdditionalTime(120 * 1000);
            base.OnStart(args);
            logger.Info("Service OnStart completed.");
        }

        protected override void OnStop() {
            // Logging the stopping and stopped tokens before and after base.OnStop shows how far
            // the host's shutdown had progressed at each point; the null-conditional calls print
            // empty values if no application lifetime is present.
            logger.Info($"Service OnOnStop event Stopping token: {applicationLifetime?.ApplicationStopping.IsCancellationRequested} Stopped token: {applicationLifetime?.ApplicationStopped.IsCancellationRequested}");
            base.OnStop();
            logger.Info($"Service OnStop completed. Stopping token: {applicationLifetime?.ApplicationStopping.IsCancellationRequested} Stopped token: {applicationLifetime?.ApplicationStopped.IsCancellationRequested}");
        }

        protected override void OnShutdown() {
            logger.Info("Service OnShutdown event.");
            base.OnShutdown();
            logger.Info("Service OnShutdown completed.");
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription) {
            // Only logs the reason and session id; the base handler still receives the change.
            logger.Info($"Service OnSessionChange event: {changeDescription.Reason} Session: {changeDescription.SessionId}" );
            base.OnSessionChange(changeDescription);
        }
    }
}
