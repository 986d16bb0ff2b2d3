/*
 * Reads fixed Office365 setting names from the wrapper to decide which M365 services are enabled,
 * whether a certificate is present, and which Azure environment applies. A missing setting always
 * falls back to the negative or commercial answer, because the wrapper returns null instead of
 * throwing. The environment setting drives both IsGCCHigh and the choice of Graph base URL, so the
 * two stay consistent.
 */
using Cyverex.PolicyManager.Common.Model;
using System;
using System.Security.Cryptography.X509Certificates;

namespace Cyverex.PolicyManager.Common.Extensions
{
    public static class M365ExtSettingsCollectionExtensions
    {
        private const string CommercialMsGraphBaseUrl = "https://graph.microsoft.com";
        private const string GccHighMsGraphBaseUrl = "https://graph.microsoft.us";

        public static M365ServiceFlags EnabledM365Services(this ExtSettingsCollectionWrapper wrapper)
        {
            // Graph and EXO are always included. Teams and SPO are added only when their setting
            // is exactly "1", so "true", "0" or a missing setting leaves them out.
            var services = M365ServiceFlags.Graph | M365ServiceFlags.EXO;
            if (String.Equals(wrapper.GetValue("Office365_UseLyncOnline"), "1", StringComparison.OrdinalIgnoreCase))
            {
                services |= M365ServiceFlags.Teams;
            }

            if (String.Equals(wrapper.GetValue("Office365_UseSharepointOnline"), "1", StringComparison.OrdinalIgnoreCase))
            {
                services |= M365ServiceFlags.SPO;
            }

            return services;
        }

        public static bool IsSpCertificateSpecified(this ExtSettingsCollectionWrapper wrapper)
        {
            // A blob that is empty or holds only whitespace counts as not specified.
            return !string.IsNullOrWhiteSpace(wrapper.GetValue("Office365_CertBlob"));
        }

        public static X509Certificate2 Certificate(this ExtSettingsCollectionWrapper wrapper)
        {
            // The wrapper indexer gives null for a missing setting, so the certificate is then
            // null.
            if (wrapper["Office365_CertBlob"] is ExtSetVal val)
            {
                return val.FromExtSetValue();
            }

            return null;
        }

        public static bool IsSSCert(this ExtSettingsCollectionWrapper wrapper)
        {
            if (wrapper["Office365_IsSSCert"] is ExtSetVal val)
            {
                // The comparison with true turns any result that is not true into false.
                return val.IsSSCert() == true;
            }

            return false;
        }

        public static bool IsGCCHigh(this ExtSettingsCollectionWrapper wrapper)
        {
            if (wrapper["Office365_AzureEnvironment"] is ExtSetVal val)
            {
                return (val.IsGCCHigh() == true);
            }

            return false;
        }

        public static string GetMsGraphBaseUrl(this ExtSettingsCollectionWrapper wrapper)
        {
            // This uses the same test as IsGCCHigh, so a missing environment setting, or one that
            // is not GCC High, gives the commercial Graph URL.
            if (wrapper["Office365_AzureEnvironment"] is ExtSetVal val && val.IsGCCHigh() == true)
            {
                return GccHighMsGraphBaseUrl;
            }

            return CommercialMsGraphBaseUrl;
        }
    }
}
