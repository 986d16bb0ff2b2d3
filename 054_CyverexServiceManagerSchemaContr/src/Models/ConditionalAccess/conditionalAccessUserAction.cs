using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ConditionalAccess;

/// <summary>
/// Defines which action the user(s) are trying to perform when a conditional access policy is applied.
/// </summary>
public class conditionalAccessUserAction : conditionalAccessPolicyEntry
{
    /// <summary>
    /// the user action (for example registering security information). Read-only.
    /// </summary>
    [Attributes.System, Computed, DefaultSet]
    public string action { get => GetMember<string>("action"); set => SetMember(value, "action"); }
}
