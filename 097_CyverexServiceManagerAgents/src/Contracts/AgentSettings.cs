namespace Cyverex.ServiceManager.Agents.Contracts
{
    /// <summary>
    /// Agent parameters.
    /// </summary>
    public partial class AgentSettings
    {
        /// <summary>
        /// Gets/Sets agent long polling timeout.
        /// </summary>
        public int LongPollingTimeout { get; set; } = 40;
    }
}
