/*
 * Describes one domain controller as a directoryObject whose members all go through GetMember and
 * SetMember. Every property is marked DefaultSet, and all but setAsPreferredDC and
 * setAsPreferredGC are also ReadOnly, so the record reports facts such as OS version, site,
 * computer identity, forest, domain, catalog and DNS roles and held FSMO roles. managedPartition
 * keeps arrays of these records and the currently connected ones.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Collections;
using Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
  public class domainController : directoryObject
  {
    [ReadOnly]
    [DefaultSet]
    public string osVersion
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    [ReadOnly]
    [DefaultSet]
    public string invocationId
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    [ReadOnly]
    [DefaultSet]
    public string siteName
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    [ReadOnly]
    [DefaultSet]
    public string computerDistinguishedName
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    [ReadOnly]
    [DefaultSet]
    public string computerSid
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    [ReadOnly]
    [DefaultSet]
    public string computerId
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    [ReadOnly]
    [DefaultSet]
    public string forestName
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    [ReadOnly]
    [DefaultSet]
    public string domainName
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    [ReadOnly]
    [DefaultSet]
    public bool isGC
    {
      get => GetMember<bool>();
      set => SetMember(value);
    }

    [ReadOnly]
    [DefaultSet]
    public bool connected
    {
      get => GetMember<bool>();
      set => SetMember(value);
    }

    /// <summary>
    /// Not ReadOnly, unlike the fields above; managedPartition also holds its own preferredDC and
    /// preferredGC strings beside these flags.
    /// </summary>
    [DefaultSet]
    public bool setAsPreferredDC
    {
      get => GetMember<bool>();
      set => SetMember(value);
    }

    [DefaultSet]
    public bool setAsPreferredGC
    {
      get => GetMember<bool>();
      set => SetMember(value);
    }

    [ReadOnly]
    [DefaultSet]
    public bool isDns
    {
      get => GetMember<bool>();
      set => SetMember(value);
    }

    /// <summary>
    /// fsmoRole may combine several roles; FsmoRoleNames.ToNames turns it into the role name
    /// strings.
    /// </summary>
    [ReadOnly]
    [DefaultSet]
    public fsmoRole fsmoRole
    {
      get => GetMember<fsmoRole>();
      set => SetMember(value);
    }
  }
}
