/*
 * Exposes managed domains, read from one configuration-database parameter, as a queryable set that
 * can be searched by identifier or distinguished name. Each read method runs the same SQL through
 * the communication manager and takes the paramVal column of the first returned row. It then
 * passes that string to AdminToODataConvertUtils.ConvertManagedDomains for parsing. Nothing is
 * cached, so every call runs a fresh query and parse.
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
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.Api.Core.Providers
{
    internal sealed class ManagedDomainProvider : IManagedDomainProvider
    {
        /// <summary>
        /// Only the first returned row is ever read by the methods below, so any further rows from
        /// this query are ignored.
        /// </summary>
        private const string QuerySql = "SELECT paramVal FROM configExtDb WHERE extParamID = 'AD_ManagedDomains'";
        private readonly ICommunicationManager communicationManager;

        public ManagedDomainProvider(ICommunicationManager communicationManager)
        {
            this.communicationManager = communicationManager;
        }

        public managedDomain Add(AuthenticationInfo authInfo, managedDomain rule)
        {
            throw new NotImplementedException();
        }

        public bool Delete(AuthenticationInfo authInfo, string id)
        {
            throw new NotImplementedException();
        }

        public IQueryable<managedDomain> Get(AuthenticationInfo authInfo, IAdditionalRequestQueryOptions requestOptions)
        {
            // Each null-conditional step yields null instead of throwing. A null result set, no
            // rows, or a first row without a paramVal column all leave the string null before it
            // reaches the converter.
            var managedDomainString = this.communicationManager.QuerySql(authInfo, DbType.ConfigurationDb, QuerySql)?
                .FirstOrDefault()?
                .Where(d => d.Pn == "paramVal")
                .Select(d => d.Pv)
                .FirstOrDefault();

            // A null conversion result is replaced by an empty list, so this method returns a
            // non-null query even when nothing is stored.
            return (AdminToODataConvertUtils.ConvertManagedDomains(managedDomainString) ?? new List<managedDomain>()).AsQueryable();
        }

        public managedDomain GetById(AuthenticationInfo authInfo, string id, IAdditionalRequestQueryOptions requestOptions)
        {
            var managedDomainString = this.communicationManager.QuerySql(authInfo, DbType.ConfigurationDb, QuerySql)?
                .FirstOrDefault()?
                .Where(d => d.Pn == "paramVal")
                .Select(d => d.Pv)
                .FirstOrDefault();

            // Matches either Id or DN, ignoring case, and returns the first hit. For example, an
            // id of "DC=CORP,DC=EXAMPLE" matches a domain whose DN is "dc=corp,dc=example". The
            // result is null when nothing matches or the conversion yields null.
            return AdminToODataConvertUtils.ConvertManagedDomains(managedDomainString)
                  ?.Where(d => StringComparer.OrdinalIgnoreCase.Equals(d.Id, id) || StringComparer.OrdinalIgnoreCase.Equals(d.DN, id))
                  ?.FirstOrDefault();
        }

        public IQueryable<managedDomain> GetByName(AuthenticationInfo authInfo, string name, IAdditionalRequestQueryOptions requestOptions)
        {
            var managedDomainString = this.communicationManager.QuerySql(authInfo, DbType.ConfigurationDb, QuerySql)?
                .FirstOrDefault()?
                .Where(d => d.Pn == "paramVal")
                .Select(d => d.Pv)
                .FirstOrDefault();

            // Filters on DN only, ignoring case, so every parsed domain with an equal DN is
            // included in the result.
            return AdminToODataConvertUtils.ConvertManagedDomains(managedDomainString)
                                ?.Where(d => StringComparer.OrdinalIgnoreCase.Equals(d.DN, name))
                                ?.AsQueryable();
        }
    }
}
