/*
 * Declares one asynchronous notification that takes a ProductLicenseInfo state.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Licensing.Models;

namespace Cyverex.ServiceManager.Licensing.Contracts.Services
{
    public interface ILicenseAlerting
    {
        Task NotifyAsync(ProductLicenseInfo productState);
    }
}
