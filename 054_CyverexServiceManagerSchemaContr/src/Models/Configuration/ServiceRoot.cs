/*
 * Singleton root entity, not deletable, describing the service host: host name, system id,
 * version, time zone and namespaces.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Contracts;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
  [DisableDeletion(Value = true)]
  public class serviceRoot : singletonEntity
  {
    public string hostName
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    public string systemId
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    public string version
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    public timeZoneInfo timezone
    {
      get => GetMember<timeZoneInfo>();
      set => SetMember(value);
    }

    public serviceNamespace[] namespaces
    {
      get => GetMember<serviceNamespace[]>();
      set => SetMember(value);
    }

    /// <summary>
    /// An auto-property, so unlike the fields above it is not kept through GetMember and SetMember.
    /// </summary>
    public serviceSetting[] settings { get; set; }
  }
}
