using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery.Contracts
{
    /// <summary>
    /// Checks that settings on graph objects are filled in and reports gaps into the job context.
    /// The Boolean overloads record the finding, stop the workflow and return the result, so
    /// callers should still check the returned value before going on. CheckStringValueAndThrowAsync
    /// raises JobSettingsException instead of only recording. The mode-aware check and
    /// GetPropertyName resolve the property name differently depending on whether the target is in
    /// system or execution mode, so the same propName can refer to different schema properties on
    /// each. The overload taking an explicit value checks that value rather than reading it from
    /// the target, but still reports it against the named property. Severity defaults to Normal in
    /// every overload.
    /// </summary>
    public interface IPropertyValidator
    {
        /// <summary>
        /// Perform non-empty check for property value of a given type and with given severity on validation
        /// When empty value identified, adds evaluation to execution context and stops the workflow forcibly
        /// </summary>
        /// <param name="target">Target object to check</param>
        /// <param name="propName">Name of the property to check</param>
        /// <param name="context">Execution context</param>
        /// <param name="severity">Problem severity</param>
        Task<bool> CheckStringValueAsync(GraphObject target, string propName, IJobActionContext context, severity severity = severity.Normal);

        /// <summary>
        /// Perform non-empty value check and empty value check
        /// When empty value identified, adds evaluation to execution context and stops the workflow forcibly
        /// </summary>
        /// <param name="target">Target object to check</param>
        /// <param name="propName">Name of the property to check</param>
        /// <param name="value">Value to check</param>
        /// <param name="context">Execution context</param>
        /// <param name="severity">Problem severity</param>
        Task<bool> CheckStringValueAsync(GraphObject target, string propName, string value, IJobActionContext context, severity severity = severity.Normal);

        /// <summary>
        /// Perform non-empty check for property value of a given type and with given severity on validation of throw <see cref="JobSettingsException"/>
        /// </summary>
        /// <param name="target">Target object to check</param>
        /// <param name="propName">Name of the property to check</param>
        /// <param name="context">Execution context</param>
        /// <param name="severity">Problem severity</param>
        Task CheckStringValueAndThrowAsync(GraphObject target, string propName, IJobActionContext context, severity severity = severity.Normal);

        /// <summary>
        /// Perform non-empty check for property value of a given GraphObject possibly in system or execution mode
        /// When empty value identified, adds evaluation to execution context and stops the workflow forcibly
        /// </summary>
        /// <param name="target">Target object to check</param>
        /// <param name="propName">Name of the property to check</param>
        /// <param name="context">Execution context</param>
        /// <param name="severity">Problem severity</param>
        Task CheckStringValueModeAwareAsync(GraphObject target, string propName, IJobActionContext context, severity severity = severity.Normal);

        /// <summary>
        /// Extracts property name from schema considering target item being in system or execution mode
        /// </summary>
        /// <param name="target">Target object to check</param>
        /// <param name="propName">Name of the property to check</param>
        string GetPropertyName(GraphObject target, string propName);
    }
}
