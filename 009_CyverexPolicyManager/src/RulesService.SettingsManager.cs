/*
 * Implements the settings-related service operations of the rules service. These cover reading and
 * changing extension status, running extension checks, and saving extension settings, including
 * merging submitted managed-domain XML into the stored domain tree. They also read and store
 * general, replication, tenant, web, public API, attribute-policy, virtual-attribute,
 * user-preference and license-profile settings. Many operations first test the caller's role flags
 * from the current ExecutionOperationContext and throw a FaultException when access is denied.
 * Nearly all work is delegated to _ruleManager.DbManager. After a change, the code resets shared
 * state on _ruleManager: PowerShell sessions are marked for rebuild, the execution queue is
 * cleared, cached cmdlet infos are reset and the AD helper session is dropped. Stored passwords
 * are masked on the objects returned to callers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Management.Automation;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Web;
using System.Web.Security;
using Cyverex.LicenseManager;
using Newtonsoft.Json;
using Cyverex.PolicyManager.AccessCheck;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.AD;
using Cyverex.PolicyManager.Common.Domains;
using Cyverex.PolicyManager.Common.ManagementClasses;
using Cyverex.PolicyManager.Common.Plugins;
using Cyverex.PolicyManager.Common.ReplicationEngine;
using Cyverex.PolicyManager.Common.WebPortal;
using System.Security.Cryptography;
using Cyverex.PolicyManager.Common.AttrPolicyHelper;
using Cyverex.PolicyManager.Common.Exchange;
using Cyverex.PolicyManager.Common.ExtAttributes.SPListExtManager;
using Cyverex.PolicyManager.Common.ExtAttributes.ADExtManager;
using Cyverex.PolicyManager.Common.Proxy;
using Cyverex.PolicyManager.Common.WebContainer;
using static System.Runtime.CompilerServices.RuntimeHelpers;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Web.UI.WebControls;
using Cyverex.License;
using Cyverex.PolicyManager.Common.GroupExtModule;
using Cyverex.PolicyManager.Common.RoleGroupFilter;
using Cyverex.PolicyManager.LicenseProfile;
using Cyverex.PolicyManager.Common.Encryption;
using System.ServiceProcess;
using Cyverex.PolicyManager.Common.AD2;
using log4net;
using Cyverex.PolicyManager.Common.AD2.Structures;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.AzureAD;

namespace Cyverex.PolicyManager
{
    internal partial class RulesService : IWebThemeManager, IRulesManager, ISettingsManager, IRunHistoryManager, IModulesManager,
                                                 IExtensionsManager, ILicensesInfo, IGroupsManager, IRolesManager, IServiceInfo, IReplication, IActivationManager,
                                                 IEventSystem, ISessionCallbackControl, IDbManager, IIdentityProvider, IOktaIntegrationProvider, IM365ConfigurationProvider, IDisposable
    {
        /// <summary>
        /// Gets the ext status int.
        /// </summary>
        /// <param name="extId">The ext identifier.</param>
        /// <returns></returns>
        private bool GetExtStatusInt(string extId)
        {

            // Two ids are answered without the stored per-extension value: the phone-validation id
            // is read from the self-service enrollment-details rule, and the Lync Online id from a
            // static RuleManager flag; every other id falls through to the database lookup below.
            if (extId == "SelfService_EnablePhoneValidation")
            {
                // Starts false, so a missing rule, a null value list or a missing form value all
                // report the feature as off.
                bool retval = false;
                // The full rule list is searched for the fixed enrollment-details rule id; when
                // that rule does not exist the method returns false rather than throwing.
                PolicyRule rule = _ruleManager.GetRulesList(true).Find(rule1 => rule1.RuleId == SharedGuids.SelfServicePasswordSelfServiceEnrollmentDetailsRuleId);
                if (rule != null)
                {
                    // The found rule is cast directly to PSQueryPolicyRule to reach its
                    // ActionVarVals, so only that rule type is expected under this id.
                    PSQueryPolicyRule psPolicyRule = (PSQueryPolicyRule)rule;
                    if (psPolicyRule.ActionVarVals != null)
                    {
                        // Only the exact text "$True" counts as enabled; for example "True",
                        // "$true" or an empty value all leave retval false.
                        ExtSetVal user_validation_ext_val = psPolicyRule.ActionVarVals.Find(z => z.Id == "FormEnableUserValidationOverPhone");
                        if (user_validation_ext_val != null && user_validation_ext_val.Val == "$True")
                            retval = true;
                    }
                }
                return retval;
            }

            if (extId == "Office365Ext_LyncOnline")
                return RuleManager.LyncOnlineEnabled;

            PolicyManagerWindowsService.GetLog().Trace("GetExtStatus>>");
            // Returns the stored value for the id as-is; SetExtStatus stores its enabled argument
            // through SetExtDisabledStatus, and GetTenantInfo treats true from this call as the
            // extension being on.
            bool res = _ruleManager.DbManager.GetExtDisabledStatus(extId);
            PolicyManagerWindowsService.GetLog().Trace("GetExtStatus<<");
            return res;
        }

        bool ISettingsManager.GetExtStatus(string extId)
        {
            // Public entry point for reading a status; it adds no role check and delegates
            // entirely to GetExtStatusInt, including the two special ids.
            return GetExtStatusInt(extId);
        }

        bool ISettingsManager.SetExtStatus(string extId, bool enabled)
        {
            // Only callers whose role flags include AdministratorRight may change a status; others
            // get a FaultException with the access-denied resource text and nothing is written.
            if (!ExecutionOperationContext.GetExecutionOperationContext().AccessList.RoleType.HasFlag(RoleTypeEnum.AdministratorRight))
            {
                throw new FaultException(Resource.Error_AccessDenied);
            }

            PolicyManagerWindowsService.GetLog().Trace("SetExtStatus>>");
            // The previous value is read before writing so that the cache resets below run only
            // when the value actually changes; saving the same value again is a plain database
            // write with no side effects.
            bool extDisabled = _ruleManager.DbManager.GetExtDisabledStatus(extId);
            bool res = _ruleManager.DbManager.SetExtDisabledStatus(extId, enabled);

            // The AD extension and every other extension differ in one step: both mark all
            // sessions for rebuild and clear the execution queue on a real change, but only non-AD
            // extensions being enabled also reset the cached cmdlet infos.
            if (extId == "PM.Ext.AD")
            {
                if (extDisabled != enabled)
                {
                    _ruleManager.PsSessionManager.MarkAlltoRebuild();
                    _ruleManager.ClearExecutionQueue();
                }
            }
            else
            {
                if (extDisabled != enabled)
                {
                    if (enabled)
                    {
                        // Cmdlet infos are reset only on enable; on disable only the session
                        // rebuild and queue clear below run.
                        _ruleManager.ResetAllComandLetsInfos();
                    }
                    // Sessions are marked for rebuild and the queue cleared on both enable and
                    // disable, so queued work is dropped instead of running in sessions built
                    // before the change.
                    _ruleManager.PsSessionManager.MarkAlltoRebuild();
                    _ruleManager.ClearExecutionQueue();
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("SetExtStatus<<");
            return res;
        }

        ExtResult ISettingsManager.CheckSettings(string extID, string options)
        {
            ExecutionOperationContext cxt = ExecutionOperationContext.GetExecutionOperationContext();
            // Every check requires AdministratorRight, including the cache purge handled below.
            if (!cxt.AccessList.RoleType.HasFlag(RoleTypeEnum.AdministratorRight))
            {
                throw new FaultException(Resource.Error_AccessDenied);
            }

            // The default result reports failure; it is replaced either by the purge result or by
            // the extension's own check result before returning.
            ExtResult res = new ExtResult { Result = false, Details = "Access denied."};
            PolicyManagerWindowsService.GetLog().Trace("CheckSettings>>");
            // "PurgeADCache" is handled here for any extID: it only resets the session caches,
            // skipping that when the rule manager or its session manager is null, and returns
            // success without calling the extension's check.
            if (options == "PurgeADCache")
            {
                PolicyManagerWindowsService.GetLog().Trace("PurgeADCache>>");
                if (_ruleManager != null)
                {
                    if (_ruleManager.PsSessionManager != null)
                    {
                        _ruleManager.PsSessionManager.ResetSessionsCaches();
                    }
                }
                return new ExtResult { Result = true, Details = "" };
            }
            string userName = cxt.InitiatorName;
            // The check runs inside a PolicyTask built with no rule and the caller's
            // InitiatorName; extID and options select what the rule manager checks, and its result
            // is returned as-is.
            res = _ruleManager.CheckSettingMethod(new PolicyTask((PolicyRule)null, false, userName), extID, options);
            PolicyManagerWindowsService.GetLog().Trace("CheckSettings<<");

            if (extID == "Office365Ext")
            {
                // After the Office 365 extension registers its app or updates its license, cached
                // cmdlet infos are reset, all sessions are marked for rebuild and open Office 365
                // sessions are closed, in that order.
                if (options == "RegisterApp" || options == "UpdateLicense")
                {
                    _ruleManager.ResetAllComandLetsInfos();
                    _ruleManager.PsSessionManager.MarkAlltoRebuild();
                    _ruleManager.CloseAllOpenedOffice365Sessions();
                    try
                    {
                        // The discard exists only to run the AllComandLetsInfos getter right after
                        // the reset; any exception from it is swallowed so the check result is
                        // still returned.
                        _ = _ruleManager.AllComandLetsInfos;
                    }
                    catch 
                    {
                    }
                }
            }

            return res;
        }

        bool ISettingsManager.SaveExtSetting(string extID, List<ExtSetVal> vals)
        {
            ExecutionOperationContext cxt = ExecutionOperationContext.GetExecutionOperationContext();
            if (!cxt.AccessList.RoleType.HasFlag(RoleTypeEnum.AdministratorRight))
            {
                throw new FaultException(Resource.Error_AccessDenied);
            }
            // When the on-premises Exchange extension is saved while its stored value is true, the
            // internal Exchange API forest setting is blanked under a separate internal extension
            // id before the new values are stored.
            if (extID == "PM.Ext.ExchangeOnPrem")
            {
                if(!_ruleManager.DbManager.GetExtDisabledStatus("PM.Ext.ExchangeOnPrem"))
                {
                    if(_ruleManager.DbManager != null)
                    {
                        _ruleManager.DbManager.SaveExtSettings("CyverexInternal",
                            new List<ExtSetVal> { new ExtSetVal { Id = "CyverexInternal_ExchangeAPIForest", Val = string.Empty } });
                    }
                }
            }
            if (extID == "PM.Ext.AD")
            {
                // ResetPasswordDescription is a static value on RuleManager; it is set to null
                // under a lock on _ruleManager so readers holding the same lock never see it
                // part-way through the change.
                lock (_ruleManager)
                {
                    RuleManager.ResetPasswordDescription = null;
                }
            }
            // Saving any of the three directory-related extensions drops the cached AD helper
            // session before the new values are processed.
            if (extID == "PM.Ext.AD" ||
                extID == "PM.Ext.ADLDS" ||
                extID == "Office365Ext")
            {
                _ruleManager.ClearADHelperSession();
            }

            PolicyManagerWindowsService.GetLog().Trace("SaveExtSetting>>");

            // These two values carry information out of the loop: they are set only when an
            // "Office365_Credentials" value in the old credential format is converted, and are
            // used after the save to update the Exchange sender mailbox.
            bool fixAccountPass = false;
            string userName = null;
            foreach (ExtSetVal vals1 in vals)
            {
                // A value counts as old-format credentials only if it is non-blank, starts with a
                // UTF-16 XML declaration followed by a Credentials element, ends with a
                // self-closing tag and contains the fixed GUID marker; such values are converted
                // in place, so the converted text is what gets saved.
                if (
                    !string.IsNullOrWhiteSpace(vals1.Val) &&
                    vals1.Val.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") &&
                    vals1.Val.EndsWith("/>") &&
                    vals1.Val.Contains("{C809066D-636A-4CA4-ABA6-6E92BF388B51}")
                   )
                {

                    vals1.Val = DbManager.ConvertXmlPasswordFromPrevVersion(vals1.Val, false);
                    if (vals1.Id == "Office365_Credentials")
                    {
                        fixAccountPass = true;
                        // The account name is read from the already converted credential XML, not
                        // from the original text.
                        userName = DbManager.GetUserAccountFromCredentials(vals1.Val);
                    }
                }


                // For managed domains the submitted XML is not saved directly; it is merged into
                // the currently stored domain settings and the stored tree is serialized back into
                // vals1.Val. Blank values skip the merge and are saved unchanged.
                if (vals1.Id == "AD_ManagedDomains")
                {
                    if (!string.IsNullOrWhiteSpace(vals1.Val))
                    {
                        try
                        {
                            var curDomainsSettings = CPSHost.GetCurrentManagedDomainSettings(_ruleManager.DbManager);
                            var newdmnObj = ManagedDomainsRootNode.FromXml(vals1.Val);


                            // Collects forests that exist in the stored settings, were added
                            // manually and are missing from the submission. Example: stored A
                            // (manual) and B (not manual), submitted only C, gives removedForests
                            // = [A]; B is kept, and C is never added because the merge below only
                            // updates stored entries.
                            List<string> removedForests = new List<string>();
                            if (newdmnObj != null && newdmnObj.Forests != null)
                            {
                                if (curDomainsSettings != null && curDomainsSettings.Forests != null)
                                    foreach (ManagedForest forest in curDomainsSettings.Forests)
                                    {
                                        {
                                            if (newdmnObj.Forests.Find(f => f.Forest == forest.Forest) == null)
                                            {
                                                // The Contains check keeps each name once even when
                                                // the stored list holds the same forest twice.
                                                if (forest.IsManualAdded)
                                                    if (!removedForests.Contains(forest.Forest))
                                                        removedForests.Add(forest.Forest);
                                            }
                                        }
                                    }
                            }

                            // Only forests and domains already in the stored settings are updated,
                            // field by field, from the matching submitted entry; entries that
                            // appear only in the submission are ignored.
                            if (curDomainsSettings != null)
                            {
                                if (curDomainsSettings.Forests != null && curDomainsSettings.Forests.Count > 0)
                                {
                                    foreach (ManagedForest forest in curDomainsSettings.Forests)
                                    {
                                        // Forests match by exact, case-sensitive name; a null
                                        // submitted list is treated as empty, so no stored forest
                                        // matches and none is updated.
                                        var frst = (newdmnObj.Forests != null ? newdmnObj.Forests : new List<ManagedForest>()).Find(z => z.Forest == forest.Forest);
                                        if (frst != null)
                                        {
                                            // Server and suffix fields are compared
                                            // case-insensitively, so a change only in letter case
                                            // keeps the stored spelling; for example stored "GC01"
                                            // and submitted "gc01" leave "GC01" in place.
                                            if (string.Compare(frst.GCServer, forest.GCServer, StringComparison.OrdinalIgnoreCase) != 0)
                                            {
                                                forest.GCServer = frst.GCServer;
                                            }
                                            if (frst.ExchangeMgmt != forest.ExchangeMgmt)
                                            {
                                                forest.ExchangeMgmt = frst.ExchangeMgmt;
                                            }
                                            if (string.Compare(frst.AltGCServer, forest.AltGCServer, StringComparison.OrdinalIgnoreCase) != 0)
                                            {
                                                forest.AltGCServer = frst.AltGCServer;
                                            }
                                            if (string.Compare(frst.DefaultSuffix, forest.DefaultSuffix, StringComparison.OrdinalIgnoreCase) != 0)
                                            {
                                                forest.DefaultSuffix = frst.DefaultSuffix;
                                            }
                                            if (frst.ShowExpanded != forest.ShowExpanded)
                                            {
                                                forest.ShowExpanded = frst.ShowExpanded;
                                            }
                                            if (string.Compare(frst.AltGCServer, forest.AltGCServer, StringComparison.OrdinalIgnoreCase) != 0)
                                            {
                                                forest.AltGCServer = frst.AltGCServer;
                                            }

                                            // Credentials follow three cases: an old-format
                                            // credential is converted and stored with CredChanged
                                            // cleared; otherwise a submitted CredChanged flag
                                            // empties the stored credential; a credential that is
                                            // neither old-format nor flagged leaves the stored one
                                            // untouched.
                                            if (!string.IsNullOrWhiteSpace(frst.Credential) &&
                                                frst.Credential.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") &&
                                                frst.Credential.EndsWith("/>") &&
                                                frst.Credential.Contains("{C809066D-636A-4CA4-ABA6-6E92BF388B51}")
                                               )
                                            {
                                                forest.Credential = DbManager.ConvertXmlPasswordFromPrevVersion(frst.Credential, false);
                                                forest.CredChanged = false;
                                            }
                                            else
                                            {
                                                if (frst.CredChanged)
                                                {
                                                    forest.Credential = string.Empty;
                                                    forest.CredChanged = false;
                                                }
                                            }
                                        }
                                    }
                                }

                                if (curDomainsSettings.Domains != null && curDomainsSettings.Domains.Count > 0)
                                {
                                    foreach (ManagedDomain domain in curDomainsSettings.Domains)
                                    {
                                        // Domains match by exact domain name, with the same
                                        // null-as-empty treatment of the submitted list as
                                        // forests.
                                        var dmn = (newdmnObj.Domains != null ? newdmnObj.Domains : new List<ManagedDomain>()).Find(z => z.Domain == domain.Domain);
                                        if (dmn != null)
                                        {
                                            //domain changes
                                            if (string.Compare(dmn.Dc, domain.Dc, StringComparison.OrdinalIgnoreCase) != 0)
                                            {
                                                domain.Dc = dmn.Dc;
                                            }
                                            if (string.Compare(dmn.AltDc, domain.AltDc, StringComparison.OrdinalIgnoreCase) != 0)
                                            {
                                                domain.AltDc = dmn.AltDc;
                                            }
                                            // Exclude and IsDefault are copied straight from the
                                            // submission.
                                            if (dmn.Exclude != domain.Exclude)
                                            {
                                                domain.Exclude = dmn.Exclude;
                                            }
                                            if (dmn.IsDefault != domain.IsDefault)
                                            {
                                                domain.IsDefault = dmn.IsDefault;
                                            }
                                            //domain changes
                                            if (!string.IsNullOrWhiteSpace(dmn.Credential) &&
                                                dmn.Credential.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") &&
                                                dmn.Credential.EndsWith("/>") &&
                                                dmn.Credential.Contains("{C809066D-636A-4CA4-ABA6-6E92BF388B51}")
                                               )
                                            {
                                                domain.Credential = DbManager.ConvertXmlPasswordFromPrevVersion(dmn.Credential, false);
                                                domain.CredChanged = false;
                                            }
                                            else
                                            {
                                                if (dmn.CredChanged)
                                                {
                                                    domain.Credential = string.Empty;
                                                    domain.CredChanged = false;
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Each removed forest is deleted from the stored forest list, and
                            // every stored domain whose Forest equals that name is deleted as
                            // well, so no domain is left under a dropped forest.
                            if (removedForests.Count > 0)
                            {
                                if (curDomainsSettings != null && curDomainsSettings.Forests != null)
                                {
                                    foreach (string fd in removedForests)
                                    {
                                        curDomainsSettings.Forests.RemoveAll(f => f.Forest == fd);
                                    }
                                }

                                if (curDomainsSettings != null && curDomainsSettings.Domains != null)
                                {
                                    foreach (string fd in removedForests)
                                    {
                                        curDomainsSettings.Domains.RemoveAll(f => f.Forest == fd);
                                    }
                                }
                            }
                            // The merged stored settings replace the submitted XML; when nothing
                            // is stored yet, the submitted value is saved unchanged.
                            if (curDomainsSettings != null) vals1.Val = curDomainsSettings.ToXml();

                        }
                        catch (Exception ex)
                        {
                            // A parse or merge failure is only traced; vals1.Val still holds the
                            // submitted XML because it is replaced only as the last step, and it
                            // is saved below as submitted.
                            PolicyManagerWindowsService.GetLog().Trace(ex, "SaveExtSettings>>");
                        }
                    }
                }
            }

            // All values, including converted credentials and merged domain XML, are saved for the
            // extension in a single call.
            bool res = _ruleManager.DbManager.SaveExtSettings(extID, vals);

            // Runs only when the save succeeded and Office 365 credentials were converted; if
            // email is configured for Exchange and an account name was found, that account becomes
            // the sender mailbox in the general settings.
            if (res && fixAccountPass)
            {
                PolicyManagerSettings settingsPcs = _ruleManager.DbManager.GetSettings(false);
                if (settingsPcs.EmailSettingsType == EmailSettingsTypeEnum.Exchange && !string.IsNullOrWhiteSpace(userName))
                {
                    settingsPcs.ExoSenderMailbox = userName;
                    _ruleManager.DbManager.SaveSettings(settingsPcs,false);
                }
            }

            // AD changes only reset session caches; any other extension also resets cached cmdlet
            // infos, marks sessions for rebuild and clears the execution queue. These steps run
            // whether or not the save succeeded.
            if (extID == "PM.Ext.AD")
            {
                _ruleManager.PsSessionManager.ResetSessionsCaches();
            }
            else
            {
                _ruleManager.ResetAllComandLetsInfos();
                _ruleManager.PsSessionManager.MarkAlltoRebuild();
                _ruleManager.ClearExecutionQueue();
            }

            PolicyManagerWindowsService.GetLog().Trace("SaveExtSetting<<");
            return res;
        }

        PolicyManagerSettings ISettingsManager.GetSettings()
        {
            ExecutionOperationContext cxt = ExecutionOperationContext.GetExecutionOperationContext();
            // Read access is granted when the caller has any one of four role flags:
            // administrator, help desk, report watcher or self-service.
            if (!cxt.AccessList.RoleType.HasFlag(RoleTypeEnum.AdministratorRight) && 
                !cxt.AccessList.RoleType.HasFlag(RoleTypeEnum.HelpDesk) && 
                !cxt.AccessList.RoleType.HasFlag(RoleTypeEnum.ReportWatcherRight) && 
                !cxt.AccessList.RoleType.HasFlag(RoleTypeEnum.SelfServiceRight))
            {
                throw new FaultException(Resource.Error_AccessDenied);
            }
            PolicyManagerWindowsService.GetLog().Trace("GetSettings>>");
            PolicyManagerSettings settings = _ruleManager.DbManager.GetSettings(false);

            // Both passwords are overwritten with a fixed mask on the returned object, so the
            // service does not return the stored secrets.
            settings.SmtpPassword = "********";
            settings.AccountPassword = "********";

            PolicyManagerWindowsService.GetLog().Trace("GetSettings<<");
            return settings;
        }

        ReplicationSettings ISettingsManager.GetReplicationSettings()
        {
            PolicyManagerWindowsService.GetLog().Trace("GetReplicationSettings>>");
            // No role check is made here; the connect password is masked the same way before
            // returning.
            ReplicationSettings settings = _ruleManager.DbManager.GetReplicationSettings(false);

            settings.ConnectPassword = "********";

            PolicyManagerWindowsService.GetLog().Trace("GetReplicationSettings<<");
            return settings;
        }

        TenantInfo ISettingsManager.GetTenantInfo()
        {
            CheckInitialization();
            PolicyManagerWindowsService.GetLog().Trace("GetTenantInfo>>");
            // The cmdlet info list is read and only its count is traced, as empty text when the
            // list is null.
            var cmdLets = _ruleManager.AllComandLetsInfos;
            PolicyManagerWindowsService.GetLog().Trace(((cmdLets != null) ? (cmdLets.Count.ToString()) : ""));
            // When the stored Office 365 value is false, a tenant with blank id and auth URL and
            // no domains is returned; AzureAppId is left at its default.
            if (!_ruleManager.DbManager.GetExtDisabledStatus("Office365Ext"))
            {
                return new TenantInfo { TenantId = string.Empty, AzureAuthUrl = string.Empty, Domains = new List<string>() };
            }

            TenantInfo tenantInfo = new TenantInfo();
            // Tenant values come from static RuleManager properties, not from the database.
            tenantInfo.TenantId = RuleManager.Office365TenantId;
            tenantInfo.Domains = RuleManager.Office365TenantDomains;
            tenantInfo.AzureAppId = RuleManager.Office365AzureAppId;
            tenantInfo.AzureAuthUrl = RuleManager.Office365AzureAuthUrl;

            PolicyManagerWindowsService.GetLog().Trace("GetTenantInfo<<");
            return tenantInfo;
        }

        PolicyWebUiSettings ISettingsManager.GetWebSettings()
        {
            CheckInitialization();
            PolicyManagerWindowsService.GetLog().Trace("GetWebSettings>>");
            // Plain pass-through to the database layer after the initialization check; no role
            // check is made.
            PolicyWebUiSettings wui = _ruleManager.DbManager.GetWebSettings();
            PolicyManagerWindowsService.GetLog().Trace("GetWebSettings<<");
            return wui;
        }

        AttributePolicyHolder ISettingsManager.GetAttributePolicyInfo(bool raw)
        {
            CheckInitialization();
            ExecutionOperationContext cxt = ExecutionOperationContext.GetExecutionOperationContext();
            PolicyManagerWindowsService.GetLog().Trace("GetAttributePolicyInfo>>");
            AttributePolicyHolder aph;
            // raw selects the source: false returns the policies already resolved on the caller's
            // access list (null when the list is missing), true reads the stored policy from the
            // database.
            if(!raw)
            {
                aph = cxt.AccessList?.AttributePolicies;
            }
            else
            {
                aph = _ruleManager.DbManager.GetAttributePolicyInfo();
            }
            // Either source may yield null; it is replaced by an empty holder, so callers always
            // receive an object.
            if (aph == null)
            {
                aph = new AttributePolicyHolder();
            }

            PolicyManagerWindowsService.GetLog().Trace("GetAttributePolicyInfo<<");
            return aph;
        }

        /// <summary>
        /// Retrieves public api server settings.
        /// </summary>
        /// <returns>Public api server settings</returns>
        PublicApiSettings ISettingsManager.GetPublicApiSettings()
        {
            CheckInitialization();
            PolicyManagerWindowsService.GetLog().Trace("GetPublicApiSettings>>");
            // A missing stored record becomes a new default settings object, and then the OAuth
            // port and server FQDN are filled in from live values rather than from storage.
            var settings = _ruleManager.DbManager.GetPublicApiSettings() ?? new PublicApiSettings();
            PopulatePublicApiSettings(settings);
            PolicyManagerWindowsService.GetLog().Trace("GetPublicApiSettings<<");
            return settings;
        }

        /// <summary>
        /// Populates the public API with the current OAUTH values.
        /// </summary>
        /// <param name="settings">The settings to be populated.</param>
        private static void PopulatePublicApiSettings(PublicApiSettings settings)
        {
            // Errors are traced and swallowed; since the port is set before the FQDN lookup, a
            // failing lookup still returns the port with the stored or default FQDN.
            try
            {
                settings.OAuthPort = PublicApiManager.OAuthDefaultPort;
                settings.AdminServerFqdn = DbManager.GetFQDN();
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "PopulatePublicApiSettings");
            }
        }

        /// <summary>
        /// Persists the public API settings.
        /// </summary>
        /// <param name="settings">Public API settings.</param>
        /// <returns>True if successful or False otherwise.</returns>
        bool ISettingsManager.SavePublicApiSettings(PublicApiSettings settings)
        {
            CheckInitialization();
            ExecutionOperationContext cxt = ExecutionOperationContext.GetExecutionOperationContext();
            if (!cxt.AccessList.RoleType.HasFlag(RoleTypeEnum.AdministratorRight))
            {
                throw new FaultException(Resource.Error_AccessDenied);
            }

            PolicyManagerWindowsService.GetLog().Trace("SavePublicApiSettings>>");
            bool res = _ruleManager.DbManager.SavePublicApiSettings(settings);
            PolicyManagerWindowsService.GetLog().Trace("SavePublicApiSettings<<");
            // The live public API state follows settings.Enabled even when the database save
            // returns false.
            _ruleManager.PublicApiManager.EnableDisable(settings.Enabled);

            return res;
        }

        /// <summary>
        /// Gets current scopes limits info
        /// </summary>
        /// <returns>Scopes limits info</returns>
        public List<ScopeActionInfo> GetScopesLimitInfo()
        {
            // No role check is made; when the caller's access list has scope records, that list is
            // returned, otherwise a new empty list.
            var scopeList = new List<ScopeActionInfo>();
            PolicyManagerWindowsService.GetLog().Trace("GetScopesLimitInfo>>");
            ExecutionOperationContext cxt = ExecutionOperationContext.GetExecutionOperationContext();

            if (cxt.AccessList != null && cxt.AccessList.ScopeRecordsInfo != null)
            {
                return cxt.AccessList.ScopeRecordsInfo;
            }

            PolicyManagerWindowsService.GetLog().Trace("GetScopesLimitInfo<<");
            return scopeList;
        }

        bool ISettingsManager.SaveAttributePolicyInfo(AttributePolicyHolder settings)
        {
            CheckInitialization();
            ExecutionOperationContext cxt = ExecutionOperationContext.GetExecutionOperationContext();
            if (!cxt.AccessList.RoleType.HasFlag(RoleTypeEnum.AdministratorRight))
            {
                throw new FaultException(Resource.Error_AccessDenied);
            }

            PolicyManagerWindowsService.GetLog().Trace("SaveAttributePolicyInfo>>");
            // The roles manager cache is cleared after saving, whatever the save result, so cached
            // role data built from the previous policies is dropped.
            bool res = _ruleManager.DbManager.SaveAttributePolicyInfo(settings);
            _ruleManager.RolesManager.ClearCache();
            PolicyManagerWindowsService.GetLog().Trace("SaveAttributePolicyInfo<<");
            return res;
        }

        /// <summary>
        /// Retrieves the list of virtual attributes
        /// </summary>
        /// <returns>List of virtual attributes, including computed and properties</returns>
        List<VirtualAttribute> ISettingsManager.GetVirtualAttributes()
        {
            CheckInitialization();
            ExecutionOperationContext cxt = ExecutionOperationContext.GetExecutionOperationContext();

            if (!cxt.AccessList.RoleType.HasFlag(RoleTypeEnum.AdministratorRight))
            {
                throw new FaultException(Resource.Error_AccessDenied);
            }

            PolicyManagerWindowsService.GetLog().Trace("GetVirtualAttributes>>");
            // Requires AdministratorRight; the returned list's count is traced before it is handed
            // back.
            List<VirtualAttribute> va = _ruleManager.DbManager.GetVirtualAttributes();
            PolicyManagerWindowsService.GetLog().Trace("GetVirtualAttributes: {0} <<", va.Count);
            return va;
        }

        /// <summary>
        /// Add a new virtual attribute.
        /// </summary>
        /// <param name="va">The attribute to be added with all required fields.</param>
        /// <returns>True of false if the attribute was successfully added.</returns>
        bool ISettingsManager.AddVirtualAttribute(VirtualAttribute va)
        {
            CheckInitialization();
            ExecutionOperationContext cxt = ExecutionOperationContext.GetExecutionOperationContext();

            if (!cxt.AccessList.RoleType.HasFlag(RoleTypeEnum.AdministratorRight))
            {
                // Does not have proper access rights.
                throw new FaultException(Resource.Error_AccessDenied);
            }

            PolicyManagerWindowsService.GetLog().Trace("AddVirtualAttribute>>");
            // The database layer decides success; the flag is traced and returned unchanged.
            bool worked = _ruleManager.DbManager.AddVirtualAttribute(va);
            PolicyManagerWindowsService.GetLog().Trace("AddVirtualAttribute: {0} <<", worked);
            return worked;
        }

        /// <summary>
        /// Update a virtual attribute with the specified data
        /// </summary>
        /// <param name="va">All parameters needed to update a virtual attribute</param>
        /// <returns>True or false if the attribute has been updated</returns>
        bool ISettingsManager.UpdateVirtualAttribute(VirtualAttribute va)
        {
            CheckInitialization();
            ExecutionOperationContext cxt = ExecutionOperationContext.GetExecutionOperationContext();

            if (!cxt.AccessList.RoleType.HasFlag(RoleTypeEnum.AdministratorRight))
            {
                // Does not have proper access rights.
                throw new FaultException(Resource.Error_AccessDenied);
            }

            PolicyManagerWindowsService.GetLog().Trace("UpdateVirtualAttribute>>");
            // Same admin-only pattern as adding: the database call's result is traced and
            // returned.
            var worked = _ruleManager.DbManager.UpdateVirtualAttribute(va);
            PolicyManagerWindowsService.GetLog().Trace("UpdateVirtualAttribute: {0} <<", worked);
            return worked;
        }

        List<EnumeratedADObject> ISettingsManager.BrowseADContainers(string searchPath, OUBroserModeEnum flags)
        {
            PolicyManagerWindowsService.GetLog().Trace<string,OUBroserModeEnum>("BrowseADContainers>> {0} | {1}", searchPath, flags);
            // No role check is made; the search path and mode flags are passed straight to the
            // rule manager, and the result count is traced.
            var res = _ruleManager.BrowseADContainers(searchPath, flags);
            PolicyManagerWindowsService.GetLog().Trace("BrowseADContainers Count:>> {0} ", res.Count);
            return res;
        }

        List<DCGridRecord> ISettingsManager.GetDCsbyDomain(string domain, DcFlagsEnum flags)
        {
            PolicyManagerWindowsService.GetLog().Trace<string,DcFlagsEnum>("GetDCsbyDomain>> {0} | {1}", domain, flags);
            // No role check is made; domain and flags go straight to the rule manager, which
            // returns the controller records traced here by count.
            var res = _ruleManager.GetDCsbyDomain(domain, flags);
            PolicyManagerWindowsService.GetLog().Trace("GetDCsbyDomain Count:>> {0} ", res.Count);
            return res;
        }

        /// <summary>
        /// Update a single user personalization setting.  This is usually one control on the screen.
        /// </summary>
        /// <param name="userPref">The new personalization setting</param>
        /// <returns></returns>
        bool ISettingsManager.UpdateUserPreferences(WebUserPerference userPref)
        {
            PolicyManagerWindowsService.GetLog().Trace("UpdateUserPreferences>> | {0}", userPref?.userId);
            // userPref may be null for the trace because of the null-conditional access, but it is
            // passed unchanged to the database layer.
            var res = _ruleManager.DbManager.UpdateUserPreferences(userPref);
            PolicyManagerWindowsService.GetLog().Trace("UpdateUserPreferences>> | {0}", res);

            return res;
        }

        /// <summary>
        /// Gets the list of available user preferences
        /// </summary>
        /// <param name="userId">Current user request</param>
        /// <param name="type">Object type (group, user, etc)</param>
        /// <returns>List of user pereferences</returns>
        List<WebUserPerference> ISettingsManager.GetUserPreferences(string userId, string type)
        {
            PolicyManagerWindowsService.GetLog().Trace("GetUserPreferences>> " + userId + " | " + type);
            // The user id and object type are passed unchanged to the database lookup, and the
            // count of returned preferences is traced.
            var res = _ruleManager.DbManager.GetUserPreferences(userId, type);
            PolicyManagerWindowsService.GetLog().Trace("GetUserPreferences Count:>> {0} ", res.Count);
            return res;
        }

        /// <summary>
        /// Gets the general settings for license profiles
        /// </summary>
        /// <returns>General settings for license profiles</returns>
        LicenseProfilesGeneralSettings ISettingsManager.GetLicenseProfilesGeneralSettings()
        {
            PolicyManagerWindowsService.GetLog().Trace("GetUserPreferences>>");
            // Reading and saving the license profile general settings are plain pass-throughs with
            // no role check.
            var res = _ruleManager.DbManager.GetLicenseProfilesGeneralSettings();
            PolicyManagerWindowsService.GetLog().Trace("GetUserPreferences<<");
            return res;
        }

        /// <summary>
        /// Stores the general settings for license profiles
        /// </summary>
        /// <param name="settings">The general settings for license profiles</param>
        /// <returns>Ok</returns>
        bool ISettingsManager.SaveLicenseProfilesGeneralSettings(LicenseProfilesGeneralSettings settings)
        {
            PolicyManagerWindowsService.GetLog().Trace("SaveLicenseProfilesGeneralSettings>>");
            var res = _ruleManager.DbManager.SaveLicenseProfilesGeneralSettings(settings);
            PolicyManagerWindowsService.GetLog().Trace("SaveLicenseProfilesGeneralSettings<<");
            return res;
        }

        /// <summary>
        /// Delete one or more Virtual Attributes or Calculated Properties.
        /// </summary>
        /// <param name="objectIds">The identifiers of the virtual attribute(s) to be deleted</param>
        /// <returns>True or false if the virtual attribute(s were correctly deleted.</returns>
        bool ISettingsManager.DeleteVirtualAttributes(List<System.Guid> objectIds)
        {
            CheckInitialization();
            ExecutionOperationContext cxt = ExecutionOperationContext.GetExecutionOperationContext();

            if (!cxt.AccessList.RoleType.HasFlag(RoleTypeEnum.AdministratorRight))
            {
                // Does not have proper access rights.
                throw new FaultException(Resource.Error_AccessDenied);
            }

            PolicyManagerWindowsService.GetLog().Trace("DeleteVirtualAttributes>>");
            // All ids go to the database in one call, which returns a single success flag for the
            // whole list.
            bool worked = _ruleManager.DbManager.DeleteVirtualAttributes(objectIds);
            PolicyManagerWindowsService.GetLog().Trace("DeleteVirtualAttributes: {0} <<", worked);
            return worked;
        }
    }
}
