/*
 * A notification rule ties a notificationEventType to message fields (Recipients, Cc, Bcc, From,
 * Subject, Body), with an enabled flag and a tag.
 */
namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    /// <summary>
    /// Codes are grouped by hundreds: 1xx for approval, 2xx for certification and 3xx for scheduled
    /// operation events, so code / 100 gives the family; e.g. 203 / 100 = 2, a certification event.
    /// </summary>
    public enum notificationEventType
    {
        approvalPendingNew = 100,
        approvalPendingEscalated = 101,
        approvalCompletedApproved = 102,
        approvalCompletedRejected = 103,
        approvalExpired = 104,
        approvalCancelled = 105,
        certificationPendingNew = 200,
        certificationPendingEscalated = 201,
        certificationCompletedCertified = 202,
        certificationExpired = 203,
        certificationCancelled = 204,
        scheduledOperationNew = 300,
        scheduledOperationCompleted = 301,
        scheduledOperationCancelled = 302
    }

    public class notificationRule
    {
        public string Id { get; set; }
        public bool Enabled { get; set; }
        public notificationEventType EventType { get; set; }

        public string Recipients { get; set; }
        public string Cc { get; set; }
        public string Bcc { get; set; }
        public string From { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }

        public string Tag { get; set; }
    }
}
