using System;
using System.Runtime.Serialization;
using Cyverex.Core.Common.SystemShell;

namespace Cyverex.PolicyManager.Common {
    /// <summary>
    /// FreeTools service item class holding application configuration settings.
    /// </summary>
    [DataContract]
    [Serializable]
#if SERVER_ILREPACK
    public
#endif
    class FreeToolsLicenseInfo : ISqlFields {
        [System.Runtime.Serialization.IgnoreDataMember]
        public string ProductId { get; set; } = SubscriptionManager.FreeToolsProductId;

        #region Members

        #region DataMembers

        /// <summary>
        /// Subscription ID.
        /// </summary>
        [DataMember]
        public long? Id { get; set; }
        /// <summary>
        /// Status of subscription.
        /// </summary>
        [DataMember]
        public SubscriptionStatusEnum Status { get; set; }
        /// <summary>
        /// Subscription type,  default Trial.
        /// </summary>
        [DataMember]
        public SubscriptionTypeEnum SubscriptionType { get; set; }
        [DataMember]
        public int? NumberOfConcurrentUsers { get; set; }
        [DataMember]
        public int? NumberOfConcurrentServers { get; set; }
        [DataMember]
        public DateTime? ExpiresOnUtc { get; set; }
        [DataMember]
        public DateTime? IssuedOnUtc { get; set; }
        #endregion

        #endregion
    }
}
