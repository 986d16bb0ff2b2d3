/*
 * Central string names for operations that the shared core backs and for the parameters passed to
 * and returned from them. SharedParametersName holds parameter keys, including virtual attribute
 * keys and an admin unit creation marker. SharedOperationNames holds operation names for license
 * quota, change history, work item, virtual attribute, user preference and related calls. All
 * members are const strings, which C# copies into each compiled caller, so changing a value means
 * rebuilding every assembly that uses it.
 */
using Cyverex.PolicyManager.Common.Model;

namespace Cyverex.PolicyManager.Common.Misc
{
    #region common names
    /// <summary>
    /// Shared parameters names that is always used both from the Shared and from the Backend
    /// This names could be used by extension developer to create recived parameter with lates date
    /// </summary>
    public static class SharedParametersName
    {
        /// <summary>
        /// Result, Success and Error are generic keys whose values equal their names, as do most
        /// keys in this class, so searching for a key string finds its constant.
        /// </summary>
        public const string Result = "Result";
        public const string Success = "Success";
        public const string Error = "Error";
        public const string RuleId = "RuleId";
        public const string AppliedLicenses = "AppliedLicenses";
        public const string OldLicenses = "OldLicenses";
        /// <summary>
        /// The value is lowercase upn while the constant is Upn; TargetSystem (targetSystem) and Id
        /// (id) differ the same way, so any case-sensitive lookup must use these values rather than
        /// the constant names.
        /// </summary>
        public const string Upn = "upn";
        public const string LicenseQuotaData = "LicenseQuotaData";
        public const string AuditQueryInfo = "AuditQueryInfo";
        public const string GetChangeHistoryData = "GetChangeHistoryData";
        public const string ChangesRecord = "ChangesRecord";
        public const string WorkItem = "WorkItem";
        public const string RuleReportItem = "RuleReportItem";
        public const string WorkHistoryItem = "WorkHistoryItem";
        public const string WorkItemSearchQuery = "WorkItemSearchQuery";
        public const string RuleReportItemSearchQuery = "RuleReportItemSearchQuery";
        public const string ReportRecordQuery = "ReportRecordQuery";
        public const string UpdateWorkItem = "UpdateWorkItem";
        public const string UpdateWorkItemPayload = "UpdateWorkItemPayload";
        public const string ListVirtualAttribute = "ListVirtualAttribute";
        public const string DictionaryListVaData = "DictionaryListVaData";
        public const string ListVaData = "ListVaData";
        public const string TargetSystem = "targetSystem";
        public const string Tag = "Tag";
        public const string Type = "Type";
        public const string Days = "Days";
        public const string MigratedRuleId = "MigratedRuleId";
        public const string AltRuleNames = "AltRuleNames";
        public const string MigratedWithErrors = "MigratedWithErrors";
        public const string MigratedRepoprt = "MigratedRepoprt";
        public const string MigratedFromSourceRuleId = "MigratedFromSourceRuleId";
        public const string SAQueryInfo = "SAQueryInfo";
        public const string IncludeAdminUnits = "IncludeAdminUnits";
        public const string Guids = "Guids";
        public const string Score = "Score";
        public const string CostSaving = "CostSaving";
        public const string Licenses = "Licenses";
        public const string ServicePlans = "ServicePlans";
        public const string Excluded = "Excluded";
        public const string OptimizationState = "OptimizationState";
        public const string Id = "id";
        public const string UserPerf = "UserPerf";
        public const string SeriesDataRecord = "SeriesDataRecord";
        /// <summary>
        /// DateTime and Type are constant names inside this class, so any code added here must
        /// write System.DateTime or System.Type to reach the framework types.
        /// </summary>
        public const string DateTime = "DateTime";
        public const string Period = "Period";
        public const string RecoverIds = "RecoverIds";
        public const string ObjectIds = "ObjectIds";


        //Virtual Attibutes parameters
        public const string VirtualAttributeData = "VaData";
        /// <summary>
        /// Virtual attribute keys use shorter values than their names, for example
        /// VirtualAttributeData is VaData and VirtualAttributeNames is VaNames, each with the Va
        /// prefix.
        /// </summary>
        public const string VirtualAttributeNames = "VaNames";
        public const string VirtualAttributeValue = "VaValue";
        public const string VirtualAttributeTargetSystem = "VaTargetSystem";
        /// <summary>
        /// Unlike the other keys, this value is a marker wrapped in triple square brackets rather
        /// than a plain name.
        /// </summary>
        public const string TokenToCreateAzureAdminUnit = "[[[CREATE_AZURE_ADMIN_UNIT]]]";
        /// <summary>
        /// The three keys after the marker drop the TokenTo prefix in their values, for example
        /// TokenToTreatAsContainer is AdminUnitTreatAsContainer.
        /// </summary>
        public const string TokenToCreateAzureAdminUnitName = "AdminUnitName";
        public const string TokenToCreateAzureAdminUnitDescription = "AdminUnitDescription";
        public const string TokenToTreatAsContainer = "AdminUnitTreatAsContainer";

