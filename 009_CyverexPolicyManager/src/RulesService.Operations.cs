using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Cyverex.PolicyManager.AccessCheck;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;

namespace Cyverex.PolicyManager
{
    /// <summary>
    /// The contract operations that hand on to the engine: modules and commands, debug logging, design mode and
    /// session termination, run and change history, admin units, pickers, async web commands and the portal's
    /// theme images.
    /// </summary>
    internal partial class RulesService
    {
        // the program's settings (app.config) that hold design mode (read by RuleManager at start) and session termination
        private const string DesignModeSetting = "DebugMode";
        private const string SessionTerminationSetting = "SessionTermination";

        private readonly WebThemeStorage _themeStorage = new WebThemeStorage();

        #region IModulesManager

        public List<PmExtension> GetModules()
        {
            CheckInitialization();
            return _ruleManager.GetModules();
        }

        public List<ComInfo> GetCommandsDef(bool getDefault, out string errorInfo)
        {
            CheckInitialization();
            var initiator = ExecutionOperationContext.GetExecutionOperationContext().InitiatorName;
            PolicyManagerWindowsService.GetLog().Trace("GetCommandsDef>> Initiator:{0}", initiator);
            return _ruleManager.GetCommandsDefinition(new PolicyTask((PolicyRule)null, false, initiator), getDefault, out errorInfo);
        }

        public DebugLogResult IsDebugLogEnabled()
        {
            var enabled = PolicyManagerWindowsService.IsLoggingEnabled(out var level);
            return new DebugLogResult { IsEnabled = enabled, Level = level };
        }

        public bool EnableDisableDebugLog(bool enable, bool clearPreviousLog, string logLevel)
        {
            CheckAdministrator();
            if (enable && clearPreviousLog)
                DeleteLogFiles();

            PolicyManagerWindowsService.EnableDisableLog(PolicyManagerWindowsService.DebugLogName, enable ? logLevel : "Off");
            return true;
        }

        public bool ClearLogs()
        {
            CheckAdministrator();
            DeleteLogFiles();
            return true;
        }

        public bool IsDesignModeEnabled()
        {
            return RuleManager.DebugMode;
        }

        public bool EnableDisableDesignMode(bool enable)
        {
            CheckAdministrator();
            SaveProgramSetting(DesignModeSetting, enable);
            RuleManager.DebugMode = enable;
            return true;
        }

        public bool IsTerminationEnabled()
        {
            return bool.TryParse(ConfigurationManager.AppSettings[SessionTerminationSetting], out var enabled) && enabled;
        }

        public bool EnableDisableSessionTermination(bool enable)
        {
            CheckAdministrator();
            SaveProgramSetting(SessionTerminationSetting, enable);
            return true;
        }

        /// <summary>Deletes the files of the log folder; one that is in use stays.</summary>
        private static void DeleteLogFiles()
        {
            foreach (var file in Directory.GetFiles(PolicyManagerWindowsService.GetLogPathDir()))
            {
                try
                {
                    File.Delete(file);
                }
                catch (IOException ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "DeleteLogFiles: {0}", file);
                }
            }
        }

