/*
 * Describes one health test that checkADHealthCommand can list. It holds an identifying name, a
 * display name, a description and an optional string array of arguments.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class healthCheckTest : GraphObject
    {
        public string? name
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string? displayName
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string? description
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string[]? args
        {
            get => GetMember<string[]?>();
            set => SetMember(value);
        }
    }
}
