/*
 * Describes an Azure role assignment as a graph entity whose properties all read and write through
 * GetMember and SetMember. It links to its role definition through a softLink and to its assigned,
 * creating and updating principals through azurePrincipal values, alongside scope, condition,
 * timestamp and description fields.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Collections;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration.Azure;

/// <summary>
/// Both attributes are set to true on this type, so the schema marks role assignments as neither
/// creatable nor updatable through it.
/// </summary>
[DisableCreation(Value = true)]
[DisabledUpdate(Value = true)]
public class azureRoleAssignment : entity
{
  public string name
  {
    get => GetMember<string>();
    set => SetMember(value);
  }

  public string nativeId
  {
    get => GetMember<string>();
    set => SetMember(value);
  }

  /// <summary>
  /// The definition is referenced through a softLink, while roleName keeps its name as plain text
  /// beside that link.
  /// </summary>
  public softLink roleDefinition
  {
    get => GetMember<softLink>();
    set => SetMember(value);
  }

  public string roleName
  {
    get => GetMember<string>();
    set => SetMember(value);
  }

  public azurePrincipal principal
  {
    get => GetMember<azurePrincipal>();
    set => SetMember(value);
  }

  public string scope
  {
    get => GetMember<string>();
    set => SetMember(value);
  }

  public string condition
  {
    get => GetMember<string>();
    set => SetMember(value);
  }

  public string conditionVersion
  {
    get => GetMember<string>();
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

  public string delegatedManagedIdentityResourceId
  {
    get => GetMember<string>();
    set => SetMember(value);
  }

  public string description
  {
    get => GetMember<string>();
    set => SetMember(value);
  }
}
