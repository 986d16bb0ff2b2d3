/*
 * Exposes managed forests as a queryable set that can be searched by identifier or name. The
 * forests are parsed from the AD_ManagedDomains configuration parameter. Each read method runs the
 * SQL through the communication manager and takes the paramVal column of the first returned row.
 * It then passes that string to AdminToODataConvertUtils.ConvertManagedForests. Nothing is cached,
 * so every call queries and parses again.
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
    internal sealed class ManagedForestProvider : IManagedForestProvider
    {
        /// <summary>
        /// The forest list is built from the same stored parameter that holds managed domains. Only
        /// the first returned row is read.
        /// </summary>
        private const string QuerySql = "SELECT paramVal FROM configExtDb WHERE extParamID = 'AD_ManagedDomains'";
        private readonly ICommunicationManager communicationManager;

        public ManagedForestProvider(ICommunicationManager communicationManager)
        {
            this.communicationManager = communicationManager;
        }

        public managedForest Add(AuthenticationInfo authInfo, managedForest rule)
        {
            throw new NotImplementedException();
        }

        public bool Delete(AuthenticationInfo authInfo, string id)
        {
            throw new NotImplementedException();
        }

        public IQueryable<managedForest> Get(AuthenticationInfo authInfo, IAdditionalRequestQueryOptions requestOptions)
        {
            // A null result set, an empty one, or a first row lacking paramVal leaves the string
            // null through the null-conditional chain instead of throwing.
            var managedForestsString = this.communicationManager.QuerySql(authInfo, DbType.ConfigurationDb, QuerySql)?
                .FirstOrDefault()?
                .Where(d => d.Pn == "paramVal")
                .Select(d => d.Pv)
                .FirstOrDefault();

            // A null conversion result becomes an empty list, so callers always receive a non-null
            // query.
            return (AdminToODataConvertUtils.ConvertManagedForests(managedForestsString) ?? new List<managedForest>()).AsQueryable();
        }

        public managedForest GetById(AuthenticationInfo authInfo, string id, IAdditionalRequestQueryOptions requestOptions)
        {
            var managedForestsString = this.communicationManager.QuerySql(authInfo, DbType.ConfigurationDb, QuerySql)?
                .FirstOrDefault()?
                .Where(d => d.Pn == "paramVal")
                .Select(d => d.Pv)
                .FirstOrDefault();

            // Accepts either the forest Id or its Name, compared ignoring case, and returns the
            // first match. For example, "Corp.Example" matches a forest named "corp.example". The
            // result is null when nothing matches.
            return AdminToODataConvertUtils.ConvertManagedForests(managedForestsString)
                  ?.Where(d => StringComparer.OrdinalIgnoreCase.Equals(d.Id, id) || StringComparer.OrdinalIgnoreCase.Equals(d.Name, id))
                  ?.FirstOrDefault();
        }

        public IQueryable<managedForest> GetByName(AuthenticationInfo authInfo, string name, IAdditionalRequestQueryOptions requestOptions)
        {
            var managedForestsString = this.communicationManager.QuerySql(authInfo, DbType.ConfigurationDb, QuerySql)?
                .FirstOrDefault()?
                .Where(d => d.Pn == "paramVal")
                .Select(d => d.Pv)
                .FirstOrDefault();

            // Filters on Name only, ignoring case, so every parsed forest with an equal name is
            // returned.
            return AdminToODataConvertUtils.ConvertManagedForests(managedForestsString)
                                ?.Where(d => StringComparer.OrdinalIgnoreCase.Equals(d.Name, name))
                                ?.AsQueryable();
        }
    }
}
