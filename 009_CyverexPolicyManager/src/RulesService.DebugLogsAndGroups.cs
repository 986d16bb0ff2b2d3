/*
 * Serves remote operations that list, send and download the service's debug log archives, edit and
 * reload extension content, read and install licenses, and create, change, delete, run and preview
 * dynamic groups. Most operations follow one pattern: read the caller's ExecutionOperationContext,
 * check its RoleType flags (and, for groups, the extensions it may use), write enter and exit
 * trace lines, pass the work to _ruleManager, and turn some failures into FaultException so they
 * reach the remote client. The log operations share lock(this) and confine file paths with
 * IsInLogDir. Two private helpers write the caller's identity values into an extension parameter
 * list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Cyverex.PolicyManager.AccessCheck;
using Cyverex.PolicyManager.AppInstaller;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.Security;

namespace Cyverex.PolicyManager
{
    internal partial class RulesService : IWebThemeManager, IRulesManager, ISettingsManager, IRunHistoryManager, IModulesManager, IExtensionsManager, ILicensesInfo, IGroupsManager, IRolesManager, IServiceInfo, IReplication, IActivationManager, IEventSystem, ISessionCallbackControl, IDbManager, IIdentityProvider, IOktaIntegrationProvider, IM365ConfigurationProvider, IDisposable
    {
        /// <summary>
        /// Sums the size of every file directly in the log folder (subfolders are not scanned) and
        /// reports the newest .zip archive in it. Returns an empty DebugLogInfo when no log folder
        /// is configured.
        /// </summary>
        DebugLogInfo IModulesManager.GetDebugLogInfo()
        {
            var info = new DebugLogInfo();
            PolicyManagerWindowsService.GetLog().Trace("GetDebugLogInfo>>");

            var strLogDir = PolicyManagerWindowsService.GetLogPathDir();
            if (string.IsNullOrWhiteSpace(strLogDir))
            {
                PolicyManagerWindowsService.GetLog().Trace("GetDebugLogInfo | logDir - empty");
                return info;
            }

            // The same lock guards the log folder in SendDebugLogData and DownloadLog, so
            // scanning, checking and reading the folder never overlap within this instance.
            lock (this)
            {
                try
                {
                    long totalSize = 0;
                    long fileSize = 0;
                    string logFile = string.Empty;
                    DateTime? zipTime = null;
                    var logDir = new DirectoryInfo(strLogDir);
                    var files = logDir.GetFiles();
                    // Example: a.log of 100 bytes, b.zip of 200 bytes and a later c.zip of 300
                    // bytes give TotalSize 600, FileSize 300 and FileName set to the full path of
                    // c.zip.
                    foreach (var f in files)
                    {
                        totalSize = totalSize + f.Length;
                        // The extension test is an exact, case-sensitive match, so a file ending
                        // in ".ZIP" only counts toward TotalSize.
                        if (f.Extension == ".zip")
                        {
                            if (!zipTime.HasValue)
                            {
                                zipTime = f.CreationTime;
                                logFile = f.FullName;
                                fileSize = f.Length;
                                continue;
                            }

                            // The comparison is strict, so when two archives have the same
                            // creation time, the one met first in the listing is kept.
                            if (zipTime < f.CreationTime)
                            {
                                zipTime = f.CreationTime;
                                logFile = f.FullName;
                                fileSize = f.Length;
                            }
                        }
                    }

                    info.TotalSize = totalSize;
                    info.FileSize = fileSize;
                    info.FileName = logFile;
                }
                catch (Exception ex)
                {
                    // Only the message is passed on, so the client receives the text of the I/O
                    // error without its stack trace.
                    throw new FaultException(ex.Message);
                }
            }

            PolicyManagerWindowsService.GetLog().Trace(string.Format("GetDebugLogInfo<< | TotalSize: {0} FileSize: {1} FileName: {2} ", info.TotalSize,  info.FileSize, info.FileName));
            return info;
        }

        /// <summary>
        /// Hands a log archive on to _ruleManager.SendDebugLog and returns its result. Only callers
        /// with the DiIncOper flag may call it. An empty or blank LogFile returns false without
        /// contacting _ruleManager.
        /// </summary>
        bool IModulesManager.SendDebugLogData(SendDebugLogData sendData)
        {
            PolicyManagerWindowsService.GetLog().Trace("SendDebugLogData>>");
            var execContext = ExecutionOperationContext.GetExecutionOperationContext();
            if (!execContext.AccessList.RoleType.HasFlag(Common.RoleTypeEnum.DiIncOper))
                throw new FaultException(Resource.Error_AccessDenied);

            var res = false;
            if (string.IsNullOrWhiteSpace(sendData.LogFile))
            {
                PolicyManagerWindowsService.GetLog().Trace("SendDebugLogData | LogFile - empty");
                return res;
            }

            lock (this)
            {
                // A path outside the log folder gets the same "not found" fault as a missing file,
                // so clients can only name archives that GetDebugLogInfo could have reported.
                if (!IsInLogDir(sendData.LogFile) || File.Exists(sendData.LogFile) == false)
                {
                    var msg = "Log file " + sendData.LogFile + " not found on server.";
                    PolicyManagerWindowsService.GetLog().Trace(msg);
                    throw new FaultException(msg);
                }
            }

            // The send runs after the lock is released, so a slow transfer does not block the
            // other log operations.
            try
            {
                res = _ruleManager.SendDebugLog(sendData);
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "SendDebugLogData");
                throw new FaultException(ex.Message);
            }

            PolicyManagerWindowsService.GetLog().Trace("SendDebugLogData<<");
            return res;
        }

        /// <summary>
        /// Returns the full bytes of one log archive for a DiIncOper caller. A blank name returns
        /// an empty DownloadDebugLog with no file name or data.
        /// </summary>
        DownloadDebugLog IModulesManager.DownloadLog(string logFile)
        {
            PolicyManagerWindowsService.GetLog().Trace("DownloadLog>>");
            var execContext = ExecutionOperationContext.GetExecutionOperationContext();
            if (!execContext.AccessList.RoleType.HasFlag(Common.RoleTypeEnum.DiIncOper))
                throw new FaultException(Resource.Error_AccessDenied);

            var logInfo = new DownloadDebugLog();
            if (string.IsNullOrWhiteSpace(logFile))
            {
                PolicyManagerWindowsService.GetLog().Trace("DownloadLog | logFile - empty");
                return logInfo;
            }

            lock (this)
            {
                if (!IsInLogDir(logFile) || File.Exists(logFile) == false)
                {
                    var msg = "Log file " + logFile + " not found on server.";
                    PolicyManagerWindowsService.GetLog().Trace(msg);
                    throw new FaultException(msg);
                }

                logInfo.FileName = logFile;
                // The whole file is read into memory while the lock is held, so a large archive
                // keeps other log operations waiting until the read finishes.
                logInfo.Zip = File.ReadAllBytes(logFile);
            }

            PolicyManagerWindowsService.GetLog().Trace("DownloadLog<<");
            return logInfo;
        }

        /// <summary>
        /// Tells whether a path resolves to a location inside the configured log folder, after both
        /// are made absolute. Comparison ignores case.
        /// </summary>
        private static bool IsInLogDir(string file)
        {
            var dir = PolicyManagerWindowsService.GetLogPathDir();
            if (string.IsNullOrWhiteSpace(dir)) return false;
            try
            {
                // A trailing separator is forced onto the folder so that a prefix test cannot
                // match a sibling folder: with folder C:\Logs, the file C:\Logs2\x.zip is compared
                // against "C:\Logs\" and rejected, while C:\Logs\x.zip is accepted.
                var fullDir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // GetFullPath also resolves ".." segments, so C:\Logs\..\secret.zip becomes
                // C:\secret.zip and fails the prefix test.
                var fullFile = Path.GetFullPath(file);
                return fullFile.StartsWith(fullDir, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Any path that GetFullPath cannot handle, such as one with invalid characters, is
                // treated as outside the folder.
                return false;
            }
        }

        /// <summary>
        /// Returns the configured log folder path exactly as PolicyManagerWindowsService reports
        /// it, which may be empty. The initiator is only logged.
        /// </summary>
        string IModulesManager.GetDebugLogPath()
        {
            var execContext = ExecutionOperationContext.GetExecutionOperationContext();
            PolicyManagerWindowsService.GetLog().Trace("GetDebugLogPath>>");
            var initiator = execContext.InitiatorName;
            PolicyManagerWindowsService.GetLog().Trace("GetDebugLogPath>> Initiator:{0}", initiator);

            var strLogDir = PolicyManagerWindowsService.GetLogPathDir();
            PolicyManagerWindowsService.GetLog().Trace("GetDebugLogPath<<");
            return strLogDir;
        }

        /// <summary>
        /// Returns whatever _ruleManager holds for extension content. The initiator name is used
        /// only in the trace line.
        /// </summary>
        public List<ExtensionContentData> GetExtensionsData()
        {
            var execContext = ExecutionOperationContext.GetExecutionOperationContext();
            PolicyManagerWindowsService.GetLog().Trace("GetExtensionsData>>");
            var initiator = execContext.InitiatorName;
            PolicyManagerWindowsService.GetLog().Trace("GetExtensionsData>> Initiator:{0}", initiator);
            var res = _ruleManager.GetExtensionsData();
            PolicyManagerWindowsService.GetLog().Trace("GetExtensionsData<<");
            return res;
        }

        /// <summary>
        /// Saves one extension's content for a DiIncOper caller. After the save, the cached
        /// commandlet information is always reset so that later runs read the new content, whatever
        /// the save returned.
        /// </summary>
        public bool SaveExtensionsData(ExtensionContentData extData)
        {
            var execContext = ExecutionOperationContext.GetExecutionOperationContext();
            if (!execContext.AccessList.RoleType.HasFlag(Common.RoleTypeEnum.DiIncOper))
                throw new FaultException(Resource.Error_AccessDenied);

            PolicyManagerWindowsService.GetLog().Trace("SaveExtensionsData>>");
            var initiator = execContext.InitiatorName;
            PolicyManagerWindowsService.GetLog().Trace("SaveExtensionsData>> Initiator:{0} FileName:{1}", initiator, extData.FileName);
            var res = _ruleManager.SaveExtensionsData(extData);
            _ruleManager.ResetAllComandLetsInfos();
            PolicyManagerWindowsService.GetLog().Trace("SaveExtensionsData<<");
            return res;
        }

        /// <summary>
        /// Asks _ruleManager to create a blank extension entry and returns the string it produces.
        /// A null FileName is logged as an empty string, so tracing cannot fail on it.
        /// </summary>
        public string CreateEmptyExtensionData(ExtensionContentData extData)
        {
            var execContext = ExecutionOperationContext.GetExecutionOperationContext();
            if (!execContext.AccessList.RoleType.HasFlag(Common.RoleTypeEnum.DiIncOper))
                throw new FaultException(Resource.Error_AccessDenied);

            PolicyManagerWindowsService.GetLog().Trace("CreateEmptyExtensionData>>");
            var initiator = execContext.InitiatorName;
            PolicyManagerWindowsService.GetLog().Trace("CreateEmptyExtensionData>> Initiator:{0} FileName:{1}", initiator, extData.FileName ?? "");
            var res = _ruleManager.CreateEmptyExtensionData(extData);
            PolicyManagerWindowsService.GetLog().Trace("CreateEmptyExtensionData<<");
            return res;
        }

        /// <summary>
        /// Makes _ruleManager reload extensions for a DiIncOper caller. The cached commandlet
        /// information is reset afterwards only when RuleManager.DebugMode is off.
        /// </summary>
        public void EnforceReloadExtensions()
        {
            var execContext = ExecutionOperationContext.GetExecutionOperationContext();
            if (!execContext.AccessList.RoleType.HasFlag(Common.RoleTypeEnum.DiIncOper))
                throw new FaultException(Resource.Error_AccessDenied);

            PolicyManagerWindowsService.GetLog().Trace("CreateEmptyExtensionData>>");
            var initiator = execContext.InitiatorName;
            PolicyManagerWindowsService.GetLog().Trace("CreateEmptyExtensionData>> Initiator:{0}", initiator);
            _ruleManager.EnforceReloadExtensions();
            if (!RuleManager.DebugMode) _ruleManager.ResetAllComandLetsInfos();
            PolicyManagerWindowsService.GetLog().Trace("CreateEmptyExtensionData<<");
        }

        /// <summary>
        /// Decrypts the AES-protected input with the key from DbManager.GetEk() and passes the
        /// plain text through DiffieHellman.EcDiffieHellman. Any failure in either step is traced
        /// and yields null, so callers must handle null instead of an exception.
        /// </summary>
        public string GetRawCredentials(string epwd)
        {
            PolicyManagerWindowsService.GetLog().Trace("GetRawCredentials<<");
            try
            {
                return DiffieHellman.EcDiffieHellman(DataProtector.DecryptStringAes(epwd, DbManager.GetEk()));
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetRawCredentials");
            }

            PolicyManagerWindowsService.GetLog().Trace("GetRawCredentials>>");
            return null;
        }

        /// <summary>
        /// Any one of the DiIncOper, DiOper, DesktopUser or ServiceDeskOperator flags is enough to
        /// read license information.
        /// </summary>
        public List<LicenseExtensionInfo> GetLicensesInfo()
        {
            var execContext = ExecutionOperationContext.GetExecutionOperationContext();
            var hasDIAccess = execContext.AccessList.RoleType.HasFlag(Common.RoleTypeEnum.DiIncOper);
            var isAdmin = execContext.AccessList.RoleType.HasFlag(Common.RoleTypeEnum.DiOper);
            var isOper = execContext.AccessList.RoleType.HasFlag(Common.RoleTypeEnum.DesktopUser);
            var isManager = execContext.AccessList.RoleType.HasFlag(Common.RoleTypeEnum.ServiceDeskOperator);
            if (!hasDIAccess && !isAdmin && !isOper && !isManager) throw new FaultException(Resource.Error_AccessDenied);

            PolicyManagerWindowsService.GetLog().Trace("GetLicensesInfo>>");
            var initiator = execContext.InitiatorName;
            PolicyManagerWindowsService.GetLog().Trace("GetLicensesInfo>> Initiator:{0}", initiator);
            // License data is refreshed before it is read, so each call reflects the current
            // license state rather than a cached copy.
            _ruleManager.UpdateLicenseInfo();
            var res = _ruleManager.GetLicensesInfo();
            PolicyManagerWindowsService.GetLog().Trace("GetLicensesInfo<<");
            return res;
        }

        public bool SetupLicense(string license)
        {
            var execContext = ExecutionOperationContext.GetExecutionOperationContext();
            if (!execContext.AccessList.RoleType.HasFlag(Common.RoleTypeEnum.DiIncOper))
                throw new FaultException(Resource.Error_AccessDenied);

            PolicyManagerWindowsService.GetLog().Trace("SetupLicense>>");
            var initiator = execContext.InitiatorName;
            PolicyManagerWindowsService.GetLog().Trace("SetupLicense>> Initiator:{0}", initiator);
            var res = _ruleManager.SetupLicense(license);
            PolicyManagerWindowsService.GetLog().Trace("SetupLicense<<");
            return res;
        }

        /// <summary>
        /// Refreshes license data and reports freeware mode only if every license whose ExtId does
        /// not contain "-DG" is in freeware mode.
        /// </summary>
        public bool IsFreewareMode()
        {
            var free = false;
            var execContext = ExecutionOperationContext.GetExecutionOperationContext();
            PolicyManagerWindowsService.GetLog().Trace("IsFreewareMode>>");
            var initiator = execContext.InitiatorName;
            PolicyManagerWindowsService.GetLog().Trace("IsFreewareMode>> Initiator:{0}", initiator);
            _ruleManager.UpdateLicenseInfo();
            // All over an empty sequence returns true. So with licenses "A-DG" (not free) and "B"
            // (free) the result is true, and with only "A-DG" it is also true, because nothing
            // remains after the filter.
            free = _ruleManager.GetLicensesInfo().Where(x => !x.ExtId.Contains("-DG")).All(z => z.FreeWareMode);
            PolicyManagerWindowsService.GetLog().Trace("IsFreewareMode<<:{0}", free);
            return free;
        }

        /// <summary>
        /// Returns all groups to DiIncOper or DiOper callers. DesktopUser and ServiceDeskOperator
        /// callers see only groups whose TargetExtension is in their AllowedExtensions list,
        /// compared without regard to case. Every other caller gets an empty list.
        /// </summary>
        public List<PolicyRule> ListGroups()
        {
            PolicyManagerWindowsService.GetLog().Trace("ListGroups>>");
            var groups = _ruleManager.GetGroupsList();

            var execContext = ExecutionOperationContext.GetExecutionOperationContext();
            if (!execContext.AccessList.RoleType.HasFlag(RoleTypeEnum.DiIncOper) && !execContext.AccessList.RoleType.HasFlag(RoleTypeEnum.DiOper))
            {
                var res = new List<PolicyRule>();
                if (execContext.AccessList.RoleType.HasFlag(RoleTypeEnum.DesktopUser) ||
                    execContext.AccessList.RoleType.HasFlag(RoleTypeEnum.ServiceDeskOperator))
                {
                    if (groups != null && groups.Count > 0)
                    {
                        // The cast assumes every entry from GetGroupsList is a PSGroupPolicyRule.
                        // Any other type would raise InvalidCastException here.
                        res = groups
                            .Where(r => execContext.AccessList.AllowedExtensions
                                .Contains(((PSGroupPolicyRule)r).TargetExtension, StringComparer.InvariantCultureIgnoreCase))
                            .ToList();
                    }
                }

                // For restricted callers a null group list becomes an empty list, but privileged
                // callers receive null unchanged.
                groups = res;
            }

            if (groups != null)
                PolicyManagerWindowsService.GetLog().Trace("Groups count: {0}", groups.Count());

            PolicyManagerWindowsService.GetLog().Trace("ListGroups<<");
            return groups;
        }

        /// <summary>
        /// DiIncOper and DiOper callers may always add a group. DesktopUser and ServiceDeskOperator
        /// callers need a non-empty AllowedExtensions list, and anyone else is refused. The creator
        /// details are stamped on the group before _ruleManager stores it.
        /// </summary>
        public bool AddGroup(PolicyRule group)
        {
            var execContext = ExecutionOperationContext.GetExecutionOperationContext();
            if (!execContext.AccessList.RoleType.HasFlag(Common.RoleTypeEnum.DiIncOper) && !execContext.AccessList.RoleType.HasFlag(Common.RoleTypeEnum.DiOper))
            {
                if (execContext.AccessList.RoleType.HasFlag(RoleTypeEnum.DesktopUser) ||
                    execContext.AccessList.RoleType.HasFlag(RoleTypeEnum.ServiceDeskOperator))
                {
                    if (execContext.AccessList.AllowedExtensions.Count == 0)
                        throw new FaultException(Resource.Error_AccessDenied);
                }
                else
                    throw new FaultException(Resource.Error_AccessDenied);
            }

            SetCreatorInfo(group, execContext);
            return _ruleManager.AddGroup(group);
        }

        /// <summary>
        /// A group that is running or scheduled is refused with its own fault, after the access
        /// check, so it is not removed while a task still refers to it.
        /// </summary>
        public bool DeleteGroup(Guid groupId)
        {
            if (!CanExecuteGroup(groupId)) throw new FaultException(Resource.Error_AccessDenied);
            if (_ruleManager.IsRuleExecutingOrScheduled(groupId)) throw new FaultException(Resource.ErrorIsCurrentluExecuting);
            return _ruleManager.DeleteGroup(groupId);
        }

        /// <summary>
        /// Searches the group list in order and returns the first group whose RuleId matches. A
        /// missing group is logged as an error and reported as Error_GroupNotFound, never as null.
        /// </summary>
        public PolicyRule GetGroup(Guid groupId)
        {
            if (!CanExecuteGroup(groupId)) throw new FaultException(Resource.Error_AccessDenied);

            PolicyManagerWindowsService.GetLog().Trace("GetGroup>>, RuleId:{0}",  groupId.ToString());
            foreach (var m in _ruleManager.GetGroupsList())
                if (m.RuleId == groupId)
                {
                    PolicyManagerWindowsService.GetLog().Trace("GetGroup<<, RuleId:{0}, RuleName:{1}",  groupId.ToString(), m.Name);
                    return m;
                }

            PolicyManagerWindowsService.GetLog().Error("GetGroup>>, Not Found GroupId:{0}", groupId.ToString());
            throw new FaultException(Resource.Error_GroupNotFound);
        }

        /// <summary>
        /// Stamps modification details, converts stored passwords in each membership rule's query
        /// commands through DbManager.ConvertXmlPasswordFromPrevVersion, and then saves. The group
        /// must be a PSGroupPolicyRule, because it is cast without a check.
        /// </summary>
        public bool UpdateGroup(PolicyRule group)
        {
            if (!CanExecuteGroup(group.RuleId)) throw new FaultException(Resource.Error_AccessDenied);

            var execContext = ExecutionOperationContext.GetExecutionOperationContext();
            SetModifyInfo(group, execContext);
            PolicyManagerWindowsService.GetLog().Trace("UpdateGroup>>, GroupId:{0}",  group.RuleId.ToString());
            var g = (PSGroupPolicyRule)group;
            if (g.MembershipRules != null)
                foreach (var m in g.MembershipRules)
                {
                    m.RuleQueryCommands = DbManager.ConvertXmlPasswordFromPrevVersion(m.RuleQueryCommands, true);
                }

            var res = _ruleManager.UpdateGroup(group);
            PolicyManagerWindowsService.GetLog().Trace("UpdateGroup<<, GroupId:{0}",  group.RuleId.ToString());
            // Only a successful update writes Windows event 6213. Its lines name the group, the
            // initiator and the operation "Modify".
            if (res)
            {
                var msgSb = new StringBuilder();
                msgSb.AppendLine("Dynamic Group configuration was modified.");
                msgSb.AppendLine(string.Format("{0}: {1}", "Dynamic group", group.Name));
                msgSb.AppendLine(string.Format("{0}: {1}", "Initiator", execContext.InitiatorName));
                msgSb.AppendLine(string.Format("{0}: {1}", "Operations", "Modify"));
                PolicyManagerWindowsService.WriteEventLog(msgSb.ToString(), 6213, EventLogEntryType.Information);
            }

            PolicyManagerWindowsService.GetLog().Trace("UpdateGroup<<");
            return res;
        }

        /// <summary>
        /// GetGroup repeats the access check and throws if the id is unknown, so no task is built
        /// for a missing group. The method returns true once _ruleManager.ExecuteGroupRule has
        /// accepted the task. It carries both the rule execution context and the caller's operation
        /// context.
        /// </summary>
        public bool RunGroupNow(Guid groupId, RuleExecutionContext context)
        {
            if (!CanExecuteGroup(groupId)) throw new FaultException(Resource.Error_AccessDenied);
            var execContext = ExecutionOperationContext.GetExecutionOperationContext();
            PolicyManagerWindowsService.GetLog().Trace("RunGroupNow>>,GroupId:{0}",  groupId.ToString());
            var initiator = execContext.InitiatorName;
            var group = GetGroup(groupId);
            PolicyManagerWindowsService.GetLog().Trace("RunGroupNow>>, GroupId:{0}, Initiator:{1}",  groupId.ToString(), initiator);
            _ruleManager.ExecuteGroupRule(new PolicyTask(group, false, initiator) {ExecutionContext = context, ExecutionOpContext = execContext});
            PolicyManagerWindowsService.GetLog().Trace("RunGroupNow<<, GroupId:{0}",  groupId.ToString());
            return true;
        }

        /// <summary>
        /// Previews the members of a stored group. The task carries no rule object, only the group
        /// id in Param. Any exception becomes a FaultException that keeps just its message.
        /// </summary>
        public List<PpObj> PreviewGroup(Guid ruleId, RuleExecutionContext context)
        {
            if (!CanExecuteGroup(ruleId)) throw new FaultException(Resource.Error_AccessDenied);

            var execContext = ExecutionOperationContext.GetExecutionOperationContext();
            try
            {
                var res = new List<PpObj>();
                var initiator = execContext.InitiatorName;
                PolicyManagerWindowsService.GetLog().Trace("PreviewGroup>>, RuleId:{0}, Initiator:{1}",  ruleId.ToString(), initiator);
                res = _ruleManager.PreviewGroup(new PolicyTask(null, false, initiator) {Param = ruleId, ExecutionContext = context});
                PolicyManagerWindowsService.GetLog().Trace("PreviewGroup<<, RuleId:{0}",  ruleId.ToString());
                return res;
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Previews unsaved membership commands, using the same _ruleManager.PreviewGroup call as
        /// PreviewGroup but with the command list in Param instead of a group id. Unlike AddGroup,
        /// the Administrator flag also grants full access here.
        /// </summary>
        public List<PpObj> PreviewGroupRules(List<CmdLetCommand> commands, RuleExecutionContext context)
        {
            var execContext = ExecutionOperationContext.GetExecutionOperationContext();
            if (!execContext.AccessList.RoleType.HasFlag(RoleTypeEnum.Administrator)
                && !execContext.AccessList.RoleType.HasFlag(Common.RoleTypeEnum.DiIncOper) && !execContext.AccessList.RoleType.HasFlag(Common.RoleTypeEnum.DiOper))
            {
                if (execContext.AccessList.RoleType.HasFlag(RoleTypeEnum.DesktopUser) ||
                    execContext.AccessList.RoleType.HasFlag(RoleTypeEnum.ServiceDeskOperator))
                {
                    if (execContext.AccessList.AllowedExtensions.Count == 0)
                        throw new FaultException(Resource.Error_AccessDenied);
                }
                else
                    throw new FaultException(Resource.Error_AccessDenied);
            }

            try
            {
                var res = new List<PpObj>();
                var initiator = execContext.InitiatorName;
                PolicyManagerWindowsService.GetLog().Trace("PreviewGroupRules>>Initiator:{0}",  initiator);
                res = _ruleManager.PreviewGroup(new PolicyTask(null, false, initiator) {Param = commands, ExecutionContext = context});
                PolicyManagerWindowsService.GetLog().Trace("PreviewGroupRules<<");
                return res;
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Replaces the caller's identity entries in an extension parameter list. Old entries are
        /// removed by Id without regard to case, and then the current values are added, so repeated
        /// calls never leave duplicates. A null list is returned from at once.
        /// </summary>
        private static void SetIdentityParameters(List<ExtSetVal> parameters, ExecutionOperationContext execContext,
            bool includeGroups, bool isSS = false)
        {
            if (parameters == null) return;
            parameters.RemoveAll(p => string.Compare(p.Id, "SelfServiceUserIdSid", StringComparison.OrdinalIgnoreCase) == 0);
            parameters.RemoveAll(p => string.Compare(p.Id, "SelfServiceUserObjectId", StringComparison.OrdinalIgnoreCase) == 0);
            if (includeGroups)
            {
                parameters.RemoveAll(p => string.Compare(p.Id, "SelfServiceUserGroupSidsString", StringComparison.OrdinalIgnoreCase) == 0);
            }
            var objectId = execContext.InitiatorObjectId.ToString();
            // The object id entry is added only for a non-empty Guid. An empty Guid leaves the
            // list with no SelfServiceUserObjectId after the removal above.
            if (execContext.InitiatorObjectId != Guid.Empty)
            {
                if (parameters != null)
                    parameters.Add(new ExtSetVal {Id = "SelfServiceUserObjectId", Val = objectId});
                else
                    parameters = new List<ExtSetVal>
                        {new ExtSetVal {Id = "SelfServiceUserObjectId", Val = objectId}};
            }
            // With isSS set, sid is an empty string rather than null, so a SelfServiceUserIdSid
            // entry with an empty value is still added. Otherwise a caller without a SID gets no
            // entry at all.
            string sid = isSS? string.Empty : execContext.InitiatorSid?.ToString();
            if (sid != null)
            {
                if (parameters != null)
                    parameters.Add(new ExtSetVal {Id = "SelfServiceUserIdSid", Val = sid});
                else
                    parameters = new List<ExtSetVal>
                        {new ExtSetVal {Id = "SelfServiceUserIdSid", Val = sid}};
            }

            // When includeGroups and isSS are both true, the old group entry has already been
            // removed and no new one is added.
            if (includeGroups && !isSS)
            {
                if (parameters != null)
                {
                    var p = new ExtSetVal
                    {
                        Id = "SelfServiceUserGroupSidsString",
                        Val = BuildTokenGroupsSidsString(execContext)
                    };
                    parameters.Add(p);
                }

            }
        }

        /// <summary>
        /// Builds a semicolon-separated list of the caller's group SIDs. It uses AdminPrincipal's
        /// Windows identity when GetWinIdentity returns one. Otherwise it falls back to the groups
        /// of the current WCF caller from ServiceSecurityContext. Either way it skips every SID
        /// whose text occurs in the fixed list.
        /// </summary>
        private static string BuildTokenGroupsSidsString(ExecutionOperationContext execContext)
        {
            var sb = new StringBuilder();
            var admin = execContext.AdminPrincipal.GetWinIdentity();
            if (admin == null)
            {
                var groups = ServiceSecurityContext.Current.WindowsIdentity.Groups;
                if (groups != null)
                    foreach (var group in groups)
                    {
                        var sidString = group.Value;
                        // This is a substring test on the joined list, not a match per entry, so a
                        // group SID is dropped whenever its text appears anywhere inside that
                        // string.
                        if (!"S-1-1-0;S-1-5-14;S-1-5-4;S-1-5-11;S-1-5-15;S-1-2-0;S-1-18-1;S-1-5-2".Contains(sidString))
                        {
                            sb.Append(';');
                            sb.Append(sidString);
                        }
                    }
            }
            else
            {
                var groups = admin.MemberOfGroups;
                if (groups != null)
                    foreach (SecurityIdentifier group in groups)
                    {
                        var sidString = group.ToString();
                        if (!"S-1-1-0;S-1-5-14;S-1-5-4;S-1-5-11;S-1-5-15;S-1-2-0;S-1-18-1;S-1-5-2".Contains(sidString))
                        {
                            sb.Append(';');
                            sb.Append(group);
                        }
                    }
            }


            // Each kept SID was written with a leading ';', so only the first one is removed here.
            // Kept SIDs A and B build ";A;B" and return "A;B", and when none are kept the result
            // is an empty string.
            if (sb.Length > 0)
                sb.Remove(0, 1);

            return sb.ToString();
        }
    }
}
