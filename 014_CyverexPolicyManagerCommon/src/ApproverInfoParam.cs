/*
 * Plain holder for an approver's identity, comment and ticket against one work item, keyed here by
 * a numeric id.
 */
namespace Cyverex.PolicyManager.Common
{
    public class ApproverInfoParam
    {
        public long    WorkItemId   { get; set; }
        public string  Sid          { get; set; }
        public string  Id           { get; set; }
        public string  ApproverName { get; set; }
        public string  Comment      { get; set; }
        public string  Ticket       { get; set; }
    }
}
