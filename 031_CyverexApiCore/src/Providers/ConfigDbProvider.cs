/*
 * Runs a raw SQL string against the configuration database through the communication manager,
 * which the base DbProvider also receives. The result rows are converted to the OData model and
 * exposed as a queryable.
 */
using System.Linq;

using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Misc;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Converters;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Providers
{
	internal sealed class ConfigDbProvider : DbProvider, IConfigDbProvider
	{
		public ConfigDbProvider(ICommunicationManager communicationManager) : base(communicationManager)
		{
		}

		public override IQueryable<sqlSelectResult> QuerySql(AuthenticationInfo authInfo, string sql)
		{

			var sqlResult = AdminToODataConvertUtils.ConvertSqlSelectResult(communicationManager.QuerySql(authInfo, DbType.ConfigurationDb, sql));
			// The null-conditional returns null, not an empty queryable, when the conversion
			// yields null.
			return sqlResult?.AsQueryable();
		}
	}
}
