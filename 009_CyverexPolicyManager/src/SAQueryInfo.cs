/*
 * Serializable filter set for a user query. It carries search text and a result cap, and user
 * state and status. Organizational filters cover manager UPN, department, office, parent OU and
 * admin unit. It also holds extension attribute values, per-service filters, ID and GUID lists, an
 * additional SQL filter string, a score range, difficulty, optimization model, trial and
 * model-only flags, and a usage type.
 */
namespace Cyverex.PolicyManager
{
    using System.Runtime.Serialization;
    using System;
    using System.Collections.Generic;

    [DataContract]
    public class SAQueryInfo
    {
        [DataMember]
        public string Search { get; set; }
        [DataMember]
        public long MaxResults { get; set; }
        [DataMember]
        public long Period { get; set; }
        [DataMember]
        public long UserState { get; set; }
        [DataMember]
        public long UserStatus { get; set; }
        [DataMember]
        public string ManagerUpn { get; set; }
        [DataMember]
        public string Department { get; set; }
        [DataMember]
        public string Office { get; set; }
        [DataMember]
        public long ShowLicensed { get; set; }
        /// <summary>
        /// A reference-type member, so it is null rather than empty when the sender omits it,
        /// because DataContract deserialization leaves missing members at their default.
        /// </summary>
        [DataMember]
        public Dictionary<string, string> ExtensionAttributesMap { get; set; }
        [DataMember]
        public long DaysNotUsed { get; set; }
        [DataMember]
        public long InactiveServices { get; set; }
        [DataMember]
        public long ShowActive { get; set; }
        [DataMember]
        public long UseServiceFilter { get; set; }
        [DataMember]
        public string ServiceFilterLicense { get; set; }
        [DataMember]
        public long ServiceFilterExchange { get; set; }
        [DataMember]
        public long ServiceFilterSkype { get; set; }
        [DataMember]
        public long ServiceFilterSharepoint { get; set; }
        [DataMember]
        public long ServiceFilterOneDrive { get; set; }
        [DataMember]
        public long ServiceFilterYammer { get; set; }
        [DataMember]
        public long ServiceFilterTeams { get; set; }
        [DataMember]
        public long ServiceFilterActivation { get; set; }
        [DataMember]
        public string FilterById { get; set; }
        /// <summary>
        /// Kept apart from FilterByOfficeGuids so the two GUID lists can be supplied independently;
        /// either may arrive as null.
        /// </summary>
        [DataMember]
        public Guid[] FilterByGuids { get; set; }

        [DataMember]
        public Guid[] FilterByOfficeGuids { get; set; }

        [DataMember]
        public string AdditionalSQLFilter { get; set; }
        /// <summary>
        /// Nullable, so a missing difficulty or score bound can be told apart from a given value,
        /// unlike the long members, which fall back to 0 when omitted.
        /// </summary>
        [DataMember]
        public int? Difficulty { get; set; }
        [DataMember]
        public double? ScoreMin { get; set; }
        [DataMember]
        public double? ScoreMax { get; set; }
        [DataMember]
        public string SourceLicenses { get; set; }
        [DataMember]
        public string ParentOU { get; set; }
        [DataMember]
        public string AdminUnit { get; set; }
        [DataMember]
        public string OptimizationModel { get; set; }
        [DataMember]
        public bool ExistsInModelOnly { get; set; }
        [DataMember]
        public bool TrialMode { get; set; }
        /// <summary>
        /// Enum-typed; if omitted it takes the enum's zero value.
        /// </summary>
        [DataMember]
        public UsageType Usage { get; set; }
    }

}
