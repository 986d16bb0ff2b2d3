using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common {
    /// <summary>
    /// Subscription status.
    /// </summary>
    [Serializable]
    [DataContract]
#if SERVER_ILREPACK
    public
#endif
    enum ActivateStatus {
        /// <summary>
        /// Unknown status.
        /// </summary>
        [EnumMember]Unknown = 0b000,
        /// <summary>
        /// An error occurred during the activation process.
        /// </summary>
        [EnumMember]Error = 0b001,
        /// <summary>
        /// Activation is required. 
        /// </summary>
        [EnumMember]Activation = 0b010,
        [EnumMember]ExceedDate = 0b011,
        /// <summary>
        /// Activation is completed.
        /// </summary>
        [EnumMember]Activated = 0b100,
        [EnumMember]ValidateOffline = 0b101
    }

    /// <summary>
    /// Service data class
    /// </summary>
    [DataContract]
    [Serializable]
    public partial class LeadRegInfo {
        #region DataMembers

        [DataMember]
        public string CompanyName { get; set; }
        [DataMember]
        public string CustomerContactName { get; set; }
        [DataMember]
        public string CustomerEmail { get; set; }
        [DataMember]
        public string CustomerPhone { get; set; }
        [DataMember]
        public string OptOutMarketing { get; set; }

        #endregion
    }

    /// <summary>
    /// Service data class
    /// </summary>
    [DataContract]
    [Serializable]
    public partial class UpdateInstallDetailsInfo {
        #region DataMembers

        [DataMember]
        public string AcceptedEULA { get; set; }
        [DataMember]
        public string CompanyName { get; set; }
        [DataMember]
        public string CustomerContactName { get; set; }
        [DataMember]
        public string CustomerEmail { get; set; }
        [DataMember]
        public string CustomerPhone { get; set; }
        [DataMember]
        public string ResellerCompanyName { get; set; }
        [DataMember]
        public string LicenseTemplateId { get; set; }
        [DataMember]
        public string LicenseOrderNumber { get; set; }

        #endregion
    }
}
