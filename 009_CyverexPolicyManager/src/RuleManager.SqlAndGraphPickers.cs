/*
 * Two picker methods on the rule manager fill editor drop-downs by running PowerShell helper
 * commands in a short-lived session: one lists SQL Server or Oracle databases, tables or the
 * columns of one table, and the other lists Microsoft Graph report entries. Each method builds a
 * PSGenericSession, loads one mandatory extension's scripts and variables, and, when an existing
 * rule is being edited, also applies that rule's variables and the matched command's variables.
 * Only then does it invoke a helper. Both hold the lock on AllComandLetsInfosRaw for the whole run
 * and keep their own result caches under separate locks. Exceptions are logged and swallowed, and
 * the session is disposed in every case.
 */
using Cyverex.License;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.Model;
using Cyverex.PolicyManager.DB;
using Cyverex.PolicyManager.DB.Model;
using Cyverex.PolicyManager.Exchange.Model;
using Cyverex.PolicyManager.Extra;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceModel;
using System.Web.Configuration;

namespace Cyverex.PolicyManager
{
    partial class RuleManager : IDisposable
    {
        /// <summary>
        /// Returns names for a SQL picker, with info.SourceType choosing the mode: the columns of
        /// one table (ellipsis mode), all table names (columns mode), or otherwise database names.
        /// On an error it returns whatever was collected, often an empty list.
        /// </summary>
        public List<string> GetSqlColumnsListEx(Guid ruleId, PropertyPickerInfo info, CommandPickerParameterContext context)
        {
            var result = new List<string>();
            // Only the PM.Ext.Utils extension is requested for this session, matching the single
            // extension whose scripts and variables are loaded below.
            var initInfo = new InitSessionInfo() { ListOfExtension = new List<string>() { "PM.Ext.Utils" }, SessionFlags = SessionFlagsEnum.CmptSuport };
            PSGenericSession session = new PSGenericSession()
            {
                DbManager = DbManager,
                RuleManagerInstance = this
            };
            // This lock is held across session preparation and every Invoke, so calls in this file
            // never run their sessions concurrently with each other.
            lock (AllComandLetsInfosRaw)
            {
                try
                {
                    session.PrepareSession (initInfo);
                    var powerShell = session.GetPowerShell();
                    var extensions = this.GetModules();
                    var manadatoryExtensions = extensions.Where(m => m.Id == "PM.Ext.Utils").ToList();
                    Dictionary<string, CPSHost.FixedFuncNames> fixedFuncNames;
                    CPSHost.InitScripts(powerShell, manadatoryExtensions, out fixedFuncNames);
                    CPSHost.InitVariables(powerShell, manadatoryExtensions, DbManager, null, null);
                    PoShCommand matchedCommandDef = null;
                    foreach (var e in extensions)
                    {
                        // The first extension with a command whose Id equals context.CommandId,
                        // ignoring case, wins. Later extensions are not searched.
                        matchedCommandDef = e.Commands.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, context.CommandId));
                        if (matchedCommandDef != null)
                        {
                            break;
                        }
                    }
                    if (matchedCommandDef == null)
                    {
                        // Nothing has been invoked yet. The finally block still disposes the
                        // session after this return.
                        PolicyManagerWindowsService.GetLog().Trace("[GetSqlColumnsListEx] No command definition found. {0}", context.CommandId);
                        return result;
                    }
                    // When a rule id is given, the SQL, database, credential and table fields of
                    // info are treated as runspace variable names. The two Init calls below must
                    // run before they can be read with GetVariable.
                    if (ruleId != Guid.Empty)
                    {
                        //editing - set rule vars
                        var rule = GetRulesList(true).Find(z => z.RuleId == ruleId) as IRuleWithVars ?? GetGroupsList().Find(z => z.RuleId == ruleId) as IRuleWithVars;
                        var cmdletInfos = AllComandLetsInfos;
                        if (rule != null)
                        {
                            CPSHost.InitFormVariables(powerShell, manadatoryExtensions, rule, cmdletInfos, CPSHost.VariableInitType.Output, false, true);
                            // AddCommand appends to the pending pipeline, so commands left over
                            // from variable setup must be cleared, or the next helper would be
                            // chained onto them.
                            powerShell.Commands.Clear();
                        }
                        CPSHost.InitCommandVariables(powerShell, manadatoryExtensions, matchedCommandDef, context.CommandVarVals, cmdletInfos);
                        powerShell.Commands.Clear();
                        if (info.SourceType == PropertyPickerInfoType.GetEnumerateColumns_SQL_Table || info.SourceType == PropertyPickerInfoType.GetEnumerateColumnEllipsis_SQL_Table)
                        {
                            //cache
                            powerShell.Commands.Clear();
                            var sessionState = powerShell.Runspace.SessionStateProxy;
                            // The cache key comes from the helper itself, using the same instance,
                            // database and credential values. The resulting dictionary entry is
                            // shared with the new-rule path below.
                            powerShell.Commands.AddCommand("Utils-GetSQLEnumerateTablesCacheKey")
                                .AddParameter("InstanceName", sessionState.GetVariable(info.SQLInstance))
                                .AddParameter("DatabaseName", sessionState.GetVariable(info.SQLDatabase))
                                .AddParameter("Credential", sessionState.GetVariable(info.SQLCredential));
                            Collection<PSObject> psObjects2 = powerShell.Invoke();
                            powerShell.Commands.Clear();
                            string cacheKey = string.Empty;
                            System.Collections.Hashtable tableColumns = null;
                            // A key is taken only when the helper emits exactly one object.
                            // Otherwise the key stays empty, so the cache is neither read nor
                            // written and the tables are enumerated on every call.
                            if (psObjects2 != null && psObjects2.Count == 1)
                            {
                                cacheKey = (string)psObjects2[0].BaseObject;
                                if (!string.IsNullOrWhiteSpace(cacheKey))
                                {
                                    lock (LockCacheSqlPicker)
                                    {
                                        if (LockCacheSqlPickerCache.ContainsKey(cacheKey))
                                        {
                                            tableColumns = LockCacheSqlPickerCache[cacheKey];
                                        }
                                    }
                                }
                            }
                            //cache
                            if (tableColumns == null)
                            {
                                powerShell.Commands.Clear();
                                if (info.IsOrcale)
                                {
                                    // The Oracle helper also needs the client library path from
                                    // Utils_OracleAPIPath and a port variable. The SQL Server
                                    // helper below takes neither.
                                    powerShell.Commands.AddCommand("Utils-GetOracleEnumerateTables")
                                        .AddParameter("DllPath", sessionState.GetVariable("Utils_OracleAPIPath"))
                                        .AddParameter("InstanceName", sessionState.GetVariable(info.SQLInstance))
                                        .AddParameter("DatabaseName", sessionState.GetVariable(info.SQLDatabase))
                                        .AddParameter("Credential", sessionState.GetVariable(info.SQLCredential))
                                        .AddParameter("TimeOut", 30)
                                        .AddParameter("InstancePort", sessionState.GetVariable(info.SQLPort));
                                }
                                else
                                {
                                    powerShell.Commands.AddCommand("Utils-GetSQLEnumerateTables")
                                        .AddParameter("InstanceName", sessionState.GetVariable(info.SQLInstance))
                                        .AddParameter("DatabaseName", sessionState.GetVariable(info.SQLDatabase))
                                        .AddParameter("Credential", sessionState.GetVariable(info.SQLCredential))
                                        .AddParameter("TimeOut", 30);
                                }
                                var psObjects = powerShell.Invoke();
                                powerShell.Commands.Clear();
                                if (psObjects != null)
                                {
                                    // Only the first output object is read, as a Hashtable whose
                                    // keys are table names and whose values are collections of
                                    // column names.
                                    var columns = (System.Collections.Hashtable)psObjects[0].BaseObject;
                                    if (columns != null)
                                    {
                                        // An empty table map, or one fetched without a key, is
                                        // still used for this call but is not cached, so the next
                                        // call queries again.
                                        if (columns.Count > 0 && !string.IsNullOrWhiteSpace(cacheKey))
                                        {
                                            lock (LockCacheSqlPicker)
                                            {
                                                LockCacheSqlPickerCache[cacheKey] = columns;
                                            }
                                        }
                                        tableColumns = columns;
                                    }
                                }
                                else
                                {
                                    // A null result ends the call with an empty list, and the
                                    // finally block still disposes the session.
                                    return new List<string>();
                                }
                            }
                            if (info.SourceType == PropertyPickerInfoType.GetEnumerateColumnEllipsis_SQL_Table)
                            {
                                // The table name is read from the runspace variable named by
                                // info.SQLTable, not taken as a literal.
                                var tableName = powerShell.Runspace.SessionStateProxy.GetVariable(info.SQLTable) as string;
                                if (tableName != null)
                                {
                                    // Only brackets and spaces at the two ends are removed. For
                                    // example, "[Orders] " becomes "Orders", while
                                    // "[dbo].[Orders]" becomes "dbo].[Orders".
                                    tableName = tableName.Trim(new char[] { '[', ']', ' ' });
                                }
                                var found = false;
                                // The loop does not stop at a match, so every key equal to the
                                // name ignoring case adds its columns. A null table name matches
                                // no key and leads to the not-found exception.
                                foreach (var k in tableColumns.Keys)
                                {
                                    if (string.Compare(tableName, (string)k, StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        foreach (var c in tableColumns[k] as System.Collections.IEnumerable)
                                        {
                                            if (!string.IsNullOrWhiteSpace(c as string))
                                            {
                                                result.Add((string)c);
                                            }
                                        }
                                        found = true;
                                    }
                                }
                                if (!found)
                                {
                                    // This exception is caught by the handler at the end of the
                                    // method and logged. Because no column was added when no table
                                    // matched, the caller gets an empty list.
                                    throw new Exception(string.Format("Table '{0}' not found", tableName));
                                }
                            }
                            else
                            {
                                // In columns mode the map's keys, which are the table names, form
                                // the result, and blank keys are skipped.
                                foreach (var k in tableColumns.Keys)
                                {
                                    if (!string.IsNullOrWhiteSpace(k as string))
                                    {
                                        result.Add((string)k);
                                    }
                                }
                            }

                        }
                        else
                        {
                            // For any other source type the databases of the instance are listed.
                            // No database variable is passed.
                            var sessionState = powerShell.Runspace.SessionStateProxy;
                            powerShell.Commands.AddCommand("Utils-GetSQLEnumerateDb")
                                .AddParameter("InstanceName", sessionState.GetVariable(info.SQLInstance))
                                .AddParameter("Credential", sessionState.GetVariable(info.SQLCredential))
                                .AddParameter("TimeOut", 30);
                            var psObjects = powerShell.Invoke();
                            powerShell.Commands.Clear();
                            if (psObjects != null)
                                foreach (var pso in psObjects)
                                {
                                    string dbName = pso.BaseObject as string;
                                    // Duplicates are dropped ignoring case. For example, "Sales"
                                    // followed by "SALES" yields only "Sales".
                                    if (!string.IsNullOrWhiteSpace(dbName) && !result.Contains(dbName, StringComparer.OrdinalIgnoreCase))
                                    {
                                        result.Add(dbName);
                                    }
                                }
                        }
                    }
                    else
                    {
                        var cmdletInfos = AllComandLetsInfos;
                        powerShell.Commands.Clear();
                        // On the new-rule path no rule or command variables exist. The scripts
                        // below read the fixed Utils_ variables set up by InitVariables instead.
                        if (info.SourceType == PropertyPickerInfoType.GetEnumerateColumns_SQL_Table || info.SourceType == PropertyPickerInfoType.GetEnumerateColumnEllipsis_SQL_Table)
                        {
                            //cache
                            powerShell.Commands.Clear();
                            // This is the new-rule path. The fixed Utils_SQL* or Utils_Oracle*
                            // variables are used, matching info.IsOrcale, as the editing path
                            // builds the key from the rule's own variables.
                            powerShell.Commands.AddScript(string.Format(@"Utils-GetSQLEnumerateTablesCacheKey -InstanceName $Utils_{0}Instance -DatabaseName $Utils_{0}Database -Credential $Utils_{0}Credentials", info.IsOrcale ? "Oracle" : "SQL"));
                            Collection<PSObject> psObjects2 = powerShell.Invoke();
                            powerShell.Commands.Clear();
                            string cacheKey = string.Empty;
                            System.Collections.Hashtable tableColumns = null;
                            // The same exactly-one-object rule applies to the cache key here as on
                            // the editing path.
                            if (psObjects2 != null && psObjects2.Count == 1)
                            {
                                cacheKey = (string)psObjects2[0].BaseObject;
                                if (!string.IsNullOrWhiteSpace(cacheKey))
                                {
                                    lock (LockCacheSqlPicker)
                                    {
                                        if (LockCacheSqlPickerCache.ContainsKey(cacheKey))
                                        {
                                            tableColumns = LockCacheSqlPickerCache[cacheKey];
                                        }
                                    }
                                }
                            }
                            //cache
                            if (tableColumns == null)
                            {
                                powerShell.Commands.Clear();
                                powerShell.Commands.AddScript(info.IsOrcale ? string.Format(@"Utils-GetOracleEnumerateTables -DllPath $Utils_OracleAPIPath -InstanceName $Utils_OracleInstance -DatabaseName $Utils_OracleDatabase -Credential $Utils_OracleCredentials -TimeOut 30 -InstancePort $Utils_OraclePort") : string.Format(@"Utils-GetSQLEnumerateTables -InstanceName $Utils_SQLInstance -DatabaseName $Utils_SQLDatabase -Credential $Utils_SQLCredentials -TimeOut 30"));
                                var psObjects = powerShell.Invoke();
                                if (psObjects != null)
                                {
                                    // As on the editing path, the first output object is read as
                                    // the table-to-columns map. A non-empty map with a key is
                                    // stored for later calls.
                                    var columns = (System.Collections.Hashtable)psObjects[0].BaseObject;
                                    if (columns != null)
                                    {
                                        if (columns.Count > 0 && !string.IsNullOrWhiteSpace(cacheKey))
                                        {
                                            lock (LockCacheSqlPicker)
                                            {
                                                LockCacheSqlPickerCache[cacheKey] = columns;
                                            }
                                        }
                                        tableColumns = columns;
                                    }
                                }
                                else
                                {
                                    return new List<string>();
                                }
                            }
                            if (info.SourceType == PropertyPickerInfoType.GetEnumerateColumnEllipsis_SQL_Table)
                            {
                                // Ellipsis mode needs a table variable that only a rule supplies,
                                // so a new rule always ends here. The handler below logs the
                                // exception and an empty list is returned.
                                throw new Exception(string.Format(@"Table unknown."));
                            }
                            else
                            {
                                foreach (var k in tableColumns.Keys)
                                {
                                    if (!string.IsNullOrWhiteSpace(k as string))
                                    {
                                        result.Add((string)k);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The database list on the new-rule path always uses the $Utils_SQL
                            // variables, whatever info.IsOrcale holds.
                            powerShell.Commands.AddScript(string.Format(@"Utils-GetSQLEnumerateDb -InstanceName $Utils_SQLInstance -Credential $Utils_SQLCredentials -TimeOut 30"));
                            var psObjects = powerShell.Invoke();
                            powerShell.Commands.Clear();
                            if (psObjects != null)
                                foreach (var pso in psObjects)
                                {
                                    string dbName = pso.BaseObject as string;
                                    if (!string.IsNullOrWhiteSpace(dbName) && !result.Contains(dbName, StringComparer.OrdinalIgnoreCase))
                                    {
                                        result.Add(dbName);
                                    }
                                }
                        }
                    }
                    // This line runs only when no earlier return or exception leaves the try
                    // block. Disposal happens in finally regardless.
                    session.ClearInitialVaraibles();
                }
                catch (Exception ex)
                {
                    // The exception is not rethrown. The caller receives the result list as it
                    // stood when the failure happened.
                    PolicyManagerWindowsService.GetLog().Trace(ex, "[GetSqlColumnsList]Main >>");
                }
                finally
                {
                    session.Dispose();
                    session = null;
                }
            }
            // The result is returned after the lock has been released and the session disposed.
            return result;
        }

        /// <summary>
        /// Returns the Graph report entries for the picker. Results are cached under a fixed key,
        /// and an error yields whatever was collected.
        /// </summary>
        public List<MsGraphReportItem> GetMSGraphReportList(Guid ruleId, PropertyPickerInfo info, CommandPickerParameterContext context)
        {
            // This fixed value is both the cache key and the argument to the report script. A
            // cached list is therefore returned before ruleId, info or context are examined.
            var swaggerUrl = "/beta";
            List<MsGraphReportItem> value = null;
            // The lock covers only the lookup, so two calls that both miss can each fetch the
            // list. The later store then replaces the earlier one.
            lock (MSGraphReportsPickerCacheLock)
            {
                MSGraphReportsPickerCache.TryGetValue(swaggerUrl, out value);
            }
            // Only a non-null list counts as a hit. An empty list is never cached, so it is
            // fetched again on the next call.
            if (value != null)
            {
                return value;
            }

            var result = new List<MsGraphReportItem>();
            // This session loads only the Office365Ext extension, under the Office365 session
            // flag.
            var initInfo = new InitSessionInfo() { ListOfExtension = new List<string>() { "Office365Ext" }, SessionFlags = SessionFlagsEnum.Office365 };
            PSGenericSession session = new PSGenericSession()
            {
                DbManager = DbManager,
                RuleManagerInstance = this
            };
            lock (AllComandLetsInfosRaw)
            {
                try
                {
                    session.PrepareSession(initInfo);
                    var powerShell = session.GetPowerShell();
                    var extensions = this.GetModules();
                    var manadatoryExtensions = extensions.Where(m => m.Id == "Office365Ext").ToList();
                    Dictionary<string, CPSHost.FixedFuncNames> fixedFuncNames;
                    CPSHost.InitScripts(powerShell, manadatoryExtensions, out fixedFuncNames);
                    CPSHost.InitVariables(powerShell, manadatoryExtensions, DbManager, null, null);
                    // Any other source type skips all work, and the empty result is returned at
                    // the end of the method.
                    if (info.SourceType == PropertyPickerInfoType.GetEnumerateMSGraphReports_Office365)
                    {
                        var cmdletInfos = AllComandLetsInfos;
                        if (ruleId != Guid.Empty)
                        {
                            //editing - set rule vars
                            PoShCommand matchedCommandDef = null;
                            // Unlike the SQL picker, context may be null here. In that case no
                            // command is matched and only the rule's variables are applied.
                            if (context != null)
                            {
                                foreach (var e in extensions)
                                {
                                    matchedCommandDef = e.Commands.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, context.CommandId));
                                    if (matchedCommandDef != null)
                                    {
                                        break;
                                    }
                                }
                            }
                            var rule = GetRulesList(true).Find(z => z.RuleId == ruleId) as IRuleWithVars ?? GetGroupsList().Find(z => z.RuleId == ruleId) as IRuleWithVars;
                            if (rule != null)
                            {
                                CPSHost.InitFormVariables(powerShell, manadatoryExtensions, rule, cmdletInfos, CPSHost.VariableInitType.Output, false, true);
                                powerShell.Commands.Clear();
                            }
                            if (matchedCommandDef != null)
                            {
                                CPSHost.InitCommandVariables(powerShell, manadatoryExtensions, matchedCommandDef, context.CommandVarVals, cmdletInfos);
                                powerShell.Commands.Clear();
                            }
                        }
                        powerShell.Commands.Clear();
                        // With the fixed value, the script text is GetMsGraphReportList "/beta".
                        powerShell.Commands.AddScript(string.Format(@"GetMsGraphReportList ""{0}""", swaggerUrl));
                        var psObjects = powerShell.Invoke();
                        // An empty run still reaches the code below, but an empty list is not
                        // cached for later calls.
                        if (psObjects == null)
                        {
                            return new List<MsGraphReportItem>();
                        }
                        foreach (var pso in psObjects)
                        {
                            // The null-conditional reads leave a field null when the member or its
                            // value is absent, so incomplete objects do not raise an exception
                            // here.
                            string path = pso.Members[@"Path"]?.Value?.ToString();
                            string displayName = pso.Members[@"DisplayName"]?.Value?.ToString();
                            var dateValue = pso.Members[@"Date"]?.Value;
                            // A flag is true only when the member holds a real boolean true. A
                            // string such as "True" gives false.
                            var date = dateValue != null && dateValue is bool ? (bool)dateValue : false;
                            var periodValue = pso.Members[@"Period"]?.Value;
                            var period = periodValue != null && periodValue is bool ? (bool)periodValue : false;
                            // Entries without a Path are dropped. An entry with Path "p1" and a
                            // blank DisplayName is shown as "p1".
                            if (!string.IsNullOrWhiteSpace(path))
                            {
                                var item = new MsGraphReportItem()
                                {
                                    Path = path,
                                    DisplayName = !string.IsNullOrWhiteSpace(displayName) ? displayName : path,
                                    Date = date,
                                    Period = period
                                };
                                result.Add(item);
                            }
                        }
                        lock (MSGraphReportsPickerCacheLock)
                        {
                            // Only a non-empty list is stored. A partial list lost to an exception
                            // in the loop above never reaches this point.
                            if (result.Count > 0)
                            {
                                MSGraphReportsPickerCache[swaggerUrl] = result;
                            }
                        }
                        // This return skips ClearInitialVaraibles, but the finally block still
                        // disposes the session.
                        return result;
                    }
                    session.ClearInitialVaraibles();
                }
                catch (Exception ex)
                {
                    // The exception is swallowed. The result list, possibly empty or partly filled
                    // and never cached, is returned below.
                    PolicyManagerWindowsService.GetLog().Trace(ex, "[GetMSGraphReportList]Main >>");
                }
                finally
                {
                    session.Dispose();
                    session = null;
                }
            }
            return result;
        }
    }
}
