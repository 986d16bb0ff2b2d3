/*
 * Base for database providers: holds the communication manager for subclasses, and each subclass
 * decides in QuerySql which database the SQL is sent to.
 */
using System.Linq;

using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.OData.Admin.Contracts.Model;

namespace Cyverex.Api.Core.Providers
{
	internal abstract class DbProvider : IDbProvider
	{
		protected readonly ICommunicationManager communicationManager;

		public DbProvider(ICommunicationManager communicationManager)
		{
			this.communicationManager = communicationManager;
		}
		
		public abstract IQueryable<sqlSelectResult> QuerySql(AuthenticationInfo authInfo, string sql);
	}
}
