/*
 * Exposes an OData IEdmModel through a single getter, for internal use.
 */
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Office365.Contracts
{
    internal interface IGraphProviderModel
    {
        IEdmModel GetModel();
    }
}
