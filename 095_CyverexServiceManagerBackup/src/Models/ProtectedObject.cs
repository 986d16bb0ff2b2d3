/*
 * Pairs a live object with its last stored state and the access result found for it; OriginalPath
 * prefers the live path, falling back to the last state when live is absent or has none.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Models;

public class ProtectedObject : EntityPair {
  public ProtectedObject(GraphObject live, GraphObject lastState, ObjectAccessResult accessResult) : base(live, lastState) {
    AccessResult = accessResult;
  }

  public string OriginalPath => Live?.GetOriginalPath() ?? LastState?.GetOriginalPath();

  public ObjectAccessResult AccessResult { get; set; }
}
