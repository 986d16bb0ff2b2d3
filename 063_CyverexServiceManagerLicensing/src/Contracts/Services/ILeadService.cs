/*
 * Declares four asynchronous lead operations. Three take LicenseContacts, UpdateAsync also takes
 * mode and source strings, and CheckEmailAsync takes only an email.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Licensing.Models;

namespace Cyverex.ServiceManager.Licensing.Contracts.Services
{
    public interface ILeadService
    {
        Task ActivateTrialAsync(LicenseContacts licenseContacts);
        Task ActivateFreewareAsync(LicenseContacts licenseContacts);
        Task UpdateAsync(string leadMode, string source, LicenseContacts licenseContacts);
        Task CheckEmailAsync(string email);
    }
}
