namespace Cyverex.ServiceManager.Agents.Contracts
{
    /// <summary>
    /// Defines agent types.
    /// </summary>
    public enum AgentTypes
    {
        /// <summary>
        /// Specifies that agent sets up DC-DR environment. 
        /// </summary>
        DcDr,

        /// <summary>
        /// Specifies a regular agent on a managed host.
        /// </summary>
        Regular
    }
}
