/*
 * Describes one running job instance as its actions see it. It holds the rule being run, the
 * instance and job ids, the stored execution record, the arguments and target object, and two
 * variable sets for runtime and public scope. The action lists and the typed GetActionResult(s)
 * lookups let an action read results of type T held by the job. UpdateActionParametersAsync passes
 * new rule parameters back.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Service.Contracts;

namespace Cyverex.ServiceManager.Jobs.Contracts
{
    public interface IJobContext
    {
        rule Rule { get; }

        string JobInstanceId { get; }

        string JobId { get; }

        string Name { get; }

        bool IsContinuous { get; }

        bool Verification { get; }

        IEnumerable<IJobActionContext> CompletedActions { get; }

        IEnumerable<IJobActionContext> Actions { get; }

        IVariables RuntimeVariables { get; }

        IVariables PublicVariables { get; }

        executionRecord JobInstance { get; }

        GraphObject Args { get; }

        GraphObject TargetObject { get; }

        IEnumerable<actionConfig> ActionConfigs { get; }

        IEnumerable<T> GetActionResults<T>() where T : actionResult;

        T GetActionResult<T>() where T : actionResult;

        Task UpdateActionParametersAsync(ruleParameters updateArgs);
    }
}
