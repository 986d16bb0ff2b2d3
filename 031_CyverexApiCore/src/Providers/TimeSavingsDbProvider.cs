/*
 * Reads time-savings data through the communication manager's SQL queries against the time-saving
 * database and returns the results as OData queryables. Raw SQL results are passed straight to a
 * converter. System counters come from one cached row whose data1 column holds JSON, which is
 * parsed into a holder and then converted. A missing row or column, a parse failure or a null
 * counter list each yields a shared empty queryable, while a null from a converter yields null.
 */
using System;
using System.Linq;
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Misc;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Converters;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.Graph.Common.Diagnostics;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;

namespace Cyverex.Api.Core.Providers
{
    internal sealed class TimeSavingsDbProvider : DbProvider, ITimeSavingsDbProvider
    {
        #region Fields

        private const string QuerySqlString = "SELECT data1 FROM cacheDb WHERE ruleID = 'ffffffff-eeee-eeee-eeee-ffffffffffff'";
        /// <summary>
        /// Shared by every empty outcome in GetSystemCounters, so those callers get an empty
        /// sequence instead of null.
        /// </summary>
        private static readonly IQueryable<managedSystemCounter> EmptyCounters = Enumerable.Empty<managedSystemCounter>().AsQueryable();

        #endregion

        #region CTORs

        public TimeSavingsDbProvider(ICommunicationManager communicationManager) : base(communicationManager)
        {
        }

        #endregion

        public override IQueryable<sqlSelectResult> QuerySql(AuthenticationInfo authInfo, string sql)
        {
            var retVal = AdminToODataConvertUtils.ConvertSqlSelectResult(communicationManager.QuerySql(authInfo,
                                                                                                    DbType.TimeSavingDb,
                                                                                                    sql));
            // A null conversion result is passed on as null, unlike the empty sequence
            // GetSystemCounters returns for missing data.
            if (retVal == null) return null;
            return retVal.AsQueryable();
        }

        /// <summary>
        /// Query managed systems counters
        /// </summary>
        public IQueryable<managedSystemCounter> GetSystemCounters(AuthenticationInfo authInfo)
        {
            // Read value from cache
            var dbResults = communicationManager.QuerySql(authInfo,
                                                          DbType.TimeSavingDb,
                                                          QuerySqlString)?.FirstOrDefault();
            if (dbResults == null)
            {
                Log.TraceInformation("GetSystemCounters empty db results.");
                return EmptyCounters;
            }

            // Only the first result row is used. Within it, the property named data1 is matched
            // ignoring case, and its value is the JSON text.
            var theData = dbResults.FirstOrDefault(d => StringComparer.OrdinalIgnoreCase.Equals(d.Pn, "data1"))?.Pv;
            if (theData == null)
            {
                Log.TraceInformation("GetSystemCounters empty data1 results.");
                return EmptyCounters;
            }

            var cntrs = new JsonSystemCounterHolder();
            // Malformed JSON is logged as a warning and treated like missing data rather than
            // thrown to the caller.
            try
            {
                cntrs.FromJson(theData);
            }
            catch (Exception ex)
            {
                Log.TraceWarning("GetSystemCounters failed: {0}", ex);
                return EmptyCounters;
            }
            if (cntrs.Counters == null)
            {
                Log.TraceInformation("GetSystemCounters empty counters.");
                return EmptyCounters;
            }
            var retVal = AdminToODataConvertUtils.ConvertSystemCounters(cntrs.Counters);
            if (retVal == null) return null;
            return retVal.AsQueryable();
        }
    }
}
