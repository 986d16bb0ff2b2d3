/*
 * Declares storing contacts with an optional activationState, reading the state or the full
 * LicenseActivation, and a synchronous SaveKey.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Licensing.Models;

namespace Cyverex.ServiceManager.Licensing.Contracts.Services
{
    public interface IProductSettings
    {
        Task UpdateAsync(LicenseContacts contacts, activationState? state);
        Task<activationState> GetStateAsync();
        Task<LicenseActivation> GetAsync();
        void SaveKey();
    }
}
