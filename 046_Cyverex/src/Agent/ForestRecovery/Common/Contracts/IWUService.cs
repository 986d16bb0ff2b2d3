using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.Agent.ForestRecovery.Common.Contracts
{
    /// <summary>
    /// Manages the Windows Update service.
    /// </summary>
    public interface IWUService
    {
        /// <summary>
        /// Gets the state of the Windows Update service.
        /// </summary>
        /// <param name="token">
        /// Signals cancellation request.
        /// </param>
        Task<WUState> GetStateAsync(CancellationToken token);

        /// <summary>
        /// Enables the Windows Update service.
        /// </summary>
        void Enable();

        /// <summary>
        /// Disables the Windows Update service.
        /// </summary>
        void Disable();
    }
}
