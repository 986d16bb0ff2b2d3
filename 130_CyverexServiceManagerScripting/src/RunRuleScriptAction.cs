/*
 * Runs a configured script as a job action. It checks that the config names a script path and
 * loads that script with its dependencies. It then puts the rule's target item and each configured
 * parameter into the action context's public variables and runs the script's Run-Action function.
 * The graph object the script returns becomes a common action result. The variables are set before
 * RunActionAsync so they are already on the context the script receives. ExtractActionResult
 * accepts a returned object only if it has a parseable execution result and a boolean abort flag.
 */
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Scripting;
using Cyverex.ServiceManager.Scripting.Contracts;
using Cyverex.ServiceManager.Common.Jobs;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;

namespace Cyverex.ServiceManager.Scripting
{
    sealed class RunRuleScriptAction : JobActionBase<runRuleScriptActionConfig>
    {
        private readonly IRequestService _requestService;
        private readonly IScriptingService _scriptingService;

        public RunRuleScriptAction(ILog logger,
            IRequestService requestService,
            IScriptingService scriptingService) : base(logger)
        {
            _requestService = requestService;
            _scriptingService = scriptingService;
        }

        protected override async Task<actionResult> SafeExecuteAsync(runRuleScriptActionConfig config, IJobActionContext context)
        {
            // The null-conditional covers both a missing script reference and an empty path, and
            // either one fails before anything is loaded.
            if(string.IsNullOrEmpty(config.script?.objectPath))
            {
                throw new Exception(Resources.Errors.Scripting_ActionNotConfigured);
            }
            var script = await _scriptingService.LoadScriptWithDependenciesAsync(config.script.objectPath);

            if(script == null)
            {
                throw new Exception(Resources.Errors.Scripting_ScriptIsMissing);
            }

            // Args may be null. The target item is fetched only when a non-empty object path comes
            // out of it; otherwise no TargetItem variable is set.
            var ruleItem = context.JobContext.Args?.GetObjectPath();

            if(!string.IsNullOrEmpty(ruleItem))
            {
                var targetItem = await _requestService.GetAsync(ruleItem);
                // Stores whatever GetAsync returns, which is not checked for null here.
                context.PublicVariables.Set("TargetItem", targetItem);
            }

            if(config.parameters != null)
            {
                // Parameters are set after TargetItem, in the order the config lists them.
                foreach(var parameter in config.parameters)
                {
                    context.PublicVariables.Set(parameter.name, parameter.value);
                }
            }

            var result = await _scriptingService.RunActionAsync(script, context);

            var (executionResult, abortRule) = ExtractActionResult(result);

            return context.AllocateResult<commonActionResult>(executionResult, false, abortRule);
        }

        private (executionResult executionResult, bool abortRule) ExtractActionResult(GraphObject result)
        {
            var executionResultString = result?.Get<string>(ScriptActionResultProps.ExecutionResult);
            var abortRule = result?.Get<bool?>(ScriptActionResultProps.StopWorkflow);

            // The enum parse ignores case, so only the spelling of the member name matters. A null
            // result, an empty or unknown executionResult string, or a missing
            // ruleExecutionAborted value each log the whole result and throw.
            if(string.IsNullOrEmpty(executionResultString) || 
                !Enum.TryParse<executionResult>(executionResultString, true, out var executionResult) ||
                !abortRule.HasValue)
            {
                logger.Error($"Script action returned invalid response. {result}");
                throw new ArgumentException();
            }

            return (executionResult, abortRule.Value);
        }
    }
}
