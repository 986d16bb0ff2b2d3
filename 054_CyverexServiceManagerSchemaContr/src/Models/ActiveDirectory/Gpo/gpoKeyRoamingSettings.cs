/*
 * Captures key roaming settings: two policyState switches, three numeric limits and an array of
 * attached registry settings, all stored through the inherited GetMember and SetMember. The
 * constructor tags the object type.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <seealso href="https://learn.microsoft.com/en-us/graph/api/resources/gpokeyroamingsettings?view=graph-rest-beta">gpoKeyRoamingSettings resource type</seealso>
public class gpoKeyRoamingSettings : gpoPolicySetting
{
    public gpoKeyRoamingSettings()
    {
        this.SetObjectType("microsoft.ad.gpoKeyRoamingSettings");
    }

    /// <summary>
    /// Unlike the nullable policyState members elsewhere in these models, these two are
    /// non-nullable, so their type cannot express an unset state.
    /// </summary>
    public policyState enabled
    {
        get => GetMember<policyState>();
        set => SetMember(value);
    }

    public policyState roamCredManTokens
    {
        get => GetMember<policyState>();
        set => SetMember(value);
    }

    /// <summary>
    /// The limits are long? values. This class applies no range check, so zero or negative numbers
    /// pass straight to SetMember.
    /// </summary>
    public long? maxTombstoneDays
    {
        get => GetMember<long?>();
        set => SetMember(value);
    }

    public long? maxNumTokens
    {
        get => GetMember<long?>();
        set => SetMember(value);
    }

    public long? maxTokenSize
    {
        get => GetMember<long?>();
        set => SetMember(value);
    }

    public gpoRegistrySetting[] registrySettings
    {
        get => GetMember<gpoRegistrySetting[]>();
        set => SetMember(value);
    }
}
