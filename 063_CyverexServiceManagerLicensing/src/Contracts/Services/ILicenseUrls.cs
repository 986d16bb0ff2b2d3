/*
 * Exposes read-only sales and activation webLink values plus an activation form string.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Licensing.Contracts.Services
{
    public interface ILicenseUrls
    {
        webLink SalesLink { get; }
        webLink Activation { get; }
        string ActivationForm { get; }
    }
}
