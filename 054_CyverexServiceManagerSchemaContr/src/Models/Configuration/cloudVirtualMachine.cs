using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

/// <summary>
/// Cloud virtual machine.
/// </summary>
public class cloudVirtualMachine : GraphObject
{
    /// <summary>
    /// Machine name.
    /// </summary>
    [Attributes.System]
    public string name { get => GetMember<string>("name"); set => SetMember(value, "name"); }

    /// <summary>
    /// Machine unique ID.
    /// </summary>
    [Attributes.System]
    public string vmId { get => GetMember<string>("vmId"); set => SetMember(value, "vmId"); }

    /// <summary>
    /// Machine size.
    /// </summary>
    [Attributes.System]
    public string size { get => GetMember<string>("size"); set => SetMember(value, "size"); }

    /// <summary>
    /// OS computer name.
    /// </summary>
    [Attributes.System]
    public string computerName { get => GetMember<string>("computerName"); set => SetMember(value, "computerName"); }

    /// <summary>
    /// Cloud subscription.
    /// </summary>
    [Attributes.System]
    public string subscriptionId { get => GetMember<string>("subscriptionId"); set => SetMember(value, "subscriptionId"); }

    /// <summary>
    /// Resource group.
    /// </summary>
    [Attributes.System]
    public string resourceGroup { get => GetMember<string>("resourceGroup"); set => SetMember(value, "resourceGroup"); }

    /// <summary>
    /// OS type (Windows 2019).
    /// </summary>
    [Attributes.System]
    public string operatingSystem { get => GetMember<string>("operatingSystem"); set => SetMember(value, "operatingSystem"); }

    /// <summary>
    /// Force larger disk (251GB) to be attached.
    /// </summary>
    [Attributes.System]
    public bool forceLargeDisk { get => GetMember<bool>("forceLargeDisk"); set => SetMember(value, "forceLargeDisk"); }

    /// <summary>
    /// Public IP addresses.
    /// </summary>
    [Attributes.System]
    public string[] publicIpAddresses { get => GetMember<string[]>("publicIpAddresses"); set => SetMember(value, "publicIpAddresses"); }

    /// <summary>
    /// Internal IP addresses.
    /// </summary>
    [Attributes.System]
    public string[] internalIpAddresses { get => GetMember<string[]>("internalIpAddresses"); set => SetMember(value, "internalIpAddresses"); }

    /// <summary>
    /// Original domain controller name (non renamed).
    /// </summary>
    [Attributes.System]
    public string originalDcName { get => GetMember<string>("originalDcName"); set => SetMember(value, "originalDcName"); }

    /// <summary>
    /// Source backup identifier.
    /// </summary>
    [Attributes.System]
    public string sourceBackupId { get => GetMember<string>("sourceBackupId"); set => SetMember(value, "sourceBackupId"); }
}
