/*
 * Builds and submits jobs that run one action per managed host, for either agent deployment or log
 * retrieval. Each method maps the hosts to action configs that hold a soft link to the host and
 * materializes them into the job. It then logs the job name and passes the job to the job service
 * for creation.
 */
using Cyverex.ServiceManager.Agents.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Resources;
using log4net;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Agents
{
    internal sealed class JobManagementService : IJobManagementService
    {
        private readonly ILog _logger;
        private readonly IJobServices _jobsServices;

        public JobManagementService(ILog logger, IJobServices jobsServices)
        {
            _logger = logger;
            _jobsServices = jobsServices;
        }

        /// <summary>
        /// Every deployment action sets forceInstallation, so AgentDeploymentAction always
        /// reinstalls and never falls back to a preinstalled agent when the update fails.
        /// </summary>
        public Task<job> CreateDeploymentJobAsync(IEnumerable<managedHost> hosts, passwordCredential credentials)
        {
            var actions = hosts.Select(h => new agentDeploymentActionConfig()
            {
                name = string.Format(Messages.Job_DeployAgentAction, h.name),
                managedHost = h.ToSoftLink(),
                forceInstallation = true 
            });

            // ToArray materializes the lazy action sequence at this point; an empty host list
            // yields a job with no actions.
            var job = new agentDeploymentJob()
            {
                categories = null,
                templateId = "C7076A97-86A6-44C1-80F1-CE0745313EA2",
                configured = true,
                deleteOnCompletion = false,
                actions = actions.ToArray(),
                name = Messages.Job_DeployAgent,
            };

            _logger.Info("Creating deployment job: " + job.GetName());

            return _jobsServices.CreateJobAsync<job>(job, true);
        }

        /// <summary>
        /// Hosts are enumerated twice, once for the actions and once for the job name, which joins
        /// host names with commas; e.g. hosts A and B give "A, B".
        /// </summary>
        public Task<job> CreateRetrieveLogsJobAsync(IEnumerable<managedHost> hosts, string initiatorId)
        {
            var actions = hosts.Select(h => new retrieveLogsActionConfig()
            {
                name = string.Format(Messages.Job_RetrieveAgentLogsAction, h.name),
                managedHost = h.ToSoftLink(),
                initiatorId = initiatorId
            });

            var job = new retrieveLogsJob()
            {
                categories = null,
                templateId = "D2FA3AF2-E381-4C67-A9B7-F09795E3A72A",
                configured = true,
                deleteOnCompletion = false,
                actions = actions.ToArray(),
                name = string.Format(Messages.Job_RetrieveLogs, string.Join(", ", hosts.Select(h => h.name))),
            };

            _logger.Info("Creating retrive logs job: " + job.GetName());

            return _jobsServices.CreateJobAsync<job>(job, true);
        }
    }
}
