/*
 * Fills in the missing Microsoft 365 and on-premises Windows identities of an admin principal that
 * arrives with an Okta identity, using extension status and settings read through DbManager.
 * ResolveIdentity runs three ordered steps. First it goes from Okta to Microsoft 365 when that
 * extension is on. Next it goes from Microsoft 365 to Windows when both the AD and hybrid
 * extensions are on. Last, only if both are still missing, it goes from Okta straight to Windows
 * when AD is on. Each private resolver reads its settings fresh, returns null on invalid settings
 * and blocks on an async provider call, and the result is a new principal built from whichever
 * identities ended up non-null.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;

using Cyverex.Api.OAuth.Wrappers;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Domains;
using Cyverex.PolicyManager.Common.Security;
using Cyverex.PolicyManager.Model;
using Cyverex.PolicyManager.Utils;

namespace Cyverex.PolicyManager.Security
{
    /// <summary>
    /// Identity provider for the hybrid scenario: an Okta principal fronting both
    /// Microsoft 365 and on-premises AD identities. Given a partial
    /// <see cref="AdminPrincipal"/> carrying an <see cref="OktaIdentity"/>, it resolves
    /// the Entra ID counterpart and/or the on-premises AD counterpart, depending on
    /// which extensions are enabled.
    /// </summary>
    internal sealed class HybridIdentityProvider
    {
        /// <summary>
        /// Source of the extension switches, the Okta and Microsoft 365 settings, the managed
        /// domain and the default AD credential; every lookup reads it again rather than caching
        /// anything.
        /// </summary>
        private readonly DbManager dbManager;

        internal HybridIdentityProvider(DbManager dbManager)
        {
            // Fails at construction so no resolver later dereferences a null store.
            if (dbManager == null)
            {
                throw new ArgumentNullException(nameof(dbManager));
            }
            this.dbManager = dbManager;
        }

        /// <summary>
        /// Enriches the supplied principal with the counterpart identities derivable
        /// from its existing identity set. The returned principal contains the Okta,
        /// Microsoft 365 and Windows identities of the input and any resolved
        /// counterpart identities.
        /// </summary>
        /// <param name="adminPrincipal">
        /// Partial principal, typically containing only an <see cref="OktaIdentity"/>.
        /// </param>
        /// <returns>
        /// A new <see cref="AdminPrincipal"/> containing the input's Okta, Microsoft 365
        /// and Windows identities plus any counterpart identities successfully resolved.
        /// </returns>
        internal Cyverex.PolicyManager.Common.Security.AdminPrincipal ResolveIdentity(Cyverex.PolicyManager.Common.Security.AdminPrincipal adminPrincipal)
        {
            if(adminPrincipal is null)
            {
                throw new ArgumentNullException(nameof(adminPrincipal));
            }

            // Only these three identity kinds are read, so any other identity in the input
            // principal does not reach the returned principal.
            OktaIdentity oktaIdentity = adminPrincipal.GetOktaIdentity();
            Ms365Identity ms365Identity = adminPrincipal.GetMs365Identity();
            WinIdentity winIdentity = adminPrincipal.GetWinIdentity();

            // Step one: an existing Microsoft 365 identity is kept as it is; only a missing one is
            // looked up from the Okta claims.
            if(oktaIdentity != null && ms365Identity == null)
            {
                if (IsMs365ExtEnabled())
                {
                    ms365Identity = ResolveMs365ByOktaIdentity(oktaIdentity);
                }
                else
                {
                    PolicyManagerWindowsService.GetLog().Trace($"ResolveIdentity Skip lookup Ms365Identity," +
                        $" reason: Ms365 ext disabled.");
                }
            }

            // Step two also runs when the Microsoft 365 identity came with the input rather than
            // from step one. Both the AD and hybrid switches must pass, and each failing switch
            // logs its own trace line, so both lines may appear.
            if(ms365Identity != null && winIdentity == null)
            {
                bool adEnabled = IsAdExtEnabled();
                bool hybridEnabled = IsHybridExtEnabled();

                if (adEnabled && hybridEnabled)
                {
                    winIdentity = ResolveWinByMs365Identity(ms365Identity);
                }
                else
                {
                    if (!adEnabled)
                    {
                        PolicyManagerWindowsService.GetLog().Trace($"ResolveIdentity Skip lookup OnPremIdentity," +
                            $" reason: AD ext disabled.");
                    }
                    if (!hybridEnabled)
                    {
                        PolicyManagerWindowsService.GetLog().Trace($"ResolveIdentity Skip lookup OnPremIdentity," +
                            $" reason: Hybrid ext disabled.");
                    }
                }
            }

            // Fallback for when step one produced nothing because the switch was off, the settings
            // were invalid or there was no match. Only the AD switch is checked here, not the
            // hybrid one. Example: the input holds only Okta, the Microsoft 365 switch is off and
            // AD is on, so step one is skipped, step two is skipped and this step resolves
            // Windows.
            if(oktaIdentity != null && ms365Identity == null && winIdentity == null)
            {
                bool adEnabled = IsAdExtEnabled();
                if (adEnabled)
                {
                    winIdentity = ResolveWinByOktaIdentity(oktaIdentity);
                }
                else if (!adEnabled)
                {
                    PolicyManagerWindowsService.GetLog().Trace($"ResolveIdentity Skip lookup OnPremIdentity," +
                        $" reason: AD ext disabled.");
                }
            }

            // The list order is Okta, Microsoft 365, Windows, and the authentication type is
            // copied from the input.
            List<AdminIdentity> resolvedIdentities = new List<AdminIdentity>();

            if (oktaIdentity != null)
            {
                resolvedIdentities.Add(oktaIdentity);
            }

            if (ms365Identity != null)
            {
                resolvedIdentities.Add(ms365Identity);
            }

            if (winIdentity != null)
            {
                resolvedIdentities.Add(winIdentity);
            }

            return new Cyverex.PolicyManager.Common.Security.AdminPrincipal(adminPrincipal.AuthenticationType, resolvedIdentities);
        }

        /// <summary>
        /// Reads the stored status for the AD extension key; ResolveIdentity treats a true result
        /// as permission for both on-premises lookups.
        /// </summary>
        private bool IsAdExtEnabled()
        {
            return this.dbManager.GetExtDisabledStatus("PM.Ext.AD");
        }

        /// <summary>
        /// Uses the same key as the Microsoft 365 settings loaded by
        /// IdentityProviderUtils.GetMs365Settings; a true result lets step one run.
        /// </summary>
        private bool IsMs365ExtEnabled()
        {
            return this.dbManager.GetExtDisabledStatus("Office365Ext");
        }

        /// <summary>
        /// Checked only for the Microsoft 365 to Windows step.
        /// </summary>
        private bool IsHybridExtEnabled()
        {
            return this.dbManager.GetExtDisabledStatus("PM.Ext.MSHybrid");
        }

        /// <summary>
        /// Both settings are read and validated before any network call, and the Okta validation
        /// here also demands a Microsoft 365 anchor. A null return lets ResolveIdentity fall
        /// through to the direct Okta to Windows step.
        /// </summary>
        private Ms365Identity ResolveMs365ByOktaIdentity(OktaIdentity oktaIdentity)
        {
            OktaSettings oktaSettings = IdentityProviderUtils.GetOktaSettings(this.dbManager);
            Ms365ExtSettings ms365Settings = IdentityProviderUtils.GetMs365Settings(this.dbManager);

            if (!IdentityProviderUtils.IsOktaSettingsValid(oktaSettings, true, false))
            {
                PolicyManagerWindowsService.GetLog().Trace($"ResolveMs365ByOktaIdentity: OktaSettings are invalid.");
                return null;
            }

            if (!IdentityProviderUtils.IsMs365SettingsValid(ms365Settings))
            {
                PolicyManagerWindowsService.GetLog().Trace($"ResolveMs365ByOktaIdentity: Ms365Settings are invalid.");
                return null;
            }

            Ms365IdentityProvider ms365IdentityProvider = new Ms365IdentityProvider(
                ms365Settings.Credential,
                ms365Settings.TenantId,
                ms365Settings.AzureEnvironment);

            // The Microsoft 365 attribute named by GetMs365Anchor is matched against the value of
            // the configured Okta claim. GetAwaiter().GetResult() blocks the caller and rethrows
            // the provider's exception directly, not wrapped in an AggregateException.
            return ms365IdentityProvider.ResolveIdentityAsync(
                GetMs365Anchor(oktaSettings),
                GetOktaAnchorValue(oktaSettings, oktaIdentity)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Example: a blank or whitespace Ms365Anchor gives "userPrincipalName", while "mail" is
        /// returned unchanged.
        /// </summary>
        private static string GetMs365Anchor(OktaSettings oktaSettings)
        {
            const string Default = "userPrincipalName";

            if (!string.IsNullOrWhiteSpace(oktaSettings.Ms365Anchor))
            {
                return oktaSettings.Ms365Anchor;
            }
            return Default;
        }

        private static string GetOktaAnchorValue(OktaSettings oktaSettings, OktaIdentity oktaIdentity)
        {
            // Builds the claim type by prefixing "urn:okta:" to the anchor, which defaults to
            // "sub"; an anchor of "email" searches "urn:okta:email". The result is null when the
            // identity has no such claim, and that null is passed on to the provider.
            string oktaAnchor = string.IsNullOrWhiteSpace(oktaSettings.Anchor) ? "sub" : oktaSettings.Anchor;
            string claimType = "urn:okta:" + oktaAnchor;
            return oktaIdentity.FindFirst(claim => claim.Type == claimType)?.Value;
        }

        /// <summary>
        /// Does no settings validation of its own: the managed domain and default AD credential
        /// come straight from CPSHost, and the whole Microsoft 365 identity is handed to the
        /// on-premises provider.
        /// </summary>
        private WinIdentity ResolveWinByMs365Identity(Ms365Identity ms365Identity)
        {
            ManagedDomainsRootNode managedDomain = CPSHost.GetCurrentManagedDomainSettings(this.dbManager);
            PSCredential adCredential = CPSHost.GetDefaultADCredential(this.dbManager);

            OnPremIdentityProvider onPremIdentityProvider = new OnPremIdentityProvider(managedDomain, adCredential);
            return onPremIdentityProvider.ResolveIdentityAsync(ms365Identity).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Requires valid Okta settings that include a Microsoft 365 anchor. That anchor names the
        /// attribute searched on-premises, and the Okta claim value is the search value, the same
        /// pair that ResolveMs365ByOktaIdentity uses.
        /// </summary>
        private WinIdentity ResolveWinByOktaIdentity(OktaIdentity oktaIdentity)
        {
            OktaSettings oktaSettings = IdentityProviderUtils.GetOktaSettings(this.dbManager);
            if (!IdentityProviderUtils.IsOktaSettingsValid(oktaSettings, true, false))
            {
                PolicyManagerWindowsService.GetLog().Trace($"ResolveWinByOktaIdentity: OktaSettings are invalid.");
                return null;
            }

            ManagedDomainsRootNode managedDomain = CPSHost.GetCurrentManagedDomainSettings(this.dbManager);
            PSCredential adCredential = CPSHost.GetDefaultADCredential(this.dbManager);

            OnPremIdentityProvider onPremIdentityProvider = new OnPremIdentityProvider(managedDomain, adCredential);
            return onPremIdentityProvider.ResolveIdentityAsync(
                GetMs365Anchor(oktaSettings),
                GetOktaAnchorValue(oktaSettings, oktaIdentity)).GetAwaiter().GetResult();
        }
    }

}
