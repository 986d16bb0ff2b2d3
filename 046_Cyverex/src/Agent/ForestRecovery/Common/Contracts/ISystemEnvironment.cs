namespace Cyverex.Agent.ForestRecovery.Common.Contracts
{
    /// <summary>
    /// Provides access to the environment.
    /// </summary>
    public interface ISystemEnvironment
    {
        /// <summary>
        /// Gets host name.
        /// </summary>
        string HostName { get; }

        /// <summary>
        /// Gets the host identifier.
        /// </summary>
        string SystemId { get; }

        /// <summary>
        /// Gets information from current operating system.
        /// </summary>
        string OsVersion { get; }
    }
}
