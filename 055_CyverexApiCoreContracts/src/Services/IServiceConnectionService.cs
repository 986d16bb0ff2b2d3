using System.Security.Claims;
using System.Security.Principal;
using Cyverex.Api.Core.Contracts.Extensions;
using Cyverex.Api.Core.Contracts.Security;

namespace Cyverex.Api.Core.Contracts.Services
{
    /// <summary>
    /// The service's own connection: the identity of the process.
    /// </summary>
    public interface IServiceConnectionService
    {
        AuthenticationInfo ServiceConnection { get; }
    }
}
