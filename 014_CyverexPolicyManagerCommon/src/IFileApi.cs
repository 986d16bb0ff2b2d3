using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Cyverex.PolicyManager.Common {
    /// <summary>
    /// File API contracts.
    /// </summary>
    [ServiceContract(Namespace = WcfNamespaces.Common, Name = nameof(IFileApi))]
    public interface IFileApi {
        /// <summary>
        /// Lists directories found on the path with basic filtering.
        /// </summary>
        /// <param name="path">Path in Daltator relative directive notation ({root}/path-to-file.txt)</param>
        /// <param name="searchPattern">Wildcard filter, default set to "*"</param>
        /// <param name="top"></param>
        /// <returns></returns>
        [OperationContract]
        List<FileApiDirectoryItemInfo> ListDirectories(string path, string searchPattern, int? top);

        /// <summary>
        /// List files found on the path with basic filtering.
        /// </summary>
        /// <param name="path">Path in Daltator relative directive notation ({root}/path-to-file.txt)</param>
        /// <param name="searchPattern">Wildcard filter, default set to "*"</param>
        /// <param name="top"></param>
        /// <returns></returns>
        [OperationContract]
        List<FileApiFileItemInfo> ListFiles(string path, string searchPattern, int? top);

        /// <summary>
        /// Reads file from server under authority current API key.
        /// </summary>
        /// <param name="path">Path in Daltator relative directive notation ({root}/path-to-file.txt)</param>
        /// <param name="chunkSize">Reading is performed in chunks, client should repeatedly call with progressing offset.</param> 
        /// <param name="offset">Byte Offset. Each request may return a chunk with N bytes (based on chunkSize).</param>
        /// <returns></returns>
        [OperationContract]
        FileApiFileContentInfoResponse ReadFile(string path, long? chunkSize, long? offset);

        /// <summary>
        /// Writes file on the server under authority of current APi key.
        /// </summary>
        /// <param name="contentInfo">Write file request.</param>
        [OperationContract]
        void WriteFile(FileApiFileContentInfo contentInfo);

        /// <summary>
        /// Deletes the file
        /// </summary>
        /// <param name="path">Path in Daltator relative directive notation ({root}/path-to-file.txt)</param>
        [OperationContract]
        void DeleteFile(string path);

        /// <summary>
        /// Lists disk items in Reports section of the file system. 
        /// </summary>
        /// <param name="searchPattern">Wildcard pattern, default set to *</param>
        /// <returns></returns>
        [OperationContract]
        List<FileApiFileItemInfo> ListReports(string searchPattern);

        /// <summary>
        /// Lists disk items in Data section of the file system. 
        /// </summary>
        /// <param name="searchPattern">Wildcard pattern, default set to *</param>
        /// <returns></returns>
        [OperationContract]
        List<FileApiFileItemInfo> ListData(string searchPattern);

        /// <summary>
        /// Lists disk items in Templates section of the file system. 
        /// </summary>
        /// <param name="searchPattern">Wildcard pattern, default set to *</param>
        /// <returns></returns>
        [OperationContract]
        List<FileApiFileItemInfo> ListTemplates(string searchPattern);

        /// <summary>
        /// Lists the roots that can be used by API to
        /// resolve the final path on disk for the file requested.
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        List<ExtSetVal> GetRoots();
    }
}
