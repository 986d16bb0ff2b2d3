/*
 * Captures the Windows identity of the running process once, in the constructor, and converts it
 * to AuthenticationInfo. It then hands that same instance back on every read of ServiceConnection
 * without consulting the current identity again.
 */
using System.Security.Claims;
using System.Security.Principal;
using Cyverex.Api.Core.Contracts.Extensions;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Contracts.Services;

namespace Cyverex.Api.Core.Services
{
    internal sealed class ServiceConnectionService : IServiceConnectionService
    {
        private readonly AuthenticationInfo authenticationInfo;

        public ServiceConnectionService()
        {
            var claimsPrincipal = new ClaimsPrincipal(new[] { WindowsIdentity.GetCurrent() });
            authenticationInfo = claimsPrincipal.ToAuthenticationInfo();
        }

        public AuthenticationInfo ServiceConnection => authenticationInfo;
    }
}
