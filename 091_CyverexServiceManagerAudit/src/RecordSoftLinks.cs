/*
 * Pairs the added and removed link objects read from one record.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Audit
{
	internal class RecordSoftLinks
	{
		internal IEnumerable<GraphObject>? Added { get; set; }
		internal IEnumerable<GraphObject>? Removed { get; set; }
	}
}
