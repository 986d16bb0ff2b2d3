/*
 * Abstract base shared by the phase-one and phase-two cryptographic sets. It adds guid, version,
 * description and embedCtxt to the gpoPolicySetting members. It sets no object type itself; the
 * two subclasses each do that in their constructors.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public abstract class gpoConnectionSecurityCryptographicSet : gpoPolicySetting
{
    public string guid
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public string version
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public string description
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public string embedCtxt
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
}
