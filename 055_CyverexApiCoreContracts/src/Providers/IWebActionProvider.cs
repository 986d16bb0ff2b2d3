/*
 * Provider for webAction objects that can also filter by a web query key string, taking request
 * options.
 */
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.OData.Admin.Contracts.Model;
using System.Linq;

namespace Cyverex.Api.Core.Contracts.Providers
{
    public interface IWebActionProvider : IAdminObjectProvider<webAction>
    {
        IQueryable<webAction> GetByWebQueryId(AuthenticationInfo authInfo, string wqKey, Misc.IAdditionalRequestQueryOptions requestOptions);
    }
}
