/*
 * Mutable data carrier for an agent's identity, credentials and host details, passed to the
 * registration and update calls.
 */
namespace Cyverex.ServiceManager.Agents.Constants
{
    public class AgentInfo
    {
        public string Id { get; set; }
        public string Version { get; set; }
        public string Password { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Stays null unless a caller assigns it.
        /// </summary>
        public ManagedHostInfo HostInfo { get; set; }

        public AgentInfo()
        { }
    }
}
