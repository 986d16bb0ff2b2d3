/*
 * Plain data classes for rule publishing, report form schemas, report and run-history records,
 * scope and rule lists, search queries and report download or record lookups; none of them holds
 * logic. RuleWebPublish and DownloadReportQuery carry [Serializable] and [DataContract] with
 * [DataMember] on each property. The other classes have no serialization attributes, so any
 * serializer that maps public properties uses their names exactly as written, including the
 * lowercase ones.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Management.Automation;
using System.Security.Policy;
using Cyverex.PolicyManager.Common.Model;
using System.Runtime.CompilerServices;
using System.Management.Automation.Runspaces;
using Cyverex.PolicyManager.Common.Data;

namespace Cyverex.PolicyManager.Common.Misc
{
    #region RULE PUBLISH OBJECT

    /// <summary>
    /// Under a data contract only members marked [DataMember] are serialized, so a property added
    /// here without that attribute is left out of the contract.
    /// </summary>
    [Serializable]
    [DataContract]
    public class RuleWebPublish
    {
        [DataMember]
        public bool IsPublished { get; set; }
        [DataMember]
        public List<Guid> PublishedGuids { get; set; }
        [DataMember]
        public List<string> PublishedPropeties { get; set; }
        [DataMember]
        public RuleWebPublishScope PublishRuleScope { get; set; }
    }

    #endregion


    #region RULE REPORT SCHEMA AND VALUES


    /// <summary>
    /// The property names are lowercase and used as written, so renaming one changes the key that a
    /// property-name-based serializer emits or expects.
    /// </summary>
    public class FormElement
    {
        public string key { get; set; }
        public string title { get; set; }
        public string type { get; set; }
        public bool feedback { get; set; }
        public bool manualEdit { get; set; }
        /// <summary>
        /// The @ prefix only lets the C# keyword serve as an identifier; the property's actual name
        /// is readonly.
        /// </summary>
        public bool @readonly { get; set; }
        public string condition { get; set; }
        public string placeholder { get; set; }
        public string description { get; set; }
    }

    public class SchemaFormObject
    {
        public string type { get; set; }
        /// <summary>
        /// Both enum and default are ordered lists of key/value pairs rather than dictionaries, so
        /// entry order is kept and a key may repeat.
        /// </summary>
        public List<System.Collections.Generic.KeyValuePair<string, string>> @enum { get; set; }
        public List<System.Collections.Generic.KeyValuePair<string, string>> @default { get; set; }
        /// <summary>
        /// Nullable, so null means no maxLength value was given, which is distinct from 0.
        /// </summary>
        public int? maxLength { get; set; }
    }


    public class ReportWebActionSchemaDeclaration
    {
        public Dictionary<string, string> InitialValues { get; set; }
        public Dictionary<string, SchemaFormObject> Schema { get; set; }
        public List<FormElement> Form { get; set; }
        public Dictionary<string, List<KeyValuePair<string, string>>> PossibleValues { get; set; }
    }

    #endregion



    #region RULE REPORT OBJECTS


    public class RuleReportItem
    {
        public long Id { get; set; }
        public string Payload { get; set; }

        public string Title { get; set; }
        public string FilePath { get; set; }
        public string FileType { get; set; }
        public string FileServer { get; set; }
        public string ServerID { get; set; }
        public string ReportTag { get; set; }
        public long FileSize { get; set; }

        public DateTime CreationTimestamp { get; set; }
        public DateTime ReportStartTimestamp { get; set; }
        public DateTime ReportEndTimestamp { get; set; }

        public string Initiator { get; set; }
        public string InitiatorSearch { get; set; }

        public string Scopes { get; set; }
        public string ScopesSearch { get; set; }

        /// <summary>
        /// All three rule references are nullable, so a report item may carry any combination of
        /// them, with null meaning that link is unset.
        /// </summary>
        public Guid? InitWebQueryRule { get; set; }
        public Guid? CreatedByRule { get; set; }
        public Guid? CreatedByParentRule { get; set; }

        public string VAUStr { get; set; }
        public string CreatedByRuleName { get; set; }
        public string CreationComment { get; set; }
    }

    #endregion


    #region RUN HISTORY OBJECTS

    public class RhReportItem
    {
        public long Id { get; set; }
        public string Rule { get; set; }
        /// <summary>
        /// RuleId is not nullable, so an item whose rule was never assigned holds Guid.Empty rather
        /// than null, unlike InitWebQueryRule.
        /// </summary>
        public Guid RuleId { get; set; }
        public string Scope { get; set; }
        public int Objects { get; set; }
        public int Errors { get; set; }
        /// <summary>
        /// ExecTime is text rather than a TimeSpan, so no format is enforced here.
        /// </summary>
        public string ExecTime { get; set; }
        public string Initiator { get; set; }
        public DateTime When { get; set; }
        public RunHistoryResultEnum Status { get; set; }
        public Guid? InitWebQueryRule { get; set; }
        public string VAUStr { get; set; }
        public string CreatedByRuleName { get; set; }
    }

    #endregion


    #region PARAMETER VALUE AND SCOPES AND RULES STORE

    public class PVScopesAndRulesQuery
    {
        public string InitiatorId { get; set; }
        public bool IsGA { get; set; }
        public List<Guid> AllowedWebQueries { get; set; }
    }
    public class PVScopesAndRulesData
    {
        public List<ExtSetVal> ScopesList { get; set; }
        public List<ExtSetVal> RulesList { get; set; }
    }

    #endregion


    #region REPORT AND RUN HISTORY SEARCH QUERIES

    public class RuleReportItemSearchQuery
    {
        public string Search { get; set; }
        public int Limit { get; set; }
        public bool ByRuleReportId { get; set; }
        public string WebQuerySrch { get; set; }
        public string ReportRuleSrch { get; set; }

        public string ScopesFilter { get; set; }

        public string InitiatorFilter { get; set; }
        public bool IsGA { get; set; }
        public string InitiatorGA { get; set; }

        /// <summary>
        /// CreatedAfter is a string, unlike the DateTime? From and To in RhItemSearchQuery, so
        /// nothing here checks its format.
        /// </summary>
        public string CreatedAfter { get; set; }
        public string AdvancedWhere { get; set; }
        public string UpdateComment { get; set; }

        public string OrderBy { get; set; }
    }

    public class RhItemSearchQuery
    {
        public string Search { get; set; }
        public int Limit { get; set; }
        public string WebQuerySrch { get; set; }
        public string RuleSrch { get; set; }
        public string InitiatorFilter { get; set; }
        public string WhoFilter { get; set; }
        public string StatusSrch { get; set; }
        public bool IsGA { get; set; }
        public string InitiatorGA { get; set; }
        /// <summary>
        /// Both bounds are nullable, so either end of the range can be left unset.
        /// </summary>
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
        public string AdvancedWhere { get; set; }
        public string OrderBy { get; set; }
    }


    public class RuleReportPayload
    {
        public bool IgnoreRecordCreation { get; set; }
        public string Title { get; set; }
        public Guid? ReportRuleId { get; set; }
        public Guid? CreatedByParentRule { get; set; }
        public Guid? WebQuerReportRuleId { get; set; }
        public string CreatedByRuleName { get; set; }
        public string ParametersJson { get; set; }
        public string RuleParametersJson { get; set; }
        public string Path { get; set; }
        public string Scope { get; set; }
        public string ScopeCanonical { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string ServerInfo { get; set; }
    }

    /// <summary>
    /// As with RuleWebPublish, only the [DataMember] properties take part in data-contract
    /// serialization, and Id is carried as a string.
    /// </summary>
    [Serializable]
    [DataContract]
    public class DownloadReportQuery
    {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public bool IsRHReport { get; set; }
        [DataMember]
        public bool IsOpen { get; set; }
    }

    public class ReportRecordQuery
    {
        public string Id { get; set; }
        public string InititatorId { get; set; }
        public bool IsGA { get; set; }
        public List<Guid> AllowedScopes { get; set; }
    }

    #endregion
}
