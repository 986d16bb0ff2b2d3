/*
 * Asynchronous contract mapping a file path to its volume name, and to that volume's free space as
 * a long.
 */
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts.Models;

namespace Cyverex.Agent.ForestRecovery.Storage.Contracts
{
    public interface IDiskVolumeService
    {
        Task<string> GetVolumeAsync(string filePath);

        Task<long> GetVolumeFreeSpaceAsync(string filePath);
    }
}
