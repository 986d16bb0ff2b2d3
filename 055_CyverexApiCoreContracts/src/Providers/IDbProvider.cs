/*
 * Runs SQL text for an authenticated caller, returning queryable sqlSelectResult items.
 */
using System.Linq;

using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.OData.Admin.Contracts.Model;
  
namespace Cyverex.Api.Core.Contracts.Providers
{
    public interface IDbProvider
    {
        IQueryable<sqlSelectResult> QuerySql(AuthenticationInfo authInfo, string sql);
    }
}
