/*
 * Presents the single Office 365 tenant stored in the configuration database as a set of at most
 * one managed tenant. GetManagedTenant builds that tenant from five separate parameter queries,
 * each run through GetDbValue. The public read methods call GetManagedTenant on every request and
 * then filter the result by Id or domain name. The tenant domain parameter decides whether a
 * tenant exists: when it is blank, the lookups return an empty query or null.
 */
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Misc;
using Cyverex.Api.Core.Contracts.BusinessRules;
using Cyverex.Api.Core.Contracts.BusinessRules.BusinessRulesCollectionHolder;
using Cyverex.Api.Core.Contracts.Misc;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Converters;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.Graph.Common;
using Cyverex.Graph.Common.Diagnostics;
using Cyverex.Graph.Common.FunctionResult;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.ManagementPackEntities;
using Cyverex.PolicyManager.Common.Rule;
using System;
using System.Linq;

namespace Cyverex.Api.Core.Providers
{
    internal sealed class ManagedTenantProvider : IManagedTenantProvider
    {
        /// <summary>
        /// Each query reads one parameter of the Office365Ext extension. GetDbValue uses only the
        /// paramVal of the first row.
        /// </summary>
        private const string TenantDomainQuery = @"SELECT paramVal FROM configExtDb WHERE extID = 'Office365Ext' AND extParamID = 'Office365_TenantDomain'";
        private const string UsageLocationQuery = @"SELECT paramVal FROM configExtDb WHERE extID = 'Office365Ext' AND extParamID = 'Office365_UsageLocation'";
        private const string AzureEnvironmentQuery = @"SELECT paramVal FROM configExtDb WHERE extID = 'Office365Ext' AND extParamID = 'Office365_AzureEnvironment'";
        private const string SpEnabledQuery = @"SELECT paramVal FROM configExtDb WHERE extID = 'Office365Ext' AND extParamID = 'Office365_UseSharepointOnline'";
        private const string TeamsEnabledQuery = @"SELECT paramVal FROM configExtDb WHERE extID = 'Office365Ext' AND extParamID = 'Office365_UseLyncOnline'";

        private readonly ICommunicationManager communicationManager;

        public ManagedTenantProvider(ICommunicationManager communicationManager)
        {
            this.communicationManager = communicationManager;
        }

        public managedTenant Add(AuthenticationInfo authInfo, managedTenant rule)
        {
            throw new NotImplementedException();
        }

        public bool Delete(AuthenticationInfo authInfo, string id)
        {
            throw new NotImplementedException();
        }

        public IQueryable<managedTenant> Get(AuthenticationInfo authInfo, IAdditionalRequestQueryOptions requestOptions)
        {
            // A missing tenant yields an empty query rather than null, so callers can enumerate
            // the result directly.
            var managedTenant = this.GetManagedTenant(authInfo);

            if (managedTenant != null)
            {
                return (new managedTenant[] 
                {
                    this.GetManagedTenant(authInfo)
                }).AsQueryable();
            }
            else
            {
                return Enumerable.Empty<managedTenant>().AsQueryable();
            }
        }

        public managedTenant GetById(AuthenticationInfo authInfo, string id, IAdditionalRequestQueryOptions requestOptions)
        {
            var managedTenant = this.GetManagedTenant(authInfo);

            // When no tenant exists, the null-conditional turns its Id into null. That fails to
            // match any non-null id, so null is returned. Id comparison ignores case.
            return StringComparer.OrdinalIgnoreCase.Equals(managedTenant?.Id, id) 
                ? managedTenant 
                : null;
        }

        public IQueryable<managedTenant> GetByName(AuthenticationInfo authInfo, string name, IAdditionalRequestQueryOptions requestOptions)
        {
            var managedTennant = this.GetManagedTenant(authInfo);

            // Matches DomainName ignoring case. For example, a name of "CORP.EXAMPLE.COM" matches
            // a stored "corp.example.com". A mismatch or a missing tenant yields an empty query.
            return managedTennant != null && StringComparer.OrdinalIgnoreCase.Equals(managedTennant.DomainName, name)
                ? (new managedTenant[]
                {
                    this.GetManagedTenant(authInfo)
                }).AsQueryable()
                : Enumerable.Empty<managedTenant>().AsQueryable();
        }

        private managedTenant GetManagedTenant(AuthenticationInfo authInfo)
        {
            // The tenant domain is read first, and the other four values are fetched only when it
            // is non-blank. This avoids four queries when no tenant is configured.
            var tenantDomainName = GetDbValue(this.communicationManager, authInfo, TenantDomainQuery);

            if (string.IsNullOrWhiteSpace(tenantDomainName))
            {
                Log.TraceWarning("Managed tenant not found.");
                return null;
            }

            var usageLocation = GetDbValue(this.communicationManager, authInfo, UsageLocationQuery);
            var environment = GetDbValue(this.communicationManager, authInfo, AzureEnvironmentQuery);
            var spEnabled = GetDbValue(this.communicationManager, authInfo, SpEnabledQuery);
            var teamsEnabled = GetDbValue(this.communicationManager, authInfo, TeamsEnabledQuery);

            // Each flag is true only when its stored value is exactly "1". For example, "0",
            // "true", an empty string or null all give false. Location and environment are copied
            // as stored and may be null. Id is computed from the domain name rather than read from
            // the database.
            return new managedTenant()
            {
                TeamsEnabled = StringComparer.OrdinalIgnoreCase.Equals("1", teamsEnabled),
                SharePointEnabled = StringComparer.OrdinalIgnoreCase.Equals("1", spEnabled),
                DefaultLocation = usageLocation,
                AzureEnvironment = environment,
                DomainName = tenantDomainName,
                Id = AdminToODataConvertUtils.ComputeIdFromName(tenantDomainName),
            };
        }

        /// <summary>
        /// Returns the paramVal value of the first row returned by the given SQL. It returns null
        /// when the query gives no list, no rows, or a first row without that column.
        /// </summary>
        private static string GetDbValue(ICommunicationManager communicationManager, AuthenticationInfo authInfo, string sql)
        {
            var list = communicationManager.QuerySql(authInfo, DbType.ConfigurationDb, sql);

            if (list == null)
            {
                return null;
            }

            var ppObjVals = list.FirstOrDefault();

            if (ppObjVals == null)
            {
                return null;
            }

            var collection = ppObjVals.Where(d => d.Pn == "paramVal");
            if (collection == null)
            {
                return null;
            }

            var source = collection.Select(d => d.Pv);
            if (source == null)
            {
                return null;
            }

            // If the first row holds several paramVal pairs, the first one wins. Later rows are
            // never examined.
            return source.FirstOrDefault();
        }
    }
}
