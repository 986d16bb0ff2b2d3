/*
 * Describes an Azure role definition as a graph entity: its name, type, description, the scopes it
 * may be assigned at and an array of azurePermission blocks, plus audit timestamps and principals.
 * Every property goes through GetMember and SetMember.
 */
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration.Azure;

public class azureRoleDefinition : entity
{
  public string roleName
  {
    get => GetMember<string>();
    set => SetMember(value);
  }

  public string type
  {
    get => GetMember<string>();
    set => SetMember(value);
  }

  public string description
  {
    get => GetMember<string>();
    set => SetMember(value);
  }

  public string[] assignableScopes
  {
    get => GetMember<string[]>();
    set => SetMember(value);
  }

  /// <summary>
  /// Each element carries its own allowed and excluded action and data-action lists.
  /// </summary>
  public azurePermission[] permissions
  {
    get => GetMember<azurePermission[]>();
    set => SetMember(value);
  }

  public DateTimeOffset? createdOn
  {
    get => GetMember<DateTime?>();
    set => SetMember(value);
  }

  public DateTimeOffset? updatedOn
  {
    get => GetMember<DateTimeOffset?>();
    set => SetMember(value);
  }

  public azurePrincipal updatedBy
  {
    get => GetMember<azurePrincipal>();
    set => SetMember(value);
  }

  public azurePrincipal createdBy
  {
    get => GetMember<azurePrincipal>();
    set => SetMember(value);
  }

  public azurePrincipal principal
  {
    get => GetMember<azurePrincipal>();
    set => SetMember(value);
  }
}
