/*
 * Abstract, Convertible base for setting values; the protected constructor lets only subclasses
 * create instances.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
  [Convertible]
  public abstract class serviceSettingValue : GraphObject
  {
    protected serviceSettingValue() { }
  }
}
