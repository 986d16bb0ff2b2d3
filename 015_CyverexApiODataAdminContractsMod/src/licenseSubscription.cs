/*
 * License state for one extension: type, status, validity and freeware flags, issue and expiry
 * dates kept as strings, the holder, raw key id bytes for full and trial keys, and extra license
 * parameters.
 */
using System.Collections.Generic;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class licenseSubscription
    {
        public string ExtensionId { get; set; }
        public string ExtensionName { get; set; }
        public string LicenseType { get; set; }
        public string Status { get; set; }
        public bool Valid { get; set; }
        public bool FreewareMode { get; set; }
        public string ExpiresOn { get; set; }
        public string IssuedOn { get; set; }
        public string Details { get; set; }
        public string IssuedTo { get; set; }
        public byte[] KeyId { get; set; }
        public byte[] TrialKeyId { get; set; }
        public ICollection<nameValuePair> LicenseParameters { get; set; }

    }
}
