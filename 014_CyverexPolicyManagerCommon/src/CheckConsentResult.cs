/*
 * Carries the outcome of a consent check: connection state, whether consent was granted, the user,
 * errors, and one AdminConsentInfo result per API.
 */
namespace Cyverex.PolicyManager.Common
{
    public sealed class CheckConsentResult
    {
        public bool Connected { get; set; }
        public bool ConsentWasGranted { get; set; }
        public string User { get; set; }
        public string[] Errors { get; set; }
        public AdminConsentInfo[] ApiConsent { get; set; }
    }

    public sealed class AdminConsentInfo
    {
        public string Api { get; set; }
        public bool Result { get; set; }
        public string[] Errors { get; set; }
    }
}
