/*
 * A serviceSettingValue subtype that writes its objectType with Set after the base constructor has
 * run.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
  public class protectedSettingValue : serviceSettingValue
  {
    public protectedSettingValue() : base() 
    { 
      Set("objectType", "cyverex.graph.protectedSettingValue", false);
    }
  }
}
