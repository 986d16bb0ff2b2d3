using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using EnsureThat;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Logging
{
    /// <summary>
    /// Represents settings related to the service manager's job manager.
    /// </summary>
    public class jobManagerSettings : componentSettings
    {
        public jobManagerSettings() : base()
        {
            // Sets the object type through SetObjectType rather than a property, so the literal
            // must match the class name.
            this.SetObjectType("cyverex.graph.jobManagerSettings");
        }
        /// <summary>
        /// Gets or sets the time period (in seconds) during which continuous jobs should retry in case of failure
        /// </summary>
        public int continuousJobsFailureRetryPeriod
        {
            // In seconds, as is the retry delay below; keep the delay shorter than the period for
            // a retry to fall inside it.
            get => GetMember<int>(nameof(continuousJobsFailureRetryPeriod));
            set => SetMember(value, nameof(continuousJobsFailureRetryPeriod));
        }
        /// <summary>
        /// Gets or sets the time period (in seconds) that continuous jobs should wait between failure retries
        /// </summary>
        public int continuousJobsFailureRetryDelay
        {
            get => GetMember<int>(nameof(continuousJobsFailureRetryDelay));
            set => SetMember(value, nameof(continuousJobsFailureRetryDelay));
        }
        /// <summary>
        /// Gets or sets whether the job manager service should use the machine's memory storage for the job queue instead of a storage server account.
        /// </summary>
        public bool useMemoryStorage
        {
            get => GetMember<bool>(nameof(useMemoryStorage));
            set => SetMember(value, nameof(useMemoryStorage));
        }
        /// <summary>
        /// Gets or sets how many workers are spawned for each cpu core on the machine.
        /// </summary>
        public int workersPerCore
        {
            // The total is limited by maxWorkers, so for example 4 per core on 8 cores with
            // maxWorkers 16 gives 16, not 32.
            get => GetMember<int>(nameof(workersPerCore));
            set => SetMember(value, nameof(workersPerCore));
        }
        /// <summary>
        /// Gets or sets the maximum number of workers that can be spawned on the machine no matter the value of the workers per core setting.
        /// </summary>
        public int maxWorkers
        {
            get => GetMember<int>(nameof(maxWorkers));
            set => SetMember(value, nameof(maxWorkers));
        }
        /// <summary>
        /// Gets or sets how frequently the job manager checks for expired jobs in seconds.
        /// </summary>
        public int jobExpirationCheckInterval
        {
            // In seconds.
            get => GetMember<int>(nameof(jobExpirationCheckInterval));
            set => SetMember(value, nameof(jobExpirationCheckInterval));
        }
        /// <summary>
        /// Gets or sets the execution statistics period.
        /// </summary>
        public int executionStatsPeriod
        {
            // No unit is stated for this period.
            get => GetMember<int>(nameof(executionStatsPeriod));
            set => SetMember(value, nameof(executionStatsPeriod));
        
        }   
    }
}
