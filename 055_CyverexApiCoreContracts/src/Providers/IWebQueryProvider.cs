/*
 * Provider for webQuery objects that can also select them by an adminUnit object rather than by
 * id, taking request options.
 */
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.OData.Admin.Contracts.Model;
using System.Linq;

namespace Cyverex.Api.Core.Contracts.Providers
{
    public interface IWebQueryProvider : IAdminObjectProvider<webQuery>
    {
        IQueryable<webQuery> GetByAdminUnit(AuthenticationInfo authInfo, adminUnit adminUnit, Misc.IAdditionalRequestQueryOptions requestOptions);
    }
}
