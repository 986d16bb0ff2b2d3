/*
 * Carries a record's added and removed link objects and the filter strings built from their ids.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Audit
{
	internal class EntityLinks
	{
		internal IEnumerable<GraphObject>? Added { get; set; }
		internal IEnumerable<GraphObject>? Removed { get; set; }
		internal IEnumerable<string> Filters { get; set; } = null!;
	}
}
