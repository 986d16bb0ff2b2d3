/*
 * Defines the JSON shape of an audit entry and builds one from a ChangesRecord. GetFromChHistRec
 * copies the record's header fields. It turns each changed property into either an added/removed
 * membership entry or a previous/new value entry, and lifts the Ticket and Originating Service
 * changes out into top-level fields. GetJson then writes indented JSON, leaving out null members
 * and writing dates in ISO form, which is why blank tags are set to null during the mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Common.Misc
{
    /// <summary>
    /// Empty base type that lets ModifiedProperties hold both kinds of entry in one list; when
    /// serialized, each item writes the properties of its own derived type.
    /// </summary>
    [Serializable]
    public class JsonAuditPropRecord
    {
    }

    [Serializable]
    public class JsonAuditOldNewRecord : JsonAuditPropRecord
    {
        public string Property { get; set; }

        public string Tag { get; set; }


        /// <summary>
        /// Written under the key PreviousValue; GetFromChHistRec fills it from the change's
        /// OldValues.
        /// </summary>
        [JsonProperty(PropertyName = "PreviousValue")]
        [JsonConverter(typeof(SingleOrArrayConverter<string>))]
        public List<string> OldValues { get; set; }


        [JsonProperty(PropertyName = "NewValue")]
        [JsonConverter(typeof(SingleOrArrayConverter<string>))]
        public List<string> NewValues { get; set; }
    }

    [Serializable]
    public class JsonAuditMembersNewRecord : JsonAuditPropRecord
    {
        public string Property { get; set; }

        public string Tag { get; set; }


        /// <summary>
        /// Written under the key Removed and filled from the change's OldValues, while Added comes
        /// from NewValues, so membership changes read as removed/added instead of previous/new.
        /// </summary>
        [JsonProperty(PropertyName = "Removed")]
        [JsonConverter(typeof(SingleOrArrayConverter<string>))]
        public List<string> RemovedMembers { get; set; }


        [JsonProperty(PropertyName = "Added")]
        [JsonConverter(typeof(SingleOrArrayConverter<string>))]
        public List<string> AddedMembers { get; set; }
    }

    [Serializable]
    public class OpJsonExecutionHistory
    {
        public string Operation { get; set; }


        public string Name { get; set; }


        public int Status { get; set; }


        public string Error { get; set; }


        public string RuleName { get; set; }


        /// <summary>
        /// Start and end times appear in the JSON as Started and Completed, not under their C#
        /// names.
        /// </summary>
        [JsonProperty(PropertyName = "Started")]
        public DateTime StartedAt { get; set; }


        [JsonProperty(PropertyName = "Completed")]
        public DateTime EndAt { get; set; }
    }

    [Serializable]
    public class JsonAuditRecord
    {
        public string Action { get; set; }


        public string ObjectName { get; set; }


        public string ObjectClass { get; set; }


        public string ObjectPath { get; set; }


        public string ClientIP { get; set; }


        public string Comment { get; set; }


        public string TicketN { get; set; }

        public string WorkItemId { get; set; }

        public string Initiator { get; set; }


        public string InitiatorId { get; set; }


        /// <summary>
        /// Written under the key Timestamp and taken from the source record's ModifiedAt.
        /// </summary>
        [JsonProperty(PropertyName = "Timestamp")]
        public DateTime ModifiedAt { get; set; }


        public string ObjectId { get; set; }


        public string RuleId { get; set; }


        public string CorrelationID { get; set; }


        public string OperationType { get; set; }

        public string OriginatingService { get; set; }


        public ApprovalInfo Approval { get; set; }


        /// <summary>
        /// Stays null when the source record has no changed properties, so GetJson omits it; it is
        /// written as an empty array when every change was skipped or lifted out.
        /// </summary>
        public List<JsonAuditPropRecord> ModifiedProperties { get; set; }


        public List<OpJsonExecutionHistory> ExecutionHistory { get; set; }

        /// <summary>
        /// NullValueHandling.Ignore drops every null member, including the Tag values that
        /// GetFromChHistRec nulls out and TicketN or OriginatingService when no matching change was
        /// found.
        /// </summary>
        public static string GetJson(JsonAuditRecord rec)
        {
            string str = JsonConvert.SerializeObject(rec, Formatting.Indented,
                new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    DateFormatHandling = DateFormatHandling.IsoDateFormat
                });
            return str;
        }

        /// <summary>
        /// Calls ContainsKey on mapRulesNames whenever RuleId is not blank, so the map must not be
        /// null in that case.
        /// </summary>
        public static JsonAuditRecord GetFromChHistRec(ChangesRecord record, Dictionary<string, string> mapRulesNames)
        {
            string ruleId = record.RuleId;
            // Action shows the mapped rule name when the map holds the rule ID and the raw ID
            // otherwise, while RuleId always keeps the raw ID.
            if (!string.IsNullOrWhiteSpace(ruleId) && mapRulesNames.ContainsKey(ruleId))
            {
                ruleId = mapRulesNames[ruleId];
            }


            var jRec = new JsonAuditRecord()
            {
                Action = ruleId,
                RuleId = record.RuleId,
                ClientIP = record.InitiatIp,
                OperationType = record.OperationType.ToString(),
                ObjectId = record.ObjectId,
                ObjectName = record.ObjectName,
                ObjectPath = record.ObjectPath,
                CorrelationID = record.CorrelationId.ToString(),
                Initiator = record.Initiator,
                InitiatorId = record.InitiatorId,
                WorkItemId = record.WorkItemId,
                ObjectClass = record.ObjectClass,
                ModifiedAt = record.ModifiedAt,
                Comment = record.Reason,
                Approval = record.Approval
            };

            // Changes whose tag matches one of these exactly, case included, become added/removed
            // entries; every other change becomes a previous/new entry.
            var jsonMemberTags = new[] { "Members", "AddedRemovedObjects", "Owners", "MemberOf" };
            string ticketN = null;
            string optOriginatingService = null;
            if (record.ChangedProperties != null && record.ChangedProperties.Count > 0)
            {
                jRec.ModifiedProperties = new List<JsonAuditPropRecord>();

                // Values are copied into new lists, so later edits to the source record's lists do
                // not alter this JSON record.
                foreach (PropChanged change in record.ChangedProperties)
                {
                    // Entries tagged reportdata are left out of the audit JSON altogether.
                    if (change.Tag == "reportdata") continue;

                    // Ticket and Originating Service are not listed as modified properties; the
                    // first new value of each is kept for the top-level fields, and a later change
                    // of the same name that has values overwrites an earlier one.
                    if (change.PropertyName == "Ticket")
                    {
                        if (change.NewValues != null && change.NewValues.Count > 0)
                        {
                            ticketN = change.NewValues[0];
                        }

                        continue;
                    }

                    if (change.PropertyName == "Originating Service")
                    {
                        if (change.NewValues != null && change.NewValues.Count > 0)
                        {
                            optOriginatingService = change.NewValues[0];
                        }

                        continue;
                    }

                    if (!string.IsNullOrWhiteSpace(change.Tag) && jsonMemberTags.Contains(change.Tag))
                    {
                        var mem = new JsonAuditMembersNewRecord()
                        {
                            Tag = change.Tag,
                            Property = change.PropertyName,
                            AddedMembers = new List<string>(),
                            RemovedMembers = new List<string>()
                        };

                        if (change.NewValues != null && change.NewValues.Count > 0)
                        {
                            foreach (var v in change.NewValues)
                            {
                                mem.AddedMembers.Add(v);
                            }
                        }

                        if (change.OldValues != null && change.OldValues.Count > 0)
                        {
                            foreach (var v in change.OldValues)
                            {
                                mem.RemovedMembers.Add(v);
                            }
                        }

                        if (string.IsNullOrWhiteSpace(mem.Tag)) mem.Tag = null;
                        jRec.ModifiedProperties.Add(mem);
                    }
                    else
                    {
                        var mem = new JsonAuditOldNewRecord()
                        {
                            Tag = change.Tag, Property = change.PropertyName, NewValues = new List<string>(),
                            OldValues = new List<string>()
                        };

                        if (change.NewValues != null && change.NewValues.Count > 0)
                        {
                            foreach (var v in change.NewValues)
                            {
                                mem.NewValues.Add(v);
                            }
                        }

                        if (change.OldValues != null && change.OldValues.Count > 0)
                        {
                            foreach (var v in change.OldValues)
                            {
                                mem.OldValues.Add(v);
                            }
                        }

                        // Turns a blank tag into null so that GetJson leaves the Tag key out
                        // instead of writing an empty or whitespace string.
                        if (string.IsNullOrWhiteSpace(mem.Tag)) mem.Tag = null;
                        jRec.ModifiedProperties.Add(mem);
                    }
                }
            }


            // Assigned after the loop so that a Ticket or Originating Service change anywhere in
            // the list is picked up.
            jRec.TicketN = ticketN;
            jRec.OriginatingService = optOriginatingService;
            return jRec;
        }
    }
}
