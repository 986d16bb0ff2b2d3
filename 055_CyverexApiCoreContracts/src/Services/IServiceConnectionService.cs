using System.Security.Claims;
using System.Security.Principal;
using Cyverex.Api.Core.Contracts.Extensions;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Contracts.Services;

namespace Cyverex.Api.Core.Contracts.Services
{
    public interface IServiceConnectionService
    {
        AuthenticationInfo ServiceConnection { get; }
    }
}
