using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.Agent.ForestRecovery.Common.Contracts
{
    /// <summary>
    /// Wait for domain controller registration via DCDiag.exe.
    /// </summary>
    public interface IDcDiscoverService
    {
        /// <summary>
        /// Waits for domain controller registration via DCDiag.exe.
        /// </summary>
        /// <param name="domainName">
        /// The domain name for which to wait.
        /// If null or empty, uses the host domain name.
        /// </param>
        /// <param name="context">
        /// The async opeartion context.
        /// </param>
        /// <param name="cancellationToken">
        /// Signaled when the service is stopping.
        /// Allows service to perform orderly shutdown.
        /// </param>
        /// <returns>
        /// The task that represents the execution of this method.
        /// </returns>
        Task<DcDiscoverResult> WaitForDCAvailableAsync(string domainName, IOperationContext context, CancellationToken cancellationToken);
    }
}
