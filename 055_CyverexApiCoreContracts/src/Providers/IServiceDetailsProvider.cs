/*
 * Provider for serviceDetails objects, plus a call returning the connected service's details under
 * the given request options.
 */
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.OData.Admin.Contracts.Model;

namespace Cyverex.Api.Core.Contracts.Providers
{
    public interface IServiceDetailsProvider : IAdminObjectProvider<serviceDetails>
    {
        serviceDetails GetConnectedServiceDetails(AuthenticationInfo authInfo, Misc.IAdditionalRequestQueryOptions requestOptions);
    }
}
