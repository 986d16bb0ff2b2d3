using System;
using System.Collections.Generic;
using System.Collections.Generic;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Audit.Contracts.Unified
{
    /// <summary>
    /// Common fields of every unified audit record; subtypes add workload-specific fields, chosen
    /// by RecordType.
    /// </summary>
    public class UnifiedLogEvent
    {
        /// <summary>
        /// A unique identifier for the report to be fetched. Returned as ContentID from the content blobs API.
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// The record type of the operation
        /// </summary>
        public AuditLogRecordType RecordType { get; set; }
        /// <summary>
        /// The date and time (in UTC) that the report was generated.
        /// </summary>
        public DateTime CreationTime { get; set; }
        /// <summary>
        /// The operation being audited. For a list of available operations, see the audit log activities that are available learn.microsoft.com/office/office-365-management-api/office-365-management-activity-api-schema.
        /// </summary>
        public string Operation { get; set; }
        /// <summary>
        /// GUID that represents the organization, which the user belong to.
        /// </summary>
        public Guid OrganizationId { get; set; }
        /// <summary>
        /// Represents the type of user that performed the operation.
        /// </summary>
        public UserType UserType { get; set; }
        /// <summary>
        /// In cases where two user accounts are merged into one, this is the old account ID. You can use this parameter to retrieve information about the other account. (Optional)
        /// </summary>
        public string UserKey { get; set; }
        /// <summary>
        /// Office 365 or other Microsoft service in which the activity occurred.
        /// </summary>
        public string Workload { get; set; }
        /// <summary>
        /// The result status of the event
        /// </summary>
        public string ResultStatus { get; set; }
        /// <summary>
        /// If the activity that’s reported in the audit log record is a SharePoint activity, this property contains the fully qualified path to the document or site that was accessed.
        /// </summary>
        public string ObjectId { get; set; }
        /// <summary>
        /// The UPN (User Principal name) of the user, or account
        /// </summary>
        public string UserId { get; set; }
        /// <summary>
        /// The IP Address of the Client
        /// </summary>
        public string ClientIP { get; set; }
        /// <summary>
        /// The security context for the operation, Default/Online(Cloud) shows "Online", Offline(Cloud) shows "Offline" and On-Premises shows.
        /// </summary>
        public AuditLogScope Scope { get; set; }
        /// <summary>
        /// Schema version of the record as sent by the feed.
        /// </summary>
        public int Version { get; set; }
        /// <summary>
        /// If more we don't have time to process, put it here. json only
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, object> MoreData { get; set; }
        /// <summary>
        /// Output the event
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Short form for logs; shows UserKey rather than UserId.
            return $"Time:{CreationTime} Type: {RecordType} Op: {Operation} User: {UserKey}";
        }
    }

}
