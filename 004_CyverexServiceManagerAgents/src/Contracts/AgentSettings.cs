/*
 * Adds TryAsTimeout to the partial AgentSettings class, with a default of 60.
 */
namespace Cyverex.ServiceManager.Agents.Contracts
{
    public partial class AgentSettings
    {
        public int TryAsTimeout { get; set; } = 60;
    }
}
