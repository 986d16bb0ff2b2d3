/*
 * Turns the caller's identity into claims for WCF authorization. Evaluate walks the
 * WindowsClaimSets of the evaluation context and resolves a RolesAccessList from one of three
 * sources, in order: a web delegation header, then an API delegation header, then the Windows user
 * and groups. It maps the list's RoleType flags to claims: an administrator claim, or one claim
 * per operation action URI from the DG and web lists plus the access list itself. All claims go
 * into one system-issued DefaultClaimSet, added once per evaluation through the AuthState kept in
 * the state argument. Tenant-operation claims are added only for PowerShell access-token
 * principals.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Security;
using Cyverex.PolicyManager.Security;

namespace Cyverex.PolicyManager.AccessCheck
{
    class AuthorizationPolicy : IAuthorizationPolicy
    {
        /// <summary>
        /// Supplies RolesManager for every access-list lookup in Evaluate, and when non-null it
        /// lets the initialization check run.
        /// </summary>
        private RuleManager _ruleManager;
        /// <summary>
        /// Claim type for administrator-level callers; its resource is the caller's
        /// RolesAccessList.
        /// </summary>
        public const string administratorClaim = "urn:claimType-cyverex-com:PolicyManager:Administrator";
        /// <summary>
        /// Claim type used in two ways: one claim per allowed operation action URI, and one claim
        /// whose resource is the RolesAccessList.
        /// </summary>
        public const string webadministratorClaim = "urn:claimType-cyverex-com:PolicyManager:WebAdministrator";
        /// <summary>
        /// Claim type whose resource is the AdminPrincipal parsed from a delegation header; it is
        /// not issued on the plain Windows path.
        /// </summary>
        public const string AdminPrincipalClaim = "urn:claimType-cyverex-com:PolicyManager:ap";
        /// <summary>
        /// Claim type whose resources are the URIs in AllowedUnauthorizedTenantOperation; only
        /// AddAllowedTenantOperation issues it.
        /// </summary>
        public const string allowedUnauthorizedOperations = "urn:claimType-cyverex-com:PolicyManager:unAuthOps";
        public const string apiAuthClaim = "urn:claimType-cyverex-com:PolicyManager:ApiAuth";
        /// <summary>
        /// Action URIs granted under allowedUnauthorizedOperations; currently a single entry.
        /// </summary>
        public static readonly string[] AllowedUnauthorizedTenantOperation = new string[]
        {

            "http://Cyverex.PolicyManager/IM365ConfigurationProvider/ConfigureM365"
        };

        public static readonly string[] AllowedSSWebOperation = new string[]
        {
            "http://Cyverex.PolicyManager/IIdentityProvider/ResolveIdentity",
            "http://Cyverex.PolicyManager/IIdentityProvider/ResolveM365Identity",
            "http://Cyverex.PolicyManager/ILicensesInfo/IsFreewareMode",
            "http://Cyverex.PolicyManager/IOktaIntegrationProvider/GetSettings",
            "http://Cyverex.PolicyManager/IRulesManager/RunReusableActionRuleSS",
            "http://Cyverex.PolicyManager/IRulesManager/IsSelfServiceUserEnrolled",
            "http://Cyverex.PolicyManager/IRulesManager/IsSelfServiceEnable",
            "http://Cyverex.PolicyManager/ISettingsManager/GetWebSettings",
            "http://Cyverex.PolicyManager/IRulesManager/GetRulesRestrictions",
            "http://Cyverex.PolicyManager/ISettingsManager/GetParameterContent",
            "http://Cyverex.PolicyManager/IRulesManager/CheckAsyncOps",
            "http://Cyverex.PolicyManager/IServiceInfo/GetServiceInfo",
            "http://Cyverex.PolicyManager/IServiceInfo/GetModulesInfo",
            "http://Cyverex.PolicyManager/ISettingsManager/GetAttributePolicyInfo",
            "http://Cyverex.PolicyManager/IRulesManager/GetRulesScopes",
            "http://Cyverex.PolicyManager/ISessionCallbackControl/Notify",
            "http://Cyverex.PolicyManager/ISettingsManager/GetExtStatus",
            "http://Cyverex.PolicyManager/ISettingsManager/GetExtStatuses",
            "http://Cyverex.PolicyManager/ISettingsManager/GetExtSetting",
            "http://Cyverex.PolicyManager/ISettingsManager/GetTenantInfo",
            "http://Cyverex.PolicyManager/ISettingsManager/GetScopesLimitInfo",
            "http://Cyverex.PolicyManager/ISettingsManager/UpdateUserPreferences",
            "http://Cyverex.PolicyManager/ISettingsManager/GetUserPreferences",
            "http://Cyverex.PolicyManager/IRunHistoryManager/GetChangeHistoryRecords",
            "http://Cyverex.PolicyManager/IWebThemeManager/GetImage",
            "http://Cyverex.PolicyManager/IRulesManager/ListOptimizationModels",
            "http://Cyverex.PolicyManager/ISettingsManager/SaveLicenseProfilesGeneralSettings",
            "http://Cyverex.PolicyManager/ISettingsManager/GetLicenseProfilesGeneralSettings",

        };
        /// <summary>
        /// Operations granted to SelfServiceUsers or SelfServiceScopedUsers roles; each URI becomes
        /// one webadministratorClaim whose resource is that string.
        /// </summary>
        static readonly string[] AllowedWebOperation = new string[]
        {
            "http://Cyverex.PolicyManager/IIdentityProvider/ResolveIdentity",
            "http://Cyverex.PolicyManager/IIdentityProvider/ResolveM365Identity",
            "http://Cyverex.PolicyManager/ILicensesInfo/IsFreewareMode",
            "http://Cyverex.PolicyManager/IOktaIntegrationProvider/GetSettings",
            "http://Cyverex.PolicyManager/IRulesManager/IsSelfServiceUserEnrolled",
            "http://Cyverex.PolicyManager/IRunHistoryManager/GetChangeHistoryRecords",
            "http://Cyverex.PolicyManager/IRulesManager/IsSelfServiceEnable",
            "http://Cyverex.PolicyManager/IRulesManager/PreviewQueryRule",
            "http://Cyverex.PolicyManager/IRulesManager/RunReusableActionRule",
            "http://Cyverex.PolicyManager/IRulesManager/RunReusableActionRuleSS",
            "http://Cyverex.PolicyManager/ISettingsManager/GetParameterContent",
            "http://Cyverex.PolicyManager/IModulesManager/GetModules",
            "http://Cyverex.PolicyManager/IRulesManager/ListRules",
            "http://Cyverex.PolicyManager/IRulesManager/GetRulesScopes",
            "http://Cyverex.PolicyManager/IRulesManager/GetRulesRestrictions",
            "http://Cyverex.PolicyManager/IServiceInfo/GetResourcesAccessList",
            "http://Cyverex.PolicyManager/IServiceInfo/GetServiceInfo",
            "http://Cyverex.PolicyManager/IServiceInfo/GetModulesInfo",
            "http://Cyverex.PolicyManager/IServiceInfo/GetVersion",
            "http://Cyverex.PolicyManager/ISettingsManager/GetExtStatus",
            "http://Cyverex.PolicyManager/ISettingsManager/GetExtStatuses",
            "http://Cyverex.PolicyManager/ISettingsManager/GetExtSetting",
            "http://Cyverex.PolicyManager/ISettingsManager/UpdateUserPreferences",
            "http://Cyverex.PolicyManager/ISettingsManager/GetUserPreferences",
            "http://Cyverex.PolicyManager/IRunHistoryManager/GetTimeSaveRecordsRange",
            "http://Cyverex.PolicyManager/IRunHistoryManager/GetObjectHistoryHTML",
            "http://Cyverex.PolicyManager/IRunHistoryManager/DownloadReport",
            "http://Cyverex.PolicyManager/IRunHistoryManager/AddWebLoginRecord",
            "http://Cyverex.PolicyManager/IRulesManager/CheckAsyncOps",
            "http://Cyverex.PolicyManager/ISettingsManager/GetAttributePolicyInfo",
            "http://Cyverex.PolicyManager/IActivationManager/ShowActivate",
            "http://Cyverex.PolicyManager/ISettingsManager/GetWebSettings",
            "http://Cyverex.PolicyManager/ISettingsManager/GetTenantInfo",
            "http://Cyverex.PolicyManager/ISettingsManager/GetScopesLimitInfo",
            "http://Cyverex.PolicyManager/IWebThemeManager/GetImage",
            "http://Cyverex.PolicyManager/IRulesManager/ListOptimizationModels",
            "http://Cyverex.PolicyManager/IRulesManager/GetLicenseProfiles",
            "http://Cyverex.PolicyManager/IRulesManager/GetLicenseProfile",
            "http://Cyverex.PolicyManager/IRulesManager/MigrateRules",
            "http://Cyverex.PolicyManager/IRulesManager/UpdateLicenseProfile",
            "http://Cyverex.PolicyManager/IRulesManager/DeleteLicenseProfile",
            "http://Cyverex.PolicyManager/ISettingsManager/SaveLicenseProfilesGeneralSettings",
            "http://Cyverex.PolicyManager/ISettingsManager/GetLicenseProfilesGeneralSettings",
        };

        /// <summary>
        /// Operations for DelegatedGroups roles, issued the same way; a caller holding both this
        /// role and a self-service role receives both lists, so URIs present in both lists appear
        /// as duplicate claims.
        /// </summary>
        static readonly string[] AllowedDGOperation = new string[]
        {
             "http://Cyverex.PolicyManager/IIdentityProvider/ResolveIdentity",
             "http://Cyverex.PolicyManager/IIdentityProvider/ResolveM365Identity",
             "http://Cyverex.PolicyManager/IExtensionsManager/GetExtensionsData",
             "http://Cyverex.PolicyManager/IGroupsManager/AddGroup",
             "http://Cyverex.PolicyManager/IGroupsManager/DeleteGroup",
             "http://Cyverex.PolicyManager/IGroupsManager/GetGroup",
             "http://Cyverex.PolicyManager/IGroupsManager/ListGroups",
             "http://Cyverex.PolicyManager/IGroupsManager/PreviewGroup",
             "http://Cyverex.PolicyManager/IGroupsManager/PreviewGroupRules",
             "http://Cyverex.PolicyManager/IGroupsManager/RunGroupNow",
             "http://Cyverex.PolicyManager/IGroupsManager/UpdateGroup",
             "http://Cyverex.PolicyManager/ILicensesInfo/GetLicensesInfo",
             "http://Cyverex.PolicyManager/ILicensesInfo/IsFreewareMode",
             "http://Cyverex.PolicyManager/IModulesManager/GetCommandsDef",
             "http://Cyverex.PolicyManager/IModulesManager/GetModules",
             "http://Cyverex.PolicyManager/IModulesManager/IsDesignModeEnabled",
             "http://Cyverex.PolicyManager/IModulesManager/IsDebugLogEnabled",
             "http://Cyverex.PolicyManager/IOktaIntegrationProvider/GetSettings",
			 "http://Cyverex.PolicyManager/IRulesManager/GetPropertiesList",
             "http://Cyverex.PolicyManager/IRulesManager/ListRules",
             "http://Cyverex.PolicyManager/IReplication/GetServerInfo",
             "http://Cyverex.PolicyManager/IServiceInfo/GetModulesInfo",
             "http://Cyverex.PolicyManager/IServiceInfo/GetVersion",
             "http://Cyverex.PolicyManager/IServiceInfo/GetServiceInfo",
             "http://Cyverex.PolicyManager/IServiceInfo/GetResourcesAccessList",
             "http://Cyverex.PolicyManager/ISettingsManager/BrowseADContainers",
             "http://Cyverex.PolicyManager/ISettingsManager/UpdateUserPreferences",
             "http://Cyverex.PolicyManager/ISettingsManager/GetUserPreferences",
             "http://Cyverex.PolicyManager/ISettingsManager/GetExtStatus",
             "http://Cyverex.PolicyManager/ISettingsManager/GetExtStatuses",
             "http://Cyverex.PolicyManager/ISettingsManager/GetExtSetting",
             "http://Cyverex.PolicyManager/ISettingsManager/GetReplicationSettings",
             "http://Cyverex.PolicyManager/ISettingsManager/GetSettings",
             "http://Cyverex.PolicyManager/ISettingsManager/IsFirstRun",
             "http://Cyverex.PolicyManager/IRunHistoryManager/GetTimeSaveRecordsRange",
             "http://Cyverex.PolicyManager/IRunHistoryManager/GetRecordsForRule",
             "http://Cyverex.PolicyManager/IRunHistoryManager/GetReportXSLT",
             "http://Cyverex.PolicyManager/IRulesManager/AddAdminUnit",
             "http://Cyverex.PolicyManager/IRulesManager/UpdateAdminUnit",
             "http://Cyverex.PolicyManager/IRulesManager/DeleteAdminUnit",
             "http://Cyverex.PolicyManager/IRulesManager/GetAdminUnit",
             "http://Cyverex.PolicyManager/IRulesManager/GetAdminUnits",
             "http://Cyverex.PolicyManager/IRulesManager/RunReusableActionRule",
             "http://Cyverex.PolicyManager/IRulesManager/GetLicenseProfiles",
             "http://Cyverex.PolicyManager/IRulesManager/GetLicenseProfile",
             "http://Cyverex.PolicyManager/IRulesManager/MigrateRules",
             "http://Cyverex.PolicyManager/IRulesManager/UpdateLicenseProfile",
             "http://Cyverex.PolicyManager/IRulesManager/DeleteLicenseProfile",
             "http://Cyverex.PolicyManager/ISettingsManager/SaveLicenseProfilesGeneralSettings",
             "http://Cyverex.PolicyManager/ISettingsManager/GetLicenseProfilesGeneralSettings",

             "http://Cyverex.PolicyManager/IModulesManager/IsTerminationEnabled",
        };

        /// <summary>
        /// A new GUID per instance, returned through Id as this policy's identifier.
        /// </summary>
        string id = Guid.NewGuid().ToString();

        public AuthorizationPolicy(RuleManager ruleManager)
        {
            this._ruleManager = ruleManager;
        }

        /// <summary>
        /// Per-evaluation state carried in Evaluate's ref argument; ClaimsAdded stops the claims
        /// being added a second time when the same evaluation calls Evaluate again.
        /// </summary>
        public class AuthState
        {
            public bool ClaimsAdded { get; set; }
        }

        /// <summary>
        /// The WCF authorization pipeline calls this; state starts null and is the same object on
        /// later calls within one evaluation. It returns true, signalling that no further calls are
        /// needed, even when no claims were found.
        /// </summary>
        public bool Evaluate(EvaluationContext evaluationContext, ref object state)
        {
            PolicyManagerWindowsService.GetLog().Trace("Evaluate>>");

            // The initialization check is skipped when no RuleManager was supplied or when
            // RuleManager.IgnoreAccessCheckToDo is set.
            if (_ruleManager != null && !RuleManager.IgnoreAccessCheckToDo)
            {
                RulesService.CheckInitialization();
            }


            AuthState es = null;
            // On the first call, create the state and hand it back through ref so that later calls
            // see ClaimsAdded.
            if (state == null)
            {
                es = new AuthState();
                state = es;
            }
            else
            {
                // Precondition: a non-null state must be an AuthState from an earlier call, or
                // this cast throws InvalidCastException.
                es = (AuthState)state;
            }

            if (!es.ClaimsAdded)
            {
                // Claims from every Windows claim set are collected here and published as a single
                // claim set after the loop.
                IList<Claim> ls = new List<Claim>();

                foreach (var cs in evaluationContext.ClaimSets)
                {

                    // Only Windows-authenticated claim sets contribute; any other kind of claim
                    // set is passed over.
                    if (cs is WindowsClaimSet)
                    {
                        RolesAccessList ral = null;
                        AdminPrincipal adminPrincipal = null;
                        // The web delegation header takes precedence: the API header is read only
                        // when this one is null or whitespace.
                        string userClaimsString = RulesService.GetHeader("web-user-claims", "ns");

                        if (!string.IsNullOrWhiteSpace(userClaimsString))
                        {
                            PolicyManagerWindowsService.GetLog().Trace($"web-user-claims present");
                            // Delegation header provided
                            try
                            {
                                // If parsing or the access-list lookup throws, the error is only
                                // traced. In that case ral stays null, so this claim set yields no
                                // role claims and no AdminPrincipalClaim.
                                adminPrincipal = userClaimsString.ToAdminPrincipal();
                                ral = _ruleManager.RolesManager.GetAccessList(adminPrincipal);
                                ls.Add(new Claim(AdminPrincipalClaim, adminPrincipal, Rights.PossessProperty));
                            }
                            catch (Exception ex)
                            {
                                PolicyManagerWindowsService.GetLog().Trace(ex, "Evaluate");
                            }
                        }
                        else
                        {

                          
                            // API delegation: the header value is passed through
                            // DiffieHellman.DcDiffieHellman and then parsed as AuthenticationInfo
                            // XML.
                            userClaimsString = RulesService.GetHeader("api-user-claims", "ns");

                            if (!string.IsNullOrWhiteSpace(userClaimsString))
                            {
                                PolicyManagerWindowsService.GetLog().Trace($"api-user-claims present");
                                // API Delegation header provided
                                try
                                {
                                    var pi = Api.Core.Contracts.Security.AuthenticationInfo.FromXml(DiffieHellman.DcDiffieHellman(userClaimsString));
                                    // A null parse result is turned into an exception so it takes
                                    // the same trace-and-skip path as a malformed header.
                                    if (pi == null)
                                    {
                                        throw new InvalidOperationException();
                                    }

                                    adminPrincipal = pi.ToAdminPrincipal();
                                    ral = _ruleManager.RolesManager.GetAccessList(adminPrincipal);
                                    ls.Add(new Claim(AdminPrincipalClaim, adminPrincipal, Rights.PossessProperty));
                                }
                                catch (Exception ex)
                                {
                                    PolicyManagerWindowsService.GetLog().Trace(ex, "Evaluate");
                                }
                            }
                            else
                            {
                                // With no delegation header, the access list comes from the
                                // Windows user and its groups; a missing WindowsIdentity passes
                                // null for both.
                                var wcs = (WindowsClaimSet)cs;
                                ral = _ruleManager.RolesManager.GetAccessList(wcs.WindowsIdentity?.User,
                                    wcs.WindowsIdentity?.Groups);
                            }

                        }

                        // Without an access list, nothing is issued for this claim set.
                        if (ral != null)
                        {

                            // Any one of the three admin flags produces a single
                            // administratorClaim and skips the operation lists and the tenant
                            // operations entirely. For example, RoleType = LocalAdmins |
                            // SelfServiceUsers yields only the administrator claim.
                            if (ral.RoleType.HasFlag(RoleTypeEnum.Administrator)
                                || ral.RoleType.HasFlag(RoleTypeEnum.LocalAdmins)
                                || ral.RoleType.HasFlag(RoleTypeEnum.DomainAdmins)
                            )
                            {

                                ls.Add(new Claim(administratorClaim, ral, Rights.PossessProperty));
                                PolicyManagerWindowsService.GetLog().Trace("Evaluate - Add administratorClaim");

                            }
                            else
                            {
                                // The delegated-group and self-service flags are checked
                                // independently, so both blocks can run for the same caller.
                                if (ral.RoleType.HasFlag(RoleTypeEnum.DelegatedGroups))
                                {
                                    foreach (var s in AllowedDGOperation)
                                        ls.Add(new Claim(webadministratorClaim, s, Rights.PossessProperty));

                                    ls.Add(new Claim(webadministratorClaim, ral, Rights.PossessProperty));
                                    PolicyManagerWindowsService.GetLog().Trace("Evaluate - Add DG administratorClaim");
                                }
                                // SelfServiceUsers takes precedence over SelfServiceScopedUsers;
                                // both grant the same AllowedWebOperation list, so the else-if
                                // keeps that list from being added twice.
                                if (ral.RoleType.HasFlag(RoleTypeEnum.SelfServiceUsers))
                                {
                                    foreach (var s in AllowedWebOperation)
                                        ls.Add(new Claim(webadministratorClaim, s, Rights.PossessProperty));

                                    ls.Add(new Claim(webadministratorClaim, ral, Rights.PossessProperty));
                                    PolicyManagerWindowsService.GetLog().Trace("Evaluate - Add webadministratorClaim");
                                }
                                else if (ral.RoleType.HasFlag(RoleTypeEnum.SelfServiceScopedUsers))
                                {

                                    foreach (var s in AllowedWebOperation)
                                        ls.Add(new Claim(webadministratorClaim, s, Rights.PossessProperty));

                                    ls.Add(new Claim(webadministratorClaim, ral, Rights.PossessProperty));
                                    PolicyManagerWindowsService.GetLog().Trace("Evaluate - Add SS webadministratorClaim");
                                }

                                // Runs for every non-admin role that has an access list, even one
                                // with none of the flags above; it adds nothing unless the
                                // principal came from a PowerShell access token.
                                AddAllowedTenantOperation(adminPrincipal, ls);
                            }
                        }
                    }

                }

                // On the first call, the evaluation receives a claim set from this policy even
                // when ls is empty.
                evaluationContext.AddClaimSet(this, new DefaultClaimSet(Issuer, ls));

                // Set only after the claim set is added, so a later call with the same state adds
                // nothing.
                es.ClaimsAdded = true;
                PolicyManagerWindowsService.GetLog().Trace("Evaluate<<");
            }
            return true;
        }



        /// <summary>
        /// Issuer of the claim set built in Evaluate: the built-in system claim set.
        /// </summary>
        public ClaimSet Issuer
        {
            get { return ClaimSet.System; }
        }

        /// <summary>
        /// Appends the tenant-operation claims only when the principal's AuthenticationType string
        /// equals the enum name of IdentityType.AccessToken_PowerShell; a null principal, as on the
        /// plain Windows path, returns at once.
        /// </summary>
        void AddAllowedTenantOperation(AdminPrincipal adminPrincipal, IList<Claim> claims)
        {
            if (adminPrincipal == null || adminPrincipal?.AuthenticationType != IdentityType.AccessToken_PowerShell.ToString())
            {
                return;
            }

            foreach (var s in AllowedUnauthorizedTenantOperation)
                claims.Add(new Claim(allowedUnauthorizedOperations, s, Rights.PossessProperty));

            PolicyManagerWindowsService.GetLog().Trace("AddAllowedTenantOperation - Add unauthorized tenant operations");
        }

        /// <summary>
        /// Returns the per-instance GUID string set when the object is created.
        /// </summary>
        public string Id
        {
            get { return id; }
        }
    }
}
