/*
 * Serializable Ping integration settings: an enable switch plus id, key and URL strings, with a
 * parameterless constructor and a copy constructor.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common {
    /// <summary>
    /// Ping integration settings
    /// </summary>
    [Serializable]
    [DataContract]
    public class PingSettings {
        /// <summary>
        /// Create new instance
        /// </summary>
        public PingSettings() {

        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="settings"></param>
        public PingSettings(PingSettings settings) {
            // When the source is null, EnableIntegration becomes true and the id, key and URL stay
            // null; otherwise each value is taken from the source. The parameterless constructor
            // instead leaves EnableIntegration false.
            this.EnableIntegration = settings?.EnableIntegration ?? true;
            this.PingId = settings?.PingId;
            this.PingKey = settings?.PingKey;
            this.PingUrl = settings?.PingUrl;
        }


        #region DataMembers

        [DataMember]
        public bool EnableIntegration { get; set; }
        [DataMember]
        public string PingId { get; set; }
        [DataMember]
        public string PingKey { get; set; }
        [DataMember]
        public string PingUrl { get; set; }

        #endregion
    }
}
