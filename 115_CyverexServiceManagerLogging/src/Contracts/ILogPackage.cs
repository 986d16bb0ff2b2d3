/*
 * Contract that builds a package from a log folder and fetches the folder's latest one.
 */
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Logging.Contracts
{
    public interface ILogPackage
    {
        Task<string> CreateAsync(string logFolderPath, string namePrefix, string targetPath, bool deletePrevious);

        Task<string> GetLastAsync(string logFolderPath);
    }
}
