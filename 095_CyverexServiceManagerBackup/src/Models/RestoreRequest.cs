/*
 * Gathers what restoring one object needs: its last state, link values given per property with
 * inline items, and lists of applied and auxiliary records, which start empty rather than null.
 */
using System.Collections.Generic;

using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Models;

public class LinkValues {
  public string Property { get; set; }

  /// <summary>
  /// Inline items
  /// </summary>
  public IEnumerable<GraphObject> Items { get; set; }
}

public class RestoreRequest {
  public GraphObject LastState { get; set; }

  public List<LinkValues> Links = new();
  public List<GraphObject> AppliedRecords = new();
  public List<GraphObject> AuxRecords = new();
}
