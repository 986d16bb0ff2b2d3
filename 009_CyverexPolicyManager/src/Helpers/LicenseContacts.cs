/*
 * Email and company sent with lead requests; Company falls back to Email.
 */
namespace Cyverex.PolicyManager.Helpers
{
    public class LicenseContacts
    {
        public string Email { get; set; }
        public string Company { get; set; }
    }
}
