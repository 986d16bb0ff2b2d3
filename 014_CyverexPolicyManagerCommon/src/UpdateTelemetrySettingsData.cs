/*
 * Telemetry settings passed through ILicenseActivation's GetTelemetrySettings and
 * UpdateTelemetrySetting: an enable switch plus customer, app client and environment ids.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common {
    /// <summary>
    /// Service data class
    /// </summary>
    [DataContract]
    [Serializable]
    public partial class UpdateTelemetrySettingsData {
        #region DataMembers

        /// <summary>
        /// False on a new instance unless it is set.
        /// </summary>
        [DataMember]
        public bool IsTelemetryEnabled { get; set; }
        [DataMember]
        public string CustomerId { get; set; }
        [DataMember]
        public string AppClientId { get; set; }
        [DataMember]
        public string EnvironmentId { get; set; }

        #endregion
    }

}
