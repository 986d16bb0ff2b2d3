/*
 * A plain class with an auto-property name, not backed by the member store.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
  public class serviceNamespace
  {
    public string name { get; set; }
  }
}
