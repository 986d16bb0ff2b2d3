/*
 * Contract for navigation data: singletons, annotations for a set of schema paths, and per-path
 * checks.
 */
using Cyverex.ServiceManager.JsonScheme.Annotations.Navigation;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Contracts
{
    public interface INavigationAnnotationsService
    {
        Task<SingletonInfo[]> GetSingletonsAsync();

        Task<IEnumerable<NavigationInfo>> GetNavigationAnnotationsAsync(IEnumerable<string> schemaPaths);

        /// <summary>
        /// Answered synchronously, while writability is checked asynchronously.
        /// </summary>
        bool IsNavigationEnabled(string path);

        Task<bool> IsPathWritableAsync(string path);
    }
}
