using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ConditionalAccess;

/// <summary>
/// Defines a filter based on the state of the device that is attempting to access a resource.
/// </summary>
public class conditionalAccessDeviceState : conditionalAccessPolicyEntry
{
    /// <summary>
    /// the state of the device that is attempting to access a resource. Read-only.
    /// </summary>
    [Attributes.System, Computed, DefaultSet]
    public string deviceState { get => GetMember<string>("deviceState"); set => SetMember(value, "deviceState"); }
}
