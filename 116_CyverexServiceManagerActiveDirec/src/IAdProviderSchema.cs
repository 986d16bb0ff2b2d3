using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    /// <summary>
    /// Provides the OData model for the active directory/graph provider.
    /// </summary>
    public interface IAdProviderSchema
    {
        /// <summary>
        /// Returns the OData model for the active directory provider.
        /// </summary>
        /// <returns>Model.</returns>
        public IEdmModel GetModel();
    }
}
