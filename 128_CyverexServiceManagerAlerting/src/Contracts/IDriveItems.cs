/*
 * Declares uploads of a named file into a drive folder, from either a location string or an
 * in-memory byte array.
 */
using Cyverex.ServiceManager.Office365.Contracts.Models.OneDrive;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public interface IDriveItems
    {
        Task<BaseItem> UploadFileAsync(string driveFolder, string name, string location);

        Task<BaseItem> UploadFileAsync(string driveFolder, string name, byte[] content);
    }
}
