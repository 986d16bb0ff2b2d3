/*
 * Resolves schema entity types for objects being restored. RestoreTarget looks up types for the
 * last state and an optional on-premises source, passing null to the lookup when either object is
 * missing. UpdateTarget also keeps the live object and overwrites ObjectType with the live
 * object's type, so the type follows the live copy. IsSynced reads the last state's flag, so
 * LastState must be set before it is read.
 */
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Backup.Models;

public class RestoreTarget {
  public RestoreTarget(ISchema schema, GraphObject lastState, GraphObject onPremSource) {
    LastState = lastState;
    OnPremSource = onPremSource;

    OnPremType = schema.GetEntityType(OnPremSource?.GetObjectType());
    ObjectType = schema.GetEntityType(lastState?.GetObjectType());
  }

  public IEdmEntityType ObjectType { get; protected set; }
  public IEdmEntityType OnPremType { get; protected set; }

  public bool IsSynced => LastState.IsSynced();
  public bool IsOnPremAvailable => OnPremSource != null;
  public GraphObject OnPremSource { get; }
  public GraphObject LastState { get; }
}

public class UpdateTarget : RestoreTarget {
  public UpdateTarget(ISchema schema, EntityPair entity, GraphObject onPremSource) : base(schema, entity.LastState, onPremSource) {
    LiveObject = entity.Live;

    ObjectType = schema.GetEntityType(LiveObject?.GetObjectType());
  }

  public GraphObject LiveObject { get; }
}
