/*
 * Holds an agent's identity, access keys, service endpoints, operating mode and any registration
 * error.
 */
namespace Cyverex.ServiceManager.Agents
{
    public class AgentConfig
    {
        public string? Id { get; set; }
        public string? Account { get; set; }
        public string? AccessKey { get; set; }
        public string? RegistrationAccessKey { get; set; }
        public string? ServiceEndpoint { get; set; }
        public string[]? SecondaryEndpoints { get; set; }
        /// <summary>
        /// Defaults to "Remote" when configuration supplies no operating mode.
        /// </summary>
        public string OperatingMode { get; set; } = "Remote";
        public string? RegistrationError { get; set; }
    }
}
