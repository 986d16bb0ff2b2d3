/*
 * Declares the license operations that LicenseUtility implements: building trial and freeware
 * data, extending a trial, checking hash, expiry, version and seat counts, and converting
 * LicenseData to and from XML text.
 */
using Cyverex.ServiceManager.Licensing.License;

namespace Cyverex.ServiceManager.Licensing.Contracts
{
    public interface ILicenseUtility
    {
        LicenseData CreateTrial(string productName, string email, string company);
        
        LicenseData CreateFreeware(string productName, string email, string company);

        bool UpdateTrial(LicenseData licenseData);

        LicenseCheckResult CheckLicense(LicenseData lic, int currentHybridCount, int currentNonHybridCount);

        LicenseCheckResult CheckIntegrity(LicenseData lic);

        string Serialize(LicenseData licenseData);

        LicenseData Deserialize(string serialized);
    }
}
