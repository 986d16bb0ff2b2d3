/*
 * Exposes service operations for administrative units, license profiles, install history, rule
 * statistics and policy rules, most of them thin wrappers that trace entry and exit around calls
 * into the shared _ruleManager or its DbManager. Access is decided from the caller's
 * ExecutionOperationContext, whose AccessList.RoleType flags gate deletion of units, adding,
 * reading and deleting rules, and filter the rule list. Refusals are raised as FaultException with
 * a resource message so they reach the client as service faults. Deleting an administrative unit
 * also strips its name from attribute policies and from the delegated attribute security role.
 * Static helpers stamp creator and modifier identity and time onto rules before they are stored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.DirectoryServices.AccountManagement;
using System.ServiceModel;
using Cyverex.Common;
using Cyverex.License;
using Cyverex.PolicyManager.AccessCheck;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using NLog;
using PolicyManager = Cyverex.PolicyManager;
using System.Security.Principal;
using Cyverex.Plugins.Loader;
using System.Collections.Concurrent;
using Cyverex.PolicyManager.Common.Migrate;
using Cyverex.PolicyManager.Common.LicenseProfiles;
using Cyverex.Api.Core.Contracts;
using Cyverex.Common.ApiContracts;
using Cyverex.Api.OAuth;
using Cyverex.Common.ApiContracts.Configuration;

namespace Cyverex.PolicyManager
{
    partial class RulesService : IWebThemeManager, IRulesManager,
        ISettingsManager, IRunHistoryManager, IModulesManager,
        IExtensionsManager, ILicensesInfo, IGroupsManager, IRolesManager, IServiceInfo, IReplication, IActivationManager, IEventSystem, ISessionCallbackControl, IDbManager, IIdentityProvider, IOktaIntegrationProvider, IM365ConfigurationProvider, IDisposable
    {
        #region Helpers and TDOT

        /// <summary>
        /// Removes every case-insensitive occurrence of an administrative unit name from stored
        /// references in two passes, each saved at most once. The first pass edits each attribute
        /// policy definition's AdminUnit list and saves the whole holder only if something was
        /// removed. The second pass edits the scope definitions of the first role whose type is
        /// DelegatedAttributeSecurity and calls UpdateRole only if one of them changed. Example:
        /// with strAuName "SALES", a list ["Sales","HR","sales"] becomes ["HR"] and marks the pass
        /// for saving.
        /// </summary>
        private void DeleteFromAUAttrPolAndDel(string strAuName)
        {
            PolicyManagerWindowsService.GetLog().Trace("DeleteFromAUAttrPolAndDel>>: " + strAuName);
            AttributePolicyHolder oAttrHolder = _ruleManager.DbManager.GetAttributePolicyInfo();

            // The attribute policy pass is skipped entirely for a null or blank name, or when
            // there are no policies to scan.
            if (!string.IsNullOrWhiteSpace(strAuName) && oAttrHolder != null && oAttrHolder.AttributePolies != null && oAttrHolder.AttributePolies.Count > 0)
            {
                bool updateNeeded = false;
                foreach (var attrPol in oAttrHolder.AttributePolies)
                {
                    if (attrPol.AttributePolicyDefinition != null && attrPol.AttributePolicyDefinition.Count > 0)
                    {
                        foreach (var attrPolDefinition in attrPol.AttributePolicyDefinition)
                        {
                            if (attrPolDefinition.AdminUnit != null && attrPolDefinition.AdminUnit.Count > 0)
                            {
                                // Find only detects whether a match exists; RemoveAll then drops
                                // every match, so duplicates differing only in case are all
                                // removed and updateNeeded records that a save is required.
                                if (attrPolDefinition.AdminUnit.Find(o => string.Compare(o, strAuName, true) == 0) != null)
                                {
                                    attrPolDefinition.AdminUnit.RemoveAll(o => string.Compare(o, strAuName, true) == 0);
                                    updateNeeded = true;
                                }
                            }
                        }
                    }
                }

                if (updateNeeded)
                {
                    _ruleManager.DbManager.SaveAttributePolicyInfo(oAttrHolder);
                }
            }


             // Roles are read fresh from the database here, independently of the attribute policy
             // pass above.
             List<RoleData> lstRoles = _ruleManager.DbManager.GetRoles();

            if(lstRoles != null)
            {
                // Find returns only the first role of this type, so only that role's definitions
                // are edited and saved.
                RoleData delegRole = lstRoles.Find(z => z.RoleType == RoleTypeEnum.DelegatedAttributeSecurity);
                if(delegRole != null && delegRole.RoleDefinition != null && delegRole.RoleDefinition.Count > 0)
                {
                    bool updateNeeded = false;
                    foreach(var roleDef in delegRole.RoleDefinition)
                    {
                        if(roleDef.Scope != null && roleDef.Scope.AttributeSecurityDefinition != null && roleDef.Scope.AttributeSecurityDefinition.Count > 0)
                        {
                            foreach (var attrPolDefinition in roleDef.Scope.AttributeSecurityDefinition)
                            {
                                if (attrPolDefinition.AdminUnit != null && attrPolDefinition.AdminUnit.Count > 0)
                                {
                                    if (attrPolDefinition.AdminUnit.Find(o => string.Compare(o, strAuName, true) == 0) != null)
                                    {
                                        attrPolDefinition.AdminUnit.RemoveAll(o => string.Compare(o, strAuName, true) == 0);
                                        updateNeeded = true;
                                    }
                                }
                            }
                        }
                    }

                    if(updateNeeded)
                    {
                        _ruleManager.DbManager.UpdateRole(delegRole);
                    }
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("DeleteFromAUAttrPolAndDel<<");
        }
        #endregion

        /// <summary>
        /// Deletes an administrative unit by id for administrators only, then removes the unit's
        /// name from policies and roles. The order matters: the extension check must pass before
        /// anything is changed, and the name must be resolved before the delete.
        /// </summary>
        public bool DeleteAdminUnit(Guid auId)
        {
            PolicyManagerWindowsService.GetLog().Trace("DeleteAdminUnit>>");
            if (!ExecutionOperationContext.GetExecutionOperationContext().AccessList.RoleType.HasFlag(RoleTypeEnum.Administrator))
                throw new FaultException(Resource.Error_AccessDenied);

            // Any unit listed in a module's PredefinedAdminUnits is refused, whichever module
            // declares it.
            foreach (var extAdminUnit in _ruleManager.GetModules())
            {
                if (extAdminUnit.PredefinedAdminUnits != null && extAdminUnit.PredefinedAdminUnits.Count > 0)
                {
                    if (extAdminUnit.PredefinedAdminUnits.Any(z => z.Id == auId))
                    {
                        throw new FaultException(Resource.Error_CantDeleteAUFromExtension);
                    }
                }
            }

            // Stays empty when no web query unit carries this id, in which case the attribute
            // policy cleanup below finds nothing to match.
            string auName = string.Empty;
            List<AdminUnitWebQuery> auQueries = _ruleManager.DbManager.GetWebQueryAdminUnits();
            if(auQueries != null && auQueries.Count > 0)
            {
                var bip = auQueries.Find(x => x.AdminUnitId == auId);
                if (bip != null)
                {
                    auName = bip.Name;
                }
            }

            // The name cleanup runs whatever this call returns, so references are pruned even when
            // the delete reports false.
            bool retVal = _ruleManager.DbManager.DeleteAdminUnit(auId);

            DeleteFromAUAttrPolAndDel(auName);

            PolicyManagerWindowsService.GetLog().Trace("DeleteAdminUnit<<");
            return retVal;
        }

        public AdminUnitWebQuery GetAdminUnit(Guid auId)
        {
            PolicyManagerWindowsService.GetLog().Trace("GetAdminUnit>>");
            AdminUnitWebQuery retVal = _ruleManager.DbManager.GetWebQueryAdminUnit(auId);
            PolicyManagerWindowsService.GetLog().Trace("GetAdminUnit<<");
            return retVal;
        }

        /// <summary>
        /// Returns the database result unchanged, with no role check, unlike DeleteAdminUnit.
        /// </summary>
        public List<AdminUnitWebQuery> GetAdminUnits()
        {
            PolicyManagerWindowsService.GetLog().Trace("GetAdminUnits>>");
           List<AdminUnitWebQuery> retVal = _ruleManager.DbManager.GetAdminUnitsObj();
            PolicyManagerWindowsService.GetLog().Trace("GetAdminUnits<<");
            return retVal;
        }

        /// <summary>
        /// The caller's execution context is passed through so the rule manager receives the
        /// initiator's identity and access list; no role check happens at this level.
        /// </summary>
        public MigratResults MigrateRules(MigrateSettings settings)
        {
            PolicyManagerWindowsService.GetLog().Trace("MigrateRules>>");
            ExecutionOperationContext execOperationContext = ExecutionOperationContext.GetExecutionOperationContext();

            MigratResults res = _ruleManager.MigrateRules(settings, execOperationContext);

            PolicyManagerWindowsService.GetLog().Trace("MigrateRules<<");
            return res;
        }

        public List<LicenseProfileData> GetLicenseProfiles()
        {
            PolicyManagerWindowsService.GetLog().Trace("GetLicenseProfiles>>");
            List<LicenseProfileData> retVal = _ruleManager.DbManager.GetLicenseProfiles();
            PolicyManagerWindowsService.GetLog().Trace("GetLicenseProfiles<<");
            return retVal;
        }
        
        public List<InstallHistoryItem> GetInstallHistory()
        {
            PolicyManagerWindowsService.GetLog().Trace("GetInstallHistory>>");
            List<InstallHistoryItem> retVal = _ruleManager.DbManager.GetInstallHistoreis();
            PolicyManagerWindowsService.GetLog().Trace("GetInstallHistory<<");
            return retVal;
        }


        /// <summary>
        /// Stamps identity before saving: an existing CreatorInfo is kept, a missing one is filled
        /// from the current initiator, and ModifyInfo is always replaced with the current
        /// initiator's name and SID.
        /// </summary>
        public bool UpdateLicenseProfile(LicenseProfileData profileData)
        {
            PolicyManagerWindowsService.GetLog().Trace("UpdateLicenseProfile>>");

            ExecutionOperationContext execOperationContext = ExecutionOperationContext.GetExecutionOperationContext();

            if (profileData.CreatorInfo == null)
            {
                profileData.CreatorInfo = new CreatorInfo
                {
                    Type = CreatorIdentityTypeEnum.Individual,
                    DisplayName = execOperationContext.InitiatorName,
                    Tag = execOperationContext.InitiatorSid.ToString()
                };
            }

            profileData.ModifyInfo = new CreatorInfo
            {
                Type = CreatorIdentityTypeEnum.Individual,
                DisplayName = execOperationContext.InitiatorName,
                Tag = execOperationContext.InitiatorSid.ToString()
            };

            bool retVal = _ruleManager.DbManager.UpdateLicenseProfile(profileData);
            PolicyManagerWindowsService.GetLog().Trace("UpdateLicenseProfile<<");
            return retVal;
        }

        public bool DeleteLicenseProfile(Guid profileId)
        {
            PolicyManagerWindowsService.GetLog().Trace("UpdateLicenseProfile>>");
            bool retVal = _ruleManager.DbManager.DeleteLicenseProfile(profileId);
            PolicyManagerWindowsService.GetLog().Trace("UpdateLicenseProfile<<");
            return retVal;
        }

        public LicenseProfileData GetLicenseProfile(Guid profileId)
        {
            PolicyManagerWindowsService.GetLog().Trace("GetLicenseProfile>>");
            LicenseProfileData retVal = _ruleManager.DbManager.GetLicenseProfile(profileId);
            PolicyManagerWindowsService.GetLog().Trace("GetLicenseProfile<<");
            return retVal;
        }

        /// <summary>
        /// These four statistics methods pass straight through to the rule manager, without tracing
        /// or access checks.
        /// </summary>
        public Dictionary<Guid, long> GetLastRuleUsagePeriodInfo()
        {
            return _ruleManager.GetLastRuleUsagePeriodInfo();
        }

        public Dictionary<Guid, long> GetTotalRunsInfo()
        {
            return _ruleManager.GetTotalRunsInfo();
        }

        public Dictionary<Guid, long> GetLastRuleErrorsPeriodInfo()
        {
            return _ruleManager.GetLastRuleErrorsPeriodInfo();
        }

        public Dictionary<Guid, long> GetTotalErrorsInfo()
        {
            return _ruleManager.GetTotalErrorsInfo();            
        }

        /// <summary>
        /// Builds an id-and-name list of rules created from either license optimization template,
        /// returning the rule id as Id and the rule name as Val.
        /// </summary>
        public List<ExtSetVal> ListOptimizationModels()
        {
            List<ExtSetVal> retVal = new List<ExtSetVal>();
            PolicyManagerWindowsService.GetLog().Trace("ListOptimizationModels>>");

            foreach (PolicyRule rule in _ruleManager.GetRulesList(true).Where(z=>z.SourceTemplateRuleId == SharedGuids.DefaultLicenseOptimizationRuleId || z.SourceTemplateRuleId == SharedGuids.DefaultLicenseOptimizationGCCRuleId).ToList())
            {
                // Only PSQueryPolicyRule instances can be excluded; other rule types derived from
                // these templates are always listed.
                if(rule is PSQueryPolicyRule query)
                {
                    // A rule with no FormModelEnabled variable yields null here, which does not
                    // equal "$false", so the rule is listed; only an explicit "$false" in any
                    // letter case excludes it.
                    ExtSetVal _formModelvariableExtVal = query.ActionVarVals.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals("FormModelEnabled", a.Id));
                    if (StringComparer.OrdinalIgnoreCase.Equals("$false",_formModelvariableExtVal?.Val))
                    {
                        //пропускаем модели, у которых задан флажок FormModelEnabled и он = false - значит не скажем клиенту ничего про эту модель
                        continue;
                    }
                }
                retVal.Add(new ExtSetVal
                {
                    Id = rule.RuleId.ToString(),
                    Val = rule.Name
                });
                PolicyManagerWindowsService.GetLog().Trace("ListOptimizationModels>>: {0} | {1}", rule.RuleId.ToString(), rule.Name);
            }


            PolicyManagerWindowsService.GetLog().Trace("ListOptimizationModels<<");
            return retVal;
        }


        /// <summary>
        /// Returns all rules to administrators and read-only administrators; other callers get the
        /// union of rules allowed by each role flag they hold, without duplicate RuleIds. A caller
        /// with none of the three flags below gets an empty list rather than null.
        /// </summary>
        public List<PolicyRule> ListRules()
        {
            PolicyManagerWindowsService.GetLog().Trace("ListRules>>");
            List<PolicyRule> retVal = _ruleManager.GetRulesList(true);

            ExecutionOperationContext execContext = ExecutionOperationContext.GetExecutionOperationContext();

            if (!execContext.AccessList.RoleType.HasFlag(RoleTypeEnum.Administrator)
                && !execContext.AccessList.RoleType.HasFlag(RoleTypeEnum.ReadOnlyAdministrator))
            {
                List<PolicyRule> temp = new List<PolicyRule>();
                //exec rules
                if (execContext.AccessList.RoleType.HasFlag(RoleTypeEnum.ExecuteRule) && retVal != null && retVal.Count > 0)
                {
                    // This branch runs first and assigns temp outright; the later branches only
                    // append rules not already present.
                    temp = retVal.Where(ExecutionOperationContext.CheckRuleAccessForCurrent).ToList(); //basic rules permission
                }

                //scope delegation
                if (execContext.AccessList.RoleType.HasFlag(RoleTypeEnum.DelegatedAttributeSecurity) && retVal != null && retVal.Count > 0)
                {
                    // Uses the same per-rule access predicate as the ExecuteRule branch, so this
                    // adds rules only when the caller lacks ExecuteRule.
                    foreach (var rule in retVal.Where(ExecutionOperationContext.CheckRuleAccessForCurrent).ToList())
                    {
                        if (temp.Find(z => z.RuleId == rule.RuleId) == null)
                        {
                            temp.Add(rule);
                        }
                    }
                }

                //gpo objects manager
                if (execContext.AccessList.RoleType.HasFlag(RoleTypeEnum.GPODelegationManager) && retVal != null && retVal.Count > 0)
                {
                    // GPO delegation managers are granted these three fixed rules by id, without
                    // the per-rule access check.
                    foreach (PolicyRule rule in retVal.Where(z =>
                        z.RuleId == SharedGuids.DefaultUpdateGPOObjectPropertiesRuleId || 
                        z.RuleId == SharedGuids.DefaultDeleteAdObjectsRuleId ||
                        z.RuleId == SharedGuids.DefaultDeleteGPOObjectsRuleId))
                    {
                        if (temp.Find(z => z.RuleId == rule.RuleId) == null)
                        {
                            temp.Add(rule);
                        }
                    }
                }


                retVal = temp;
            }
            
            if (retVal != null)
            {
                PolicyManagerWindowsService.GetLog().Trace("Rules count: {0}", retVal.Count);
            }
            PolicyManagerWindowsService.GetLog().Trace("ListRules<<");
            return retVal;
        }

        /// <summary>
        /// Any failure from the rule manager is rethrown as a FaultException carrying only the
        /// original message, so the stack trace and exception type do not reach the client and the
        /// exit trace is skipped.
        /// </summary>
        public List<RuleScopeValue> GetRulesScopes(List<Guid> rulesList)
        {
            List<RuleScopeValue> retVal = new List<RuleScopeValue>();

            PolicyManagerWindowsService.GetLog().Trace("GetRulesScopes>>");
            try
            {
                ExecutionOperationContext ctx = ExecutionOperationContext.GetExecutionOperationContext();

                retVal = _ruleManager.GetRulesScopes(rulesList, ctx);
            }
            catch (Exception e)
            {
                throw new FaultException(e.Message);
            }
            PolicyManagerWindowsService.GetLog().Trace("<<GetRulesScopes");

            return retVal;
        }

        #region Set Creator and Modifier

        /// <summary>
        /// Marks a rule as created by the service itself, tagging it with the SID of the process's
        /// Windows identity, or with an empty string when no user SID is available.
        /// </summary>
        public static void SetCyverexSoftCreatorInfo(PolicyRule rule)
        {
            string initiatorSid = string.Empty;
            WindowsIdentity current = WindowsIdentity.GetCurrent();
            if (current != null && current.User != null)
            {
                initiatorSid = current.User.ToString();
            }
            rule.CreatorInfo = new CreatorInfo
            {
                Type = CreatorIdentityTypeEnum.CyverexService,
                DisplayName = Resource.Cyverex_Service_CreateBy,
                Tag = initiatorSid
            };
            rule.WhenCreated = DateTime.Now.ToLocalTime();
        }

        /// <summary>
        /// Overwrites any existing CreatorInfo and WhenCreated; callers invoke it only when a rule
        /// is first created, as AddRule does.
        /// </summary>
        public static void SetCreatorInfo(PolicyRule rule, ExecutionOperationContext context) 
        {
            rule.CreatorInfo = new CreatorInfo
            {
                Type = CreatorIdentityTypeEnum.Individual,
                DisplayName = context.InitiatorName,
                Tag = context.InitiatorSid.ToString()
            };
            rule.WhenCreated = DateTime.Now.ToLocalTime();
        }

        /// <summary>
        /// Sets ModifyInfo and WhenUpdated from the current initiator and leaves the creation
        /// fields untouched.
        /// </summary>
        public static void SetModifyInfo(PolicyRule rule, ExecutionOperationContext context)
        {
            rule.ModifyInfo = new CreatorInfo
            {
                Type = CreatorIdentityTypeEnum.Individual,
                DisplayName = context.InitiatorName,
                Tag = context.InitiatorSid.ToString()
            };
            rule.WhenUpdated = DateTime.Now.ToLocalTime();
        }

        /// <summary>
        /// Same stamping as SetModifyInfo but reads the initiator from an
        /// ExecutionOperationContextInfo.
        /// </summary>
        public static void SetModifyInfoInfo(PolicyRule rule, ExecutionOperationContextInfo context)
        {
            rule.ModifyInfo = new CreatorInfo
            {
                Type = CreatorIdentityTypeEnum.Individual,
                DisplayName = context.InitiatorName,
                Tag = context.InitiatorSid.ToString()
            };
            rule.WhenUpdated = DateTime.Now.ToLocalTime();
        }

        #endregion

        /// <summary>
        /// Adds a rule after an access check, creator stamping and conversion of stored
        /// credentials, then clears the roles cache. Administrators always pass; any other caller
        /// needs the ExecuteRule flag and at least one allowed extension. Example: a caller with
        /// ExecuteRule but an empty AllowedExtensions list is refused.
        /// </summary>
        public bool AddRule(PolicyRule rule)
        {
            ExecutionOperationContext execContext = ExecutionOperationContext.GetExecutionOperationContext();
            
            if (!execContext.AccessList.RoleType.HasFlag(RoleTypeEnum.Administrator))
            {
                //check initiator
                if (execContext.AccessList.RoleType.HasFlag(RoleTypeEnum.ExecuteRule))
                {
                    if (execContext.AccessList.AllowedExtensions.Count == 0)
                    {
                        throw new FaultException(Resource.Error_AccessDenied);
                    }

                }
                else
                {
                    throw new FaultException(Resource.Error_AccessDenied);
                }
            }

            // Creator info is stamped before the cast below, so it is set on the object even if
            // the cast then fails.
            SetCreatorInfo(rule, execContext);

            PolicyManagerWindowsService.GetLog().Trace("UpdateRule>>, RuleId:{0}", rule.RuleId.ToString());

            // The rule must be a PSQueryPolicyRule; a direct cast throws InvalidCastException for
            // any other type.
            PSQueryPolicyRule psRule = (PSQueryPolicyRule)rule;

            // Each command block, when present, is passed through
            // DbManager.ConvertXmlPasswordFromPrevVersion with true, and the result replaces the
            // stored text.
            if (psRule.PreCommands != null)
                psRule.PreCommands = DbManager.ConvertXmlPasswordFromPrevVersion(psRule.PreCommands, true);
            if (psRule.PostCommands != null)
                psRule.PostCommands = DbManager.ConvertXmlPasswordFromPrevVersion(psRule.PostCommands, true);
            if (psRule.ActionCommands != null)
                psRule.ActionCommands = DbManager.ConvertXmlPasswordFromPrevVersion(psRule.ActionCommands, true);
            if (psRule.QueryCommands != null)
                psRule.QueryCommands = DbManager.ConvertXmlPasswordFromPrevVersion(psRule.QueryCommands, true);

            // The web form's property and validation commands receive the same conversion as the
            // main command blocks.
            if (psRule.WebFormDefinition != null)
            {
                if (psRule.WebFormDefinition.GetObjectPropertiesCommands != null)
                    psRule.WebFormDefinition.GetObjectPropertiesCommands = DbManager.ConvertXmlPasswordFromPrevVersion(psRule.WebFormDefinition.GetObjectPropertiesCommands, true);
                if (psRule.WebFormDefinition.ValidateCommands != null)
                    psRule.WebFormDefinition.ValidateCommands = DbManager.ConvertXmlPasswordFromPrevVersion(psRule.WebFormDefinition.ValidateCommands, true);
            }

            //vars
            if (psRule.ActionVarVals != null)
            {
                // Variable values are converted only when they look like a serialized credentials
                // element: UTF-16 XML declaration followed by a Credentials element, self-closing,
                // and containing the fixed marker GUID. Other values are stored as given.
                foreach (var actionVar in psRule.ActionVarVals)
                {
                    if (!string.IsNullOrWhiteSpace(actionVar.Val) && actionVar.Val.StartsWith(@"<?xml version=""1.0"" encoding=""utf-16""?><Credentials")
                        && actionVar.Val.EndsWith("/>") && actionVar.Val.Contains("{C809066D-636A-4CA4-ABA6-6E92BF388B51}"))
                    {
                        actionVar.Val = DbManager.ConvertXmlPasswordFromPrevVersion(actionVar.Val, true);
                    }
                }
            }

            if (psRule.QueryVarVals != null)
            {
                // Same test and conversion as the action variables; all three loops must be
                // changed together to keep them consistent.
                foreach (var queryVar in psRule.QueryVarVals)
                {
                    if (!string.IsNullOrWhiteSpace(queryVar.Val) && queryVar.Val.StartsWith(@"<?xml version=""1.0"" encoding=""utf-16""?><Credentials")
                        && queryVar.Val.EndsWith("/>") && queryVar.Val.Contains("{C809066D-636A-4CA4-ABA6-6E92BF388B51}"))
                    {
                        queryVar.Val = DbManager.ConvertXmlPasswordFromPrevVersion(queryVar.Val, true);
                    }
                }
            }
            if (psRule.OutputVarVals != null)
            {
                foreach (var outputVar in psRule.OutputVarVals)
                {
                    if (!string.IsNullOrWhiteSpace(outputVar.Val) && outputVar.Val.StartsWith(@"<?xml version=""1.0"" encoding=""utf-16""?><Credentials") 
                        && outputVar.Val.EndsWith("/>") && outputVar.Val.Contains("{C809066D-636A-4CA4-ABA6-6E92BF388B51}"))
                    {
                        outputVar.Val = DbManager.ConvertXmlPasswordFromPrevVersion(outputVar.Val, true);
                    }
                }
            }

            // The roles cache is cleared only after the rule manager has stored the rule.
            bool retVal = _ruleManager.AddRule(psRule);
            _ruleManager.RolesManager.ClearCache();
            return retVal;
        }

        /// <summary>
        /// Deletion requires execute permission on the rule and is refused while the rule is
        /// running or scheduled. The permission check comes first, so a caller without access gets
        /// access denied even for a busy rule.
        /// </summary>
        public bool DeleteRule(Guid ruleId)
        {
            if (!CanExecuteRule(ruleId))
            {
                throw new FaultException(Resource.Error_AccessDenied);
            }

            if (_ruleManager.IsRuleExecutingOrScheduled(ruleId))
            {
                throw new FaultException(Resource.ErrorIsCurrentluExecuting);
            }

            // Both flags are passed as false; the roles cache is cleared afterwards, as in
            // AddRule.
            bool retValue = _ruleManager.DeleteRule(ruleId, false, false);
            _ruleManager.RolesManager.ClearCache();

            return retValue;
        }

        /// <summary>
        /// Looks up a rule by id with a linear scan of the full rules list. Three special ids skip
        /// the permission check. The two fake query ids return null when no rule exists; any other
        /// missing id is logged and raised as a rule-not-found fault.
        /// </summary>
        public PolicyRule GetRule(Guid ruleId)
        {
            // The enrollment details id bypasses the permission check but, unlike the fake ids,
            // still faults when absent.
            if (ruleId != SharedGuids.SelfServicePasswordSelfServiceEnrollmentDetailsRuleId
                 && ruleId != SharedGuids.FakeSelfServiceQuery
                 && ruleId != SharedGuids.FakeDashBoardsQuery)
            {
                if (!CanExecuteRule(ruleId))
                {
                    throw new FaultException(Resource.Error_AccessDenied);
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("GetRule>>, RuleId:{0}", ruleId.ToString());
            foreach (PolicyRule rule in _ruleManager.GetRulesList(true))
            {
                if (rule.RuleId == ruleId)
                {
                    PolicyManagerWindowsService.GetLog().Trace("GetRule<<, RuleId:{0}, RuleName:{1}", ruleId.ToString(), rule.Name);
                    return rule;
                }
            }
            if (ruleId == SharedGuids.FakeSelfServiceQuery || ruleId == SharedGuids.FakeDashBoardsQuery)
            {
                return null;
            }
            PolicyManagerWindowsService.GetLog().Error("GetRule>>, Not Found RuleId:{0}", ruleId.ToString());
            throw new FaultException(Resource.Error_RuleNotFound);
        }


    }
}
