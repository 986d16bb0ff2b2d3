/*
 * JSON for a batch of delayed operations, where each entry has an Id, an operation kind, a
 * scheduling mode, a delay in days and a details object. ScheduledOperationDetails has one
 * optional slot for each kind of settings, and nothing here ties the filled slot to the Operation
 * value. The collection type carries the JsonBaseMarker tags so that CreateFromJson can recognize
 * it.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Common.Suspend
{
    public class ScheduleDelayedOperationsCollectionJson : Common.Suspend.JsonBaseMarker<Suspend.ScheduleDelayedOperationsCollectionJson>
    {
        [JsonProperty("operations")]
        [JsonConverter(typeof(SingleOrArrayWriteConverter<Common.Suspend.ScheduleDelayedOperationsJson>))]
        public List<Common.Suspend.ScheduleDelayedOperationsJson> Operations { get; set; }
    }

    public class ScheduleDelayedOperationsJson
    {
        [JsonProperty("Id")]
        public string Id { get; set; }

        [JsonProperty("operationDetails")]
        public Common.Suspend.ScheduledOperationDetails OperationDetails { get; set; }

        [JsonProperty("operation")]
        public Common.Suspend.ScheduleDelayedOperationsEnum Operation { get; set; }

        [JsonProperty("action")]
        public Common.Suspend.ScheduleDelayedOperationsBehaviourEnum ScheduleMode { get; set; }

        /// <summary>
        /// A float, so fractional delays such as 0.5 days are kept.
        /// </summary>
        [JsonProperty("delayInDays")]
        public float DelayInDays { get; set; }
    }

    /// <summary>
    /// Properties without JsonProperty attributes, such as SuspendScript, serialize under their C#
    /// names.
    /// </summary>
    public class CustomScriptScheduledOperation
    {
        public string SuspendScript { get; set; }
        public string UndoSuspendScript { get; set; }
    }

    public class DeleteADObjectScheduledOperation
    {
        public DeleteRelatedMS365AccountEnum DeleteRelated365Object { get; set; }
    }

    public class DeleteAzureObjectScheduledOperation
    {
        public bool DeleteFromRecycleBin { get; set; }
    }

    public class PutOnLitigationHoldScheduledOperation
    {
        public int LitigationHoldDurationDays { get; set; }
    }

    public class MoveADObjectScheduledOperation
    {
        [JsonProperty("objectsMap")]
        public Dictionary<string, ObjectStoreDataJson> ObjectsMap { get; set; }
        /// <summary>
        /// Returns the first entry whose key equals userDomain ignoring case and whose Id is not
        /// blank. For example, with key "DomainA" holding Id "" and key "domaina" holding Id "x", a
        /// lookup of "DOMAINA" returns the second entry. A null or empty map, or no such entry,
        /// gives null.
        /// </summary>
        public ObjectStoreDataJson GetObjectNewOU(string userDomain)
        {
            if (this.ObjectsMap != null && this.ObjectsMap.Count > 0)
            {
                foreach(var pair in this.ObjectsMap)
                {
                    if (string.Compare(pair.Key, userDomain, System.StringComparison.OrdinalIgnoreCase) == 0 && !string.IsNullOrWhiteSpace(pair.Value.Id))
                    {
                        return pair.Value;
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Has no members, so only whether its slot in ScheduledOperationDetails is null or set is
    /// carried.
    /// </summary>
    public class ConvertToSharedScheduledOperation
    {
    }

    public class RemoveLicenseScheduledOperation
    {
        /// <summary>
        /// A single string that this class neither splits nor parses.
        /// </summary>
        public string ReplaceSkuIds { get; set; }

        public RemoveOnPremRemoteMailboxEnum RemoveOnPremRemoteMailbox { get; set; }
    }

    public class MoveAzureObjectScheduledOperation
    {
        [JsonProperty("expression")]
        public string Expression { get; set; }

        [JsonProperty("object")]
        public ObjectStoreDataJson Object { get; set; }
    }


    /// <summary>
    /// Every slot stays null unless the JSON or a caller fills it.
    /// </summary>
    public class ScheduledOperationDetails
    {
        public CustomScriptScheduledOperation CustomScriptScheduledOperation { get; set; }

        public Common.Suspend.DeleteADObjectScheduledOperation DeleteADObjectScheduledOperation { get; set; }

        public Suspend.MoveADObjectScheduledOperation MoveADObjectScheduledOperation { get; set; }

        public Suspend.MoveAzureObjectScheduledOperation MoveAzureObjectScheduledOperation { get; set; }

        public Common.Suspend.DeleteAzureObjectScheduledOperation DeleteAzureObjectScheduledOperation { get; set; }

        public Suspend.PutOnLitigationHoldScheduledOperation PutOnLitigationHoldScheduledOperation { get; set; }

        public Suspend.ConvertToSharedScheduledOperation ConvertToSharedScheduledOperation { get; set; }

        public Suspend.RemoveLicenseScheduledOperation RemoveLicenseScheduledOperation { get; set; }
    }
}
