using System;
using Microsoft.Win32;

namespace Cyverex.Agent.ForestRecovery.Common.Contracts
{
    /// <summary>
    /// Represents a registry hive. This is the instance entry point
    /// for CRUD operations against registry storage.
    /// This object can create, delete, read or write subkeys and values.
    /// </summary>
    public interface IRegistry : IDisposable
    {
        /// <summary>
        /// Gets the local machine hive.
        /// </summary>
        IRegistryKey LocalMachine { get; }

        /// <summary>
        /// Gets the classes root hive.
        /// </summary>
        IRegistryKey ClassesRoot { get; }

        /// <summary>
        /// Gets the current configuration hive.
        /// </summary>
        IRegistryKey CurrentConfig { get; }

        /// <summary>
        /// Gets the current user hive.
        /// </summary>
        IRegistryKey CurrentUser { get; }
    }

    /// <summary>
    /// Gets a value indicating whether a policy value is configured.
    /// </summary>
    public enum PolicyValue
    {
        /// <summary>
        /// Value is not configured.
        /// </summary>
        NotConfigured = -1,

        /// <summary>
        /// Value is disabled.
        /// </summary>
        Disabled = 0,

        /// <summary>
        /// Value is enabled.
        /// </summary>
        Enabled = 1
    }

    /// <summary>
    /// Gets a value indicating whether a policy option have been configured.
    /// </summary>
    public enum PolicyOption
    {
        /// <summary>
        /// Option is not configured.
        /// </summary>
        NotConfigured = -1,

        /// <summary>
        /// Do not allow option.
        /// </summary>
        DoNotAllow = 0,

        /// <summary>
        /// Option required.
        /// </summary>
        Require = 1,

        /// <summary>
        /// Option allowed.
        /// </summary>
        Allow = 2
    }
}
