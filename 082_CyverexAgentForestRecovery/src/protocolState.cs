namespace Cyverex.Agent.ForestRecovery
{
    /// <summary>
    /// Protocol state
    /// </summary>
    public enum protocolState
    {
        /// <summary>
        /// Unspecified state
        /// </summary>
        unspecified = -1,
        /// <summary>
        /// Default state
        /// </summary>
        @default = 0,
        /// <summary>
        /// Enable state
        /// </summary>
        enable = 1,
        /// <summary>
        /// Disable state
        /// </summary>
        disable = 2
    }
}
