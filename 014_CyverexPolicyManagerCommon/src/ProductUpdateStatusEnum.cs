/*
 * States of a product update, exchanged as a WCF data contract.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common {
    [Serializable]
    [DataContract]
    public enum ProductUpdateStatusEnum {
        [EnumMember]UpToDate,
        [EnumMember]UpdateAvailable,
        [EnumMember]Scheduled,
        /// <summary>
        /// Explicitly set to 4, so no member has the value 3; the earlier members stay 0 to 2.
        /// </summary>
        [EnumMember]UpdatedSuccessfully = 4
    }
}
