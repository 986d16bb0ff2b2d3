/*
 * String constants for the install mode and lead source of a lead request.
 */
namespace Cyverex.PolicyManager.Helpers
{
    public class LeadSource
    {
        public const string Trial = "TRIAL-ADMIN";
        public const string LicenseKey = "LICENSE-KEY";
    }

    public class LeadMode
    {
        public const string Install = "Install";
        public const string InstallKey = "InstallKey";
    }
}
