/*
 * Records license and mail-routing values as one JSON payload. It holds the old and replacement
 * licenses, a related view, a license profile, the primary SMTP and remote routing addresses,
 * custom attributes, and whether the user has an Exchange license. Each text value is a single
 * string, so any list format inside it is handled by the code that writes and reads it.
 */
using System;

namespace Cyverex.PolicyManager.Common.Suspend
{
    [Serializable]
    public class RemoveReplaceLicenseJsonData : ValueJsonData<RemoveReplaceLicenseJsonData>
    {
        [Newtonsoft.Json.JsonProperty("oldLicenses")]
        public string OldLicenses
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("replacementLicenses")]
        public string ReplacementLicenses
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("relatedView")]
        public string RelatedView
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("licenseProfile")]
        public string LicenseProfile
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("primarySmtpAddress")]
        public string PrimarySmtpAddress
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("remoteRoutingAddress")]
        public string RemoteRoutingAddress
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("customAttrbiutes")]
        public string CustomAttrbiutes
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("userHasExchangeLicense")]
        public bool UserHasExchangeLicense { get; set; }

        /// <summary>
        /// Create sets only the Exchange-license flag; every string property stays null until a
        /// caller assigns it.
        /// </summary>
        public static RemoveReplaceLicenseJsonData Create(
            bool userHasExchangeLicense)
        {
            return new RemoveReplaceLicenseJsonData
            {
                UserHasExchangeLicense = userHasExchangeLicense,
            };
        }
    }
}
