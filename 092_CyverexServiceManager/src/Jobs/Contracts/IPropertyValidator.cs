using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Jobs.Contracts
{
    /// <summary>
    /// Checks string properties on job targets and reports problems through the action context.
    /// </summary>
    public interface IPropertyValidator
    {
        /// <summary>
        /// Checks if property is non-empty string
        /// </summary>
        /// <param name="severity">Severity of the issue</param>
        /// <returns>True if property is non-empty string, False otherwise</returns>
        Task<bool> CheckStringValueAsync(GraphObject target, string propName, IJobActionContext context, severity severity = severity.critical);

        /// <summary>
        /// Checks if property is non-empty string
        /// </summary>
        /// <param name="severity">Severity of the issue</param>
        /// <returns>True if property is non-empty string, False otherwise</returns>
        Task<bool> CheckStringValueAsync(GraphObject target, string propName, string value, IJobActionContext context, severity severity = severity.critical);

        /// <summary>
        /// Logs message if property is not defined or empty. Throws an exception. 
        /// </summary>
        /// <param name="severity">Severity of the message</param>
        Task CheckStringValueAndThrowAsync(GraphObject target, string propName, IJobActionContext context, severity severity = severity.critical);

        /// <summary>
        /// Logs message if property is not defined or empty. Throws an exception if mode is run.
        /// </summary>
        /// <param name="severity">Severity of the message</param>
        Task CheckStringValueModeAwareAsync(GraphObject target, string propName, IJobActionContext context, severity severity = severity.critical);

        /// <summary>
        /// Gives the name used for propName on target when a message is reported.
        /// </summary>
        string GetPropertyName(GraphObject target, string propName);
    }
}
