/*
 * Defines three operation-type strings and a JSON payload for one scheduled operation. The payload
 * holds the operation type, the profile and parent profile ids, an optional delayed operation with
 * the date it falls due, and free-text fields. Create computes Date from the operation's
 * DelayInDays when it runs, so the due date is fixed at that moment.
 */
using System;

namespace Cyverex.PolicyManager.Common.Suspend
{
    public class ScheduleSuspendOperationType
    {
        public static string ScheduleSuspend = "ScheduleSuspend";
        public static string ScheduleUndoSuspend = "ScheduleUndoSuspend";
        public static string ScheduleSuspendOperation = "ScheduleSuspendOperation";
    }

    public class ScheduleSuspendOperationInfo : ValueJsonData<ScheduleSuspendOperationInfo>
    {
        [Newtonsoft.Json.JsonProperty("type")]
        public string OpType
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("profileId")]
        public Guid SuspendProfileId
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("parentprofileId")]
        public Guid ParentProfileId
        {
            get;
            set;
        }

        /// <summary>
        /// Create leaves this null, so a caller has to assign it afterwards.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("operationId")]
        public string ScheduleOperationId
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("payload")]
        public ScheduleDelayedOperationsJson Operation
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("date")]
        public DateTime? Date
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("ticketN")]
        public string TicketN
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("comment")]
        public string Comment
        {
            get;
            set;
        }

        /// <summary>
        /// Date is local time: DateTime.Now plus operation.DelayInDays days. For example,
        /// DelayInDays 7 at 09:00 on a Monday gives 09:00 the following Monday, and a null
        /// operation leaves Date null. ScheduleOperationId is not set here.
        /// </summary>
        public static ScheduleSuspendOperationInfo Create(string optype, Guid profileId, Guid parentProfileId, ScheduleDelayedOperationsJson operation, string ticket = null, string comment = null)
        {
            return new ScheduleSuspendOperationInfo
            {
                OpType = optype, 
                ParentProfileId = parentProfileId, 
                SuspendProfileId = profileId, 
                Operation = operation,
                Date = operation == null ? null : (DateTime?)DateTime.Now.AddDays(operation.DelayInDays),
                TicketN = ticket,
                Comment = comment
            };
        }
    }
}
