/*
 * Bit flags, one bit per step, that combine the upload, download and publisher-removal steps of a
 * replication operation.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common.Replication
{
    [Serializable]
    [DataContract]
    [Flags]
    public enum HAOperationFlagsEnum
    {
        /// <summary>
        /// Zero means no step is set, and HasFlag(NotSet) is true for any value.
        /// </summary>
        [EnumMember]
        NotSet = 0x0,
        [EnumMember]
        UploadConfiguration = 0x1,
        [EnumMember]
        UploadSharedData = 0x2,
        [EnumMember]
        DownloadConfiguration = 0x4,
        [EnumMember]
        DownloadSharedData = 0x8,
        [EnumMember]
        RemovePublisher = 0x10,
        [EnumMember]
        FloorPublisherAfterSubsciberPromotion = 0x20
    }
}
