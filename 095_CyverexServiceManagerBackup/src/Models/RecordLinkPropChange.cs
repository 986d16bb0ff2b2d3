using System;
using System.Collections.Generic;

using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Models;

public class RecordLinkPropChange : RecordPropChange {
  /// <summary>
  /// Wraps a single link change as the only value; entity must not be null because its id becomes
  /// LastStateId.
  /// </summary>
  public RecordLinkPropChange(DateTime changeTime, string sourceId, GraphChange values, string correlationId,
    EntitySetState setState,
    GraphObject entity) : base(
    entity.GetId(), changeTime, sourceId,
    objectChangeType.links,
    new[] { values }, correlationId) {
    SetState = setState;
    Entity = entity;
  }

  /// <summary>
  /// generates record from last state of item for restore
  /// </summary>
  /// <param name="changeTime">change time to store, normally from checkpoint</param>
  /// <param name="sourceId">source entity id</param>
  /// <param name="correlationId">Correlation id</param>
  /// <param name="setState">the set state</param>
  /// <param name="entity">the last state</param>
  public RecordLinkPropChange(DateTime changeTime, string sourceId,
    string correlationId,
    EntitySetState setState,
    GraphObject entity) : base(
    entity.GetId(), changeTime, sourceId,
    objectChangeType.links,
    null, correlationId) {
    SetState = setState;
    Entity = entity;
  }

  public EntitySetState SetState { get; set; }
  public GraphObject Entity { get; set; }
  /// <summary>
  /// Left unset by both constructors; callers fill it when grouping changes that share a
  /// correlation id.
  /// </summary>
  public IEnumerable<RecordLinkPropChange> CorrelatedChanges { get; set; }
}
