/*
 * Binds the agent settings section and the logger settings from application configuration.
 */
using Cyverex.ServiceManager.Logging.Contracts.Settings;

namespace Cyverex.ServiceManager.Agents
{
    public class AgentAppSettingsConfig
    {
        public AgentConfig? Agent { get; set; }
        public LoggerSettings? LoggerSettings { get; set; }
    }
}
