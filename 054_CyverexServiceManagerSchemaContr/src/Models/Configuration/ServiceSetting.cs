/*
 * A directoryObject holding one System, DefaultSet value whose concrete type derives from the
 * abstract serviceSettingValue.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
  public class serviceSetting : directoryObject
  {
    [System]
    [DefaultSet]
    public serviceSettingValue value
    {
      get => GetMember<serviceSettingValue>();
      set => SetMember(value);
    }
  }
}
