namespace Cyverex.Agent.ForestRecovery
{
    /// <summary>
    /// Windows Update state
    /// </summary>
    public enum windowsUpdateState
    {
        /// <summary>
        /// Enable state
        /// </summary>
        enable = 0,
        /// <summary>
        /// Disable state
        /// </summary>
        disable = 1
    }
}
