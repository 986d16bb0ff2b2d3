namespace Cyverex.ServiceManager.Schema.Contracts.Models.ConditionalAccess;

/// <summary>
/// Defines which entity is affected by a conditional access policy.
/// From the conditional access point of view, an important consideration is which entities a
/// policy affects. This consideration captures both who might use a resource and the resource
/// itself. Each policy is encoded so that a single authentication attempt can affect
/// only one of the following entities:
/// A set of users and a set of resources(that can access the requested resources)
/// User acting (for example registering salesforce app) that is targetted.
/// </summary>
public class conditionalAccessEntityLink : conditionalAccessPolicyEntry
{
    /// <summary>
    /// Defines the entity that is targeted by a conditional access policy.
    /// </summary>
    public softLink entry { get => GetMember<softLink>("entry"); set => SetMember(value, "entry"); }
}
