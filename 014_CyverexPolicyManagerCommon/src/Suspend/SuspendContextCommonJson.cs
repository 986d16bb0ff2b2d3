using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Management.Automation;
using System.Text;
using Cyverex.PolicyManager.Telemetry;
#pragma warning disable

namespace Cyverex.PolicyManager.Common.Suspend
{
    /// <summary>
    /// This file is the single point of contract between aggregator suspend operation and the the daemon that implements the actual async subscripton operation
    ///  please note that backward compatibility rules apply
    /// </summary>
    public class InitiatorSuspendData
    {
        /// <summary>
        /// Factory method
        /// </summary>
        public static InitiatorSuspendData Create(string initiatorName, string initiatorId)
        {
            // Email and Upn are left null. The JSON names below (name, id, email, upn) are the
            // contract with the daemon, so changing them breaks it.
            InitiatorSuspendData retVal = new InitiatorSuspendData()
            {
                InitiatorName = initiatorName,
                InitiatorId = initiatorId,
            };
            return retVal;
        }

        /// <summary>
        /// Initiator (DisplayName\FirstName LastName)
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string InitiatorName { get; set; }

        /// <summary>
        /// Id (Enterprise ID or SID)
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public string InitiatorId { get; set; }

        /// <summary>
        /// Email
        /// </summary>
        [JsonProperty(PropertyName = "email")]
        public string InitiatorEmail { get; set; }

        /// <summary>
        /// UPN
        /// </summary>
        [JsonProperty(PropertyName = "upn")]
        public string InitiatorUpn { get; set; }
    }

    /// <summary>
    /// Context handed from the aggregator to the daemon for a suspended operation.
    /// </summary>
    public class SuspendContext
    {
        /// <summary>
        /// Factory method
        /// </summary>
        public static SuspendContext Create(string system, string objectType, object suspendedObject, InitiatorSuspendData initiator)
        {
            // Collections start empty so callers can add to them without null checks. Tag,
            // ChangeHistoryId and ScheduleDelayedOperationsCollection stay unset. The cast to
            // dynamic defers the conversion of suspendedObject to PSObject until run time.
            SuspendContext retVal = new SuspendContext()
            {
                System = system,
                ObjectType = objectType,
                SuspendedObject = (dynamic)suspendedObject,
                Initiator = initiator,
                SuspendOperationInfo = ExtSuspendOperationInfo.Create(),
                CHRecords = new List<IconReportSection>(),
                AdditionalParameters = new Hashtable(),
                RelatedOperationsDateTime = new Dictionary<string, DateTime>()
            };
            return retVal;
        }

        public InitiatorSuspendData Initiator { get; set; }
        public PSObject SuspendedObject { get; set; }

        /// <summary>
        /// NSTG-12024: Server would be required to loop back and rerun last N days operations of a given type. record are: operation type, time
        /// </summary>
        public Dictionary<string, DateTime> RelatedOperationsDateTime { get; set; }

        public string System { get; set; }
        public string ObjectType { get; set; }

        public string Tag { get; set; }
        public ExtSuspendOperationInfo SuspendOperationInfo { get; set; }

        /// <summary>
        /// Chg Hst items to log
        /// </summary>
        public List<IconReportSection> CHRecords { get; set; }

        /// <summary>
        /// Change History row Index, can be embedded to avoid GetChgHstCmdLetCommand in suspend operation that caused IO.
        /// </summary>
        public long? ChangeHistoryId { get; set; }

        /// <summary>
        /// NSTG-12408: Daemon would pass that parameter to policy SDK
        /// </summary>
        public bool IsUndoSuspend { get; set; }

        /// <summary>
        /// NSTG-12454
        /// </summary>
        public bool IsScheduledOpSuspend { get; set; }

        public Hashtable AdditionalParameters { get; set; }

        /// <summary>
        /// NSTG-11656: Daemon would update the information after invocation of complete SuspendOperationStore.InitStore:
        /// </summary>
        public ScheduleDelayedOperationsCollectionJson ScheduleDelayedOperationsCollection { get; set; }

