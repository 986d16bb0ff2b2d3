/*
 * Declares storage client kinds with implicit values from 0: SMB, two Azure access modes and AWS
 * S3.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement
{
}
namespace Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement
{
    public enum storageClientType
    {
        Smb,
        AzureRest,
        AzureSas,
        AwsS3
    }
}
