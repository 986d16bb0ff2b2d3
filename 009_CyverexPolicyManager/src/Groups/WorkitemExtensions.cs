/*
 * Extension methods that read a work item's JSON fields with Json.NET. Each returns null for a
 * null work item, and on a parse failure it logs a warning with the raw text and returns null, so
 * callers guard with ?. instead of catching exceptions.
 */
using System;
using Cyverex.PolicyManager.Common;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Groups {
    internal static class WorkitemExtensions {
        internal static ScheduleOperationInfo GetScheduledOperation(this WorkItem workitem) {
            if (workitem == null) {
                return null;
            }

            ScheduleOperationInfo result = null;
            try {
                result = JsonConvert.DeserializeObject<ScheduleOperationInfo>(workitem.ScheduledOperation);
            } catch (Exception ex) {
                PolicyManagerWindowsService.GetLog().Warn(ex,
                    "Failed to parse scheduled operation. Work item: '{0}' ScheduledOperation: '{1}'", workitem.Id,
                    workitem.ScheduledOperation);
            }

            return result;
        }

        /// <summary>
        /// Reads TargetObject as the AD shape. Json.NET ignores unknown properties by default, so
        /// callers can get text from it even when the item was written with the Office shape.
        /// </summary>
        internal static WorkItemADTargetObjectInfo GetAdTargetObjectInformation(this WorkItem workitem) {
            if (workitem == null) {
                return null;
            }

            WorkItemADTargetObjectInfo result = null;
            try {
                result = JsonConvert.DeserializeObject<WorkItemADTargetObjectInfo>(workitem.TargetObject);
            } catch (Exception ex) {
                PolicyManagerWindowsService.GetLog().Warn(ex,
                    "Failed to parse target object. Work item: '{0}' TargetObject: '{1}'", workitem.Id,
                    workitem.TargetObject);
            }

            return result;
        }

        /// <summary>
        /// Reads the same TargetObject field as the Office shape, which has id in place of
        /// objectGuid.
        /// </summary>
        internal static WorkItemOfficeTargetObjectInfo GetO365TargetObjectInformation(this WorkItem workitem) {
            if (workitem == null) {
                return null;
            }

            WorkItemOfficeTargetObjectInfo result = null;
            try {
                result = JsonConvert.DeserializeObject<WorkItemOfficeTargetObjectInfo>(workitem.TargetObject);
            } catch (Exception ex) {
                PolicyManagerWindowsService.GetLog().Warn(ex,
                    "Failed to parse target object. Work item: '{0}' TargetObject: '{1}'", workitem.Id,
                    workitem.TargetObject);
            }

            return result;

        }
    }
}
