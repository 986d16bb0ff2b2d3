namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

/// <summary>
/// Cloud subscription description.
/// </summary>
public class cloudSubscriptionDesc : GraphObject
{
    /// <summary>
    /// Tenant ID.
    /// </summary>
    public string id { get => GetMember<string>("id"); set => SetMember(value, "id"); }

    /// <summary>
    /// Display name.
    /// </summary>
    public string displayName { get => GetMember<string>("displayName"); set => SetMember(value, "displayName"); }
}
