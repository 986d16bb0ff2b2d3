using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Models;

namespace Cyverex.ServiceManager.Jobs
{
    /// <summary>
    /// Keeps the run parameters of a started job under a key from the moment the manager queues
    /// the run until the executor picks them up.
    /// </summary>
    public class JobArguments : IJobArguments
    {
        private readonly ConcurrentDictionary<string, JobRunParams> items = new();

        public Task<string> StoreAsync(JobRunParams jobRunParams)
        {
            var key = Guid.NewGuid().ToString("N");
            this.items[key] = jobRunParams;
            return Task.FromResult(key);
        }

        /// <summary>
        /// An unknown key gives null.
        /// </summary>
        public Task<JobRunParams> GetAsync(string key, bool remove)
        {
            JobRunParams result;
            if (remove)
            {
                this.items.TryRemove(key, out result);
            }
            else
            {
                this.items.TryGetValue(key, out result);
            }

            return Task.FromResult(result);
        }
    }
}
