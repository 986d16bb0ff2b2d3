using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Licensing.Contracts.Services
{
    /// <summary>
    /// Adds cache reset and annotation updates to license checking, so that schema annotations
    /// follow the current licence state.
    /// </summary>
    public interface ILicenseCheckManager : ILicenseCheck
    {
        /// <summary>
        /// Reset the visibility cache.
        /// </summary>
        void Reset();

        /// <summary>
        /// Update annotations for a given target.
        /// </summary>
        /// <param name="path">Path including combined with query options.</param>
        /// <param name="annotations">Annotations to apply.</param>
        /// <returns>Task.</returns>
        Task UpdateTypeAnnotationsAsync(IRequestPath path, IEnumerable<effectiveAnnotation> annotations);

        /// <summary>
        /// Update annotations for a given operation.
        /// </summary>
        /// <param name="path">Path including combined with query options.</param>
        /// <param name="annotations">Annotations to apply.</param>
        /// <returns>Task.</returns>
        Task UpdateOperationAnnotationsAsync(IRequestPath path, IEnumerable<effectiveAnnotation> annotations);

        /// <summary>
        /// Update annotations for a given target.
        /// </summary>
        /// <param name="path">Path including combined with query options.</param>
        /// <param name="navigators">Navigation descriptors.</param>
        /// <returns>Task.</returns>
        Task UpdateNavigationAnnotationsAsync(IRequestPath path, IEnumerable<navigationDescriptor> navigators);
    }
}
