/*
 * Approval options for a rule: whether owners must approve, the work item title and lifetime in
 * days, and the approvers.
 */
using System.Collections.Generic;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class approvalSettings
    {
        public bool ApprovalByOwnersRequired { get; set; }
        public string WorkItemTitle { get; set; }
        public int WorkItemExpiresInDays { get; set; }
        public IEnumerable<targetObject> Approvers { get; set; }
    }
}
