/*
 * Holds one permission block of an Azure role definition as four string arrays, each read and
 * written through the GraphObject member store.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration.Azure;

public class azurePermission : GraphObject
{
  public string[] actions
  {
    get => GetMember<string[]>();
    set => SetMember(value);
  }

  public string[] notActions
  {
    get => GetMember<string[]>();
    set => SetMember(value);
  }

  public string[] dataActions
  {
    get => GetMember<string[]>();
    set => SetMember(value);
  }

  public string[] notDataActions
  {
    get => GetMember<string[]>();
    set => SetMember(value);
  }
}
