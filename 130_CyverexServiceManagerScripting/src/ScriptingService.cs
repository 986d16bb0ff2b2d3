/*
 * Runs scripts through pooled PowerShell sessions. Scripts are fetched through the request service
 * with their dependsOn relation expanded. A session is acquired for the script set and a context,
 * and named functions are invoked through one wrapper command. Contexts are cached under a key
 * built from a context id with a 30-minute span, and calls that take parameters work on a copy
 * with the parameters entry added. Item transforms hand the items and context to a script filter
 * enumerator from the factory, which is initialised with the scripts before it is returned.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using System.Linq;
using System;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Scripting;
using Cyverex.ServiceManager.Scripting.Contracts;
using Cyverex.ServiceManager.Scripting.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.PowerShell;
using log4net;
using Cyverex.ServiceManager.Cache.Contracts;
using System.Collections;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.PowerShell.Contracts;

namespace Cyverex.ServiceManager.Scripting
{
    public class ScriptingService : IScriptingService
    {
        private readonly ILog _logger;
        private readonly IRequestService _requestService;
        /// <summary>
        /// Hands out sessions for a set of scripts and a context; each method disposes its session
        /// at the end of its using block, so results are materialised inside that block.
        /// </summary>
        private readonly ISessionsPool _sessionsPool;
        private readonly ICacheService _cacheService;
        private readonly IFactory<IScriptFilterEnumerator> _scriptFilterFactory;

        public ScriptingService(
            ILog logger,
            IRequestService requestService,
            ICacheService cacheService,
            ISessionsPool sessionsPool,
            IFactory<IScriptFilterEnumerator> scriptFilterFactory)
        {
            _logger = logger;
            _requestService = requestService;
            _sessionsPool = sessionsPool;
            _cacheService = cacheService;
            _scriptFilterFactory = scriptFilterFactory;
        }

        /// <summary>
        /// Requests the script at the path with an expand option for dependsOn, so the returned
        /// entity comes with that relation loaded rather than bare.
        /// </summary>
        public async Task<script> LoadScriptWithDependenciesAsync(string path)
        {
            return await _requestService.GetAsync<script>(path, null, new[] { new ExpandOption(nameof(script.dependsOn)) });
        }

        /// <summary>
        /// Loads the paths one after another in input order; a path that yields null is logged and
        /// skipped, so the result can be shorter than the input and is empty for empty input.
        /// </summary>
        private async Task<IEnumerable<script>> LoadScripts(IEnumerable<string> scripts)
        {
            var scriptEntities = new List<script>();
            foreach (var scriptPath in scripts)
            {
                var scriptEntity = await LoadScriptWithDependenciesAsync(scriptPath);

                if (scriptEntity != null)
                {
                    scriptEntities.Add(scriptEntity);
                }
                else
                {
                    _logger.Error($"Script { scriptPath } not found");
                }
            }

            return scriptEntities;
        }

        public async Task<IEnumerable<GraphObject>> GetDataSourceItemsAsync(script script, GraphObject parameters, string contextId = null)
        {
            var context = await GetContext(contextId, parameters);

            using (var session = await _sessionsPool.AcquireSessionAsync(new[] { script }, context))
            {
                // Tells the wrapper command which script's wrapper to call and that its GetData
                // function is the one to run.
                var ps = new Dictionary<string, object>
                {
                    { ScriptConstants.InvokeScriptName, script.GetWrapperScriptName()},
                    { ScriptConstants.InvokeFunctionName, ScriptConstants.GetData}
                };

                // ToArray forces the pipeline output into graph objects while the session is still
                // held.
                return session.Session
                       .InvokePipeCommand(ScriptConstants.InvokeScriptFunction, ps)
                       .Select(x => x.ToGraph())
                       .ToArray();
            }
        }

        public async Task<Dictionary<string, object>> PrepareEnvironmentAsync(IEnumerable<runRuleScriptActionConfig> scriptActions)
        {
            var scriptEntities = await LoadScripts(scriptActions.Select(x => x.script.objectPath));

            // No context is passed here, so the session is not tied to any cached context.
            using (var session = await _sessionsPool.AcquireSessionAsync(scriptEntities, null))
            {
                var properties = new Dictionary<string, object>();
                foreach (var script in scriptEntities)
                {
                    var ps = new Dictionary<string, object>
                    {
                        { ScriptConstants.InvokeScriptName, script.GetWrapperScriptName()},
                        { ScriptConstants.InvokeFunctionName, ScriptConstants.GetData}
                    };

                    // Only the first output of each script's GetData call is read; a script with
                    // no output adds nothing.
                    var result = session.Session
                       .InvokePipeCommand(ScriptConstants.InvokeScriptFunction, ps)
                       .FirstOrDefault();
                    if (result != null)
                    {
                        foreach (var propName in result.GetPropNames())
                        {
                            // Properties from all scripts merge into one dictionary, so a later
                            // script wins on a shared name: if scripts A and B both return x, x
                            // holds B's value.
                            properties[propName] = result.GetValue(propName);
                        }
                    }
                }
                return properties;
            }
        }

        public async Task<IGraphEnumerator> TransformItemsAsync(IGraphEnumerator items, IEnumerable<runRuleScriptActionConfig> scriptActions)
        {
            var scripts = await LoadScripts(scriptActions.Select(x => x.script.objectPath));

            // Missing scripts are already dropped; the overload below gets no parameters and a
            // null context id.
            return await TransformItemsAsync(items, scripts);
        }

        public async Task<IGraphEnumerator> TransformItemsAsync(IGraphEnumerator items, IEnumerable<script> scripts, GraphObject parameters = null, string contextId = null)
        {
            var context = await GetContext(contextId, parameters);
            var enumerator = _scriptFilterFactory.CreateInstance(items, context);
            // Init must finish with the scripts before the enumerator is handed back and read.
            await enumerator.Init(scripts);

            return enumerator;
        }

        public async Task<IEnumerable<ScriptTransformResult>> TransformItemsAsync(IEnumerable<GraphObject> items, script script, GraphObject parameters, string contextId)
        {
            var itemsEnumerator = await TransformItemsAsync(new CollectionSearchResultsEnumerator(items), new[] { script }, parameters, contextId);

            // Reads every item, with int.MaxValue as the limit, drops nulls the filter yields and
            // wraps each transformed item.
            var result = (await new SearchResultReader(itemsEnumerator).ToListAsync(int.MaxValue))
                .Where(x => x != null)
                .Select(x => new ScriptTransformResult { Transformed = x })
                .ToArray();

            // Originals are matched only when the returned enumerator is a script filter
            // enumerator; otherwise Orginal stays unset.
            if(itemsEnumerator is IScriptFilterEnumerator scriptEnum)
            {
                Array.ForEach(result, x => x.Orginal = scriptEnum.GetOriginalObject(x.Transformed));
            }

            return result;
        }

        public Task<GraphObject> RunActionAsync(script script, IJobActionContext actionContext)
        {
            // The job id serves as context id, so actions of the same job share one cached
            // context.
            return ExecuteFunctionAsync(script, actionContext.JobContext.JobId, ScriptConstants.RunAction, actionContext, ScriptConstants.RunActionParamName);
        }

        public async Task<GraphObject> ExecuteFunctionAsync(script script, string contextId, string functionName, object parameter, string parameterName)
        {
            _logger.Info($"PS: running action { functionName } Script: { script.name }");

            var context = await GetContext(contextId);

            using (var session = await _sessionsPool.AcquireSessionAsync(new script[] { script }, context))
            {
                // The wrapper command carries the script name, the function name and the name
                // under which the parameter is bound; the parameter object itself goes in the
                // separate input array.
                var pipeCmd = new PipelineCommand
                {
                    Command = ScriptConstants.InvokeScriptFunction,
                    Parameters = new Dictionary<string, object>
                    {
                         { ScriptConstants.InvokeScriptName, script.GetWrapperScriptName()},
                         { ScriptConstants.InvokeFunctionName, functionName},
                         { ScriptConstants.InvokeParamName, parameterName}
                    }
                };

                // Only the first output becomes the result, which is null when the function
                // outputs nothing.
                var result = session.Session
                    .InvokePipeCommand(new[] { pipeCmd }, new[] { parameter })
                    .Select(x => x.ToGraph())
                    .FirstOrDefault();

                _logger.Info($"PS: scirpt action { functionName } executed. Result: { result }");
                return result;
            }
        }

        private async Task<ScriptContext> GetContext(string contextId)
        {
            // Context id 42 gives ScriptContext_ScriptingService_42; a null id gives the prefix
            // alone, so every null-id caller shares one context.
            var contextItemId = $"ScriptContext_ScriptingService_{ contextId }";

            // An empty context is created on first use and kept with a 30-minute span passed to
            // the cache.
            var cachedContext = await _cacheService.GetOrAddSlideAsync(contextItemId, 
                () => Task.FromResult(new ScriptContext()), TimeSpan.FromMinutes(30));

            return cachedContext;
        }

        private async Task<ScriptContext> GetContext(string contextId, GraphObject parameters)
        {
            // The call gets its own copy of the context shared through the cache, so the parameters
            // set here stay this call's while another call with the same id waits or runs.
            var context = new ScriptContext();
            foreach (var entry in await GetContext(contextId))
            {
                context[entry.Key] = entry.Value;
            }
            // A null parameters graph stores null under the Parameters key, replacing any value
            // copied from the cached context.
            context[ScriptConstants.Parameters] = parameters != null ? ShellObject.FromGraph(parameters).PSObject : null;

            return context;
        }
    }
}
