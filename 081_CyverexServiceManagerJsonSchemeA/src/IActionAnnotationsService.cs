/*
 * Contract that resolves an action path asynchronously into its display and parameter details.
 */
using Cyverex.ServiceManager.JsonScheme.Annotations.Actions;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Contracts
{
    public interface IActionAnnotationsService
    {
        Task<ActionParametersInfo> GetAsync(string actionPath);
    }
}
