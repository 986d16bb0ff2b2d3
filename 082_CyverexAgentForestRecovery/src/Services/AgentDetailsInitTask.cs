/*
 * Reports agent details over the management channel at startup, retrying after every failure other
 * than cancellation until one call succeeds.
 */
using System;
using System.Threading.Tasks;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Client.Contracts;
using System.Threading;

namespace Cyverex.Agent.ForestRecovery.Services
{
    public class AgentDetailsInitTask : IInitializationTask
    {
        private readonly ICommunicationChannel _managementChannel;

        public AgentDetailsInitTask(ICommunicationChannel managementChannel)
        {
            this._managementChannel = managementChannel;
        }

        public async Task InitializeAsync(CancellationToken stoppingToken)
        {
            // Created once per InitializeAsync call, so successive failures share one backoff
            // object, constructed with 4 seconds and 10 minutes.
            var backoff = new ExponentialBackoff(TimeSpan.FromSeconds(4), TimeSpan.FromMinutes(10));

            while (true)
            {
                try
                {
                    var details = await _managementChannel.UpdateAgentDetailsAsync(stoppingToken);
                    break;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation leaves the loop, so stopping the host ends the retries. The
                    // returned details are not used.
                    throw;
                }
                catch
                {
                    await backoff.WaitAsync(stoppingToken);
                }
            };
        }
    }
}
