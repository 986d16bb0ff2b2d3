/*
 * Prepares and refreshes the shared working data that rules depend on, and answers one-off
 * questions about the service account and the Office 365 connection. PrepareWorkingData opens a
 * PowerShell session with all modules, fills the shared command list, then loads either the full
 * parameter-picker data or only the Guardian schema, and finally reads tenant id, domains, app id
 * and authority URL. Every method that opens a session takes the monitor of the command list first
 * and releases it in a finally block, so only one session runs at a time. AllComandLetsInfos
 * builds the list lazily when it is empty. The admin-consent result is cached under SyncObj until
 * ClearAdminConsentInfo empties it.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Cyverex.PolicyManager.Common;
using Cyverex.Graph.Client.OData.Schema;
using Cyverex.Graph.PowerShell.Schema;
using Cyverex.Graph.Client.OData;
using Cyverex.Api.Core.Contracts.DirectoryServices;
using Cyverex.Api.Core.Contracts.ProviderRequest;
using Cyverex.Graph.Common.Session;
using Cyverex.Graph.Common.Session.Model;

namespace Cyverex.PolicyManager
{
    internal partial class RuleManager : IDisposable
    {
        /// <summary>
        /// Returns a warning text about the account the service runs under, or an empty string when
        /// there is nothing to report. Any exception, including one from a malformed directory
        /// path, is logged and also ends in an empty string.
        /// </summary>
        public string CheckWarrnings()
        {
            try
            {
                UserPrincipal principal = null;
                // Reading the current principal can throw when the process has no domain identity;
                // that case is handled the same way as a null principal.
                try
                {
                    principal = UserPrincipal.Current;
                }
                catch (Exception)
                {
                    principal = null;
                }
                // A null principal here is only logged; the method then falls through to the final
                // return with an empty string.
                if (principal == null)
                {
                    PolicyManagerWindowsService.GetLog().Trace("Service is run Under LocalSystem...");
                }
                else
                {
                    var entry = principal.GetUnderlyingObject() as DirectoryEntry;
                    if (entry == null)
                    {
                        return string.Empty;
                    }
                    PolicyManagerWindowsService.GetLog().Trace("Path: {0}", entry.Path);
                    var pathPrefixIndex = entry.Path.IndexOf("//", StringComparison.Ordinal);
                    var pathDcPrefix = entry.Path.IndexOf("DC=", StringComparison.Ordinal);
                    var path = entry.Path.Remove(pathPrefixIndex + 2, pathDcPrefix - pathPrefixIndex - 2);
                    PolicyManagerWindowsService.GetLog().Trace("Path fixed:{0}", path);
                    var policyValidDays = 0L;

                    // Accounts whose password never expires get no warning at all.
                    if (principal.PasswordNeverExpires)
                    {
                        PolicyManagerWindowsService.GetLog().Trace("PasswordNeverExpires:{0}", principal.PasswordNeverExpires);
                    }
                    else
                    {
                        // RefreshCache loads the two attributes before they are read. The computed
                        // expiry attribute is not part of the default property set, so it would
                        // otherwise be missing.
                        entry.RefreshCache(new string[] { "msDS-UserPasswordExpiryTimeComputed", "pwdLastSet" });
                        var pwdLast = ConvertADSLargeIntegerToInt64(entry.Properties["pwdLastSet"].Value);
                        var pwdExpired = ConvertADSLargeIntegerToInt64(entry.Properties["msDS-UserPasswordExpiryTimeComputed"].Value);
                        // 0 and long.MaxValue are treated as having no usable expiry time, so no
                        // warning is produced. Only a real file-time value goes on to the date
                        // checks.
                        if (pwdExpired != 0 && pwdExpired != long.MaxValue)
                        {
                            PolicyManagerWindowsService.GetLog().Trace("msDS-UserPasswordExpiryTimeComputed: {0}", pwdExpired);
                            var expireDate = DateTime.FromFileTime(pwdExpired);
                            PolicyManagerWindowsService.GetLog().Trace("Expired at: {0}", expireDate.ToString());
                            PolicyManagerWindowsService.GetLog().Trace("pwdLast V: {0}", pwdLast);
                            // policyValidDays is 0, so this date equals the last-set time; it is
                            // only written to the trace log.
                            var pwdExpireDate = DateTime.FromFileTime(pwdLast).AddDays(policyValidDays);
                            PolicyManagerWindowsService.GetLog().Trace("pwdExpired: {0}", pwdExpireDate.ToString());
                            if (expireDate > DateTime.UtcNow)
                            {
                                var daysLeft = expireDate - DateTime.UtcNow;
                                // The warning threshold is 15 days or less. Example: 3.6 days left
                                // gives TotalDays 3.6, which passes, and the text reports 3
                                // because Days keeps only the whole-day part. With more than 15
                                // days left, the method returns an empty string.
                                if (daysLeft.TotalDays <= 15)
                                {
                                    return string.Format("Password for Active Directory connection account '{0}' is going to expire in {1} day(s). Immediate action required: reset account password in Active Directory and update connection account credentials in Daltator Administrator Console.", principal.Name, daysLeft.Days);
                                }
                            }
                            else //expired
                            {
                                return string.Format("Active Directory Service Account '{0}' expired or credentials failed. Immediate action required: validate connection account settings in Active Directory.", principal.Name);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "CheckWarrnings>>");
            }
            return string.Empty;
        }

        /// <summary>
        /// Empties the shared command list and clears the loading error state. It takes the same
        /// monitor that PrepareWorkingData and the lazy getter hold; because monitors are
        /// reentrant, calling it while that lock is held does not block.
        /// </summary>
        public void ResetAllComandLetsInfos()
        {
            PolicyManagerWindowsService.GetLog().Trace("ResetAllComandLetsInfos>>");
            lock (_allCommandLetsInfos)
            {
                ErrorOnLoadingMessage = string.Empty;
                ErrorOnLoadingCommandsOccurs = false;
                _allCommandLetsInfos.Clear();
            }
            PolicyManagerWindowsService.GetLog().Trace("ResetAllComandLetsInfos<<");
        }

        /// <summary>
        /// onRestart selects the heavier path: a full picker-parameter fill, which may come from
        /// the stored cache. Without it only the Guardian schema is reloaded. In both cases the
        /// command list is rebuilt from a fresh session.
        /// </summary>
        public void PrepareWorkingData(bool onRestart = false)
        {
            ResetAllComandLetsInfos();
            // The raw list is the lock object, the same one locked by the AllComandLetsInfos
            // getter. This serializes this method with every other method here that opens a
            // PowerShell session.
            Monitor.Enter(AllComandLetsInfosRaw);
            var session = new PSGenericSession { DbManager = DbManager, RuleManagerInstance = this };
            try
            {
                // Every module id returned by GetModules is passed to the session, so all
                // extensions are loaded along with update checks and imports.
                var pmExts = (from x in GetModules() select x.Id).ToList();

                var initSessionInfo = new InitSessionInfo
                {
                    ListOfExtension = pmExts,
                    SessionFlags = SessionFlagsEnum.LoadExtModules |
                                   SessionFlagsEnum.CheckUpdatesAndImportModule
                };

                var answer = session.PrepareSession(initSessionInfo);
                PolicyManagerWindowsService.GetLog().Trace("PrepareSession:{0}", GetLogFor(answer));
                // The error flag is reset after the session opens, so it reflects only this
                // preparation. Session errors are joined with a blank line between each.
                ErrorOnLoadingCommandsOccurs = false;
                if (session.ErrorsListOnOpenSession != null && session.ErrorsListOnOpenSession.Any())
                {
                    ErrorOnLoadingMessage = string.Join("\r\n\r\n", session.ErrorsListOnOpenSession.ToArray());
                    ErrorOnLoadingCommandsOccurs = true;
                }

                // The command list is filled from the functions the prepared runspace exposes; the
                // same PowerShell instance is reused for every script below.
                var ps = session.GetPowerShell();
                var funcInfos = CPSHost.GetAllFunctions(ps);
                foreach (var commandInfo in funcInfos)
                {
                    _allCommandLetsInfos.Add(commandInfo);
                }

                //Office 365: check if we can change LyncOnline settings
                LyncOnlineEnabled = false;
                // LyncOnline is turned on only when the stored setting is exactly "1". It then
                // stays on only if the loaded commands include Get-CsOnlineUser.
                var extSetList = DbManager.GetExtSettings("Office365Ext");
                if (extSetList != null && extSetList.Count > 0)
                {
                    var useLyncOnline = extSetList.Find(s => s.Id == "Office365_UseLyncOnline");
                    if (useLyncOnline != null && !string.IsNullOrWhiteSpace(useLyncOnline.Val) && useLyncOnline.Val == "1")
                    {
                        LyncOnlineEnabled = true;
                    }
                }
                LyncOnlineEnabled = LyncOnlineEnabled && (_allCommandLetsInfos.Where(x => x.Name == "Get-CsOnlineUser").ToList().Count > 0);

                PolicyManagerWindowsService.GetLog().Trace("LyncOnlineEnabled:{0}", LyncOnlineEnabled);


                // The returned per-extension flags are passed to the picker and schema loaders.
                // Their failures are logged and swallowed, so the tenant lookup below still runs.
                var enebledExt = DbManager.GetExtDisabledStatus();
                if (onRestart)
                {
                    try
                    {
                        FillPickerParalmetersList(DbManager, ps, enebledExt);
                    }
                    catch (Exception ex)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(ex, "PrepareSession");
                    }
                }
                else
                {
                    try
                    {
                        ReloadGuardianSchema(DbManager, ps, enebledExt);
                    }
                    catch (Exception ex)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(ex, "PrepareSession");
                    }
                }

                // The Office 365 values are reset before the block that fills them. When that
                // block is skipped or throws partway, no value from an earlier preparation
                // survives, and the authority URL falls back to the default.
                Office365TenantId = string.Empty;
                Office365AzureAppId = string.Empty;
                Office365AzureAuthUrl = "https://login.microsoftonline.com/";
                Office365TenantDomains = new List<string>();

                // The Office 365 lookups run only when GetExtDisabledStatus returns true for
                // Office365Ext. Each script is followed by Commands.Clear so the next AddScript
                // does not run after the previous one.
                if (DbManager.GetExtDisabledStatus("Office365Ext"))
                {
                    ps.Commands.Clear();
                    try
                    {
                        if (onRestart)
                        {
                            ps.Commands.Clear();
                            // The application check runs only on restart, and its first result is
                            // only logged.
                            var invokeResult = ps.AddScript("ValidateAzureApplication").Invoke();
                            if (invokeResult != null && invokeResult.Count > 0)
                            {
                                if (invokeResult[0]?.BaseObject != null)
                                {
                                    PolicyManagerWindowsService.GetLog().Trace("ValidateAzureApplication:{0}", invokeResult[0].BaseObject.ToString());
                                }
                            }
                            ps.Commands.Clear();
                        }

                        // The tenant domain is found from the user name in the stored credentials
                        // and then turned into a tenant id. The id is null when nothing, or a
                        // non-string value, comes back.
                        var pskTenantIdResult = ps.AddScript("(GetTenantIdByDomainName -tenantDomainName (DiscoverUserTenant \"$($Office365_Credentials.UserName)\"))").Invoke();
                        ps.Commands.Clear();
                        Office365TenantId = pskTenantIdResult?.Count > 0 ? pskTenantIdResult[0]?.BaseObject as string : null;
                        PolicyManagerWindowsService.GetLog().Trace("TenantId - {0}", Office365TenantId);

                        var pskDomainsResult = ps.AddScript("GetGraphDomainsList").Invoke();
                        ps.Commands.Clear();
                        if (pskDomainsResult != null && pskDomainsResult.Count() > 0)
                        {
                            // Only string results are kept as tenant domains; other objects are
                            // skipped.
                            foreach (var domain in pskDomainsResult)
                            {
                                var domainStr = domain.BaseObject as string;
                                if (domainStr != null)
                                {
                                    Office365TenantDomains.Add(domainStr);
                                    PolicyManagerWindowsService.GetLog().Trace("Tenant Domain -> {0}", domainStr);
                                }
                            }
                        }
                        var pskAppIdResult = ps.AddScript("(GetAzureAdAppId)").Invoke();
                        ps.Commands.Clear();
                        if (pskAppIdResult != null && pskAppIdResult.Count > 0)
                        {
                            Office365AzureAppId = pskAppIdResult[0]?.BaseObject as string;
                            PolicyManagerWindowsService.GetLog().Trace("Office365AzureAppId - {0}", Office365AzureAppId);
                        }

                        // An authority endpoint variable set by the loaded modules replaces the
                        // default URL, but only when it is non-blank.
                        var authorityEndPoint = ps.Runspace.SessionStateProxy.GetVariable("MsAdalAuthorityEndpointUrl") as string;
                        if (!string.IsNullOrWhiteSpace(authorityEndPoint))
                        {
                            Office365AzureAuthUrl = authorityEndPoint;
                        }

                        PolicyManagerWindowsService.GetLog().Trace("Office365AzureAuthUrl - {0}", Office365AzureAuthUrl);
                    }
                    catch (Exception ex)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(ex, "PrepareWorkingData>>");
                    }
                }


                // Initial variables are cleared while the session is still alive, before the
                // finally block disposes it.
                session.ClearInitialVaraibles();
            }
            finally
            {
                // The monitor is released in finally, so a failing preparation does not block the
                // other session-opening methods.
                session.Dispose();
                session = null;
                Monitor.Exit(AllComandLetsInfosRaw);
            }
            // The count is read from the list itself: through the getter, an empty list (a session
            // that loaded no command) would start another preparation, and that one another.
            var cnt = AllComandLetsInfosRaw.Count;
            PolicyManagerWindowsService.GetLog().Trace("AllCommandLetsInfos:Count - {0}", cnt);
        }

        /// <summary>
        /// Returns the list without locking or lazy loading. It is used as the lock object and
        /// wherever a load must not be triggered.
        /// </summary>
        public List<CommandInfo> AllComandLetsInfosRaw
        {
            get
            {
                return (_allCommandLetsInfos);
            }
        }

        /// <summary>
        /// Lazily builds the list. The preparation runs while this lock is held, and the nested
        /// Monitor.Enter on the same list is reentrant, so it does not deadlock. Callers still get
        /// back the shared list object itself.
        /// </summary>
        public List<CommandInfo> AllComandLetsInfos
        {
            get
            {
                lock (_allCommandLetsInfos)
                {
                    if (_allCommandLetsInfos.Count == 0)
                    {
                        this.PrepareWorkingData();
                    }
                    return (_allCommandLetsInfos);
                }
            }
        }

        #region Execution Queue
        /// <summary>
        /// Empties the queue of rules waiting to run, locking the list itself so it matches other
        /// code that locks ExecutionRuleList.
        /// </summary>
        public void ClearExecutionQueue()
        {
            PolicyManagerWindowsService.GetLog().Trace("ClearExecutionQueue");
            lock (ExecutionRuleList)
            {
                ExecutionRuleList.Clear();
            }
        }
        #endregion

        /// <summary>
        /// Fills the static picker dictionary with one comma-separated property list per object
        /// type. The Graph and Guardian schemas are reloaded before the stored picker cache is
        /// checked, so they refresh even when the cache is used. The indexer on enabledExt needs
        /// the Office365Ext, PM.Ext.AD, PM.Ext.ExchangeOnPrem and PM.Ext.LyncOnPerm keys; a missing
        /// key throws to the caller, which logs it.
        /// </summary>
        private static void FillPickerParalmetersList(DbManager dbManager, PowerShell ps, IDictionary<string, bool> enabledExt)
        {
            _dicParametersPickerInfo.Clear();

            if (enabledExt["Office365Ext"])
            {
                //get microsoft graph schema
                try
                {
                    // The schema is kept only when the call returns exactly one ODataSchema.
                    // Otherwise the previous _msGraphSchema remains.
                    var getSchemaResult = ps.AddScript("[Cyverex.Graph.PowerShell.Schema.CGraphSchemaLoader]::Instance.GetODataSchema('https://graph.microsoft.com/beta');").Invoke();
                    ps.Commands.Clear();
                    if (getSchemaResult != null && getSchemaResult.Count() == 1 && getSchemaResult[0].BaseObject is ODataSchema)
                    {
                        _msGraphSchema = (ODataSchema)getSchemaResult[0].BaseObject;
                        PolicyManagerWindowsService.GetLog().Trace(string.Format("FillPickerParalmetersList|Graph.Client.OData.Schema.ODataSchema>>{0}", _msGraphSchema.GetTypesCache().Count));
                    }
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "FillPickerParalmetersList>>");
                }
                ps.Commands.Clear();
            }
            ReloadGuardianSchema(dbManager, ps, enabledExt);

            //parameters Picker Cache
            var pickerCashe = dbManager.GetPickerCache();
            // A stored cache short-circuits all the PowerShell calls below, and nothing is saved
            // back in that case.
            if (pickerCashe != null)
            {
                foreach (var p in pickerCashe.DicParametersPickerInfo)
                {
                    _dicParametersPickerInfo.Add(p.Key, p.Value);
                }
                return;
            }

            //update parameters
            ps.AddScript("$defaultParams = PMEXTAD_GetSettingsAsParams").Invoke();
            ps.Commands.Clear();
            //extension ad parameters
            foreach (var kvp in _adUtilsCommands)
            {
                ps.Commands.Clear();
                // Each script gets its own try block, so one failing key, or a duplicate key that
                // makes Add throw, skips only that entry.
                try
                {
                    var prRes = ps.AddScript(kvp.Value).Invoke();
                    ps.Commands.Clear();
                    // Only a single result is accepted. A non-string result is stored as null,
                    // which later makes the merge step throw when it splits that value.
                    if (prRes != null && prRes.Count == 1)
                    {
                        _dicParametersPickerInfo.Add(kvp.Key, prRes[0].BaseObject as string);
                        PolicyManagerWindowsService.GetLog().Trace(string.Format("FillPickerParalmetersList|Utils>>{0}:{1}", kvp.Key, prRes[0].BaseObject as string ?? ""));
                    }
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "FillPickerParalmetersList>>");
                }
            }
            if (enabledExt["PM.Ext.AD"])
            {
                foreach (var kvp in _adParamCommands)
                {
                    ps.Commands.Clear();
                    try
                    {
                        var prRes = ps.AddScript(kvp.Value).Invoke();
                        ps.Commands.Clear();
                        if (prRes != null && prRes.Count == 1)
                        {
                            _dicParametersPickerInfo.Add(kvp.Key, prRes[0].BaseObject as string);
                            PolicyManagerWindowsService.GetLog().Trace(string.Format("FillPickerParalmetersList|PM.Ext.AD>>{0}:{1}", kvp.Key, prRes[0].BaseObject as string ?? ""));
                        }
                    }
                    catch (Exception ex)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(ex, "FillPickerParalmetersList>>");
                    }
                }

                //Get Active Directory Cache
                ps.Commands.Clear();
                try
                {
                    var prRes = ps.AddScript(Resource.CacheADScript).Invoke();
                    ps.Commands.Clear();
                    // The cache must come back as one Hashtable. It replaces the old cache under
                    // AdCacheLock, and the USN is reset to 0 together with it.
                    if (prRes != null && prRes.Count == 1 && prRes[0].BaseObject is Hashtable)
                    {
                        lock (AdCacheLock)
                        {
                            AdObjectsCashe = (Hashtable)prRes[0].BaseObject;
                            AdCacheUSN = 0;
                        }
                        PolicyManagerWindowsService.GetLog().Trace(string.Format("Cache|PM.Ext.AD>>:Objects in cache:{0}", AdObjectsCashe.Count));
                    }
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "Cache|PM.Ext.AD>>");
                }

                //combine User,Computer and Group
                try
                {
                    // The merged key is written only when all three lists exist, and an existing
                    // merged entry is overwritten. Example: user "a,b", computer "B,c" and group
                    // "c" give the case-insensitive set a, b, c, keeping the first casing seen,
                    // and the stored value is "a,b,c".
                    if (_dicParametersPickerInfo.ContainsKey("Microsoft.ActiveDirectory.Management.ADUser") &&
                        _dicParametersPickerInfo.ContainsKey("Microsoft.ActiveDirectory.Management.ADComputer") &&
                        _dicParametersPickerInfo.ContainsKey("Microsoft.ActiveDirectory.Management.ADGroup"))
                    {
                        var userPars = _dicParametersPickerInfo["Microsoft.ActiveDirectory.Management.ADUser"].Split(new char[] { ',' });//1
                        var compPars = _dicParametersPickerInfo["Microsoft.ActiveDirectory.Management.ADComputer"].Split(new char[] { ',' });//2
                        var groupPars = _dicParametersPickerInfo["Microsoft.ActiveDirectory.Management.ADGroup"].Split(new char[] { ',' });//3

                        var hashProps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                        foreach (var par in userPars)
                            hashProps.Add(par);
                        foreach (var par in compPars)
                            hashProps.Add(par);
                        foreach (var par in groupPars)
                            hashProps.Add(par);
                        _dicParametersPickerInfo["Microsoft.ActiveDirectory.Management.ADUserGroupComputer"] = string.Join(",", hashProps.ToList().OrderBy(x => x).ToList());
                    }
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "Merge props | PM.Ext.AD>>");
                }
            }

            // use PowerShell Session to get the properties
            // fill for each item property values
            //for "Office365Ext"
            if (enabledExt["Office365Ext"])
            {
                //Office365MailboxPlusUser
                foreach (var kvp in _office365ParamCommands)
                {
                    ps.Commands.Clear();
                    try
                    {
                        var prRes = ps.AddScript(kvp.Value).Invoke();
                        ps.Commands.Clear();
                        if (prRes != null && prRes.Count == 1)
                        {
                            _dicParametersPickerInfo.Add(kvp.Key, prRes[0].BaseObject as string);
                            PolicyManagerWindowsService.GetLog().Trace(string.Format("FillPickerParalmetersList|Office365Ext>>{0}:{1}", kvp.Key, prRes[0].BaseObject as string ?? ""));
                        }
                    }
                    catch (Exception ex)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(ex, "FillPickerParalmetersList>>");
                    }
                }

                // The combined entry is the user list followed by the mailbox list. It is not
                // de-duplicated, and Add here sits outside any try block.
                if (_dicParametersPickerInfo.ContainsKey("Microsoft.Online.Administration.User") && _dicParametersPickerInfo.ContainsKey("Deserialized.Microsoft.Exchange.Data.Directory.Management.Mailbox"))
                {
                    _dicParametersPickerInfo.Add("Office365MailboxPlusUser", _dicParametersPickerInfo["Microsoft.Online.Administration.User"] + "," + _dicParametersPickerInfo["Deserialized.Microsoft.Exchange.Data.Directory.Management.Mailbox"]);
                }
                ps.Commands.Clear();
            }

            //for "PM.Ext.ExchangeOnPrem"
            if (enabledExt["PM.Ext.ExchangeOnPrem"])
            {
                foreach (var kvp in _onPremExchParamCommands)
                {
                    ps.Commands.Clear();
                    try
                    {
                        var prRes = ps.AddScript(kvp.Value).Invoke();
                        ps.Commands.Clear();
                        if (prRes != null && prRes.Count == 1)
                        {
                            _dicParametersPickerInfo.Add(kvp.Key, prRes[0].BaseObject as string);
                            PolicyManagerWindowsService.GetLog().Trace(string.Format("FillPickerParalmetersList|PM.Ext.ExchangeOnPrem>>{0}:{1}", kvp.Key, prRes[0].BaseObject as string ?? ""));
                        }
                    }
                    catch (Exception ex)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(ex, "FillPickerParalmetersList>>");
                    }
                }
            }

            //for "PM.Ext.LyncOnPerm"
            if (enabledExt["PM.Ext.LyncOnPerm"])
            {
                //update parameters
                foreach (var kvp in _onPremLyncParamCommands)
                {
                    ps.Commands.Clear();
                    try
                    {
                        var prRes = ps.AddScript(kvp.Value).Invoke();
                        ps.Commands.Clear();
                        if (prRes != null && prRes.Count == 1)
                        {
                            _dicParametersPickerInfo.Add(kvp.Key, prRes[0].BaseObject as string);
                            PolicyManagerWindowsService.GetLog().Trace(string.Format("FillPickerParalmetersList|PM.Ext.LyncOnPerm>>{0}:{1}", kvp.Key, prRes[0].BaseObject as string ?? ""));
                        }
                    }
                    catch (Exception ex)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(ex, "FillPickerParalmetersList>>");
                    }
                }
            }
            // The full dictionary is dumped only when trace logging is on. After this the result
            // is saved as the new picker cache with the current local time.
            if (PolicyManagerWindowsService.GetLog().IsTraceEnabled)
            {
                PolicyManagerWindowsService.GetLog().Trace("FillPickerParalmetersList>>");
                foreach (var kvp in _dicParametersPickerInfo)
                {
                    PolicyManagerWindowsService.GetLog().Trace("{0}\r\n{1}", kvp.Key, kvp.Value);
                }
            }

            //save result
            dbManager.SetPickerCache(new PickerCache
            {
                DicParametersPickerInfo = new SerializableDictionary<string, string>(_dicParametersPickerInfo),
                CreatedDate = DateTime.Now
            });
        }

        /// <summary>
        /// Reloads the Guardian schema only when the flag exists and is true. ContainsKey keeps a
        /// missing entry from throwing, unlike the indexer in FillPickerParalmetersList.
        /// </summary>
        private static void ReloadGuardianSchema(DbManager dbManager, PowerShell ps, IDictionary<string, bool> enabledExt)
        {
            if (enabledExt.ContainsKey("GuardianExt") && enabledExt["GuardianExt"])
            {
                //get guardian extension schema
                try
                {
                    // The script returns the schema only when the global connection is the
                    // expected session type, and $null otherwise. With $null the previous schema
                    // is left in place.
                    var getGrdSchemaResult = ps.AddScript(@"
if ($null -ne $global:GuardianExtConnection -and $global:GuardianExtConnection -is [Cyverex.Graph.PowerShell.Model.Session]) { return $global:GuardianExtConnection.GetSchema() }
else { return $null }").Invoke();
                    ps.Commands.Clear();
                    if (getGrdSchemaResult != null && getGrdSchemaResult.Count() == 1 && getGrdSchemaResult[0] != null && getGrdSchemaResult[0].BaseObject != null && getGrdSchemaResult[0].BaseObject is ODataSchema)
                    {
                        _guardianGraphSchema = getGrdSchemaResult[0].BaseObject as ODataSchema;
                        PolicyManagerWindowsService.GetLog().Trace(string.Format("FillPickerParalmetersList|Guardian|Graph.Client.OData.Schema.ODataSchema>>{0}", _guardianGraphSchema?.GetTypesCache().Count));
                    }
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "FillPickerParalmetersList>>");
                }
                finally
                {
                    // Commands are cleared in finally, so a failed script does not stay queued on
                    // the shared PowerShell instance.
                    ps.Commands.Clear();
                }
            }
        }

        /// <summary>
        /// True when the path names either an existing directory or an existing file.
        /// </summary>
        internal static bool FileOrDirectoryExists(string name)
        {
            return Directory.Exists(name) || File.Exists(name);
        }

        #region Office 365 - Admin Concent Permision
        /// <summary>
        /// Empties the cached consent text and its license flag, so the next GetAdminConsentInfo
        /// call runs the script again.
        /// </summary>
        public void ClearAdminConsentInfo()
        {
            lock (SyncObj)
            {
                AdminConsentInfoCahe = string.Empty;
                AdminConsentInfoLicenseChnageCahe = false;
            }
        }

        /// <summary>
        /// Returns the admin-consent check as compressed JSON and reports through
        /// licenseChangeDetected whether a license change was seen. A non-blank cached answer is
        /// returned at once. An empty answer is never cached, so every later call retries the
        /// script.
        /// </summary>
        private string GetAdminConsentInfo(RuleManager rm, out bool licenseChangeDetected)
        {
            PolicyManagerWindowsService.GetLog().Trace("GetAdminConsentInfo>>");
            licenseChangeDetected = false;
            lock (SyncObj)
            {
                // SyncObj is released before the session starts. Two callers can both miss the
                // cache; the command-list monitor then makes them run their sessions one after the
                // other.
                if (!string.IsNullOrWhiteSpace(AdminConsentInfoCahe))
                {
                    licenseChangeDetected = AdminConsentInfoLicenseChnageCahe;
                    return AdminConsentInfoCahe;
                }
            }

            var outputResult = string.Empty;

            // Only the Office 365 extension's import scripts are loaded, a lighter session than
            // the one PrepareWorkingData opens.
            var initSessionInfo = new InitSessionInfo
            {
                ListOfExtension = new[] { "Office365Ext" }.ToList(),
                SessionFlags = SessionFlagsEnum.LoadImportScripts
            };

            var session = new PSGenericSession { DbManager = DbManager, RuleManagerInstance = this };
            Monitor.Enter(AllComandLetsInfosRaw);
            try
            {
                session.PrepareSession(initSessionInfo);
                var ps = session.GetPowerShell();

                ps.Commands.Clear();
                // The script produces output only when the extension is enabled, the credentials
                // have both a user name and a password, and an app id exists. Otherwise answer
                // holds no string and the method returns an empty string.
                ps.Commands.AddScript(@"if($Office365Ext_IsEnabled -eq $True -and $Office365_Credentials -ne $null -and (-not [string]::IsNullOrWhiteSpace($Office365_Credentials.UserName)) -and (-not [string]::IsNullOrWhiteSpace($Office365_Credentials.GetNetworkCredential().Password)) ){
  if ($null -ne (GetAzureAdAppId))  { 
    $global:licenseChangeDetected = CyverexIsOffice365LicenseChanged
    ValidateAADAppRights
    (CheckAdminConsentEx) | ConvertTo-Json -Compress
  }
}");

                var answer = ps.Invoke();
                ps.Commands.Clear();
                // The flag is set as a global inside the script and read back from the runspace.
                // Any non-bool value leaves it false.
                var licenseChangeDetectedObj = ps.Runspace.SessionStateProxy.GetVariable("licenseChangeDetected");
                if (licenseChangeDetectedObj != null && licenseChangeDetectedObj is bool)
                {
                    licenseChangeDetected = (bool)licenseChangeDetectedObj;
                }
                // Only a single string result is accepted as the JSON answer.
                if (answer != null && answer.Count == 1 && answer[0].BaseObject is string)
                {
                    outputResult = answer[0].BaseObject as string;
                }
                session.ClearInitialVaraibles();
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "[GetAdminConsentInfo]Main >>");
            }
            finally
            {
                session.Dispose();
                session = null;
                Monitor.Exit(AllComandLetsInfosRaw);
            }
            PolicyManagerWindowsService.GetLog().Trace("GetAdminConsentInfo<<");

            // The cache and its license flag are written together under SyncObj, so a reader never
            // sees one without the other.
            lock (SyncObj)
            {
                if (!string.IsNullOrWhiteSpace(outputResult))
                {
                    AdminConsentInfoCahe = outputResult;
                    AdminConsentInfoLicenseChnageCahe = licenseChangeDetected;
                }
            }

            return outputResult;
        }
        #endregion
        /// <summary>
        /// Runs EnsurePublicApiRedirectUrl for the given URL and turns its output into a result.
        /// Result is true only when the command returns one Hashtable whose Result entry is a bool
        /// true and no error record appears.
        /// </summary>
        internal AddAzureAppUrlResult AdjustPublicApiRedirectUrl(string redirectUrl)
        {
            PolicyManagerWindowsService.GetLog().Trace("AdjustPublicApiRedirectUrl>>");
            var result = new AddAzureAppUrlResult { Result = false, Details = string.Empty };

            PSGenericSession session = null;
            Monitor.Enter(AllComandLetsInfosRaw);

            try
            {
                var pmExts = new List<string> { "PM.Ext.Utils", "Office365Ext" };

                var initSessionInfo = new InitSessionInfo
                {
                    ListOfExtension = pmExts,
                    SessionFlags = SessionFlagsEnum.LoadImportScripts
                };

                session = new PSGenericSession { DbManager = DbManager, RuleManagerInstance = this };
                var answer = session.PrepareSession(initSessionInfo);

                // The early return still passes through finally, so the session is disposed and
                // the monitor released.
                if (!answer.Result)
                {
                    PolicyManagerWindowsService.GetLog().Trace("CreateSessionForPublicApi: answer.Result == false. Details: {0}", answer.Details);
                    result.Details = answer.Details;

                    return result;
                }

                var ps = session.GetPowerShell();

                ps.Commands.Clear();
                // The error stream is cleared first, so only records from this call are counted
                // below.
                ps.Streams.Error.Clear();

                ps.AddCommand("EnsurePublicApiRedirectUrl")
                    .AddParameter("redirectUrl", redirectUrl);

                try
                {
                    var psResult = ps.Invoke();

                    if (psResult != null && psResult.Count == 1 && psResult[0].BaseObject is Hashtable)
                    {
                        var resultHash = (Hashtable)psResult[0].BaseObject;
                        var resultValue = resultHash["Result"];

                        // ReplyUrls is copied as the raw object from the hashtable, with no
                        // conversion.
                        if (resultValue != null && resultValue is bool)
                        {
                            result = new AddAzureAppUrlResult
                            {
                                Result = (bool)resultValue,
                                Details = resultHash["Details"]?.ToString(),
                                AppId = resultHash["AppId"]?.ToString(),
                                ReplyUrls = resultHash["ReplyUrls"]
                            };
                        }
                    }

                    var errorStream = ps.Streams.Error;

                    // Any error record replaces even a successful hashtable result. The first
                    // record becomes Details, and all records are logged as one exception text.
                    if (errorStream != null && errorStream.Count > 0)
                    {
                        result = new AddAzureAppUrlResult { Result = false, Details = errorStream[0].ToString() };
                        var sb = new StringBuilder();

                        foreach (var err in errorStream)
                            sb.AppendLine(err.ToString());

                        PolicyManagerWindowsService.GetLog().Trace(new Exception(sb.ToString()), "[AdjustPublicApiRedirectUrl]Main >>");
                    }
                }
                catch (Exception ex)
                {
                    result = new AddAzureAppUrlResult { Result = false, Details = ex.Message };
                    PolicyManagerWindowsService.GetLog().Trace(ex, "[AdjustPublicApiRedirectUrl]Inner>>");
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "[AdjustPublicApiRedirectUrl]Outer>>");
                result = new AddAzureAppUrlResult { Result = false, Details = ex.Message };
            }
            finally
            {
                // The session can still be null when the failure came before it was created.
                if (session != null)
                {
                    session.Dispose();
                    session = null;
                }
                Monitor.Exit(AllComandLetsInfosRaw);
            }

            PolicyManagerWindowsService.GetLog().Trace("AdjustPublicApiRedirectUrl<<");
            return result;
        }

        /// <summary>
        /// Reads only the stored settings, without opening a session. It is true only when the
        /// Office365_Credentials entry exists and its value is non-blank; the credentials
        /// themselves are not checked.
        /// </summary>
        internal bool IsO365CredentialsSpecified()
        {
            var extSet = _dbManager.GetExtSettings("Office365Ext");
            if (extSet == null) return false;

            var credentialsSetting = extSet.FirstOrDefault(x => x.Id == "Office365_Credentials");
            if (credentialsSetting == null || string.IsNullOrWhiteSpace(credentialsSetting.Val))
                return false;

            return true;
        }

        #region collectors for info about dc
        /// <summary>
        /// Resets both default domain values together under their own lock, so readers that lock it
        /// never see one cleared without the other.
        /// </summary>
        public void ClearDcToDomainDefault()
        {
            lock (_dcToDomainDefaultSync)
            {
                DcToDomainDefault = string.Empty;
                DcToDomainTrustedDefault = string.Empty;
            }
        } 
        #endregion
    }
}