        private static void SaveProgramSetting(string key, bool value)
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings.Remove(key);
            config.AppSettings.Settings.Add(key, value.ToString());
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }

        #endregion

        #region IRulesManager

        public PreviewDataResults PreviewQueryRule(Guid ruleId, List<ExtSetVal> parameters, RuleExecutionContext context)
        {
            if (!CanExecuteRule(ruleId))
                throw new FaultException(Resource.Error_AccessDenied);

            var initiator = ExecutionOperationContext.GetExecutionOperationContext().InitiatorName;
            PolicyManagerWindowsService.GetLog().Trace("PreviewQueryRule>>, RuleId:{0}, Initiator:{1}", ruleId, initiator);
            try
            {
                var rule = GetRule(ruleId) as PSQueryPolicyRule;
                return _ruleManager.QueryPreviewObjects(new PolicyTask(rule, false, initiator) { ExecutionContext = context, Parameters = parameters });
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
        }

        public List<WebCommandResults> CheckAsyncOps(string asyncIds)
        {
            CheckInitialization();
            return _ruleManager.CheckAsyncOps(asyncIds);
        }

        public List<RuleRestrcitionsInfo> GetRulesRestrictions()
        {
            return new List<RuleRestrcitionsInfo>();
        }

        /// <summary>The values of a property picker (the form parameter's picker string), by the picker's type.</summary>
        public List<string> GetPropertiesList(Guid ruleId, string strPickerConfig, string tag)
        {
            if (ruleId != Guid.Empty && !CanExecuteRule(ruleId))
                throw new FaultException(Resource.Error_AccessDenied);

            var info = PickerHelper.ParseString(strPickerConfig);
            switch (info?.SourceType)
            {
                case PropertyPickerInfoType.DataType:
                case PropertyPickerInfoType.DataTypeList:
                    return _ruleManager.GetObjectTypePropertiesList(info.TypeName);
                case PropertyPickerInfoType.SqlTable:
                case PropertyPickerInfoType.SqlColumns:
                    return _ruleManager.GetSqlColumnsList(ruleId, info);
                default:
                    return new List<string>();
            }
        }

        public bool AddAdminUnit(AdminUnitWebQuery auWq)
        {
            return UpdateAdminUnit(auWq);
        }

        /// <summary>Adds the admin unit or updates the one with its id; administrators only, as DeleteAdminUnit.</summary>
        public bool UpdateAdminUnit(AdminUnitWebQuery auWq)
        {
            PolicyManagerWindowsService.GetLog().Trace("UpdateAdminUnit>> {0}", auWq?.AdminUnitId);
            if (!ExecutionOperationContext.GetExecutionOperationContext().AccessList.RoleType.HasFlag(RoleTypeEnum.Administrator))
                throw new FaultException(Resource.Error_AccessDenied);

            return _ruleManager.DbManager.UpdateAdminUnit(auWq);
        }

        public bool IsConfiguredDirectRoutingAssignmentRule()
        {
            CheckInitialization();
            return _ruleManager.IsConfiguredDirectRoutingAssignmentRule();
        }

        #endregion

        #region IRunHistoryManager

        public bool DeleteRecord(long id)
        {
            CheckAdministrator();
            return _ruleManager.DbManager.DeleteRunHistoryRecord(id);
        }

        public bool DeleteRecords(List<long> id)
        {
            CheckAdministrator();
            return _ruleManager.DbManager.DeleteRunHistoryRecords(id);
        }

        public bool DeleteAll()
        {
            CheckAdministrator();
            return _ruleManager.DbManager.DeleteAllRunHistoryRecords();
        }

        public string GetReportXSLT()
        {
            return _ruleManager.GetXsltReport();
        }

        public string GetChangeHistoryXSLT()
        {
            return _ruleManager.GetCHXsltReport();
        }

        /// <summary>The caller's own latest changes.</summary>
        public List<ChangesRecord> GetChangeHistoryRecords(int count)
        {
            var context = ExecutionOperationContext.GetExecutionOperationContext();
            return _ruleManager.DbManager.GetChangeHistory(GetInitiatorId(context), true, count);
        }

        /// <summary>The object's change history (or the initiator's activity) as the change-history report's HTML.</summary>
        public string GetObjectHistoryHTML(string objectId, bool userActivity)
        {
            var records = GetObjectHistory(objectId, userActivity);
            var xslt = _ruleManager.GetCHXsltReport();
            var first = records.FirstOrDefault();
            var report = new ReportCHXml
            {
                UserActivity = userActivity,
                ObjectName = userActivity ? first?.Initiator : first?.ObjectName,
                ObjectPath = userActivity ? null : first?.ObjectPath,
                Title = userActivity ? "User activity" : "Change history",
                CHRecords = ProcessEmbeddedCHRecord(records, xslt)
            };
            return RuleManager.Reportgenerator.TransformXML(report.ToXml(), xslt);
        }

        /// <summary>
        /// A run-history record's report (IsRHReport, the record's id) rendered with the run-history XSLT, or a report
        /// file a rule wrote, as far as the caller's access list reaches.
        /// </summary>
        public DownloadReportAnswer DownloadReport(DownloadReportQuery query)
        {
            var context = ExecutionOperationContext.GetExecutionOperationContext();
            if (query.IsRHReport)
            {
                var record = long.TryParse(query.Id, out var recordId) ? _ruleManager.DbManager.GetRunHistoryRecord(recordId) : null;
                if (record == null)
                    return new DownloadReportAnswer { Error = "Run history record not found.", Type = "HTML" };
                if (!CanExecuteRule(record.RuleId) && !CanExecuteGroup(record.RuleId))
                    throw new FaultException(Resource.Error_AccessDenied);

                return new DownloadReportAnswer
                {
                    Data = RuleManager.Reportgenerator.TransformXML(record.ToXml(), _ruleManager.GetXsltReport()),
                    Type = "HTML",
                    ReportTitle = record.RuleName
                };
            }

            var allowedScopes = context.AccessList?.ScopeRecordsInfo?.Where(s => s.WebQueries != null).SelectMany(s => s.WebQueries).Distinct().ToList() ?? new List<Guid>();
            var isGA = context.AccessList != null && context.AccessList.RoleType.HasFlag(RoleTypeEnum.GlobalAdministrator);
            return _ruleManager.DbManager.GetFileReport(query.Id, isGA, GetInitiatorId(context), allowedScopes);
        }

        /// <summary>Records the caller's sign-in to the web portal (a run-history record with no rule).</summary>
        public void AddWebLoginRecord()
        {
            var context = ExecutionOperationContext.GetExecutionOperationContext();
            AddRecordToRunHistoryOperation(context, Guid.Empty, Resource.Web_Portal_Logon, context.InitiatorIpAddress);
        }

        /// <summary>The key the change and run history keep the initiator under: the object id when there is one, else the SID.</summary>
        private static string GetInitiatorId(ExecutionOperationContext context)
        {
            return context.InitiatorObjectId != Guid.Empty ? context.InitiatorObjectId.ToString() : context.InitiatorSid?.ToString();
        }

        #endregion

        #region IWebThemeManager

        public bool AddImage(string fileName, byte[] content)
        {
            CheckAdministrator();
            return _themeStorage.AddImage(fileName, content);
        }

        public byte[] GetImage(string fileName)
        {
            return _themeStorage.GetImage(fileName);
        }

        #endregion

        private static void CheckAdministrator()
        {
            CheckInitialization();
            if (!ExecutionOperationContext.GetExecutionOperationContext().AccessList.RoleType.HasFlag(RoleTypeEnum.Administrators))
                throw new FaultException(Resource.Error_AccessDenied);
        }
    }
}
