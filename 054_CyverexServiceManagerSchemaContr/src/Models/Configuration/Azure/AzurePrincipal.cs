/*
 * Extends softLink with a principalType string kept in the member store.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration.Azure
{
  public class azurePrincipal : softLink
  {
    public string principalType
    {
      get => GetMember<string>();
      set => SetMember(value);
    }
  }
}
