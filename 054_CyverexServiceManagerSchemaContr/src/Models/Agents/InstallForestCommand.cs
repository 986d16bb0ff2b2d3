/*
 * Command to promote a new AD forest, named InstallForest. The DNS and NetBIOS domain names and
 * both functional-mode strings are marked Required. The database, log and sysvol paths are
 * optional, dSRMPassword carries the Encrypted marker, and installDns is a nullable switch.
 * Several property names match installControllerCommand, but this class derives directly from
 * forestAgentCommand rather than from it.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Promote AD Forest")]
    public class installForestCommand : forestAgentCommand
    {
        public installForestCommand()
        {
            objectType = "cyverex.graph.installForestCommand";
            name = "InstallForest";
        }

        [Required]
        public string? dnsDomainName
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        [Required]
        public string? netBiosDomainName
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        /// <summary>
        /// Forest and domain modes are carried as strings rather than an enum, so this type places
        /// no constraint on their text.
        /// </summary>
        [Required]
        public string? forestModeString
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        [Required]
        public string? domainModeString
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string? targetDBDirPath
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string? targetLogDirPath
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string? targetSysvolPath
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        [Encrypted]
        public string? dSRMPassword
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public bool? installDns
        {
            get => GetMember<bool?>();
            set => SetMember(value);
        }
    }
}
