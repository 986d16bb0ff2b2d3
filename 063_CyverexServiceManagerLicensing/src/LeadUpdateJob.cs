using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Models;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Licensing
{
    /// <summary>
    /// Monthly job that refreshes the lead record through the licensing service, on a schedule
    /// fixed when the job is constructed.
    /// </summary>
    public class LeadUpdateJob : IInternalJob
    {
        /// <summary>
        /// Logging system.
        /// </summary>
        private readonly ILog log;

        /// <summary>
        /// Licensing service.
        /// </summary>
        private readonly ILicensingService licensingService;

        /// <summary>
        /// Schedule.
        /// </summary>
        private readonly schedule schedule;

        /// <summary>
        /// Constructor.
        /// </summary>
        public LeadUpdateJob(ILicensingService licensingService, IDatabaseMetadata databaseMetadata, ILog log)
        {
            this.log = log;
            this.licensingService = licensingService;
            // The first run falls one hour after installation, so a job created at install time
            // does not fire straight away.
            var triggerTime = databaseMetadata.GetInstallationDateTime().Add(TimeSpan.FromHours(1));
            // The day is capped at 28 because every month has one; an install on the 30th, for
            // example, runs on the 28th each month.
            var triggerMonth = new fixedMonthDay
            {
                day = Math.Min(triggerTime.Day, 28)
            };
            // A period of 1 repeats every month, at the time of day taken from the installation
            // time plus one hour.
            schedule = new monthlySchedule
            {
                period = 1,
                monthDay = triggerMonth,
                startTime = triggerTime.TimeOfDay
            };
        }

        /// <summary>
        /// Identifier of the job.
        /// </summary>
        /// <returns>Id of the job. Must be unique.</returns>
        public string GetId() => "97241A64-68CA-40F8-9A6A-CF7B214F0FC7";

        /// <summary>
        /// Get the schedule data.
        /// </summary>
        /// <returns><see cref="schedule"/> data.</returns>
        public schedule GetSchedule() => schedule;

        /// <summary>
        /// Execute the job.
        /// </summary>
        /// <param name="token">Cancellation token.</param>
        /// <param name="parameters">Optional parameters.</param>
        /// <returns>Task.</returns>
        public Task ExecuteAsync(CancellationToken token, IDictionary<string, object> parameters = null)
        {
            // The cancellation token and parameters are not passed on; the update runs with no
            // arguments.
            log.Info($"Updating sfr");
            return licensingService.UpdateLeadAsync();
        }
    }
}
