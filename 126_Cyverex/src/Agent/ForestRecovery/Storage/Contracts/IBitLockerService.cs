/*
 * Contract for BitLocker work on a volume identified by mount point: making sure the feature is
 * installed, encrypting, waiting for encryption to finish and decrypting. Results come back as a
 * BitLockerVolume or a WindowsFeatureInstallState, and most operations exist in both
 * task-returning and blocking forms.
 */
using System.Threading;
using System.Threading.Tasks;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts.Models;

namespace Cyverex.Agent.ForestRecovery.Storage.Contracts
{
    public interface IBitLockerService
    {
        Task<WindowsFeatureInstallState> EnsureFeatureAsync(CancellationToken cancellationToken, IOperationContext context);

        Task<BitLockerVolume> EcryptVolumeAsync(string mountPoint, string passphase, CancellationToken cancellationToken);

        Task<BitLockerVolume> DecryptVolumeAsync(string mountPoint, string passphase, CancellationToken cancellationToken);

        WindowsFeatureInstallState EnsureFeature(CancellationToken cancellationToken, IOperationContext context);

        BitLockerVolume EcryptVolume(string mountPoint, string passphase, CancellationToken cancellationToken);

        /// <summary>
        /// Only the blocking form has a wait method, and it takes an operation context but no
        /// passphrase.
        /// </summary>
        BitLockerVolume WaitForVolumeEcrypted(string mountPoint, CancellationToken cancellationToken, IOperationContext context);

        BitLockerVolume DecryptVolume(string mountPoint, string passphase, CancellationToken cancellationToken);

        /// <summary>
        /// The one member with neither parameters nor a result, so any outcome other than normal
        /// return must surface as an exception.
        /// </summary>
        void ValidatePolicySettings();
    }
}
