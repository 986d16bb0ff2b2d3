/*
 * Data contract holding the settings, operation type, flags and migration choices for a High
 * Availability operation. It is marked for both contract and binary serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common.Replication {
    [Serializable]
    [DataContract]
    public class HAOperationContext {
        [DataMember]
        public HighAvailabilitySettings Settings { get; set; }

        [DataMember]
        public HAOperationEnum Operation { get; set; }

        /// <summary>
        /// DataMember sets no Name, so this is serialized under the name Flasgs.
        /// </summary>
        [DataMember]
        public HAOperationFlagsEnum  Flasgs { get; set; }

        [DataMember]
        public bool MigrateClosedWorkItems { get; set; }

        [DataMember]
        public bool MigrateExecutionHistory { get; set; }
    }
}
