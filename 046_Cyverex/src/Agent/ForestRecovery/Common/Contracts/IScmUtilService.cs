using System.Threading;

namespace Cyverex.Agent.ForestRecovery.Common.Contracts
{
    /// <summary>
    /// Manages local service operations.
    /// </summary>
    public interface IScmUtilService
    {
        /// <summary>
        /// Starts a local service.
        /// </summary>
        /// <param name="serviceName">
        /// This service name.
        /// </param>
        void StartService(string serviceName);

        /// <summary>
        /// Stops or cancels a local service.
        /// </summary>
        /// <param name="serviceName">
        /// This service name.
        /// </param>
        void StopService(string serviceName);

        /// <summary>
        /// Checks whether a local service is installed.
        /// </summary>
        /// <param name="serviceName">
        /// This service name.
        /// </param>
        bool IsServiceInstalled(string serviceName);

        /// <summary>
        /// Disables a local service.
        /// </summary>
        /// <param name="serviceName">
        /// The service name.
        /// </param>
        void DisableService(string serviceName);

        /// <summary>
        /// Enables a local service.
        /// </summary>
        /// <param name="serviceName">
        /// The service name.
        /// </param>
        /// <param name="startMode">
        /// The service start mode.
        /// </param>
        void EnableService(string serviceName, int startMode);

        /// <summary>
        /// Checks what is the service start mode, to see whether already disabled.
        /// </summary>
        /// <param name="serviceName">
        /// The service name.
        /// </param>
        /// <returns>Current start mode.</returns>
        int GetServiceStartMode(string serviceName);

        /// <summary>
        /// Signals operation cancellation.
        /// </summary>
        CancellationToken CancellationToken { get; set; }

        /// <summary>
        /// Gets or sets the operation context.
        /// </summary>
        IOperationContext OperationContext { get; set; }
    }
}
