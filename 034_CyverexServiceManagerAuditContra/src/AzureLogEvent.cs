using System;
using System.Linq;

namespace Cyverex.ServiceManager.Audit.Contracts
{
    /// <summary>
    /// Flattened cloud directory audit record: who acted, what changed and the result. Most members
    /// are left null when the source record has no such data.
    /// </summary>
    public class AzureLogEvent
    {
        public string Id { get; set; }

        /// <summary>
        /// Free-form category string; AzureCoreCategories lists the known values, but any value may
        /// arrive.
        /// </summary>
        public string Category { get; set; }
        /// <summary>
        /// The request ID of the service request.
        /// </summary>
        public string CorrelationId { get; set; }
        /// <summary>
        /// Result of the operation; ResultReason carries the detail when it failed.
        /// </summary>
        public OperationResult Result { get; set; }
        /// <summary>
        /// The reason for the operation result, typically used for errors.
        /// </summary>
        public string ResultReason { get; set; }
        /// <summary>
        /// The localized name of the operation. For example: "Create User", "Add member to Group".
        /// </summary>
        public string ActivityDisplayName { get; set; }
        /// <summary>
        /// Indicates the time and date a log was generated for an activity. Follows ISO 8601 format. For example, 2014-06-18T17:48:31.4425821Z.
        /// </summary>
        public DateTime ActivityDateTime { get; set; }
        /// <summary>
        /// The downstream service that logged the activity. For example:
        /// "Account Provisioning", "B2C", "Core Directory", "Invited Users", "MIM",
        /// "Self-service Password Management", "Hybrid Authentication", "Conditional Access".
        /// </summary>
        public string LoggedByService { get; set; }
        /// <summary>
        /// The intent or the type of operation that has been performed. For example: "Add", "Delete", "Assign", "Unassign", "Reset password".
        /// </summary>
        public string OperationType { get; set; }
        /// <summary>
        /// Initiator of the activity. Either a user or an application.
        /// </summary>
        public ActivityInitiator InitiatedBy { get; set; }
        /// <summary>
        /// Resources updated as a part of the activity.
        /// </summary>
        public TargetResource[] TargetResources { get; set; }
        /// <summary>
        /// Additional details on the activity.
        /// </summary>
        public KeyValue[] AdditionalDetails { get; set; }
        /// <summary>
        /// Top level 'modifiedProperties' from targetResources
        /// </summary>
        public TargetUpdateProperty[] TargetUpdatedProperties { get; set; }
        /// <summary>
        /// Extra details held as schema graph objects rather than plain key/value pairs, so
        /// AdditionalDetails and this can both be set on one event.
        /// </summary>
        public Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject[] SequenceAdditionalDetails { get; set; }

    }
}
