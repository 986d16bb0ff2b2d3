/*
 * Holds one recorded change to a stored object: the last state it belongs to, when it happened,
 * its source, change type, changed values and correlation id. The protected parameterless
 * constructor lets subclasses fill properties afterwards, and every property stays publicly
 * settable.
 */
using System;
using System.Collections.Generic;

using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Models;

public class RecordPropChange {
  public RecordPropChange(
    string lastStateId,
    DateTime changeTime,
    string sourceId,
    objectChangeType type,
    IEnumerable<GraphChange> values,
    string correlationId) {
    LastStateId = lastStateId;
    ChangeTime = changeTime;
    SourceId = sourceId;
    Type = type;
    Values = values;
    CorrelationId = correlationId;
  }

  protected RecordPropChange() { }

  public string CorrelationId { get; set; }

  public string LastStateId { get; set; }

  public string SourceId { get; set; }

  public DateTime ChangeTime { get; set; }

  public objectChangeType Type { get; set; }

  public IEnumerable<GraphChange> Values { get; set; }
}
