/*
 * Fills a derived syncStatus property from the onPremisesSyncEnabled flag. Before get and search
 * requests, if syncStatus is selected on a type that is or inherits from directoryObject, the flag
 * is added to the selection so its value can be read. The status is set only for the entity types
 * listed in syncedTypes.
 */
using log4net;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Policies;

internal sealed partial class SyncStatusPolicy : Cyverex.ServiceManager.Policy.Contracts.Policy
{
  private readonly IEdmEntityType dirObjType;
  private readonly HashSet<string> syncedTypes;

  public SyncStatusPolicy(ILog logger, ISchema schema)
    : base(logger, PolicyType.Post, BuiltinPolicyId.SyncStatus)
  {
    // Only types that declare the flag themselves are collected, by full type name. Properties a
    // type inherits are not scanned.
    syncedTypes = schema.GetEntityTypes()
      .Where(item => item.DeclaredProperties.Any(prop => prop.Name == "onPremisesSyncEnabled"))
      .Select(item => item.FullTypeName())
      .ToHashSet();

    dirObjType = schema.GetEntityType("microsoft.graph.directoryObject");
  }

  public override Task PreGetAsync(GetObjectRequest request)
  {
    PrepareRequest(request);
    return Task.CompletedTask;
  }

  public override Task PreSearchAsync(SearchRequest request)
  {
    PrepareRequest(request);
    return Task.CompletedTask;
  }

  private void SetStatus(
    GraphObject entity,
    Cyverex.ServiceManager.Provider.Contracts.Query.IRequestPath path,
    bool delta)
  {
    if (path.EntityType == null || path.TargetType is TargetType.Reference)
    {
      return;
    }

    // The object's own type is preferred over the path type, so a derived item in a base-typed
    // collection is checked against its actual type.
    SetStatus(entity, entity.GetObjectType() ?? path.EntityType.FullTypeName(), delta);
  }

  private void SetStatus(GraphObject entity, string? objectType, bool delta)
  {
    if (objectType != null && syncedTypes.Contains(objectType))
    {
      // In a delta, a missing flag leaves syncStatus unchanged. Outside a delta, a missing flag is
      // read as false and gives inCloud.
      if (entity.IsValueSet("onPremisesSyncEnabled") || !delta)
      {
        var value = entity.Get<bool>("onPremisesSyncEnabled", false);
        entity.Set("syncStatus", value ? syncStatus.synced : syncStatus.inCloud);
      }
    }
  }

  private void PrepareRequest(ReadRequest request)
  {
    // The status is derived from onPremisesSyncEnabled, so it is selected along with syncStatus.
    if (IsPropertyRequested(request) && !request.Attributes.IsSelectedOrDefault("onPremisesSyncEnabled"))
    {
      request.Attributes.AddSelected("onPremisesSyncEnabled");
    }
  }

  private bool IsPropertyRequested(ReadRequest request)
  {
    return request.Attributes.IsSelectedOrDefault("syncStatus")
      && ((IEdmStructuredType)request.EntityType!).IsOrInheritsFrom(dirObjType);
  }
}
