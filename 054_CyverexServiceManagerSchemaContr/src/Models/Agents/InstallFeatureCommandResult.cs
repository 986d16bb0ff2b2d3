/*
 * Result of a feature installation, reporting whether a reboot is needed along with a state
 * string.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class installFeatureCommandResult : forestAgentCommandResult
    {
        public installFeatureCommandResult()
        {
            objectType = "cyverex.graph.installFeatureCommandResult";
        }

        /// <summary>
        /// rebootRequired is a plain bool, while state is free text rather than an enum, so callers
        /// compare strings.
        /// </summary>
        public bool rebootRequired
        {
            get => GetMember<bool>();
            set => SetMember(value);
        }
        public string? state
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
    }
}
