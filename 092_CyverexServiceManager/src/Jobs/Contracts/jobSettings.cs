/*
 * Holds settable job options with defaults: memory storage on, 5 continuous failures, 8 workers
 * per core, 16 maximum workers, and a 30-second expiration check interval.
 */
using System;

namespace Cyverex.ServiceManager.Jobs.Contracts
{
    public sealed class JobSettings
    {
        public bool UseMemoryStorage { get; set; } = true;
        public int MaxContinuousFailures { get; set; } = 5;
        public int WorkersPerCore { get; set; } = 8;
        public int MaxWorkers { get; set; } = 16;
        public TimeSpan ExpirationCheckInterval { get; set; } = TimeSpan.FromSeconds(30);
    }
}
