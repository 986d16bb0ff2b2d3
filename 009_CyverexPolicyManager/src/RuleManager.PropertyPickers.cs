/*
 * Supplies data to property pickers and result views, using PowerShell sessions and the graph
 * schemas held by RuleManager. PowerShell results are tagged with protected composite ids and
 * serialized to JSON, and a report id is protected in the same seven-segment layout. Property
 * names for an object type come from the Microsoft Graph or guardian OData schema, then give way
 * to comma-separated lists kept in the picker dictionaries. SQL and Oracle database, table and
 * column names are read through Utils extension cmdlets in a fresh session, with table maps cached
 * by a cmdlet-supplied key under LockCacheSqlPicker. Session work runs under a lock on
 * AllComandLetsInfosRaw.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.License;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.Misc.Contracts;
using Cyverex.PolicyManager.Common.Misc.Contracts.Logging;
using Cyverex.PolicyManager.Common.Misc.MSActiveDirectory;
using Cyverex.PolicyManager.Common.Misc.Notification;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation;
using System.Security;
using System.Text;
using Cyverex.Graph.PowerShell.Model;
using Cyverex.Graph.PowerShell.Client;
using Cyverex.Graph.Client.OData.Schema;

namespace Cyverex.PolicyManager
{
    internal partial class RuleManager : IDisposable
    {
        #region [Powershell methods]

        #region [Convert to Json]

        /// <summary>
        /// Tags each object in inData with a protected cyverexObjId, and a protected cyverexObjSid
        /// when it has a SID, then serializes the whole collection with ConvertTo-Json in the
        /// caller's runspace and returns a JSON array string. Empty input returns "[]" without
        /// running PowerShell, and serializer output of anything but exactly one item also yields
        /// "[]". The caller's command list is cleared and its LastResultJS variable is overwritten.
        /// </summary>
        private static string ConvertOutputToJson(PowerShell ps, string idField, Collection<PSObject> inData, string viewId, string actionId, string gcviewId, string tag)
        {

            if (PolicyManagerWindowsService.GetLog().IsTraceEnabled)
            {
                PolicyManagerWindowsService.GetLog().Trace("ConvertOutputToJson>> idField:{0} viewId:{1} actionId:{2} gcviewId:{3} tag:{4}", idField, viewId, actionId, gcviewId, tag);
            }

            string result = "[]";
            if (inData.Count > 0)
            {
                // Without an idField no ids are added, but the objects are still serialized below.
                if (!string.IsNullOrWhiteSpace(idField))
                {
                    foreach (var o in inData)
                    {
                        // A missing id property gives an empty first segment.
                        string idData = o.Properties[idField] == null ? string.Empty : o.Properties[idField].Value.ToString();

                        // Handle GuardianId special treatment
                        string guardianId = null;
                        // The guardian id is only filled when the id field is OriginalId, compared
                        // without case; otherwise the last segment stays empty.
                        if (StringComparer.OrdinalIgnoreCase.Equals(idField, "OriginalId"))
                        {
                            // For graph Resource objects the Id from CGraphProperties wins,
                            // falling back to the PowerShell Id property when that is null.
                            if (o.BaseObject is Graph.PowerShell.Model.Resource)
                            {
                                guardianId = (o.BaseObject as Graph.PowerShell.Model.Resource).CGraphProperties?.GetStringValue("Id") ?? o.Properties["Id"]?.Value?.ToString();
                            }
                            else
                            {
                                guardianId = o.Properties["Id"]?.Value?.ToString();
                            }
                            if(PolicyManagerWindowsService.GetLog().IsTraceEnabled)
                            {
                                PolicyManagerWindowsService.GetLog().Trace("ConvertOutputToJson>> GuardianId:{0}", guardianId);
                            }
                        }

                        // The id is seven segments joined by "[>|<]": id, DistinguishedName,
                        // viewId, actionId, gcviewId, tag, guardian id, with null parts written as
                        // empty. For example id "u1", no DistinguishedName, viewId "v2", tag "t"
                        // and nothing else gives "u1[>|<][>|<]v2[>|<][>|<][>|<]t[>|<]".
                        StringBuilder sb = new StringBuilder(idData);
                        sb.Append("[>|<]");
                        sb.Append(o.Properties["DistinguishedName"] == null || o.Properties["DistinguishedName"].Value == null ? string.Empty : o.Properties["DistinguishedName"].Value.ToString());
                        
                        sb.Append("[>|<]");
                        sb.Append(viewId ?? string.Empty);
                        
                        sb.Append("[>|<]");
                        sb.Append(actionId ?? string.Empty);

                        sb.Append("[>|<]");
                        sb.Append(gcviewId ?? string.Empty);

                        sb.Append("[>|<]");
                        sb.Append(tag ?? string.Empty);

                        sb.Append("[>|<]");
                        sb.Append(guardianId ?? string.Empty);

                        idData = sb.ToString();

                        // The note properties are added before LastResultJS is set so that
                        // ConvertTo-Json serializes them with the object; only the protected form
                        // of the id string goes into the output.
                        o.Members.Add(new PSNoteProperty("cyverexObjId", DataProtector.ProtectData(idData)));
                        // The SID is protected on its own, without the segment layout.
                        if (o.Properties["SID"] != null && o.Properties["SID"].Value != null)
                        {
                            o.Members.Add(new PSNoteProperty("cyverexObjSid", DataProtector.ProtectData(o.Properties["SID"].Value.ToString())));
                        }

                        // Each owner entry gets its own protected id in the same layout, built
                        // from the owner's Id plus the parent object's DistinguishedName and
                        // context, with an empty guardian segment. The foreach cast throws
                        // InvalidCastException if an element is not a Hashtable, which ends the
                        // conversion.
                        if (o.Properties["Owners"] != null && o.Properties["Owners"].Value is System.Array)
                        {
                            foreach (Hashtable h in (System.Array)o.Properties["Owners"].Value)
                            {
                                // Owner entries without an Id key, or with a null Id, are left
                                // untagged.
                                if (h.ContainsKey("Id") && h["Id"] != null)
                                {
                                    idData = h["Id"].ToString();

                                    StringBuilder sb2 = new StringBuilder(idData);
                                    sb2.Append("[>|<]");
                                    sb2.Append(o.Properties["DistinguishedName"] == null || o.Properties["DistinguishedName"].Value == null ? string.Empty : o.Properties["DistinguishedName"].Value.ToString());

                                    sb2.Append("[>|<]");
                                    sb2.Append(viewId ?? string.Empty);

                                    sb2.Append("[>|<]");
                                    sb2.Append(actionId ?? string.Empty);

                                    sb2.Append("[>|<]");
                                    sb2.Append(gcviewId ?? string.Empty);

                                    sb2.Append("[>|<]");
                                    sb2.Append(tag ?? string.Empty);

                                    sb2.Append("[>|<]");
                                    sb2.Append(string.Empty);

                                    idData = sb2.ToString();

                                    // Hashtable.Add throws if the key is already there, so an
                                    // owner table that already has cyverexObjId stops the whole
                                    // conversion.
                                    h.Add("cyverexObjId", DataProtector.ProtectData(idData));
                                }
                            }
                        }
                    }
                }

                // The collection, with its added members, reaches the script through a session
                // variable rather than as script text.
                ps.Runspace.SessionStateProxy.SetVariable("LastResultJS", inData);
                ps.Commands.Clear();
                bool bigConversion = false;
                // Only the first object's property names decide the depth.
                if(inData != null && inData.Count > 0 && inData[0] != null && inData[0].Properties != null)
                {
                    // A property whose name starts with Owners or Members, in any case, means
                    // nested owner or member tables, so depth 6 is used instead of 4;
                    // ConvertTo-Json turns levels beyond the chosen depth into strings.
                    if(inData[0].Properties.Any(r=>r.Name.StartsWith("Owners", StringComparison.OrdinalIgnoreCase) || r.Name.StartsWith("Members", StringComparison.OrdinalIgnoreCase)))
                    {
                        bigConversion = true;
                    }
                }

                Collection<PSObject> jsResult = ps.AddScript(!bigConversion ? "$LastResultJS | ConvertTo-Json -Compress -Depth 4" : "$LastResultJS | ConvertTo-Json -Compress -Depth 6").Invoke();

                ps.Commands.Clear();
                // With -Compress the serializer returns a single string; a non-string base value
                // becomes an empty string rather than "[]".
                if (jsResult.Count == 1)
                {
                    result = (jsResult[0].BaseObject as string) ?? String.Empty;
                    //// fix powershell problema of only one input gives just the object not a collection
                    if (result.StartsWith("{"))
                    {
                        result = string.Format("[{0}]", result);
                    }
                }
                else
                {
                    result = "[]";
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("ConvertOutputToJson<<");
            return result;
        }

        /// <summary>
        /// Builds the same seven-segment id as ConvertOutputToJson with reportId first, viewId
        /// third and every other segment empty, and returns it protected by DataProtector rather
        /// than as JSON. For reportId "r" and viewId "v" the unprotected text is
        /// "r[&gt;|&lt;][&gt;|&lt;]v[&gt;|&lt;][&gt;|&lt;][&gt;|&lt;][&gt;|&lt;]".
        /// </summary>
        private static string ConvertIdForReportUrlOutputToJson(string reportId, string viewId)
        {
            string result = string.Empty;

            string validTill = null;

            StringBuilder sb = new StringBuilder(reportId);
            sb.Append("[>|<]");
            sb.Append(string.Empty);

            sb.Append("[>|<]");
            sb.Append(viewId ?? string.Empty);

            sb.Append("[>|<]");
            sb.Append(string.Empty);

            sb.Append("[>|<]");
            sb.Append(string.Empty);

            sb.Append("[>|<]");
            sb.Append(string.Empty);

            sb.Append("[>|<]");
            sb.Append(validTill ?? string.Empty);

            result = sb.ToString();

            PolicyManagerWindowsService.GetLog().Trace("ConvertIdForReportUrlOutputToJson<<");

            return DataProtector.ProtectData(result);

        }

        #endregion [Convert to Json]

        

        #region [GetObjectTypePropertiesList]

        /// <summary>
        /// Returns property names for objType. Types starting with microsoft.graph., cyverex. or
        /// microsoft.ad. are looked up in an OData schema first; the full objType string is then
        /// the key into the picker dictionaries, whose comma-separated lists replace the schema
        /// result when present. A type found nowhere gives an empty list.
        /// </summary>
        public List<string> GetObjectTypePropertiesList(string objType)
        {
            List<string> result = new List<string>();
            string items = string.Empty;
            if (objType.StartsWith("microsoft.graph.")  ||
                objType.StartsWith("cyverex.") || 
                objType.StartsWith("microsoft.ad."))
            {
                try
                {
                    // Check it is a known schema type, as it is a Ms Graph related type
                    var schema = (ODataSchema)null;
                    // objType may carry suffixes split on "[]": type, filter mode, a case flag and
                    // a guardian marker. For "microsoft.graph.user[]Filterable[]x[]guardian" the
                    // type is microsoft.graph.user, only filterable properties are kept, the raw
                    // Name is used because the third segment is non-blank, and the guardian schema
                    // is chosen.
                    string[] rawTypeInfo = objType.Split(new string[] { "[]" }, StringSplitOptions.None);
                    bool withoutMainCap = false;
                    string defaultType = string.Empty;
                    string typeToProcess = rawTypeInfo[0].Trim();
                    if (rawTypeInfo.Length >= 2)
                    {
                        defaultType = rawTypeInfo[1].Trim();
                    }
                    if (rawTypeInfo.Length >= 3)
                    {
                        withoutMainCap = rawTypeInfo[2].Trim().Length > 0;
                    }
                    // Only the exact, untrimmed text guardian selects the guardian schema.
                    bool isGuardiaminf = rawTypeInfo.Length >= 4 && rawTypeInfo[3] == "guardian";
                    IDictionary<string, ODataTypeDescriptor> knwonTypes;

                    // When the guardian schema is not loaded yet, a full session is prepared and
                    // ReloadGuardianSchema runs under the AllComandLetsInfosRaw lock. Failures are
                    // only trace-logged, and if the schema is still null afterwards the method
                    // returns an empty list.
                    if (isGuardiaminf && _guardianGraphSchema == null)
                    {
                        // Reload guardian schema if not done at first time being called
                        lock (AllComandLetsInfosRaw)
                        {
                            try
                            {
                                PSGenericSession ghAuthenticateSession = new PSGenericSession() { DbManager = DbManager, RuleManagerInstance = this };
                                // Every module id is passed, so the reload session imports all
                                // extensions and not only Utils.
                                List<string> requiredExtensions = GetModules().Select(x => x.Id).ToList();
                                var initInfo = new InitSessionInfo() { ListOfExtension = requiredExtensions, SessionFlags = SessionFlagsEnum.Init | SessionFlagsEnum.ClearVariables | SessionFlagsEnum.ImportModules | SessionFlagsEnum.RunInitVariablesCode | SessionFlagsEnum.RunInitLogicPart | SessionFlagsEnum.AvoidCommandAutomaticVariables };
                                var ghSession = ghAuthenticateSession.PrepareSession(initInfo);
                                PolicyManagerWindowsService.GetLog().Trace("PrepareSession:{0}", GetLogFor(ghSession));
                                if (ghSession.Result)
                                {
                                    PowerShell ps = ghAuthenticateSession.GetPowerShell();
                                    if (ps != null)
                                    {
                                        IDictionary<string, bool> disableOnExts = DbManager.GetExtDisabledStatus();
                                        ReloadGuardianSchema(DbManager, ps, disableOnExts);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                PolicyManagerWindowsService.GetLog().Trace(e, nameof(GetObjectTypePropertiesList));
                            }
                        }
                    }

                    schema = isGuardiaminf ? _guardianGraphSchema : _msGraphSchema;

                    // A missing schema returns at once, so the picker dictionaries are not
                    // consulted for these types.
                    if (schema == null)
                    {
                        return result;
                    }

                    knwonTypes = schema.GetTypesCache();
                    // A type absent from the schema's type cache leaves result empty and falls
                    // through to the dictionaries.
                    if (knwonTypes != null && knwonTypes.ContainsKey(typeToProcess))
                    {
                        var properties = schema.GetPropertiesByType(typeToProcess);
                        if (properties != null)
                        {
                            // The set drops names that differ only in case, keeping the first one
                            // seen.
                            HashSet<string> list = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                            foreach (var prop in properties)
                            {
                                var propName = withoutMainCap ? prop.Name : prop.CapitalizedName;
                                // Only the exact, case-sensitive values "Filterable" and
                                // "MsGraphSelectable" narrow the list. Any other second segment
                                // lists all properties (the schema's ODataPropertyFlags mark none hidden).
                                if (defaultType == "Filterable")
                                {
                                    if (prop.CapabilityFlags.HasFlag(Cyverex.Graph.Client.OData.Schema.Annotations.Capabilities.CapabilityFlags.Filterable))
                                    {
                                        list.Add(propName);
                                    }
                                }
                                else if (defaultType == "MsGraphSelectable")
                                {
                                    if (prop.CapabilityFlags.HasFlag(Cyverex.Graph.Client.OData.Schema.Annotations.Capabilities.CapabilityFlags.MsGraphSelectable))
                                    {
                                        list.Add(propName);
                                    }
                                }
                                else
                                {
                                    list.Add(propName);
                                }
                            }
                            result = list.ToList();
                        }
                    }
                }
                catch (Exception)
                {
                    return result;
                }
            }

            // The configured list is comma-separated and, when non-blank, replaces the schema
            // result.
            if (_dicParametersPickerInfo.ContainsKey(objType))
            {
                items = _dicParametersPickerInfo[objType];
            }

            // When defaults exist for the type, the configured items come first and each default
            // not already present, compared without case, is appended; this merged list is
            // returned without the schema names. For items "A,B" and defaults "b,C" the result is
            // A, B, C. Entries are not trimmed.
            if (_dicDefaultParametersPickerInfo.ContainsKey(objType))
            {
                List<string> resultFromCommaSeparated = items.Split(',').ToList<string>();

                foreach (string itemName in _dicDefaultParametersPickerInfo[objType].Split(','))
                {
                    if (!resultFromCommaSeparated.Contains(itemName, StringComparer.OrdinalIgnoreCase))
                    {
                        resultFromCommaSeparated.Add(itemName);
                    }
                }

                return resultFromCommaSeparated;
            }

            // Without defaults, a non-blank configured list replaces any schema result; otherwise
            // the schema result, possibly empty, is returned.
            if (!string.IsNullOrWhiteSpace(items))
            {
                result = items.Split(',').ToList<string>();
            }

            return result;
        }

        #endregion [GetObjectTypePropertiesList]

        #region [IsConfiguredDirectRoutingAssignmentRule]
        /// <summary>
        /// Reports whether the Teams direct-routing assignment rule, found by its shared GUID among
        /// the rules, has a non-blank FormCSVPhoneRangesDataSource value. A missing rule, a rule
        /// that is not a PSQueryPolicyRule, or a missing or blank value all give false.
        /// </summary>
        public bool IsConfiguredDirectRoutingAssignmentRule()
        {
            PolicyManagerWindowsService.GetLog().Trace("[IsConfiguredDirectRoutingAssignmentRule][0] RM ");
            bool result = false;
            Guid ruleId = SharedGuids.TeamsVoiceSettingsDirectRoutingAssignmentRuleId;
            string formCSVPhoneRangesDataSource = "FormCSVPhoneRangesDataSource";

            PSQueryPolicyRule rule = GetRulesList(true).Find(z => z.RuleId == ruleId) as PSQueryPolicyRule;

            if (rule is null)
            {
                return false;
            }

            // The variable id is matched with ordinal, case-sensitive equality.
            ExtSetVal extSetVal = rule.QueryVarVals.Find(s => s.Id == formCSVPhoneRangesDataSource);

            if (extSetVal != null && !string.IsNullOrWhiteSpace(extSetVal.Val))
            {
                result = true;
            }

            PolicyManagerWindowsService.GetLog().Trace("[IsConfiguredDirectRoutingAssignmentRule][1000] RM isConfigured: {0}", result);

            return result;
        }

        #endregion [IsConfiguredDirectRoutingAssignmentRule]

        #region [GetSqlColumnsList]
        /// <summary>
        /// Lists SQL database names, table names or column names for a picker, in a new session
        /// that has only the PM.Ext.Utils extension and runs under the AllComandLetsInfosRaw lock.
        /// With a rule id, the rule's form variables are loaded and the picker's fields name the
        /// session variables that hold instance, database, credential and port; with Guid.Empty
        /// fixed $Utils_ variables are used instead. Every exception, including the table-not-found
        /// ones thrown here, is trace-logged and the names gathered so far are returned.
        /// </summary>
        public List<string> GetSqlColumnsList(Guid ruleId, PropertyPickerInfo info)
        {
            List<string> result = new List<string>();
            InitSessionInfo initInfo = new InitSessionInfo() { ListOfExtension = new List<string>() { "PM.Ext.Utils" }, SessionFlags = SessionFlagsEnum.Init };
            PSGenericSession session = new PSGenericSession() { DbManager = this.DbManager, RuleManagerInstance = this };

            lock (AllComandLetsInfosRaw)
            {
                try
                {
                    var s = session.PrepareSession(initInfo);
                    PowerShell cmdInfo = session.GetPowerShell();

                    Dictionary<string, CPSHost.FixedFuncNames> functionNames; // Only processed but not returned

                    List<PmExtension> pmModules = GetModules().Where(m => m.Id == "PM.Ext.Utils").ToList();
                    CPSHost.InitScripts(cmdInfo, pmModules, out functionNames);
                    CPSHost.InitVariables(cmdInfo, pmModules, DbManager, null, null);

                    if (ruleId != Guid.Empty)
                    {
                        // The rule is searched among rules first, then groups; if neither has it,
                        // no form variables are set here and the variable references in the
                        // scripts below use whatever the session already holds.
                        IRuleWithVars wr = GetRulesList(true).Find(z => z.RuleId == ruleId) as IRuleWithVars ?? GetGroupsList().Find(z => z.RuleId == ruleId) as IRuleWithVars;
                        var allComandLetsInfo = AllComandLetsInfos;
                        if (wr != null)
                        {
                            CPSHost.InitFormVariables(cmdInfo, pmModules, wr, allComandLetsInfo, CPSHost.VariableInitType.Output, false);
                            cmdInfo.Commands.Clear();
                        }
                        // Table and column pickers need the table map of one database; any other
                        // source type lists database names.
                        if (info.SourceType == PropertyPickerInfoType.SqlTable || info.SourceType == PropertyPickerInfoType.SQLData)
                        {
                            cmdInfo.Commands.Clear();
                            // The arguments are variable references built by ToPowerShellVariable,
                            // not literal names, so the cmdlet receives the values of those
                            // session variables.
                            cmdInfo.AddScript(string.Format("Utils-GetSQLEnumerateTablesCacheKey -InstanceName {0} -DatabaseName {1} -Credential {2}", ToPowerShellVariable(info.SQLInstance), ToPowerShellVariable(info.SQLDatabase), ToPowerShellVariable(info.SQLCredential)));
                            Collection<PSObject> cacheKeyRes = cmdInfo.Invoke();
                            cmdInfo.Commands.Clear();
                            string cacheKey = string.Empty;
                            Hashtable databaseInfo = null ;
                            // The cache key is only used when the cmdlet returns exactly one
                            // object; the string cast throws, and is caught below, if that object
                            // is not a string.
                            if (cacheKeyRes != null && cacheKeyRes.Count == 1)
                            {
                                // Methods was found and called 
                                cacheKey = (string)cacheKeyRes[0].BaseObject;

                                if (!string.IsNullOrWhiteSpace(cacheKey))
                                {
                                    // The cache outlives this session, so a later picker with the
                                    // same key skips the database round trip; LockCacheSqlPicker
                                    // guards every read and write of it.
                                    lock (LockCacheSqlPicker)
                                    {
                                        if (LockCacheSqlPickerCache.ContainsKey(cacheKey))
                                        {
                                            databaseInfo = LockCacheSqlPickerCache[cacheKey];
                                        }
                                    }
                                }
                               
                            }
                            // On a cache miss the tables are enumerated with -TimeOut 30; the
                            // Oracle call also needs the port and the library path in
                            // $Utils_OracleAPIPath.
                            if (databaseInfo == null)
                            {
                                cmdInfo.Commands.Clear();
                                cmdInfo.AddScript(info.IsOrcale ? string.Format("Utils-GetOracleEnumerateTables -DllPath $Utils_OracleAPIPath -InstanceName {0} -DatabaseName {1} -Credential {2} -TimeOut 30 -InstancePort {3}", ToPowerShellVariable(info.SQLInstance), ToPowerShellVariable(info.SQLDatabase), ToPowerShellVariable(info.SQLCredential), ToPowerShellVariable(info.SQLPort)) : string.Format("Utils-GetSQLEnumerateTables -InstanceName {0} -DatabaseName {1} -Credential {2} -TimeOut 30", ToPowerShellVariable(info.SQLInstance), ToPowerShellVariable(info.SQLDatabase), ToPowerShellVariable(info.SQLCredential)));
                                Collection<PSObject> databaseInfoCol = cmdInfo.Invoke();
                                cmdInfo.Commands.Clear();

                                if (databaseInfoCol != null && databaseInfoCol.Count > 0)
                                {
                                    // The first output must be a Hashtable mapping table names to
                                    // enumerable column names; only non-empty maps with a
                                    // non-blank key are cached.
                                    Hashtable aux = (Hashtable)     databaseInfoCol[0].BaseObject;

                                    if(aux != null && aux.Count > 0 && !string.IsNullOrWhiteSpace(cacheKey))
                                    {
                                        lock (LockCacheSqlPicker)
                                        {
                                            LockCacheSqlPickerCache[cacheKey] = aux;
                                        }
                                    }
                                    databaseInfo = aux;
                                }
                                else
                                {
                                    // No output means an empty list; the finally block still
                                    // disposes the session.
                                    return new List<string>();
                                }
                            }

                            if (info.SourceType == PropertyPickerInfoType.SQLData)
                            {
                                // info.SQLTable names a session variable whose string value is the
                                // table name; brackets and spaces are trimmed from both ends, so
                                // "[dbo.Orders] " becomes dbo.Orders.
                                string tableName = cmdInfo.Runspace.SessionStateProxy.GetVariable(info.SQLTable) as string;
                                if (tableName != null)
                                {
                                    tableName = tableName.Trim(new char[] { '[', ']', ' ' });
                                }

                                bool tableReferenceIsValid = false;
                                // Table keys are compared without case; a match adds its non-blank
                                // column names, and no match throws, so the caller gets an empty
                                // list.
                                foreach (var tableNameKey in databaseInfo.Keys)
                                {
                                    if (string.Compare(tableName, (string)tableNameKey, StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        foreach (var colName in (IEnumerable)databaseInfo[tableNameKey])
                                        {
                                            if (!string.IsNullOrWhiteSpace(colName as string))
                                            {
                                                result.Add((string)colName);
                                            }
                                        }

                                        tableReferenceIsValid = true;
                                    }
                                }

                                if (!tableReferenceIsValid)
                                {
                                    throw new Exception(string.Format("Table '{0}' not found", tableName));
                                }
                            }
                            else
                            {
                                // For a table picker every non-blank table name in the map is
                                // returned, in the Hashtable's enumeration order.
                                foreach (var tableNameKey in databaseInfo.Keys)
                                {
                                    if (!string.IsNullOrWhiteSpace(tableNameKey as string))
                                    {
                                        result.Add((string)tableNameKey);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Database names are de-duplicated without regard to case, and blank
                            // entries are dropped.
                            cmdInfo.AddScript(string.Format("Utils-GetSQLEnumerateDb -InstanceName {0} -Credential {1} -TimeOut 30", ToPowerShellVariable(info.SQLInstance), ToPowerShellVariable(info.SQLCredential)));
                            Collection<PSObject> dbNames = cmdInfo.Invoke();
                            cmdInfo.Commands.Clear();

                            if (dbNames != null)
                            {
                                foreach (var dbName in dbNames)
                                {
                                    string name = dbName.BaseObject as string;
                                    if (!string.IsNullOrWhiteSpace(name)  && !result.Contains(name, StringComparer.OrdinalIgnoreCase))
                                    {
                                        result.Add(name);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without a rule the same flow runs on fixed $Utils_ session variables
                        // instead of rule-named ones.
                        var allComandLetsInfo = AllComandLetsInfos;
                        cmdInfo.Commands.Clear();
                        if (info.SourceType == PropertyPickerInfoType.SqlTable || info.SourceType == PropertyPickerInfoType.SQLData)
                        {
                            cmdInfo.Commands.Clear();
                            cmdInfo.AddScript(string.Format("Utils-GetSQLEnumerateTablesCacheKey -InstanceName $Utils_SQLInstance -DatabaseName $Utils_SQLDatabase -Credential $Utils_SQLCredentials"));
                            Collection<PSObject> cacheKeyRes = cmdInfo.Invoke();
                            cmdInfo.Commands.Clear();
                            string cacheKey = string.Empty;
                            Hashtable databaseInfo = null;
                            if (cacheKeyRes != null && cacheKeyRes.Count == 1)
                            {
                                // Methods was found and called 
                                cacheKey = (string)cacheKeyRes[0].BaseObject;

                                if (!string.IsNullOrWhiteSpace(cacheKey))
                                {
                                    lock (LockCacheSqlPicker)
                                    {
                                        if (LockCacheSqlPickerCache.ContainsKey(cacheKey))
                                        {
                                            databaseInfo = LockCacheSqlPickerCache[cacheKey];
                                        }
                                    }
                                }

                            }
                            if (databaseInfo == null)
                            {
                                cmdInfo.Commands.Clear();

                                cmdInfo.AddScript(info.IsOrcale ? string.Format("Utils-GetOracleEnumerateTables -DllPath $Utils_OracleAPIPath -InstanceName $Utils_OracleInstance -DatabaseName $Utils_OracleDatabase -Credential $Utils_OracleCredentials -TimeOut 30 -InstancePort $Utils_OraclePort") : string.Format("Utils-GetSQLEnumerateTables -InstanceName $Utils_SQLInstance -DatabaseName $Utils_SQLDatabase -Credential $Utils_SQLCredentials -TimeOut 30"));
                                Collection<PSObject> databaseInfoCol = cmdInfo.Invoke();

                                if (databaseInfoCol != null && databaseInfoCol.Count > 0)
                                {
                                    Hashtable aux = (Hashtable)databaseInfoCol[0].BaseObject;

                                    if (aux != null && aux.Count > 0 && !string.IsNullOrWhiteSpace(cacheKey))
                                    {
                                        lock (LockCacheSqlPicker)
                                        {
                                            LockCacheSqlPickerCache[cacheKey] = aux;
                                        }
                                    }
                                    databaseInfo = aux;
                                }
                                else
                                {
                                    return new List<string>();
                                }
                            }

                            // Columns need a table variable from a rule, so SQLData without a rule
                            // id throws after the table map has been fetched and cached, and the
                            // call returns an empty list.
                            if (info.SourceType == PropertyPickerInfoType.SQLData)
                            {
                                throw new Exception(string.Format("Table unknown."));
                            }
                            
                            foreach (var tableNameKey in databaseInfo.Keys)
                            {
                                if (!string.IsNullOrWhiteSpace(tableNameKey as string))
                                {
                                    result.Add((string)tableNameKey);
                                }
                            }
                        }
                        else
                        {
                            cmdInfo.AddScript(string.Format("Utils-GetSQLEnumerateDb -InstanceName $Utils_SQLInstance -Credential $Utils_SQLCredentials -TimeOut 30"));
                            Collection<PSObject> dbNames = cmdInfo.Invoke();
                            cmdInfo.Commands.Clear();

                            if (dbNames != null)
                            {
                                foreach (var dbName in dbNames)
                                {
                                    string name = dbName.BaseObject as string;
                                    if (!string.IsNullOrWhiteSpace(name)  && !result.Contains(name, StringComparer.OrdinalIgnoreCase))
                                    {
                                        result.Add(name);
                                    }
                                }
                            }
                        }
                    }
                    // This is reached only when no early return or exception occurs, while the
                    // disposal in finally runs in every case.
                    session.ClearInitialVaraibles();
                }
                catch (Exception e)
                {
                    PolicyManagerWindowsService.GetLog().Trace(e, "[GetSqlColumnsList]Main >>");
                }
                finally
                {
                    session.Dispose();
                    session = null;
                }
            }

            return result;
        }

        /// <summary>
        /// Turns a value into a PowerShell variable reference in the braced ${...} form, escaping
        /// backticks and braces with a backtick so the name stays intact inside script text.
        /// Backticks are escaped first so the ones added for braces are not doubled: a}b becomes
        /// ${a`}b}. A null or empty name gives a bare $.
        /// </summary>
        private static string ToPowerShellVariable(object name)
        {
            string variableName = Convert.ToString(name);
            if (string.IsNullOrEmpty(variableName))
            {
                return "$";
            }

            return "${" + variableName.Replace("`", "``").Replace("{", "`{").Replace("}", "`}") + "}";
        }

        #endregion [GetSqlColumnsList]

        #endregion [Powershell methods]

    }
}
