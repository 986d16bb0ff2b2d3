/*
 * Partial CPSHost members that look up restricted-group data for the policy manager's PowerShell
 * host. Several methods read through the shared _dbManager instance. GetTgmGroupsForMember
 * collects scheduled add/remove operations from succeeded work items, keyed by the target object's
 * id. GetRestrictedGroupsByTargetBatch maps object ids to restriction-mode rules through a stored
 * virtual attribute. Other members read license cache files, fill Microsoft 365 user lookup tables
 * in place, render generation-expression XML as text, and forward membership checks to a delegate
 * that only child sessions use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Timers;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Xsl;
using Cyverex.Api.OAuth.Common;
using Cyverex.Graph.Client.REST.Response;
using Cyverex.Graph.PowerShell.Api;
using Cyverex.Graph.PowerShell.Model;
using Cyverex.License;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Domains;
using Cyverex.PolicyManager.Common.Exceptions;
using Cyverex.PolicyManager.Common.GenerationExpresion;
using Cyverex.PolicyManager.Common.License;
using Cyverex.PolicyManager.Groups;
using Cyverex.PolicyManager.Licenses;
using Cyverex.PolicyManager.ManagementClient.Interface;
using Cyverex.PolicyManager.MigrateRules;
using Cyverex.PolicyManager.Web._data;
using Cyverex.PolicyManager.Web.Common;
using Cyverex.PolicyManager.Web.Controllers;
using Cyverex.PolicyManager.Web.Controllers.Resource;
using Cyverex.PolicyManager.Web.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using NLog;
using static Cyverex.PolicyManager.PolicyManagerWindowsService;

namespace Cyverex.PolicyManager
{
    internal partial class CPSHost : PSHost
    {
        /// <summary>
        /// Carries one audit entry's fields as plain strings, so start and end dates travel as text
        /// rather than as DateTime values.
        /// </summary>
        public class AuditInfoDataV1
        {
            public string RuleName { get; set; }
            public string EndDate { get; set; }
            public string StartDate { get; set; }
            public string Operation { get; set; }
            public string Name { get; set; }
            public string Status { get; set; }
            public string Error { get; set; }
        }

        /// <summary>
        /// Holds one string property per named operation; every value is text, and this type does
        /// not fill any of them.
        /// </summary>
        public class FixedFuncNames
        {
            public string OpenConnection { get; set; }
            public string KeepAlive { get; set; }
            public string CloseConnection { get; set; }
            public string CheckSettings { get; set; }
            public string CheckPreRequirements { get; set; }
            public string AddConstructedGroupMembers { get; set; }
            public string AddConstructedGroup { get; set; }
            public string RemoveConstructedGroupMembers { get; set; }
            public string RemoveConstructedGroup { get; set; }
            public string SetConstructedGroupMembers { get; set; }
            public string GetGroupMembership { get; set; }
            public string LookupMemberObject { get; set; }
            public string SetTargetGroupNote { get; set; }
            public string SetTargetGroupInfo { get; set; }
            public string SetGroupProperties { get; set; }
            public string GetGroupsByNames { get; set; }
            public string GetGroupsByIds { get; set; }
            public string GetADAccountDN { get; set; }
            public string UpdateChangeHistory { get; set; }
            public string UpdateTgmChangeHistory { get; set; }
            public string SendGroupAlert { get; set; }
            public string GetGroupOwners { get; set; }
            public string HandleNewAdminUnitsParams { get; set; }
        }

        private static int? _psVersion = null;

        /// <summary>
        /// Builds a case-insensitive map from a target object's id to name/value pairs taken from
        /// each usable scheduled work item that matches memberId. Every accepted item adds two
        /// pairs: the operation type with its UTC date, then "RestrictedGroupId". Example: two
        /// accepted items for the same target give that key four entries in order: type, id, type,
        /// id. The map is keyed by the target id read from the work item, not by memberId itself.
        /// Items that fail any check below are skipped, so an empty map means no work item
        /// qualified.
        /// </summary>
        public Dictionary<string, List<AdvPv>> GetTgmGroupsForMember(string memberId)
        {
            PolicyManagerWindowsService.GetLog().Trace("GetTgmGroupsForMember<<");

            Dictionary<string, List<AdvPv>> result = new Dictionary<string, List<AdvPv>>(StringComparer.OrdinalIgnoreCase);

            // Only succeeded work items are searched. The filter sends each state's numeric enum
            // value, comma-joined, so a single state yields a single number.
            WorkItemStateEnum[] states = { WorkItemStateEnum.Succeeded };

            WorkItemSearchQuery q = new WorkItemSearchQuery
            {
                MemberSearch = memberId,
                StateFilter = string.Join(",", states.Select(a => ((long)a).ToString()).ToArray()),
                Limit = int.MaxValue
            };

            // Limit is int.MaxValue, so every matching work item is loaded in one call.
            var lstOfObjs = _dbManager.GetWorkItems(q);

            // Only rules in restriction mode are indexed by RuleId. ToDictionary throws if two
            // such rules share a RuleId.
            var dcRules = _dbManager.GetGroupsObj().OfType<PSGroupPolicyRule>().
                            Where(a => a.RestrictionRuleMode).ToDictionary(a => a.RuleId);

            foreach (var workItem in lstOfObjs)
            {
                if (string.IsNullOrWhiteSpace(workItem.ScheduledOperation))
                {
                    PolicyManagerWindowsService.GetLog().Trace("No scheduled information in work item: '{0}'", workItem.Id);
                    continue;
                }

                var sOperationInfo = workItem.GetScheduledOperation();
                if (sOperationInfo == null)
                {
                    continue;
                }

                if (sOperationInfo.Date == null)
                {
                    PolicyManagerWindowsService.GetLog().Trace("No date information in work item: '{0}' ScheduledOperation: '{1}'", workItem.Id, workItem.ScheduledOperation);
                    continue;
                }

                // Only AddMember and RemoveMember operations are kept; any other scheduled type is
                // skipped.
                if (sOperationInfo.Type != ScheduledOperationType.AddMember &&
                    sOperationInfo.Type != ScheduledOperationType.RemoveMember)
                {
                    PolicyManagerWindowsService.GetLog().Trace("Not supported operation type. Work item: '{0}' ScheduledOperation: '{1}'", workItem.Id, workItem.ScheduledOperation);
                    continue;
                }

                if (string.IsNullOrWhiteSpace(workItem.TargetObject))
                {
                    PolicyManagerWindowsService.GetLog().Trace("No target object information in work item: '{0}'", workItem.Id);
                    continue;
                }

                // The AD format is the default. It is used when the item has no related rule or
                // the rule is not an indexed restriction rule. Only a found rule whose
                // TargetExtension is anything other than "PM.Ext.AD" switches parsing to the O365
                // target format.
                var isDgOption = true;
                if (workItem.RelatedRuleId != null &&
                    dcRules.TryGetValue(workItem.RelatedRuleId.Value, out var psRule) &&
                    psRule != null)
                {
                    isDgOption = psRule.TargetExtension == "PM.Ext.AD";
                }

                string memberAdId = null;
                if (isDgOption)
                {
                    var tgo = workItem.GetAdTargetObjectInformation();
                    if (tgo == null)
                    {
                        continue;
                    }

                    if (tgo.objectGuid == null)
                    {
                        PolicyManagerWindowsService.GetLog().Trace("No target object id: '{0}' TargetObject: '{1}'", workItem.Id, workItem.TargetObject);
                        continue;
                    }

                    // For AD targets the key is the object GUID's string form; for O365 targets it
                    // is the id string as stored.
                    memberAdId = tgo.objectGuid.ToString();
                }
                else
                {
                    var tgo = workItem.GetO365TargetObjectInformation();
                    if (tgo == null)
                    {
                        continue;
                    }

                    if (tgo.id == null)
                    {
                        PolicyManagerWindowsService.GetLog().Trace("No target object id: '{0}' TargetObject: '{1}'", workItem.Id, workItem.TargetObject);
                        continue;
                    }

                    memberAdId = tgo.id;
                }

                // The list is created on the first item for a key and reused for later items, so
                // operations for the same target accumulate in work-item order.
                if (!result.TryGetValue(memberAdId, out var advPvList))
                {
                    result[memberAdId] = advPvList = new List<AdvPv>();
                }

                var apt = new AdvPv
                {
                    Name = sOperationInfo.Type,
                    Value = XmlConvert.ToString(sOperationInfo.Date.Value, XmlDateTimeSerializationMode.Utc)
                };
                advPvList.Add(apt);

                var apt2 = new AdvPv
                {
                    Name = "RestrictedGroupId",
                    Value = workItem.RelatedRuleId?.ToString()
                };
                advPvList.Add(apt2); 
            }

            PolicyManagerWindowsService.GetLog().Trace("GetTgmGroupsForMember>>");

            return result;
        }

        public static readonly string TimeSaveToken = "Time Saved";
        public static readonly char[] TrimsChar = new[] { ' ', '\r', '\n', '\t' };
        public static double DGTimeSaving = 0.7;
        private static Dictionary<string, XslCompiledTransform> CompiledTransformCache =
            new Dictionary<string, XslCompiledTransform>();

        /// <summary>
        /// Returns the text form of a generation expression. Input that is empty or whitespace
        /// comes back unchanged. So does input without the case-sensitive markers
        /// "&lt;GenerationExpresionRule " or "&lt;GenerationExpresionRule/&gt;". A bare
        /// "&lt;GenerationExpresionRule&gt;" tag with no attributes matches neither marker and is
        /// returned as is.
        /// </summary>
        public string GetGenerationExpressionValue(string expression)
        {
            if (string.IsNullOrWhiteSpace(expression))
            {
                return expression;
            }

            if (expression.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1 ||
                    expression.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1)
            {
                try
                {
                    // The XML is trimmed and all carriage returns and line feeds are removed
                    // before parsing, which also removes them inside element values. Any parse or
                    // render exception is swallowed, and the raw expression is returned below.
                    return GenerationExpresionRule.FromXml(expression.Trim().Replace("\r", string.Empty).Replace("\n", string.Empty)).GetGenerationExpression(GeneretionExpressionOutputType.Text);
                }
                catch
                {
                    // do nothing
                }
            }

            return expression;
        }

        /// <summary>
        /// Asks the delegate to report membership validity for each member id, but only in a child
        /// session with ValidateRgMembershipFunc set. In every other case it returns null, so
        /// callers must treat null as "not validated". memberIds is only read inside that branch.
        /// </summary>
        public Dictionary<string, bool> ValidateRgMembership(Guid ruleId, string[] memberIds)
        {
            PolicyManagerWindowsService.GetLog().Trace("ValidateRgMembership<<");

            Dictionary<string, bool> result = null;

            if (IsChildPsSession && ValidateRgMembershipFunc != null)
            {
                result = ValidateRgMembershipFunc(ruleId, memberIds.ToList());
            }

            PolicyManagerWindowsService.GetLog().Trace("ValidateRgMembership>>");

            return result;
        }

        public static string suspendXslt = string.Empty;

        private static readonly Hashtable GlobalHashTable = new Hashtable();

        private static List<Cyverex.PolicyManager.Common.ChangesRecord> _changeRecordsBulk = new List<Cyverex.PolicyManager.Common.ChangesRecord>();

        private static Guid[] _listOfrelatedRules = new Guid[] { Guid.Parse("e5b2fbe9-d01a-4c29-97fe-466e01fddee8"), Guid.Parse("38dcbfb4-a791-400a-90af-87a2cec2e720"), Guid.Parse("67f8b1fc-9a71-4982-bfda-ae107096c3f0") };

        private static List<MailboxLocationItem> _lstMailboxLocationItems = null;

        private static MailboxLocationItem UnknownMailboxLocation = new MailboxLocationItem()
        {
            Id = "0",
            Name = "Unknown",
            Location = string.Empty,
            Position = string.Empty,
            Region = string.Empty,
        };

        /// <summary>
        /// Guid.Empty, the all-zero value.
        /// </summary>
        private static Guid AllMarker = Guid.Empty;

        /// <summary>
        /// Created once when the type is initialized, so every CPSHost in the application domain
        /// shares this value.
        /// </summary>
        private static Guid instanceId = Guid.NewGuid();

        public static string[] LegacyADParameters = new string[] { "AD_DefaultDN", "AD_DefaultDomain", "AD_DefaultDC", "AD_DefaultGCServer", "AD_DomainToDC", "AD_DomainToDCTrusted" };

        public static string[] ExcludeFromLog = new string[] { "Password", "PWD", "A1", "A2", "A3", "A4", "A5", "APhone" };

        private static char[] _splitChar = new char[] { ',' };

        /// <summary>
        /// Looks up a rule by id and returns its NotificationSettings. Guid.Parse throws on a null
        /// or malformed ruleId. The method returns null when the lookup finds nothing or finds an
        /// object that is not a PSGroupPolicyRule.
        /// </summary>
        public WorkItemNotificationConfig GetGroupNotificationConfiguration(string ruleId)
        {
            PolicyManagerWindowsService.GetLog().Trace("GetGroupNotificationConfiguration>>");
            var rootId = Guid.Parse(ruleId);

            var fndRule = _dbManager.GetGroupObjectRepl(rootId) as PSGroupPolicyRule;

            if (fndRule == null)
            {
                PolicyManagerWindowsService.GetLog().Error("GetGroupNotificationConfiguration - fndRule == null");
                return null;
            }

            var result = fndRule.NotificationSettings;
            PolicyManagerWindowsService.GetLog().Trace("GetGroupNotificationConfiguration<<");

            return result;
        }

        /// <summary>
        /// Returns, for every input id, the restriction-mode rule tied to that object, or null when
        /// there is none. A null array throws at once. If _dbManager is null the result is empty
        /// and the ids are not checked. Otherwise every id is parsed as a Guid before any lookup,
        /// and the first bad one throws ArgumentException. Ids that differ only by case share one
        /// result entry.
        /// </summary>
        public Dictionary<string, PSGroupPolicyRule> GetRestrictedGroupsByTargetBatch(string[] ids)
        {
            if (ids == null)
            {
                throw new ArgumentNullException(nameof(ids));
            }

            PolicyManagerWindowsService.GetLog().Trace("GetRestrictedGroupsByTargetBatch<<");

            var result = new Dictionary<string, PSGroupPolicyRule>(StringComparer.OrdinalIgnoreCase);

            if (_dbManager == null)
            {
                return result;
            }

            var memberIds = new List<Guid>();

            foreach (var v in ids)
            {
                if (!Guid.TryParse(v, out var memberId))
                {
                    throw new ArgumentException("id");
                }

                memberIds.Add(memberId);
            }

            Dictionary<string, Guid> mbrRgMap = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            // The set keeps each rule id once, so the batch fetch below asks for each rule a
            // single time even when many objects point to it.
            HashSet<Guid> rgIdList = new HashSet<Guid>();

            foreach (var data in _dbManager.GetObjectVirtualAttributes(memberIds))
            {
                // Objects with no "csvaRestrictedGroupRuleId" attribute, or with a null blob, get
                // no map entry and end up null in the result.
                var fnd = data.Value.FirstOrDefault(a => a.AttrName == "csvaRestrictedGroupRuleId");
                if (fnd == null || fnd.ValueBlob == null)
                {
                    continue;
                }

                // The Guid constructor expects exactly 16 bytes and throws on any other blob
                // length.
                var rstGId = new Guid(fnd.ValueBlob);
                if (!rgIdList.Contains(rstGId))
                {
                    rgIdList.Add(rstGId);
                }

                // The map is keyed by the attribute source's own key. The lookup below finds an
                // entry when an input id matches that key without regard to case, since this
                // dictionary uses case-insensitive ordinal comparison.
                mbrRgMap[data.Key] = rstGId;
            }

            var rules = _dbManager.GetGroupObjectsBatchRepl(rgIdList);
            List<PSGroupPolicyRule> rgList = new List<PSGroupPolicyRule>();
            if (rules != null)
            {
                foreach (var r in rules)
                {
                    // Each fetched rule is parsed from XML. Anything that is not a
                    // PSGroupPolicyRule in restriction mode is dropped, so an object pointing to
                    // such a rule still maps to null.
                    var rule = PolicyRule.FromXml(r) as PSGroupPolicyRule;
                    if (rule?.RestrictionRuleMode == true)
                    {
                        rgList.Add(rule);
                    }
                }
            }

            foreach (var id in ids)
            {
                if (mbrRgMap.TryGetValue(id, out var rgId))
                {
                    // A linear search of the kept rules; it yields null when the referenced rule
                    // was not fetched or was filtered out.
                    var tgl = rgList.FirstOrDefault(a => a.RuleId == rgId);
                    result[id] = tgl;
                }
                else
                {
                    result[id] = null;
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("GetRestrictedGroupsByTargetBatch>>");
            return result;
        }

        /// <summary>
        /// Reads the legacy license cache from the path _dbManager supplies and parses it. A null
        /// _dbManager, an empty path or a missing file all throw rather than return null. The file
        /// is read in full on every call.
        /// </summary>
        public Cyverex.PolicyManager.Licenses.ConfigFileRootNode GetLegacyLicenseCache()
        {
            var fileName = this._dbManager?.GetLegacyO365LicenseCacheFile();
            if (!string.IsNullOrWhiteSpace(fileName) && System.IO.File.Exists(fileName))
            {
                return Cyverex.PolicyManager.Licenses.ConfigFileRootNode.FromXml(System.IO.File.ReadAllText(fileName));
            }
            PolicyManagerWindowsService.GetLog().Trace("GetLegacyLicenseCache: Legacy cache file missing or not found. '{0}'", fileName);
            throw new Exception("Legacy cache file missing or not found. '" + fileName + "'");
        }

        /// <summary>
        /// Same pattern as the legacy reader, for the path from GetM365LicenseCacheFile and the
        /// LicenseCache format. It throws when the path is empty or the file does not exist.
        /// </summary>
        public Cyverex.PolicyManager.Common.License.LicenseCache GetModernLicenseCache()
        {
            var fileName = this._dbManager?.GetM365LicenseCacheFile();
            if (!string.IsNullOrWhiteSpace(fileName) && System.IO.File.Exists(fileName))
            {
                return Cyverex.PolicyManager.Common.License.LicenseCache.FromXml(System.IO.File.ReadAllText(fileName));
            }
            PolicyManagerWindowsService.GetLog().Trace("GetModernLicenseCache: Modern cache file missing or not found. '{0}'", fileName);
            throw new Exception("Modern cache file missing or not found. '" + fileName + "'");
        }

        /// <summary>
        /// Fills three caller-owned hashtables in place, keyed by userPrincipalName, id and
        /// onPremisesImmutableId. If any argument is null it logs and returns before adding
        /// anything. Items may be Resource objects or PSObjects wrapping one; anything else is
        /// skipped. A property that is null adds no key. A later user with the same key overwrites
        /// the earlier entry, because the indexer is used rather than Add.
        /// </summary>
        public void InitAdditionalMs365Cache(IEnumerable srcUsers, Hashtable byUpn, Hashtable byId, Hashtable byImmId)
        {
            PolicyManagerWindowsService.GetLog().Trace("InitAdditionalMs365Cache: begin...");

            if (srcUsers == null)
            {
                PolicyManagerWindowsService.GetLog().Trace("InitAdditionalMs365Cache: srcUsers == null");
                return;
            }

            if (byUpn == null)
            {
                PolicyManagerWindowsService.GetLog().Trace("InitAdditionalMs365Cache: byUpn == null");
                return;
            }

            if (byId == null)
            {
                PolicyManagerWindowsService.GetLog().Trace("InitAdditionalMs365Cache: byId == null");
                return;
            }

            if (byImmId == null)
            {
                PolicyManagerWindowsService.GetLog().Trace("InitAdditionalMs365Cache: byImmId == null");
                return;
            }

            foreach (var u in srcUsers)
            {
                Graph.PowerShell.Model.Resource obj = null;
                if (u is PSObject po)
                {
                    obj = po.BaseObject as Graph.PowerShell.Model.Resource;
                }
                else if (u is Graph.PowerShell.Model.Resource)
                {
                    obj = u as Graph.PowerShell.Model.Resource;
                }

                if (obj != null)
                {               
                    var p = obj.CGraphProperties.GetStringValue("userPrincipalName");
                    if (p != null)
                    {
                        byUpn[p] = obj;
                    }

                    p = obj.CGraphProperties.GetStringValue("id");
                    if (p != null)
                    {
                        byId[p] = obj;
                    }

                    p = obj.CGraphProperties.GetStringValue("onPremisesImmutableId");
                    if (p != null)
                    {
                        byImmId[p] = obj;
                    }
                }
            }

            // The counts are the tables' total sizes, so they include entries that were present
            // before this call.
            PolicyManagerWindowsService.GetLog().Trace("InitAdditionalMs365Cache: Cache size: Upn: '{0}' Id: '{1}' ImmId: '{2}'", byUpn.Count, byId.Count, byImmId.Count);
        }

        public void SendExoMailMessage()
        {
            PolicyManagerWindowsService.GetLog().Trace("SendExoMailMessage: begin...");

            PolicyManagerWindowsService.GetLog().Trace("SendExoMailMessage: ...end");
        }

        /// <summary>
        /// Passes through the rules manager client's answer. The client is obtained from the
        /// communication manager, requested with the argument false.
        /// </summary>
        public bool IsConfiguredDirectRoutingAssignmentRule()
        {
            PolicyManagerWindowsService.GetLog().Trace("[IsConfiguredDirectRoutingAssignmentRule][0]");
            var rulsMgr = CommunicationMgr.GetCommunicationManager(false).GetRulesManagerClient();

            var result = rulsMgr.IsConfiguredDirectRoutingAssignmentRule();

            PolicyManagerWindowsService.GetLog().Trace("[IsConfiguredDirectRoutingAssignmentRule][1000] isConfigured: {0}", result);
            return result;
        }
    }
}
