/*
 * Higher-level job operations. It creates or updates a system job from a template under an
 * UpdateBehaviour policy and starts a system job, or a rule by path, with a waitForStart flag that
 * defaults to true. It waits under a cancellation token for a started rule's action result. It
 * also creates a typed job, optionally with a generated name, and fetches a job by template id.
 */
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Jobs.Contracts
{
    public interface IJobServices
    {
        Task<job> CreateOrUpdateSystemJobAsync(job template, UpdateBehaviour update, bool concurrentRunsAllowed, bool disableJobActions, bool assignDefaultRules = true);

        Task<jobRecord> StartSystemJobAsync(string jobId, string taskName, bool forceSystemMode, ruleParameters args, bool waitForStart = true);

        Task<ruleExecutionRecord> StartRuleAsync(string rulePath, string taskName, bool forceSystemMode, ruleParameters args, string executionPath = null, bool waitForStart = true);

        Task<actionResult> WaitForCompletionAsync(ruleExecutionRecord record, CancellationToken token);

        Task<T> CreateJobAsync<T>(T template, bool generateName) where T : job, new();

        Task<T> GetJobByTemplateIdAsync<T>(string templateId) where T : job, new();
    }
}
