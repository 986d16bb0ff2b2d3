/*
 * Declares operations that produce a subscription from license text or contacts: allocation, trial
 * and freeware allocation, reading with hybrid and non-hybrid counts, key extraction, trial
 * prolongation and recovery of contacts.
 */
using Cyverex.ServiceManager.Licensing.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Licensing;

namespace Cyverex.ServiceManager.Licensing.Contracts.Services
{
    public interface ILicenseReader
    {
        subscription Allocate(string licenseData);
        subscription AllocateTrial(LicenseContacts contacts);
        subscription AllocateFreeware(LicenseContacts contacts);
        subscription Read(string licenseData, long hybridCount, long nonHybridCount);
        byte[] ReadKey(string licenseData);
        string ProlongTrial(string licenseData);
        LicenseContacts GetContacts(subscription subscription);
    }
}
