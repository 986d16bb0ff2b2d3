/*
 * Pairs an entity schema with an optional set of paths, both settable only inside this assembly.
 */
using Cyverex.ServiceManager.Storage.Contracts.Schema;

namespace Cyverex.ServiceManager.Storage.Contracts.Models;
public class ContainedItems
{
    internal IEntitySchema Schema { get; set; } = null!;
    
    internal IEnumerable<string>? Paths { get; set; }
}
