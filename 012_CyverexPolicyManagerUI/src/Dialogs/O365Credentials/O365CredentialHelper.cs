using System;
using System.Linq;

namespace Cyverex.PolicyManagerUI.Dialogs.O365Credentials
{
    /// <summary>
    /// What the console makes of a Microsoft 365 sign-in's outcome.
    /// </summary>
    public static class O365CredentialHelper
    {
        // Azure AD's answers when the account must pass multi-factor authentication (or enrol in it, or answer an
        // external challenge) to sign in.
        private static readonly string[] MfaErrorCodes = { "AADSTS50076", "AADSTS50079", "AADSTS50074", "AADSTS50158" };

        /// <summary>The error says the account needs multi-factor authentication to sign in.</summary>
        public static bool IsMfaError(string error)
        {
            if (string.IsNullOrWhiteSpace(error))
                return false;
            return MfaErrorCodes.Any(code => error.IndexOf(code, StringComparison.OrdinalIgnoreCase) >= 0)
                || error.IndexOf("multi-factor", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Signs the Microsoft 365 account in with its password, as the service will. An account that must pass
        /// multi-factor authentication comes back with mfaEnabled set (the caller offers to configure it), any
        /// other failure with Azure AD's error text; both stay unset when the sign-in succeeds.
        /// </summary>
        public static void TryConnect(string userName, string password, out bool mfaEnabled, out string error)
        {
            mfaEnabled = false;
            error = null;
            try
            {
                M365Authenticator.SigninWithPassword(userName, password);
            }
            catch (Microsoft.Identity.Client.MsalException ex)
            {
                if (IsMfaError(ex.Message))
                    mfaEnabled = true;
                else
                    error = ex.Message;
            }
        }
    }
}
