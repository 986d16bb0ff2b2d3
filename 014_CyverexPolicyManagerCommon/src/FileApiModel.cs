using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common {
    /// <summary>
    /// Base class for filesystem items.
    /// </summary>
    [DataContract]
    [Serializable]
    public class FileApiExplorerItemInfo {
        /// <summary>
        /// Name.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Path in Daltator relative directive notation ({root}/path-to-item).
        /// </summary>
        [DataMember]
        public string Path { get; set; }
    }

    /// <summary>
    /// Directory metadata.
    /// </summary>
    [DataContract]
    [Serializable]
    public class FileApiDirectoryItemInfo : FileApiExplorerItemInfo {
        /// <summary>
        /// Size is nullable for directories, unlike files, so a directory may report no size at
        /// all.
        /// </summary>
        [DataMember] public long? Size { get; set; }
        /// <summary>
        /// LastModified is a non-nullable DateTime, so an unset value serializes as
        /// DateTime.MinValue instead of being omitted.
        /// </summary>
        [DataMember] public DateTime LastModified { get; set; }
        /// <summary>
        /// A root of the file API ({root}), listed where no path is given.
        /// </summary>
        [DataMember] public bool IsDrive { get; set; }
    }

    /// <summary>
    /// File metadata.
    /// </summary>
    [DataContract]
    [Serializable]
    public class FileApiFileItemInfo : FileApiExplorerItemInfo {
        /// <summary>
        /// Size is always present for files. Byte offsets passed to chunked ReadFile calls count
        /// against this length.
        /// </summary>
        [DataMember] public long Size { get; set; }
        /// <summary>
        /// Non-nullable here as well, so an unset value serializes as DateTime.MinValue.
        /// </summary>
        [DataMember] public DateTime LastModified { get; set; }
    }

    /// <summary>
    /// Contains a response from ReadFile.
    /// </summary>
    [DataContract]
    [Serializable]
    public class FileApiFileContentInfoResponse : Cyverex.PolicyManager.Common.WcfOperationResult {
        /// <summary>
        /// File contents as Base64.
        /// </summary>
        [DataMember]
        public string Content { get; set; }

        /// <summary>
        /// Total number of bytes read.
        /// </summary>
        [DataMember]
        public long TotalBytesRead { get; set; }
    }

    /// <summary>
    /// Contains a request to Write file.
    /// </summary>
    [DataContract]
    [Serializable]
    public class FileApiFileContentInfo {
        /// <summary>
        /// Contents of binary file as Base64.
        /// </summary>
        [DataMember]
        public string Content { get; set; }

        /// <summary>
        /// Offset of file write in bytes.
        /// </summary>
        [DataMember]
        public long Offset { get; set; }

        /// <summary>
        /// Daltator relative file path. Cannot start with a slash ({root}/path-to-file).
        /// </summary>
        [DataMember]
        public string Path { get; set; }
    }
}
