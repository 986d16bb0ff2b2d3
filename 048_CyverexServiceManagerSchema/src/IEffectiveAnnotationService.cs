/*
 * Extends the annotation service with a cache reset and asynchronous lookups for a request path:
 * effective annotations, effective operation annotations, and navigation descriptors that also
 * take an admin-client flag.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.Provider.Contracts.Query;

namespace Cyverex.ServiceManager.Schema
{
    public interface IEffectiveAnnotationService : IAnnotationService
    {
        /// <summary>
        /// Reset the cache and reload annotations
        /// </summary>
        Task ResetAsync();
        /// <summary>
        /// terms is a params array, so callers may pass any number of term names, including none.
        /// </summary>
        Task<IEnumerable<effectiveAnnotation>> GetAnnotationsAsync(IRequestPath path, params string[] terms);
        Task<IEnumerable<effectiveAnnotation>> GetOperationAnnotationsAsync(IRequestPath path, params string[] terms);
        Task<IEnumerable<navigationDescriptor>> GetNavigationAnnotationsAsync(IRequestPath path, bool adminClient);
    }
}
