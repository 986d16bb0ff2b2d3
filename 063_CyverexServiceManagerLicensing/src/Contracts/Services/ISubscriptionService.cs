/*
 * Declares lookups keyed by product id: name, default and non-licensed ids, whether an id is known
 * or included by default, its licenseTier array, supported products and included products.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Licensing;

namespace Cyverex.ServiceManager.Licensing.Contracts.Services
{
    public interface ISubscriptionService
    {
        string GetProductName(string productId);
        string GetDefaultProductId();
        string GetNonLicensedProductId();
        bool IsKnownProduct(string productId);
        bool IsDefaultIncluded(string productId);
        licenseTier[] GetTiers(string productId);
        licenseTier[] GetDefaultTiers();
        string[] GetSupportedProducts();
        string[] GetIncludedProducts(string productId);
    }
}
