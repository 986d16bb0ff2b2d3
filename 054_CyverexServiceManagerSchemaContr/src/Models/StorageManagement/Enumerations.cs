/*
 * Declares storage client kinds, storage types and backup types; in each, the zero member (Smb,
 * generic, full) is the default value.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement
{
    /// <ignore/>
    public enum storageClientType
    {
        Smb = 0,
        AzureRest = 1,
        AzureSas = 2,
        AwsS3 = 3
    }

    /// <ignore/>
    public enum storageType
    {
        generic = 0,

        database = 1,

        network = 2,

        local = 3
    }

    /// <ignore/>
    public enum backupType
    {
        full = 0,
        incremental = 1
    }
}
