using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Scripting;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Scripting.Contracts
{
    /// <summary>
    /// Represents service that allows executing scripts.
    /// </summary>
    public interface IScriptingService
    {

        /// <summary>
        /// Load and initialize single script with it's dependencies. Dependency scripts must be located in the Dependencies folder relative to parent script location.
        /// </summary>
        /// <param name="path">Path of root script file relative to scripts folder.</param>
        /// <returns>Loaded script object.</returns>
        Task<script> LoadScriptWithDependenciesAsync(string path);

        /// <summary>
        /// Executes an instance data source root level script.
        /// </summary>
        /// <param name="script">The instance data source script to execute.</param>
        /// <param name="parameters">The root object to which parameters are returned on execution.</param>
        /// <param name="contextId">Optional. The identifier of the context to use. Default context is used if null.</param>
        Task<IEnumerable<GraphObject>> GetDataSourceItemsAsync(script script, GraphObject parameters, string? contextId = null);

        /// <summary>
        /// Executes a root level script intended to add advanced behavior to a job action.
        /// The root script must have JobAction attirbute with ability of "script" execution.
        /// </summary>
        /// <param name="script">Script to execute.</param>
        /// <param name="actionContext">The job action context the script is executed in.</param>
        /// <returns>The result object if the script or null.</returns>
        Task<GraphObject> RunActionAsync(script script, IJobActionContext actionContext);

        /// <summary>
        /// Executes a scripted function with the given script as its root.
        /// </summary>
        /// <param name="script">The function's root script.</param>
        /// <param name="contextId">The identifier of script context to use or null.</param>
        /// <param name="functionName">The name of the scripted function to execute.</param>
        /// <param name="parameter">The single argument to be passed to the function.</param>
        /// <param name="parameterName">The name of the <paramref name="parameter"/> parameter in the scripted function.</param>
        /// <returns>An object that is the result of the function or null if the function doesn't return a value.</returns>
        Task<GraphObject?> ExecuteFunctionAsync(script script, string contextId, string functionName, object parameter, string parameterName);

        /// <summary>
        /// Prepares all scripts within context. Run all root scripts, then load all dependencies within context. This procedure might be useful it performing some 
        /// prerequisite validations and slightly increases operation performance as there ewill be no overhead of scripts loading later.
        /// </summary>
        /// <returns>Variables defined in scripts</returns>
        Task<Dictionary<string, object>> PrepareEnvironmentAsync(IEnumerable<runRuleScriptActionConfig> scripts);

        /// <summary>
        /// Transforms a collection items with a scripts. Filter script must be marked with "Filter" attribute or exception is thrown.
        /// Filters might be running in the single shell process sequentially for performance sake. However, no operational guarantees are made.
        /// </summary>
        /// <param name="items">Items to transform.</param>
        /// <param name="scripts">Filter scripts.</param>
        /// <returns>The enumerator over transformed objects.</returns>
        Task<IGraphEnumerator> TransformItemsAsync(IGraphEnumerator items, IEnumerable<runRuleScriptActionConfig> scripts);

        /// <summary>
        /// Transforms a collection items with a scripts in specified context. Filter script must be marked with "Filter" attribute or exception is thrown.
        /// Filters might be running in the single shell process sequentially for performance sake. However, no operational guarantees are made.
        /// </summary>
        /// <param name="scripts">Filter scripts.</param>
        /// <param name="items">Items to transform.</param>
        /// <param name="parameters">The object passed to first script as an argument.</param>
        /// <param name="contextId">The identifier of context to use.</param>
        /// <returns>The enumerator over transformed objects.</returns>
        Task<IGraphEnumerator> TransformItemsAsync(IGraphEnumerator items, IEnumerable<script> scripts, GraphObject? parameters = null, string? contextId = null);

        /// <summary>
        /// Transforms in-memory collection with a scripts in specific context. Filter script must be marked with "Filter" attribute or exception is thrown.
        /// Filters might be running in same shell process sequentially for performance sake. However, no operational guarantees are made.
        /// </summary>
        /// <param name="items">Items to transform.</param>
        /// <param name="script">Filter script.</param>
        /// <param name="parameters">The object passed to first script as an argument.</param>
        /// <param name="contextId">The identifier of context to use.</param>
        /// <returns>A collection of transform results.</returns>
        Task<IEnumerable<ScriptTransformResult>> TransformItemsAsync(IEnumerable<GraphObject> items, script script, GraphObject? parameters, string contextId);
    }
}
