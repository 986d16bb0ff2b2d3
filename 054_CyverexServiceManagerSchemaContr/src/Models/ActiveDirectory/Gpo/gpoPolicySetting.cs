/*
 * Abstract base for the GPO policy setting models, built on GraphObject. It supplies the identity
 * members path and name, a nullable policyState, and generic value members for string, int, long,
 * multi-string and binary data. The virtual key joins path and name, and subclasses such as
 * gpoConnectionSecurityRule override it.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public abstract class gpoPolicySetting : GraphObject
{
    /// <summary>
    ///     The path of the setting.
    /// </summary>
    [System]
    [Key]
    [LookupKey]
    public string path
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    ///     The name of the setting.
    /// </summary>
    [System]
    [Computed]
    [Key]
    [LookupKey]
    public string name
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    ///     The state of the setting.
    /// </summary>
    public policyState? state
    {
        get => GetMember<policyState?>();
        set => SetMember(value);
    }

    /// <summary>
    /// The value members are independent of one another. Setting one does not clear the others, so
    /// one setting can carry several.
    /// </summary>
    public string stringValue
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public int? number
    {
        get => GetMember<int?>();
        set => SetMember(value);
    }

    public long? longNumber
    {
        get => GetMember<long?>();
        set => SetMember(value);
    }

    public string[] multiString
    {
        get => GetMember<string[]>();
        set => SetMember(value);
    }

    public byte[] binary
    {
        get => GetMember<byte[]>();
        set => SetMember(value);
    }

    /// <summary>
    /// For example, path "X" and name "Y" give "X:Y". A null part interpolates as empty, so a
    /// missing name gives "X:".
    /// </summary>
    public virtual string key => $"{path}:{name}";
}
