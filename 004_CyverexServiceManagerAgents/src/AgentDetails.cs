/*
 * Carries a temporary agent path, a config file path and content, and a service-started flag.
 */
namespace Cyverex.ServiceManager.Agents;
public class AgentDetails
{
    public string? TempAgentPath { get; set; }
    public string? ConfigPath { get; set; }
    public string? ConfigContent { get; set; }
    public bool ServiceStarted { get; set; }
}
