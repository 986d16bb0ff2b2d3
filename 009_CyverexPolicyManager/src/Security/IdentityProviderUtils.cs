/*
 * Loads identity-provider extension settings from the database and checks whether they are
 * complete enough to use. Each getter reads raw settings through DbManager by an extension key and
 * hands them to a builder that produces the typed settings object. Each validator checks required
 * fields in a fixed order, writes a trace line naming the first missing one, and returns false
 * there. Only one failure reason is logged per call. A getter's result can be passed straight to
 * the matching validator, because each validator returns false for null instead of throwing.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Model;
using Cyverex.PolicyManager.Utils;

namespace Cyverex.PolicyManager.Security
{
    internal static class IdentityProviderUtils
    {
        internal static OktaSettings GetOktaSettings(DbManager dbManager)
        {
            // The key "OktaExt" selects which extension's stored settings are read.
            var oktaSettings = dbManager.GetExtSettings("OktaExt");
            OktaSettings ret = OktaSettingsBuilder.BuildFromSettings(oktaSettings);
            return ret;
        }

        internal static Ms365ExtSettings GetMs365Settings(DbManager dbManager)
        {
            var ms365Settings = dbManager.GetExtSettings("Office365Ext");
            return Ms365ExtSettingsBuilder.BuildFromSettings(ms365Settings);
        }

        /// <summary>
        /// Anchor is always required, while validateMs365 and validateAd decide whether Ms365Anchor
        /// and AdAnchor are also checked. For example, with validateMs365 true, validateAd false
        /// and both extra anchors blank, the method returns false at the Ms365Anchor check.
        /// </summary>
        internal static bool IsOktaSettingsValid(OktaSettings oktaSettings, bool validateMs365, bool validateAd)
        {
            PolicyManagerWindowsService.GetLog().Trace($"IsOktaSettingsValid: <<");
            if (oktaSettings == null)
            {
                PolicyManagerWindowsService.GetLog().Trace($"IsOktaSettingsValid: oktaSettings == null");
                return false;
            }

            // A whitespace-only value counts as empty, the same as null.
            if (string.IsNullOrWhiteSpace(oktaSettings.Anchor))
            {
                PolicyManagerWindowsService.GetLog().Trace($"IsOktaSettingsValid: oktaSettings.Anchor empty");
                return false;
            }

            if (validateMs365 && string.IsNullOrWhiteSpace(oktaSettings.Ms365Anchor))
            {
                PolicyManagerWindowsService.GetLog().Trace($"IsOktaSettingsValid: oktaSettings.Ms365Anchor empty");
                return false;
            }

            if (validateAd && string.IsNullOrWhiteSpace(oktaSettings.AdAnchor))
            {
                PolicyManagerWindowsService.GetLog().Trace($"IsOktaSettingsValid: oktaSettings.AdAnchor empty");
                return false;
            }

            PolicyManagerWindowsService.GetLog().Trace($"IsOktaSettingsValid: >> Valid");
            return true;
        }

        /// <summary>
        /// Checks run from the outer object inward, so Credential is known to be non-null before
        /// UserName and Password are read.
        /// </summary>
        internal static bool IsMs365SettingsValid(Ms365ExtSettings ms365Settings)
        {
            PolicyManagerWindowsService.GetLog().Trace($"IsMs365SettingsValid: <<");
            if (ms365Settings == null)
            {
                PolicyManagerWindowsService.GetLog().Trace($"IsMs365SettingsValid: ms365Settings == null");
                return false;
            }

            if (ms365Settings.Credential == null)
            {
                PolicyManagerWindowsService.GetLog().Trace($"IsMs365SettingsValid: ms365Settings.Credential == null");
                return false;
            }

            if (string.IsNullOrWhiteSpace(ms365Settings.Credential.UserName))
            {
                PolicyManagerWindowsService.GetLog().Trace($"IsMs365SettingsValid: ms365Settings.Credential.UserName empty");
                return false;
            }

            // Password only needs to be non-null with a nonzero Length. Unlike the other fields,
            // its content is not checked for whitespace.
            if (ms365Settings.Credential.Password == null || ms365Settings.Credential.Password.Length == 0)
            {
                PolicyManagerWindowsService.GetLog().Trace($"IsMs365SettingsValid: ms365Settings.Credential.Password == null || ms365Settings.Credential.Password.Length == 0");
                return false;
            }

            if (string.IsNullOrWhiteSpace(ms365Settings.TenantId))
            {
                PolicyManagerWindowsService.GetLog().Trace($"IsMs365SettingsValid: ms365Settings.TenantId empty");
                return false;
            }

            // This check requires AzureEnvironment to be present, but it does not check the value
            // itself.
            if (string.IsNullOrWhiteSpace(ms365Settings.AzureEnvironment))
            {
                PolicyManagerWindowsService.GetLog().Trace($"IsMs365SettingsValid: ms365Settings.AzureEnvironment empty");
                return false;
            }

            PolicyManagerWindowsService.GetLog().Trace($"IsMs365SettingsValid: >> Valid");
            return true;
        }
    }
}
