using Cyverex.ServiceManager.Storage.Management.Contracts;

namespace Cyverex.ServiceManager.Cloud
{
    /// <summary>
    /// The storage service of S3 network storages: it hands out bucket locations and role credentials.
    /// </summary>
    internal interface IAwsS3NetworkStorageService : IStorageService
    {
    }
}
