/*
 * Models a directory partition as a managedLiveSystem marked so it cannot be created or deleted.
 * It holds its recycle bin, live and deleted directory objects, domain controllers, an audit flag
 * and two members marked [Computed]. Every property reads and writes a member named by the string
 * passed to GetMember and SetMember.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Common.Contracts;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

[Attributes.DisableCreation(Value = true)]
[Attributes.DisableDeletion(Value = true)]
public class msAdPartition : managedLiveSystem
{
    public msAdRecycleBin recycleBin
    {
        get { return GetMember<msAdRecycleBin>("recycleBin"); }
        set { SetMember(value, "recycleBin"); }
    }

    public directoryObject[] directoryObjects
    {
        get { return GetMember<directoryObject[]>("directoryObjects"); }
        set { SetMember(value, "directoryObjects"); }
    }

    /// <summary>
    /// Deleted objects are kept in a member separate from directoryObjects, with the same element
    /// type.
    /// </summary>
    public directoryObject[] deletedObjects
    {
        get { return GetMember<directoryObject[]>("deletedObjects"); }
        set { SetMember(value, "deletedObjects"); }
    }

    public domainController[] controllers
    {
        get { return GetMember<domainController[]>("controllers"); }
        set { SetMember(value, "controllers"); }
    }

    /// <summary>
    /// Both flags are non-nullable bools, so they cannot hold an unset state of their own.
    /// </summary>
    [DefaultSet]
    public bool auditEnabled
    {
        get { return GetMember<bool>("auditEnabled"); }
        set { SetMember(value, "auditEnabled"); }
    }

    [Computed]
    public bool recycleBinEnabled
    {
        get { return GetMember<bool>("recycleBinEnabled"); }
        set { SetMember(value, "recycleBinEnabled"); }
    }

    [Computed]
    public string netbiosName
    {
        get { return GetMember<string>("netbiosName"); }
        set { SetMember(value, "netbiosName"); }
    }
}
