/*
 * Three plain property bags: a change-history query by object ID with a user-activity flag and a
 * count, a work item state update with person, rule and comment, and a work item payload
 * replacement.
 */
namespace Cyverex.PolicyManager.Common.Misc
{
    public class GetChangeHistoryData
    {
        public string objectId { get; set; }

        public bool userActivity { get; set; }

        public int count { get; set; }
    }

    public class UpdateWorkItem
    {
        public long workItemId { get; set; }

        public long newState { get; set; }

        public string lastUpdatedByPerson { get; set; }

        public string lastUpdatedByRule { get; set; }

        public string lastUpdateComment { get; set; }
    }

    public class UpdateWorkItemPayload
    {
        public long workItemId { get; set; }

        public string payload { get; set; }
    }
}
