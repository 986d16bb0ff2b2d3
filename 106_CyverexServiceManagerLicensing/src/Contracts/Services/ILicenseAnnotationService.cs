using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Microsoft.OData.Edm;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Licensing.Contracts.Services
{
    /// <summary>
    /// An additional service for extending graph schema given license checked annotations.
    /// This service does not provide other license related functionality.
    /// </summary>
    public interface ILicenseAnnotationService : ILicenseCheck
    {
        /// <summary>
        /// Resets license state in service. The state would be re-queried
        /// as is in the starting state.
        /// </summary>
        void Reset();
        /// <summary>
        /// Combines resulting effective annotations and adds license annotations if required.
        /// </summary>
        /// <param name="type">Type description.</param>
        /// <param name="annotations">Current annotations.</param>
        /// <returns>Effective annotations respecting licensing.</returns>
        Task<IEnumerable<effectiveAnnotation>> UpdateTypeAnnotationsAsync(IEdmEntityType type, IEnumerable<effectiveAnnotation> annotations);
        /// <summary>
        /// Combines resulting operation annotations and adds license annotations if required.
        /// </summary>
        /// <param name="type">Operation type description.</param>
        /// <param name="annotations">Current annotations.</param>
        /// <returns>Effective annotations respecting licensing.</returns>
        Task<IEnumerable<effectiveAnnotation>> UpdateOperationAnnotationsAsync(IEdmEntityType type, IEnumerable<effectiveAnnotation> annotations);
        /// <summary>
        /// Combines resulting effective annotations into navigation items.
        /// </summary>
        /// <param name="path">Current request path.</param>
        /// <param name="navigators">Current combined navigators.</param>
        /// <returns>None.</returns>
        Task UpdateNavigationAnnotationsAsync(IRequestPath path, IEnumerable<navigationDescriptor> navigators);
    }
}
