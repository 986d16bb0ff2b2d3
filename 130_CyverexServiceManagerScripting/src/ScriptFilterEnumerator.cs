/*
 * Filters a graph enumerator by passing each item through the Process-DataItem function of a list
 * of scripts, run in order as one pipeline. Init must be awaited before any item is transformed,
 * because it fills _scripts and _scriptsPipeline. Each TransformAsync call acquires a pooled
 * session loaded with those scripts, sets the shared ScriptContext on it, and records which input
 * produced each output. GetOriginalObject reads that record so callers can pair outputs with their
 * sources.
 */
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Scripting;
using Cyverex.ServiceManager.Contracts.SearchResults;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.PowerShell;
using log4net;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Scripting.Contracts;
using Cyverex.ServiceManager.Scripting.Extensions;
using Cyverex.ServiceManager.PowerShell.Contracts;
using System;

namespace Cyverex.ServiceManager.Scripting
{
    class ScriptFilterEnumerator : FilterEnumerator, IScriptFilterEnumerator
    {
        private readonly ILog _logger;
        private readonly ScriptContext _context;
        private readonly ISessionsPool _sessionsPool;
        /// <summary>
        /// Keyed by output object. TryAdd keeps the first source if the same output appears twice,
        /// and entries are never removed while the enumerator lives.
        /// </summary>
        private readonly Dictionary<GraphObject, GraphObject> _objMapping = new Dictionary<GraphObject, GraphObject>();
        private List<script> _scripts;
        private List<PipelineCommand> _scriptsPipeline;

        public ScriptFilterEnumerator(ILog logger,
            IGraphEnumerator inner,
            ScriptContext context, 
            ISessionsPool sessionsPool) : base(inner)
        {
            _logger = logger;
            _context = context;
            _sessionsPool = sessionsPool;
        }

        public Task Init(IEnumerable<script> scripts)
        {
            _scripts = scripts.ToList();
            // One dispatcher command per script, in the order the scripts were given.
            _scriptsPipeline = _scripts.Select(x => new PipelineCommand
            {
                Command = ScriptConstants.InvokeScriptFunction,
                Parameters = new Dictionary<string, object>()
                {
                    { ScriptConstants.InvokeScriptName, x.GetWrapperScriptName()},
                    { ScriptConstants.InvokeFunctionName, ScriptConstants.ProcessDataItem}
                }
            }).ToList();
            return Task.CompletedTask;
        }

        protected override async Task<List<GraphObject>> TransformAsync(GraphObject item)
        {
            try
            {
                var input = new PSGraphObject(item);

                using (var session = await _sessionsPool.AcquireSessionAsync(_scripts, _context))
                {
                    // Set on every acquire because the session comes from a pool and may have
                    // served another context.
                    session.Session.SetVariable(ScriptConstants.Context, _context);

                    var result = session.Session
                       .InvokePipeCommand(_scriptsPipeline, new[] { input })
                       .Select(x => x.ToGraph())
                       .ToList();

                    // One input can yield zero, one or many outputs, and all of them map back to
                    // the same input.
                    result?.ForEach(x => _objMapping.TryAdd(x, item));

                    return result;
                }
            }
            catch(Exception e)
            {
                // Logs the failing item and rethrows, so the error still reaches the caller.
                _logger.Warn($"Error transforming item ({item}) with script", e);
                throw;
            }
        }

        public GraphObject GetOriginalObject(GraphObject transformed)
        {
            _objMapping.TryGetValue(transformed, out var original);

            return original;
        }
    }
}
