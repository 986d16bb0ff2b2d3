using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ConditionalAccess;

/// <summary>
/// Defines which resource an external tenant can access when an conditional access policy is applied.
/// </summary>
public class conditionalAccessExternalTenant : conditionalAccessPolicyEntry
{
    /// <summary>
    /// Simplified from the original schema, just name.
    /// </summary>
    [Attributes.System, Computed, DefaultSet]
    public string name { get => GetMember<string>("name"); set => SetMember(value, "name"); }
}
