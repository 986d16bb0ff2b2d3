/*
 * Contract returning content annotations and entity actions for a scheme path, shaped by the admin
 * UI flag.
 */
using Cyverex.ServiceManager.JsonScheme.Annotations.Content;
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Contracts
{
    public interface IContentAnnotationsService
    {
        /// <summary>
        /// The nullable result allows a path to yield no content information.
        /// </summary>
        Task<ContentInfo?> GetAsync(string schemePath, bool isAdminUI);

        Task<EntityActionsInfo> GetEntityActionsAsync(string schemePath, bool isAdminUI);
    }
}
