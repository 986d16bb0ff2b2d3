using System;
using System.Linq;
using System.Threading;
using Cyverex.PolicyManager.Common;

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

        /// <summary>
        /// Configures Microsoft 365 for an account that must pass multi-factor authentication, which the service
        /// cannot sign in with its password alone: the service checks for the Azure application it signs in with
        /// and creates it where there is none (the steps of the account set-up, M365ConfigureStep), with an access
        /// token of the account's tenant. The token given (one from an earlier attempt) is used again, else the
        /// account signs in interactively, where it passes its multi-factor authentication. Returns true when the
        /// application stands; else false with the error (null when there is none to tell), accessToken keeping the
        /// token for the next attempt.
        /// </summary>
        public static bool AutoConfigure(string userName, string password, string previousAccessToken, Action<string> progressAction,
            CancellationToken cancellationToken, out string accessToken, out string error)
        {
            accessToken = previousAccessToken;
            error = null;
            try
            {
                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    progressAction?.Invoke("Signing in to Microsoft 365");
                    var parts = userName.Split(new[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
                    accessToken = M365Authenticator.GetAccessTokenForAccountCreation(parts.Length > 1 ? parts[1] : null, userName);
                    if (string.IsNullOrWhiteSpace(accessToken))
                        return false;
                }
                cancellationToken.ThrowIfCancellationRequested();

                var communicationManager = CommunicationMgr.GetCommunicationManager(true);
                progressAction?.Invoke("Checking the Azure application");
                var appId = communicationManager.ConfigureM365(M365ConfigureStep.CheckApplication, accessToken, userName, password);
                cancellationToken.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(appId))
                {
                    progressAction?.Invoke("Creating the Azure application");
                    appId = communicationManager.ConfigureM365(M365ConfigureStep.CreateApplication, accessToken, userName, password);
                }
                return !string.IsNullOrWhiteSpace(appId);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PM.GetLog().Trace(ex, nameof(AutoConfigure));
                error = ex.Message;
                return false;
            }
        }
    }
}
