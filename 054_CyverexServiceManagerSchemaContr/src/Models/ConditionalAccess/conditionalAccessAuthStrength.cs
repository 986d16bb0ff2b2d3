using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ConditionalAccess;

/// <summary>
/// Defines which combination of authentication methods are accepted by Azure AD/Entra ID when creating
/// a conditional access policy that requires a specific authentication method. this object is provided
/// by Azure AD/Entra ID and is immutable.
/// </summary>
public class conditionalAccessAuthStrength : softLink
{
    /// <summary>
    /// The description of the authentication method strength.
    /// </summary>
    [DisableChangeHistory]
    public string description { get => GetMember<string>("description"); set => SetMember(value, "description"); }

    /// <summary>
    /// The allowed combinations.
    /// </summary>
    [DisableChangeHistory]
    public string[] allowedCombinations { get => GetMember<string[]>("allowedCombinations"); set => SetMember(value, "allowedCombinations"); }

    /// <summary>
    /// Indicates whether the requirements are satisfied.
    /// </summary>
    [DisableChangeHistory]
    public string requirementsSatisfied { get => GetMember<string>("requirementsSatisfied"); set => SetMember(value, "requirementsSatisfied"); }

    /// <summary>
    /// Indicates whether it is a built-in officially supported authentication strength.
    /// </summary>
    [DisableChangeHistory]
    public bool builtin { get => GetMember<bool>("builtin"); set => SetMember(value, "builtin"); }
}
