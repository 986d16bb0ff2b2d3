/*
 * Declares graph comparison operations: comparing two graph objects into a report, checking a
 * last-state write result for changes, and checking which added and removed values are present in
 * a collection.
 */
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Backup.Contracts.Services
{
	public partial interface IBackupGraphComparator
    {
		/// <summary>
		/// objectType and useUndeleteAnnotations are optional and default to null and false.
		/// </summary>
		GraphCompareReport Compare(GraphObject left, GraphObject right, bool incremental, string objectType = null, bool useUndeleteAnnotations = false);

		bool CheckChanges(LastStateWriteResult stateWriteResult, bool incremental, bool useUndeleteAnnotations = false);

		PresenceCheckResult CheckPresence(IEnumerable<GraphObject> collection, IEnumerable<GraphObject> addedValues, IEnumerable<GraphObject> removedValues, string objectType = null);
	}
}
