/*
 * Two small predicates: whether a rule's maximum period means no expiry, and whether any of a
 * member's work items is a scheduled removal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.PolicyManager.Common;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Groups {
    internal static class TgmWorkitemHelpers {

        /// <summary>
        /// Null, zero and negative values mean unlimited; 1 or more means the period in hours
        /// applies.
        /// </summary>
        internal static bool IsUnlimitedExpiration(int? maxPeriod) {
            return maxPeriod == null || maxPeriod.Value <= 0;
        }

        /// <summary>
        /// Only items in Scheduled state are checked, and the method returns true at the first one
        /// whose operation is RemoveMember. A null sequence gives false.
        /// </summary>
        internal static bool HasActiveRemoveWorkitem(IEnumerable<WorkItem> workitems) {
            if (workitems == null) {
                return false;
            }
            foreach (WorkItem wi in workitems.Where(a => a.State ==
                                                         (long)WorkItemStateEnum.Scheduled)) {
                ScheduleOperationInfo soi = wi.GetScheduledOperation();
                if (soi != null &&
                    soi.Type == ScheduledOperationType.RemoveMember) {
                    return true;
                }
            }
            return false;
        }
    }
}