        /// <summary>
        /// NSTG-12070: Daemon support client OAuth2 only, set initiator to object passed in Additional Parameters
        /// </summary>
        public void UpdateInitiatorInfoIfPresentInAdditionalParameters()
        {
            // The initiator is replaced only when one is already set and AdditionalParameters
            // holds an InitiatorSuspendData under "InitStoreData" with a non-blank id and name.
            // The whole object is replaced, so its email and upn replace the old ones too.
            if (this.Initiator != null &&
                this.AdditionalParameters != null)
            {
                if (this.AdditionalParameters.ContainsKey("InitStoreData"))
                {
                    var data = this.AdditionalParameters["InitStoreData"] as InitiatorSuspendData;
                    if (data != null &&
                        !string.IsNullOrWhiteSpace(data.InitiatorId) &&
                        !string.IsNullOrWhiteSpace(data.InitiatorName))
                    {
                        this.Initiator = data;
                    }
                }
            }
        }
    }

    /// <summary>
    /// It is an abstraction for daemon execution status to be signalled back to Aggregator.
    /// </summary>
    public class SuspendResults
    {
        /// <summary>
        /// Caps each per-operation message. ErrorDetails is not cut.
        /// </summary>
        private const int ErrorTextLimit = 512;

        /// <summary>
        /// Factory method
        /// </summary>
        public static SuspendResults Create()
        {
            SuspendResults retVal = new SuspendResults()
            {
                OperationErrorDetails = new Dictionary<string, string>()
            };
            return retVal;
        }

        /// <summary>
        /// Gets or sets status to log (true success/false failure)
        /// </summary>
        public bool IsSuccesful { get; set; }

        /// <summary>
        /// Error description to log.
        /// </summary>
        public string ErrorDetails { get; set; }

        /// <summary>
        /// Per operation errors.
        /// </summary>
        public Dictionary<string, string> OperationErrorDetails { get; set; }

        /// <summary>
        /// Retrieves operation error details, all errors can be concatenated with \n
        /// </summary>
        public string GetReportError(string optionalPrefix = null)
        {
            // Output is one line per error, each ending in a newline, and no errors give an empty
            // string. Example: prefix "p", key "op1" and a 600-character value give "[p] op1 : "
            // plus the first 512 characters. An empty, non-null prefix still yields "[] ".
            StringBuilder sb = new StringBuilder();

            if (!string.IsNullOrWhiteSpace(ErrorDetails))
            {
                sb.AppendLine(optionalPrefix != null ? "[" + optionalPrefix + "] " + ErrorDetails : ErrorDetails);
            }

            if (OperationErrorDetails != null && OperationErrorDetails.Count > 0)
            {
                foreach (var item in OperationErrorDetails)
                {
                    // A null message is written as empty.
                    string val = item.Value ?? string.Empty;
                    if (val.Length > ErrorTextLimit)
                    {
                        val = val.Substring(0, ErrorTextLimit);
                    }
                    string extPrefix = null;
                    if (optionalPrefix != null)
                    {
                        extPrefix = "[" + optionalPrefix + "] ";
                    }
                    sb.AppendLine(extPrefix + item.Key + " : " + val);
                }
            }

            return sb.ToString();
        }
    }

    public class ValueJsonData<T>
    {
        /// <summary>
        /// Null properties are left out of the JSON. As a static field of a generic class, it
        /// exists once per T.
        /// </summary>
        static JsonSerializerSettings _jsonSerializerSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.None, _jsonSerializerSettings);
        }

        /// <summary>
        /// Blank or null input returns default(T), which is null for classes. Malformed JSON throws
        /// from Json.NET.
        /// </summary>
        public static T FromJson(string strInJson)
        {
            if (string.IsNullOrWhiteSpace(strInJson))
            {
                return default(T);
            }
            return JsonConvert.DeserializeObject<T>(strInJson);
        }
    }

    [Serializable]
    public class OldNewValueJsonData : ValueJsonData<OldNewValueJsonData>
    {
        /// <summary>
        /// Object-typed values come back as Json.NET types, for example integers as long and
        /// objects as JObject, not as their original types.
        /// </summary>
        [JsonProperty(PropertyName = "OldValue")]
        public object OldValue { get; set; }

        [JsonProperty(PropertyName = "NewValue")]
        public object NewValue { get; set; }

        [JsonProperty(PropertyName = "Tag")]
        public string Tag { get; set; }

        public static OldNewValueJsonData Create(object oldValue, object newValue, string tag = null)
        {
            return new OldNewValueJsonData() { OldValue = oldValue, NewValue = newValue, Tag = tag };
        }
    }
}
