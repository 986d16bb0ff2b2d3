/*
 * Models a managed partition as a managedSystem with a password credential, its domain
 * controllers, user-preferred DC and GC names, and the controllers currently connected. It also
 * carries audit and recycle-bin flags, System-marked forest and domain identity strings, and an
 * Azure sync configuration; every property goes through GetMember and SetMember.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.AzureSync;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Collections;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
  public class managedPartition : managedSystem
  {
    public passwordCredential credential
    {
      get => GetMember<passwordCredential>();
      set => SetMember(value);
    }

    public domainController[] controllers
    {
      get => GetMember<domainController[]>();
      set => SetMember(value);
    }

    // USER PREFERENCE
    public string preferredDC
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    // USER PREFERENCE
    public string preferredGC
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    /// <summary>
    /// connectedDC and connectedGC hold whole domainController records, whereas preferredDC and
    /// preferredGC are plain strings.
    /// </summary>
    public domainController connectedDC
    {
      get => GetMember<domainController>();
      set => SetMember(value);
    }

    public domainController connectedGC
    {
      get => GetMember<domainController>();
      set => SetMember(value);
    }

    [DefaultSet]
    public bool auditEnabled
    {
      get => GetMember<bool>();
      set => SetMember(value);
    }

    /// <summary>
    /// Marked Computed rather than DefaultSet like auditEnabled above.
    /// </summary>
    [Computed]
    public bool recycleBinEnabled
    {
      get => GetMember<bool>();
      set => SetMember(value);
    }

    /// <summary>
    /// The System-marked fields from here identify the forest and domain: forest name and id, DNS
    /// host, distinguished name and domain SID.
    /// </summary>
    [System]
    [DefaultSet]
    public string forestName
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    [System]
    [DefaultSet]
    public string forestId
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    [System]
    [DefaultSet]
    public string dnsHost
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    [System]
    [DefaultSet]
    public string distinguishedName
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    [System]
    [DefaultSet]
    public string domainSid
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    public azureSyncConfiguration syncServer
    {
      get => GetMember<azureSyncConfiguration>();
      set => SetMember(value);
    }
  }
}
