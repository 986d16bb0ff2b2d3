using System.Linq;
using Cyverex.Api.Core.Contracts.Misc;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.OData.Admin.Contracts.Model;

namespace Cyverex.Api.Core.Providers
{
    /// <summary>
    /// The caller's background requests, as the API shows them. (It stands beside its implementation: the policy
    /// manager's own IRequestsProvider contract, which the same files import, has the service-side members.)
    /// </summary>
    internal interface IRequestsProvider
    {
        IQueryable<requestInfo> MyRequests(AuthenticationInfo authInfo, IAdditionalRequestQueryOptions requestOptions);
        requestInfo GetById(AuthenticationInfo authInfo, string id, IAdditionalRequestQueryOptions requestOptions);
    }
}