        public const string CyverexFormAysncId =
            "CyverexFormAysncId"; //set by ajax query to define ajax page name on browser for 'progress bar'
    }
    /// <summary>
    /// Shared Operation names that is always backed by shared core
    /// This names could be used by extension developer to call frequently used operation
    /// </summary>
    public static class SharedOperationNames
    {
        /// <summary>
        /// The value spells Licence with a c although the constant name uses License, so code that
        /// matches operation names must use this constant or the exact value, not the name.
        /// </summary>
        public const string DecrementLicenseQuota = "DecrementLicenceQuota";
        public const string UpdateLicenseQuota = "UpdateLicenseQuota";
        public const string GetWebQueryLicenseQuotaInfo = "GetWebQueryLicenseQuotaInfo";
        public const string GetResetPasswordDescription = "GetResetPasswordDescription";
        public const string GetPublishedWebQueries = "GetPublishedWebQueries";
        public const string GetAuditInfoTable = "GetAuditInfoTable";
        public const string GetAuditInfoTableEx = "GetAuditInfoTableEx";
        public const string GetChangeHistory = "GetChangeHistory";
        public const string GetChangeHistoryById = "GetChangeHistoryById";
        public const string AddChangeHistoryBulk = "AddChangeHistoryBulk";
        public const string AddChangeHistory = "AddChangeHistory";
        public const string UpdateChangeHistory = "UpdateChangeHistory";
        public const string DeleteChangeHistoryRecordsByObjectIds = "DeleteChangeHistoryRecordsByObjectIds";
        public const string AddWorkItem = "AddWorkItem";
        public const string AddRuleReportItem = "AddRuleReportItem";
        public const string GetWorkItems = "GetWorkItems";
        public const string GetRuleReportItems = "GetRuleReportItems";
        public const string GetPVScopesAndRules = "GetPVScopesAndRules";
        public const string GetFileReportRecord = "GetFileReportRecord";
        /// <summary>
        /// UpdateWorkItem and UpdateWorkItemPayload repeat the values of the same-named
        /// SharedParametersName keys; the constants are independent, so changing one leaves the
        /// other as it was.
        /// </summary>
        public const string UpdateWorkItem = "UpdateWorkItem";
        public const string UpdateWorkItemPayload = "UpdateWorkItemPayload";
        public const string GetWorkItemById = "GetWorkItemById";
        public const string DeleteWorkItemById = "DeleteWorkItemById";
        public const string DeleteRuleReportItemById = "DeleteRuleReportItemById";
        public const string GetRuleReportItemById = "GetRuleReportItemById";
        public const string AddWorkItemHistory = "AddWorkItemHistory";

        //Virtual Attributes oparations
        public const string GetVirtualAttributes = "GetVirtualAttributes";

        public const string UpdateSerriesRecord = "UpdateSerriesRecord";
        public const string GetLastSeriesRecord = "GetLastSeriesRecord";

        /// <summary>
        /// The operations from here to the end cover service adoption, license optimization, user
        /// preferences, license profiles, virtual attribute objects, rule settings and group
        /// lookups.
        /// </summary>
        public const string GetServiceAdoptionUsersTable = "GetServiceAdoptionUsersTable";
        public const string GetLicenseOptimizationUsersTable = "GetLicenseOptimizationUsersTable";
        public const string LoSetExcluded = "LoSetExcluded";
        public const string LoSetData = "LoSetData";
        public const string GetServiceAdoptionInformation = "GetServiceAdoptionInformation";
        public const string GetSACacheTable = "GetSACacheTable";
        public const string GetUserPreferences = "GetUserPreferences";
        public const string UpdateUserPreferences = "UpdateUserPreferences";
        public const string GetLicenseProfilesGeneralSettings = "GetLicenseProfilesGeneralSettings";
        public const string GetLicenseProfiles = "GetLicenseProfiles";
        public const string GetLicenseProfile = "GetLicenseProfile";
        public const string GetObjectVirtualAttributes = "GetObjectVirtualAttributes";
        public const string UpdateVirtualAttributes = "UpdateVirtualAttributes";
        public const string GetVAObjectsIds = "GetVAObjectsIds";
        public const string GetVAObjectsMarkedToDeleteIds = "GetVAObjectsMarkedToDeleteIds";
        public const string RemoveRecordsForDeletedVaObjects = "RemoveRecordsForDeletedVaObjects";
        public const string ClearVAForObjects = "ClearVAForObjects";
        public const string SearchByVA = "SearchByVA";
        public const string SearchByVaPresent = "SearchByVaPresent";
        public const string GetGroupObject = "GetGroupObject";
        public const string IsRuleIsScheduled = "IsRuleIsScheduled";
        public const string GetRuleSettingValue = "GetRuleSettingValue";
        public const string GetGroupObjectsBatch = "GetGroupObjectsBatch";
    }
    #endregion

}
