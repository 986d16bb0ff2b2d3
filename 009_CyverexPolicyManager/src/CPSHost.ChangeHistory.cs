/*
 * Host-side helpers for a PowerShell host take loosely typed script values, check them and pass
 * them on to a database manager, a shared global table or password and crypto helpers.
 * Object-identity tokens are built by joining seven fields with a "[>|<]" separator and protecting
 * the result; GetUnProtectedTokenDataS reverses this into a PSObject. A lock-guarded
 * GlobalHashTable holds named parameters and caches, and the name "GlobalSelfServiceHash" is
 * routed to delegates under RuleManager.AdCacheLock instead. AddChangeHistory turns a script's
 * property hashtables into a ChangesRecord and either saves it at once or queues it in
 * _changeRecordsBulk for CommitBulkCh. Most database calls do nothing, or return null, false or an
 * empty list, when _dbManager is null.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation.Host;
using System.Management.Automation;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Data.SQLite;
using System.Xml.XPath;
using System.Security;
using System.DirectoryServices;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.Domains;
using System.Management;
using System.Text;
using Cyverex.PolicyManager.Common;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Web.Administration;
using System.ServiceModel;
using Ionic.Zip;
using System.IO;
using System.Security.Principal;
using Newtonsoft.Json;
using System.Security.Permissions;
using System.DirectoryServices.Protocols;
using System.DirectoryServices.ActiveDirectory;
using System.Text.RegularExpressions;
using System.Web.Security;
using System.Diagnostics;
using PasswordPolicy = Cyverex.PolicyManager.Common.PasswordPolicy.PasswordPolicy;
using Cyverex.PolicyManager.Policies;
using DataProtector = Cyverex.PolicyManager.Common.Misc.DataProtector;

namespace Cyverex.PolicyManager
{
    partial class CPSHost : PSHost
    {
        /// <summary>
        /// Builds a token from seven fields in a fixed order: ObjectId, DN, view id, action id, GC
        /// view id, tag and GuardianId, each followed by "[&gt;|&lt;]" except the last. Null fields
        /// become empty strings so every field keeps its position, which GetUnProtectedTokenDataS
        /// depends on when it reads fields by index. For example, id "abc" with only DN "CN=x" set
        /// gives "abc[&gt;|&lt;]CN=x[&gt;|&lt;][&gt;|&lt;][&gt;|&lt;][&gt;|&lt;][&gt;|&lt;]" before
        /// DataProtector.ProtectData is applied. A null input returns an empty string instead of a
        /// token.
        /// </summary>
        public static string ReEncryptedCyverexIds(CyverexObjectJson cyverexJson)
        {
            if (cyverexJson == null)
            {
                return string.Empty;
            }

            // A null ObjectId makes StringBuilder start empty, so the token then begins with the
            // separator.
            StringBuilder sb = new StringBuilder(cyverexJson.ObjectId);
            sb.Append("[>|<]");
            sb.Append(cyverexJson.ObjectDN ?? String.Empty);
            sb.Append("[>|<]");
            sb.Append(cyverexJson.ObjectViewId ?? String.Empty);
            sb.Append("[>|<]");
            sb.Append(cyverexJson.ObjectActionId ?? String.Empty);
            sb.Append("[>|<]");
            sb.Append(cyverexJson.ObjectGCViewId ?? String.Empty);
            sb.Append("[>|<]");
            sb.Append(cyverexJson.ObjectTag ?? String.Empty);
            sb.Append("[>|<]");
            sb.Append(cyverexJson.GuardianId ?? String.Empty);
            return DataProtector.ProtectData(sb.ToString());
        }

        /// <summary>
        /// Instance entry point that only forwards to the static GetUnProtectedTokenDataS, so the
        /// same parsing can be used with or without a host instance.
        /// </summary>
        public PSObject GetUnProtectedTokenData(string protectedData)
        {
            return GetUnProtectedTokenDataS(protectedData);
        }
        /// <summary>
        /// Returns null for blank input, for input containing a semicolon, for a decoded value that
        /// is blank or has no "[&gt;|&lt;]" separator, and for any exception; only a decoded
        /// multi-field token yields a PSObject. The result always has six note properties,
        /// ObjectId, ObjectDN, ObjectViewId, ObjectActionId, ObjectGCViewId and ObjectTag, and a
        /// field that is absent stays an empty string.
        /// </summary>
        public static PSObject GetUnProtectedTokenDataS(string protectedData)
        {
            if (string.IsNullOrWhiteSpace(protectedData) || protectedData.IndexOf(";", StringComparison.Ordinal) != -1) 
            {
                return null;
            }

            try
            {
                string id = DataProtector.GetProtectedData(protectedData);
                if (String.IsNullOrWhiteSpace(id))
                {
                    PolicyManagerWindowsService.GetLog().Trace(String.Format("INVALID ID", protectedData));
                    return null;
                }

                // A decoded value without the separator falls through to the final return null, so
                // plain single ids are not accepted here.
                if(id.Contains("[>|<]"))
                {
                    PSObject objectInfo = new PSObject();
                    string objectId = id;
                    string objectDn = string.Empty;
                    string objectViewId = string.Empty;
                    string objectActionId = string.Empty;
                    string objectGCViewId = string.Empty;
                    string objectTag = string.Empty;

                    // The separator is swapped for a newline and then split, so "a[>|<]b" becomes
                    // ["a","b"]. Because the separator was present, there are at least two parts,
                    // which keeps indexes 0 and 1 valid.
                    string[] origIds = id.Replace("[>|<]", "\n").Split(new char[] { '\n' });
                    objectId = origIds[0];
                    objectDn = origIds[1];
                    // Short payloads carry only id and DN, so the remaining fields stay empty. The
                    // seventh field (GuardianId) written by ReEncryptedCyverexIds is never read
                    // back here.
                    if (origIds.Length >= 6)
                    {
                        objectViewId = origIds[2];
                        objectActionId = origIds[3];
                        objectGCViewId = origIds[4];
                        objectTag = origIds[5];
                    }

                    objectInfo.Properties.Add(new PSNoteProperty("ObjectId", objectId));
                    objectInfo.Properties.Add(new PSNoteProperty("ObjectDN", objectDn));
                    objectInfo.Properties.Add(new PSNoteProperty("ObjectViewId", objectViewId));
                    objectInfo.Properties.Add(new PSNoteProperty("ObjectActionId", objectActionId));
                    objectInfo.Properties.Add(new PSNoteProperty("ObjectGCViewId", objectGCViewId));
                    objectInfo.Properties.Add(new PSNoteProperty("ObjectTag", objectTag));

                    // The IsTraceEnabled check skips building the formatted string when tracing is
                    // off.
                    if (PolicyManagerWindowsService.GetLog().IsTraceEnabled)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(String.Format("ID:{0}>>DN:{1} ViewID:{2} ActionID:{3} GCViewID:{4} Tag:{5}", objectId, objectDn, objectViewId,
                            objectActionId, objectGCViewId, objectTag));
                    }
                    return objectInfo;
                }
            }
            catch (Exception exc)
            {
                // Failures in unprotecting or parsing are only traced, and the caller gets null as
                // if the token were invalid.
                PolicyManagerWindowsService.GetLog().Trace(exc, "GetUnProtectedTokenData>>");
            }

            return null;
        }

        /// <summary>
        /// Returns the shared table itself without taking its lock, so callers that change it must
        /// lock GlobalHashTable as the other methods here do.
        /// </summary>
        public static Hashtable GetGlobalHashTable()
        {
            return GlobalHashTable;
        }

        /// <summary>
        /// Empties every global parameter under the table lock; the self-service hash is held
        /// elsewhere and is not affected.
        /// </summary>
        private void ClearGlobalHashTable()
        {
            lock (GlobalHashTable)
            {
                GlobalHashTable.Clear();
            }
        }

        /// <summary>
        /// Stores or replaces a named value. The removal before Add is needed because Hashtable.Add
        /// throws on a key that already exists, so a second call with the same name replaces the
        /// first value. The name "GlobalSelfServiceHash" goes to SetSelfServiceHash instead, and a
        /// value that is not a Hashtable is passed on as null.
        /// </summary>
        public void SetGlobalParameter(string name, object obj)
        {
            if (name == "GlobalSelfServiceHash")
            {
                SetSelfServiceHash(obj as Hashtable);
            }
            else
            {
                lock (GlobalHashTable)
                {
                    if (GlobalHashTable.ContainsKey(name))
                    {
                        GlobalHashTable.Remove(name);
                    }

                    GlobalHashTable.Add(name, obj);
                }
            }
        }

        /// <summary>
        /// Does nothing when no database manager is set.
        /// </summary>
        public void ValidateBrokenDC()
        {
            _dbManager?.ValidateBrokenDC();
        }

        /// <summary>
        /// Drops the Active Directory cache entries: five fixed keys plus every key that starts
        /// with "upnSuffixesCache", so keys such as "upnSuffixesCache" followed by a domain name
        /// are included. Other global parameters are kept.
        /// </summary>
        public void ClearGlobalParametersCache()
        {
            PolicyManagerWindowsService.GetLog().Trace("ClearGlobalParametersCache>>");
            lock (GlobalHashTable)
            {
                //remove all entries related to Active Directory, SID entries also removed assuming that any object can be changed from policy manager script
                List<string> listOfKey2Del = new List<string>()
                {
                    "ListOfBrokenDCs",
                    "propertiesForCopyCache",
                    "domainToForestCache",
                    "guidsCache",
                    "sidsCache"
                };

                // Matching keys are collected first and removed in a second loop, because removing
                // from a Hashtable while enumerating its Keys throws InvalidOperationException.
                foreach (string key in GlobalHashTable.Keys)
                {
                    if (!string.IsNullOrWhiteSpace(key) && key.StartsWith("upnSuffixesCache"))
                    {
                        listOfKey2Del.Add(key);
                    }
                }

                foreach (string key2Del in listOfKey2Del)
                {
                    // The ContainsKey check lets a fixed key that was never set pass without a
                    // trace entry.
                    if (GlobalHashTable.ContainsKey(key2Del))
                    {
                        GlobalHashTable.Remove(key2Del);
                        PolicyManagerWindowsService.GetLog().Trace(key2Del);
                    }
                }
            }
            PolicyManagerWindowsService.GetLog().Trace("ClearGlobalParametersCache<<");
        }

        /// <summary>
        /// Reduces the stored broken-DC dictionary to the names still present in listOfBrokenDcs,
        /// removing every DC that is no longer reported broken. For example, stored {dc1, dc2} with
        /// list [dc2] removes dc1. The lookup uses List.Contains, which is case-sensitive, so "DC2"
        /// in the list does not keep "dc2". Nothing happens if the key is missing or holds another
        /// type.
        /// </summary>
        public void RemoveFixedADDomainControllersGlobalParameter(List<string> listOfBrokenDcs)
        {
            PolicyManagerWindowsService.GetLog().Trace("RemoveFixedADDomainControllersGlobalParameter>>");
            lock (GlobalHashTable)
            {
                if (GlobalHashTable.ContainsKey("ListOfBrokenDCs"))
                {
                    if (GlobalHashTable["ListOfBrokenDCs"] is Dictionary<string, DcUnavailableData> dictBrokenDCs)
                    {
                        // Keys are gathered first and removed afterwards, because removing from a
                        // Dictionary while enumerating it throws.
                        HashSet<string> keys2Remove = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var brokenDc in dictBrokenDCs)
                        {
                            if (!listOfBrokenDcs.Contains(brokenDc.Key))
                            {
                                keys2Remove.Add(brokenDc.Key);
                            }
                        }

                        if (keys2Remove.Count > 0 && dictBrokenDCs.Count > 0)
                        {
                            foreach (string key2Det in keys2Remove)
                            {
                                PolicyManagerWindowsService.GetLog().Trace("RemoveFixedADDomainControllersGlobalParameter>> Remove: " + key2Det);
                                dictBrokenDCs.Remove(key2Det);
                            }
                        }
                    }
                }

            }
            PolicyManagerWindowsService.GetLog().Trace("RemoveFixedADDomainControllersGlobalParameter<<");
        }

        /// <summary>
        /// Passes the hash to the SetSelfServiceHashCommand delegate under RuleManager.AdCacheLock;
        /// when no delegate is assigned the call does nothing.
        /// </summary>
        public void SetSelfServiceHash(Hashtable obj)
        {
            lock (RuleManager.AdCacheLock)
            {
                if (this.SetSelfServiceHashCommand != null) { this.SetSelfServiceHashCommand(obj); }
            }
        }
        /// <summary>
        /// Reads the hash through the GetSelfServiceHashCommand delegate under the same lock,
        /// returning null when no delegate is assigned.
        /// </summary>
        public Hashtable GetSelfServiceHash()
        {
            lock (RuleManager.AdCacheLock)
            {
                if (this.GetSelfServiceHashCommand != null) 
                { 
                    return this.GetSelfServiceHashCommand(); 
                }

                return null;
            }
        }
        /// <summary>
        /// Returns null for a name that is not stored, so a missing key and a stored null look the
        /// same to callers. "GlobalSelfServiceHash" is read from the self-service delegate instead
        /// of the table.
        /// </summary>
        public object GetGlobalParameter(string name)
        {
            if (name == "GlobalSelfServiceHash")
            {
                return GetSelfServiceHash();
            }
            else
            {
                lock (GlobalHashTable)
                {
                    if (GlobalHashTable.ContainsKey(name))
                    {
                        return GlobalHashTable[name];
                    }
                }

                return null;
            }
        }
        /// <summary>
        /// Empties the queued bulk change records without saving them.
        /// </summary>
        public void ClearBulkCh()
        {
            lock (_changeRecordsBulk)
            {
                _changeRecordsBulk.Clear();
            }
        }
        /// <summary>
        /// Writes every queued record in one AddChangeHistoryBulk call while holding the queue
        /// lock. It does not empty the queue, so a following ClearBulkCh is what keeps records from
        /// being written again on the next commit.
        /// </summary>
        public void CommitBulkCh()
        {
            lock (_changeRecordsBulk)
            {
                if (_changeRecordsBulk.Count > 0)
                {
                    _dbManager.AddChangeHistoryBulk(_changeRecordsBulk);
                }
            }
        }

        /// <summary>
        /// files must be an Array of strings, or the cast or the loop throws. Duplicate paths
        /// collapse into one entry through the HashSet, which compares them case-sensitively. With
        /// no database manager, an empty list is returned.
        /// </summary>
        public List<DbMergeInfo> MergeDatabases(Object files, bool preview)
        {
            List<DbMergeInfo> res = new List<DbMergeInfo>();

            if (_dbManager != null)
            {
                HashSet<string> filesSet = new HashSet<string>();
                foreach (string file in (Array)files)
                {
                    filesSet.Add(file);
                }
                return _dbManager.MergeDatabases(filesSet, preview);
            }

            return res;
        }

        /// <summary>
        /// Returns the distinct target-group ids of group rules whose TargetExtension exactly
        /// matches one of the comma-separated names, in the order they are first found. For
        /// example, "extA,,extB" is split into ["extA","extB"] because empty parts are removed.
        /// Spaces are not trimmed, so " extB" would not match "extB".
        /// </summary>
        public List<string> GetDynamicGroups(string extensionsNames)
        {
            string[] extRes = extensionsNames.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> retV = new List<string>();

            if (_dbManager != null)
            {
                // The cast assumes every item from GetGroupsObj is a PSGroupPolicyRule; any other
                // type throws InvalidCastException.
                var retG = _dbManager.GetGroupsObj().Where(z => extRes.Contains(((PSGroupPolicyRule)z).TargetExtension));
                if (retG.Count() > 0)
                {

                    foreach (PSGroupPolicyRule tG in retG)
                    {
                        if (tG.TargetGroup != null && !string.IsNullOrWhiteSpace(tG.TargetGroup.Id))
                        {
                            string guidId = tG.TargetGroup.Id.ToString();
                            // The Contains check keeps a group that several rules target from
                            // appearing twice.
                            if (!retV.Contains(guidId))
                            {
                                retV.Add(guidId);
                                PolicyManagerWindowsService.GetLog().Trace("DG>>:{0}", guidId);
                            }
                        }
                    }
                }
            }

            return retV;
        }

        /// <summary>
        /// Returns the cached attribute objects for the context DN, or null when there is no
        /// database manager, no entry, an empty attribute list, or an exception, which is only
        /// traced.
        /// </summary>
        public object[] GetADSchemaAttributeCache(string contextDn)
        {
            try
            {
                if (_dbManager !=  null)
                {
                    SchemaContextInfo contextInfo = _dbManager.GetADSchemaAttributeCache(contextDn);
                    if (contextInfo != null && contextInfo.Attrs != null && contextInfo.Attrs.Count > 0)
                    {
                        PolicyManagerWindowsService.GetLog().Trace($"GetADSchemaAttributeCache: {contextInfo.Attrs.Count}");
                        return contextInfo.Attrs.ToArray();
                    }
                }
            }
            catch (Exception exc)
            {
                PolicyManagerWindowsService.GetLog().Trace(exc, "SetADSchemaAttributeCache host>>");
            }

            return null;
        }

        /// <summary>
        /// Stores the attributes for contextDn with the current local time as LastUpdated. A null
        /// or empty array stores nothing at all.
        /// </summary>
        public void SetADSchemaAttributeCache(string contextDn, object[] attrObjects)
        {
            PolicyManagerWindowsService.GetLog().Trace("SetADSchemaAttributeCache  >>");

            SchemaContextInfo info = new SchemaContextInfo();
            info.LastUpdated = DateTime.Now;
            if (attrObjects != null && attrObjects.Count() > 0)
            {
                try
                {
                    // Each element is cast to AttrInfo. A non-AttrInfo element throws; the
                    // exception is traced, the elements before it are kept, and that partial list
                    // is still saved below.
                    foreach (AttrInfo ao in attrObjects)
                    {
                        info.Attrs.Add(ao);
                    }
                }
                catch (Exception exc)
                {
                    PolicyManagerWindowsService.GetLog().Trace(exc, "SetADSchemaAttributeCache host>>");
                }

                if (_dbManager != null)
                {
                    _dbManager.SetADSchemaAttributeCache(contextDn, info);
                }
            }
            PolicyManagerWindowsService.GetLog().Trace("SetADSchemaAttributeCache  <<");
        }

        /// <summary>
        /// Returns false without a database manager; otherwise the result comes from the database
        /// manager's reset.
        /// </summary>
        public bool ResetSACacheTable(int seriesId, Guid ruleId)
        {
            if (_dbManager != null)
            {
                return _dbManager.ResetSACacheTable(seriesId, ruleId);
            }

            return false;
        }

        /// <summary>
        /// Builds one change-history record from script values. The result is null when objId is
        /// null, when objName or executionContext is missing, when objProps is not an Array, or
        /// when the record is queued in bulk. It is -1 on any exception and otherwise the id from
        /// _dbManager.AddChangeHistory. Queued records are saved later by CommitBulkCh.
        /// </summary>
        public long? AddChangeHistory(Object objId, 
                                        Object objName, 
                                        Object objPath, 
                                        Object objProps, 
                                        Object intRuleID, 
                                        Object userComment, 
                                        Object srvExecContext, 
                                        Object operationType,
                                        Object objectClass,
                                        string dgName,
                                        bool isBulk,
                                        string workItemId,
                                        string approvalInfo)
        {
            long? recordId = null;
            if (objId != null)
            {
                ExecutionOperationContextInfo executionContext = srvExecContext as ExecutionOperationContextInfo;
                if (objName != null && objProps != null && objProps is Array && executionContext != null)
                {
                    try
                    {
                        string ruleId = intRuleID as String ?? string.Empty;
                        string reason = userComment as String ?? string.Empty;
                        string initiatedBy = executionContext.InitiatorName;
                        // With a group name, the initiator text gains a suffix. For example,
                        // initiator "Admin" with dgName "Sales" gives "Admin (Dynamic Group:
                        // Sales)", or "Admin (Restricted Group: Sales)" when the matching group
                        // rule has RestrictionRuleMode set.
                        if (!string.IsNullOrWhiteSpace(dgName))
                        {
                            bool restrictionRule = false;
                            if (_dbManager != null && !string.IsNullOrWhiteSpace(ruleId))
                            {
                                // Guid.Parse throws on a malformed rule id; the outer catch then
                                // makes the method return -1 and nothing is stored.
                                Guid guidId = Guid.Parse(ruleId);
                                PolicyRule pr = _dbManager.GetGroupsObj().Find(z => z.RuleId == guidId);
                                if (pr != null && ((PSGroupPolicyRule)pr).RestrictionRuleMode)
                                {
                                    restrictionRule = true;
                                }
                            }
                            initiatedBy = string.Format("{0} ({2}: {1})", initiatedBy, dgName, restrictionRule ? "Restricted Group" : "Dynamic Group");
                        }
                        // The initiator id defaults to the SID text and is replaced by the object
                        // GUID whenever that GUID is not empty, so the GUID takes priority.
                        string initiatorid = executionContext.InitiatorSid?.ToString() ?? string.Empty;
                        if (executionContext.InitiatorObjectId != Guid.Empty)
                        {
                            var objectId = executionContext.InitiatorObjectId;
                            initiatorid = objectId.ToString();
                        }

                        // ObjectId is lower-cased so that the same GUID written in different cases
                        // is stored the same way. OperationType starts as Update and can be
                        // overridden below.
                        ChangesRecord record = new ChangesRecord()
                        {
                            ModifiedAt = DateTime.Now,
                            InitiatorId = initiatorid, 
                            Initiator = initiatedBy,
                            InitiatIp = executionContext.InitiatorIpAddress,
                            CorrelationId = executionContext.CorrelationId,
                            ObjectId = objId.ToString().ToLower(),
                            ObjectName = objName.ToString(),
                            ObjectPath = objPath?.ToString() ?? string.Empty,
                            Reason = reason,
                            RuleId = ruleId,
                            ChangedProperties = new List<PropChanged>(),
                            OperationType = OperationTypeEnum.Update,
                            ObjectClass = objectClass as string,
                            WorkItemId = workItemId
                            
                        };

                        // The approval JSON fills the Approval block and replaces the WorkItemId
                        // given as a parameter with the one inside the JSON.
                        if (!string.IsNullOrWhiteSpace(approvalInfo))//json of obj {id,name,sid,comment,wid}
                        {
                            ApproverInfoParam approverInfo = JsonConvert.DeserializeObject<ApproverInfoParam>(approvalInfo);
                            record.Approval = new ApprovalInfo()
                            {
                                ApprovedBy = approverInfo.ApproverName,
                                ApprovalComment = approverInfo.Comment,
                                ApprovedId = approverInfo.Id,
                                ApprovedSid = approverInfo.Sid
                            };
                            record.WorkItemId = approverInfo.WorkItemId.ToString();
                        }

                        // A string operation type is parsed by enum name, which is case-sensitive,
                        // and an unknown name throws into the catch. Any other non-null value is
                        // cast directly to OperationTypeEnum.
                        if (operationType != null)
                        {
                            if (operationType is string str)
                            {
                                record.OperationType = (OperationTypeEnum)Enum.Parse(typeof(OperationTypeEnum), str);
                            }
                            else
                            {
                                record.OperationType = (OperationTypeEnum)operationType;
                            }
                        }

                        // Each property entry must be a Hashtable or a PSObject wrapping one;
                        // other items are skipped. Recognized keys are name, tag, prop, type,
                        // oldval and newval, and a missing key leaves its default: empty text,
                        // Replace, or an empty value list.
                        foreach (object propObju in (Array)objProps)
                        {
                            Hashtable ht = null;
                            if (propObju is PSObject psObject && psObject.BaseObject is Hashtable objHash)
                            {
                                ht = objHash;
                            }
                            else if (propObju is Hashtable hashTable)
                            {
                                ht = hashTable;
                            }
                            else
                            {
                                continue;
                            }

                            string name = string.Empty;
                            string prop = string.Empty;
                            List<string> oldValues = new List<string>();
                            List<string> newValues = new List<string>();
                            PropChangeTypeEnum opType = PropChangeTypeEnum.Replace;
                            string tag = string.Empty;

                            if (ht.ContainsKey("name"))
                            {
                                // A "name" key whose value is null makes ToString throw, which
                                // aborts the whole record through the outer catch.
                                name = ht["name"].ToString();
                            }

                            if (ht.ContainsKey("tag"))
                            {
                                tag = ht["tag"].ToString();
                            }

                            if (ht.ContainsKey("prop"))
                            {
                                prop = ht["prop"].ToString();
                            }

                            if (ht.ContainsKey("type"))
                            {
                                if (ht["type"] is String typeStr)
                                {
                                    // As with the operation type, a string is parsed by enum name
                                    // and any other value is cast directly.
                                    opType = (PropChangeTypeEnum)Enum.Parse(typeof(PropChangeTypeEnum), typeStr);
                                }
                                else
                                {
                                    opType = (PropChangeTypeEnum)ht["type"];
                                }
                            }

                            // An array value is flattened into one string per element, with null
                            // elements kept as empty strings. A single value becomes a one-item
                            // list, so {oldval=$null} gives [""] rather than an empty list.
                            if (ht.ContainsKey("oldval"))
                            {
                                if (ht["oldval"] is Array objects)
                                {
                                    foreach (object propObj in objects)
                                    {
                                        oldValues.Add(propObj?.ToString() ?? String.Empty);
                                    }
                                }
                                else
                                {
                                    oldValues.Add(ht["oldval"]?.ToString() ?? String.Empty);
                                }
                            }

                            if (ht.ContainsKey("newval"))
                            {
                                if (ht["newval"] is Array objects)
                                {
                                    foreach (object propObj in objects)
                                    {
                                        newValues.Add(propObj?.ToString() ?? String.Empty);
                                    }
                                }
                                else
                                {
                                    newValues.Add(ht["newval"]?.ToString() ?? String.Empty);
                                }
                            }

                            // An entry without a display name is dropped even if it holds values.
                            if (!String.IsNullOrWhiteSpace(name))
                            {
                                //Add prop to changes record uploaded
                                record.ChangedProperties.Add(new PropChanged()
                                {
                                    Property = prop,
                                    PropertyName = name,
                                    OpType = opType,
                                    Tag = tag,
                                    OldValues = oldValues,
                                    NewValues = newValues
                                });
                            }
                        }
                        // Queued records get no database id, so this path returns null.
                        if (isBulk)
                        {
                            lock (_changeRecordsBulk)
                            {
                                _changeRecordsBulk.Add(record);
                            }                            
                        }
                        else
                        {
                            // No null check on _dbManager here; if it is null, the
                            // NullReferenceException is caught and -1 is returned.
                            recordId = _dbManager.AddChangeHistory(record);
                        }
                    }
                    catch (Exception exc)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(exc, "AddChangeHistory host>>");
                        recordId = -1;
                    }
                }
            }

            return recordId;
        }

        /// <summary>
        /// The hash is computed by MD5Hasher; caseInsensitive is passed to its constructor.
        /// </summary>
        public string GetMd5Hash(string source, bool caseInsensitive)
        {
            return new MD5Hasher(caseInsensitive).GetHash(source);
        }

        /// <summary>
        /// VerfiyHash takes the hash first and the source second, the reverse of this method's
        /// parameters.
        /// </summary>
        public bool VerifyMd5Hash(string source, string hash, bool caseInsensitive)
        {
            return new MD5Hasher(caseInsensitive).VerfiyHash(hash, source);
        }

        /// <summary>
        /// A null password is replaced by an empty SecureString so the helper always receives an
        /// instance; DecodeBlob below does the same.
        /// </summary>
        public string EncodeBlob(string source, SecureString pwd)
        {
            return DiffieHellman.EcDiffieHellmanP(source, pwd ?? new SecureString());
        }

        public string DecodeBlob(string source, SecureString pwd)
        {
            return DiffieHellman.DcDiffieHellmanP(source, pwd ?? new SecureString());
        }

        /// <summary>
        /// Only reports whether the policy XML turns the policy on; nothing is validated.
        /// </summary>
        public bool IsPasswordPolicyEnabled(string policyxml)
        {
            PasswordGeneratorValidator generator = new PasswordGeneratorValidator(policyxml);
            return generator.IsPolicyEnabled();
        }

        /// <summary>
        /// Returns only the first validation message, or null when the password passes every rule
        /// of the policy.
        /// </summary>
        public string ValidatePassword(string pwd, string userid, string last, string first, string policyxml)
        {
            PasswordGeneratorValidator generator = new PasswordGeneratorValidator(policyxml)
            {
                FirstName = first, LastName = last, UserId = userid
            };

            List<string> res = generator.Validate(pwd);
            if (res.Count > 0)
            {
                return res.First();
            }

            return null;
        }

        /// <summary>
        /// An enabled policy decides the password on its own, and length and
        /// numberOfNonAlphanumericCharacters are then ignored. Without an enabled policy,
        /// Membership.GeneratePassword is used, with defaults of 10 characters and zero required
        /// non-alphanumerics for missing or negative values.
        /// </summary>
        public string GeneratePassword(int? length, int? numberOfNonAlphanumericCharacters, string userid, string last, string first, string policyxml)
        {
            PasswordGeneratorValidator generator = new PasswordGeneratorValidator(policyxml)
            {
                FirstName = first,
                LastName = last,
                UserId = userid
            };

            if (generator.IsPolicyEnabled())
            {
                return generator.Generate();
            }

            
            if (!length.HasValue || length < 0)
            {
                length = 10;
            }
            if (!numberOfNonAlphanumericCharacters.HasValue || numberOfNonAlphanumericCharacters < 0)
            {
                numberOfNonAlphanumericCharacters = 0;
            }
            // Double quotes, single quotes and dollar signs are replaced by "_", "@" and "#", so
            // the result never contains those three characters; for example "a$b'c" becomes
            // "a#b@c".
            return Membership.GeneratePassword(length.Value, numberOfNonAlphanumericCharacters.Value).Replace("\"", "_").Replace("'", "@").Replace("$", "#");
        }

        /// <summary>
        /// Returns the policy's minimum length when the policy is enabled and sets one of at least
        /// 1; otherwise it returns the given length as text, or "" when that is null. For example,
        /// length 8 with an enabled policy minimum of 12 gives "12". Policy XML that fails to parse
        /// is traced and the fallback is kept.
        /// </summary>
        public string GetMinPasswordLength(int? length, string policyxml)
        {
            string retVal = string.Empty;
            if (length != null)
            {
                retVal = length.Value.ToString();
            }
            if (!string.IsNullOrWhiteSpace(policyxml))
            {
                try
                {
                    PasswordPolicy pp = PasswordPolicy.FromXml(policyxml);
                    if (pp.Enabled && pp.LengthAlphaNumericSettings != null && pp.LengthAlphaNumericSettings.MinLength >= 1)
                    {
                        retVal = pp.LengthAlphaNumericSettings.MinLength.ToString();
                    }
                }
                catch (Exception exc)
                {
                    PolicyManagerWindowsService.GetLog().Trace(exc, "GetMinPasswordLength>>");
                }
            }
            return retVal;
        }

        /// <summary>
        /// Lets callers skip building trace text when tracing is off.
        /// </summary>
        public bool IsLogEnabled()
        {
            return PolicyManagerWindowsService.GetLog().IsTraceEnabled;
        }

        /// <summary>
        /// Prefers the GetADCacheCommand delegate. Otherwise it returns the shared
        /// RuleManager.AdObjectsCashe table itself; the lock covers only reading the reference, not
        /// later use of the table by the caller.
        /// </summary>
        public Hashtable GetADCache()
        {
            if (this.GetADCacheCommand != null) 
            { 
                return GetADCacheCommand(); 
            }
            else
            {
                lock (RuleManager.AdCacheLock)
                {
                    return RuleManager.AdObjectsCashe;
                }
            }            
        }

        /// <summary>
        /// Uses the UpdateADCacheCommand delegate when one is set. Otherwise it adds the entry only
        /// for a DN that is not yet cached, so existing entries are never replaced, and AdCacheUSN
        /// is raised only when an entry is actually added.
        /// </summary>
        public void UpdateADCache(String dn, Hashtable info)
        {
            if (null != this.UpdateADCacheCommand) 
            { 
                UpdateADCacheCommand(dn, info); 
                return;
            }
            lock (RuleManager.AdCacheLock)
            {
                if (!RuleManager.AdObjectsCashe.ContainsKey(dn))
                {
                    RuleManager.AdObjectsCashe.Add(dn, info);
                    RuleManager.AdCacheUSN++;
                }
            }
        }

        /// <summary>
        /// Reads a stored credential from the "EncryptPassword" action value of the self-service
        /// enrollment details rule. It returns null when the rule or the value is missing, when the
        /// value does not have the expected XML shape, or when reading or decrypting fails, which
        /// is logged as an error.
        /// </summary>
        public PSCredential PrepareSelfService()
        {
            PSCredential result = null;
            PolicyManagerWindowsService.GetLog().Trace("PrepareSelfService>>");
            PolicyRule selfServiceEnrollmentDetailsRule = this._dbManager.GetRulesObj().Find(r => r.RuleId == SharedGuids.SelfServicePasswordSelfServiceEnrollmentDetailsRuleId);
            if (selfServiceEnrollmentDetailsRule != null)
            {
                PSQueryPolicyRule psSelfServiceEnrollmentDetailsRule = (PSQueryPolicyRule)selfServiceEnrollmentDetailsRule;
                if (psSelfServiceEnrollmentDetailsRule != null && psSelfServiceEnrollmentDetailsRule.ActionVarVals != null && psSelfServiceEnrollmentDetailsRule.ActionVarVals.Count > 0)
                {
                    ExtSetVal actionVarVal = psSelfServiceEnrollmentDetailsRule.ActionVarVals.Find(z => z.Id == "EncryptPassword");
                    // The value must begin with the exact UTF-16 XML declaration followed by a
                    // Credentials element and end with "/>", so a self-closing element with
                    // attributes is the only accepted form.
                    if (actionVarVal != null && !string.IsNullOrWhiteSpace(actionVarVal.Val) && actionVarVal.Val.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && actionVarVal.Val.EndsWith("/>"))
                    {
                        try
                        {
                            using (XmlReader reader = XmlReader.Create(new System.IO.StringReader(actionVarVal.Val)))
                            {
                                // U holds the user name in plain text. P is passed through
                                // DataProtector.DecryptStringAes with the key from
                                // DbManager.GetEk, and the variable encryptedPassword holds that
                                // decrypted result.
                                reader.ReadToFollowing("Credentials");
                                reader.MoveToAttribute("U");
                                string userName = reader.ReadContentAsString();//Username
                                reader.MoveToAttribute("P");
                                string encryptedPassword = DataProtector.DecryptStringAes(reader.ReadContentAsString(), DbManager.GetEk());//Password
                                SecureString password = new SecureString();
                                // The decrypted characters are copied into a SecureString one by
                                // one because PSCredential takes its password in that form.
                                foreach (char c in encryptedPassword)
                                {
                                    password.AppendChar(c);
                                }
                                result = new PSCredential(userName, password);
                            }
                        }
                        catch (Exception exc)
                        {
                            PolicyManagerWindowsService.GetLog().Error(exc, "Failed to get PSCredential");
                        }
                    }
                }
            }
            PolicyManagerWindowsService.GetLog().Trace("PrepareSelfService<<");
            return result;
        }

        /// <summary>
        /// Returns the latest record of the series as a hashtable with CollectedAt plus R1–R8 and
        /// I1–I8, 17 entries in all. A default KeyValuePair has a null Value, so a series with no
        /// record returns null, as does a missing database manager.
        /// </summary>
        public Hashtable GetLastSeriesRecord(int serId)
        {
            if (_dbManager != null)
            {
                KeyValuePair<DateTime, SeriesDataRecord> lastRec = _dbManager.GetLastSeriesRecord(serId);
                if (lastRec.Value != null)
                {
                    return new Hashtable()
                    {
                        {
                            "CollectedAt", lastRec.Key
                        },
                            {
                                "R1", lastRec.Value.DataR1
                            },
                            {
                                "I1", lastRec.Value.DataI1
                            },
                            {
                                "R2", lastRec.Value.DataR2
                            },
                            {
                                "I2", lastRec.Value.DataI2
                            },
                            {
                                "R3", lastRec.Value.DataR3
                            },
                            {
                                "I3", lastRec.Value.DataI3
                            },
                            {
                                "R4", lastRec.Value.DataR4
                            },
                            {
                                "I4", lastRec.Value.DataI4
                            },
                            {
                                "R5", lastRec.Value.DataR5
                            },
                            {
                                "I5", lastRec.Value.DataI5
                            },
                            {
                                "R6", lastRec.Value.DataR6
                            },
                            {
                                "I6", lastRec.Value.DataI6
                            },
                            {
                                "R7", lastRec.Value.DataR7
                            },
                            {
                                "I7", lastRec.Value.DataI7
                            },
                            {
                                "R8", lastRec.Value.DataR8
                            },
                            {
                                "I8", lastRec.Value.DataI8
                        }
                    };
                }
            }

            return null;
        }

        public  void UpdateSerriesRecord(int serId, Hashtable data, DateTime? date)
        {
            try
            {
                if (_dbManager != null && data != null)
                {
                    SeriesDataRecord rec = new SeriesDataRecord();
                    if (data.ContainsKey("R1"))
                    {
                        rec.DataR1 = Convert.ToDouble(data["R1"]);
                    }
                    if (data.ContainsKey("I1"))
                    {
                        rec.DataI1 = Convert.ToInt32(data["I1"]);
                    }
                    if (data.ContainsKey("R2"))
                    {
                        rec.DataR2 = Convert.ToDouble(data["R2"]);
                    }
                    if (data.ContainsKey("I2"))
                    {
                        rec.DataI2 = Convert.ToInt32(data["I2"]);
                    }
                    if (data.ContainsKey("R3"))
                    {
                        rec.DataR3 = Convert.ToDouble(data["R3"]);
                    }
                    if (data.ContainsKey("I3"))
                    {
                        rec.DataI3 = Convert.ToInt32(data["I3"]);
                    }
                    if (data.ContainsKey("R4"))
                    {
                        rec.DataR4 = Convert.ToDouble(data["R4"]);
                    }
                    if (data.ContainsKey("I4"))
                    {
                        rec.DataI4 = Convert.ToInt32(data["I4"]);
                    }
                    if (data.ContainsKey("R5"))
                    {
                        rec.DataR5 = Convert.ToDouble(data["R5"]);
                    }
                    if (data.ContainsKey("I5"))
                    {
                        rec.DataI5 = Convert.ToInt32(data["I5"]);
                    }
                    if (data.ContainsKey("R6"))
                    {
                        rec.DataR6 = Convert.ToDouble(data["R6"]);
                    }
                    if (data.ContainsKey("I6"))
                    {
                        rec.DataI6 = Convert.ToInt32(data["I6"]);
                    }
                    if (data.ContainsKey("R7"))
                    {
                        rec.DataR7 = Convert.ToDouble(data["R7"]);
                    }
                    if (data.ContainsKey("I7"))
                    {
                        rec.DataI7 = Convert.ToInt32(data["I7"]);
                    }
                    if (data.ContainsKey("R8"))
                    {
                        rec.DataR8 = Convert.ToDouble(data["R8"]);
                    }
                    if (data.ContainsKey("I8"))
                    {
                        rec.DataI8 = Convert.ToInt32(data["I8"]);
                    }

                    _dbManager.UpdateSerriesRecord(serId, rec, date ?? DateTime.Now);
                }

                return;
            }
            catch (Exception exc)
            {
                PolicyManagerWindowsService.GetLog().Trace(exc, "AddSeriesRecord>>");
            }           
        }
    }
}
