/*
 * Sets managedSystemId on returned graph objects, using the tenant id from the request path. This
 * covers created entities, the item of a get request with any expanded navigation values, and
 * action results that are entity collections. When the path has no tenant id, nothing is written.
 */
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using log4net;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Policies;

internal sealed partial class SystemIdPolicy(ILog logger)
  : Cyverex.ServiceManager.Policy.Contracts.Policy(
      logger,
      PolicyType.Post,
      BuiltinPolicyId.OfficeSystemId)
{
  public override Task PostCreateAsync(CreateRequest request)
  {
    SetTenantId(request.Path.GetTenantId(), request.CreatedEntity);
    return Task.CompletedTask;
  }

  public override Task PostGetAsync(GetObjectRequest request)
  {
    // Skipped when managedSystemId is neither selected nor part of the default selection.
    if (request.Attributes.IsSelectedOrDefault("managedSystemId"))
    {
      var tenantId = request.Path.GetTenantId();
      if (tenantId == null)
      {
        return Task.CompletedTask;
      }

      SetTenantId(tenantId, request.GetResponse().Item);
      if (request.Attributes.Expanded.Any())
      {
        foreach (var expanded in request.Attributes.Expanded)
        {
          var value = request.GetResponse().Item.Get(expanded);
          if (value != null)
          {
            // An expanded value may be a single object or a collection of objects. Any other kind
            // of value is left alone.
            if (value is GraphObject entity)
            {
              SetTenantId(tenantId, entity);
            }
            else if (value is IEnumerable<GraphObject> items)
            {
              foreach (var item in items)
              {
                SetTenantId(tenantId, item);
              }
            }
          }
        }
      }
    }

    return Task.CompletedTask;
  }

  public override Task PostExecuteAsync(ActionRequest request)
  {
    // Only actions that return entity collections are stamped here.
    if (!request.IsEntityCollection)
    {
      return Task.CompletedTask;
    }

    var tenantId = request.Path.GetTenantId();
    if (tenantId == null)
    {
      return Task.CompletedTask;
    }

    if (request.GetResponse()?.Result is IEnumerable<GraphObject> items)
    {
      foreach (var item in items)
      {
        SetTenantId(tenantId, item);
      }
    }

    return Task.CompletedTask;
  }

  /// <summary>
  /// If either the tenant id or the entity is missing, nothing happens, so callers do not need to
  /// check either one.
  /// </summary>
  private void SetTenantId(string? tenantId, GraphObject? entity)
  {
    if (entity != null && tenantId != null)
    {
      entity.Set("managedSystemId", tenantId);
    }
  }
}
