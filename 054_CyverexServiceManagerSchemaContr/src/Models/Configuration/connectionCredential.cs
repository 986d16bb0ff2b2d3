using System;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

/// <summary>
/// Base class for agent connection credentials.
/// </summary>
[DisableCreation(Value = false)]
[DisableDeletion(Value = false)]
public abstract class connectionCredential : directoryObject
{
    /// <summary>
    /// Connected systems.
    /// </summary>
    public connectedSystem[] connectedSystems
    {
        get
        {
            // The value is read as a managed system array and handed back through the connected
            // system type. Whatever is stored under this key has to work as a managed system
            // array.
            managedSystem[] m = GetMember<managedSystem[]>("connectedSystems");
            return m;
        }

        set
        {
            // The setter stores the array as given, with no conversion. The getter reads it back
            // as managed systems, so writes and reads must agree on that type or the round trip
            // fails.
            SetMember(value, "connectedSystems");
        }
    }

    /// <summary>
    /// Credential type.
    /// </summary>
    [Required, DefaultSet]
    public credentialType type { get => GetMember<credentialType>("type"); set => SetMember(value, "type"); }

    /// <summary>
    /// Last check date and time.
    /// </summary>
    [Attributes.System]
    public DateTime lastChecked { get => GetMember<DateTime>("lastChecked"); set => SetMember(value, "lastChecked"); }

    /// <summary>
    /// Check process message list.
    /// </summary>
    [Attributes.System, HideColumn]
    public messageItem[] messages { get => GetMember<messageItem[]>("messages"); set => SetMember(value, "messages"); }

    /// <summary>
    /// Connection status.
    /// </summary>
    [Attributes.System]
    public severity state { get => GetMember<severity>("state"); set => SetMember(value, "state"); }

    /// <summary>
    /// Error list.
    /// </summary>
    [Attributes.System, Computed]
    public executionError[] errors { get => GetMember<executionError[]>("errors"); set => SetMember(value, "errors"); }
}
