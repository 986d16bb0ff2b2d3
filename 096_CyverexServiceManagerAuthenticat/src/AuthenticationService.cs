using System.Security.Claims;
using Cyverex.ServiceManager.Authentication.Contracts;
using Cyverex.ServiceManager.Authentication.Contracts.Models;
using Cyverex.ServiceManager.Authorization.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using IdentityServer4;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.Authentication;

/// <summary>
/// Tries the login providers registered under the names of the given identity sources, in the
/// given order; the first provider that returns an identity wins.
/// </summary>
internal sealed class AuthenticationService : IAuthenticationService
{
    private const string SystemAccountName = "system";

    private readonly log4net.ILog logger;
    private readonly IFactory<ILoginProvider> loginProviders;
    private readonly IServiceProvider serviceProvider;

    public AuthenticationService(log4net.ILog logger, IFactory<ILoginProvider> loginProviders, IServiceProvider serviceProvider)
    {
        this.logger = logger;
        this.loginProviders = loginProviders;
        this.serviceProvider = serviceProvider;
    }

    public async Task<Identity> TryAuthenticateAsync(IEnumerable<IdentitySource> identityProviders, string username, string password)
    {
        foreach (var source in identityProviders)
        {
            if (!loginProviders.HasNamedService(source.ToString()))
            {
                logger.WarnFormat("No login provider for {0}", source);
                continue;
            }

            using var provider = loginProviders.GetScoped(source.ToString());
            var identity = await provider.Instance.TryLoginAsync(username, password);
            if (identity != null)
            {
                await provider.Instance.BuildRequiredClaims(identity);
                return identity;
            }
        }

        return null;
    }

    public async Task<bool> ValidateCredentialsAsync(IEnumerable<IdentitySource> identityProviders, string username, string password)
    {
        return await TryAuthenticateAsync(identityProviders, username, password) != null;
    }

    public async Task<bool> BuildAdditionalClaims(Identity identity)
    {
        if (!loginProviders.HasNamedService(identity.IdentitySource.ToString()))
        {
            return false;
        }

        using var provider = loginProviders.GetScoped(identity.IdentitySource.ToString());
        await provider.Instance.BuildRequiredClaims(identity);
        return true;
    }

    public async Task<string> SigninSystemAccountAsync(int lifetime = 3600)
    {
        using var scope = serviceProvider.CreateScope();
        var identity = new Identity { Username = SystemAccountName, BypassCheck = true, IdentitySource = IdentitySource.Windows };
        if (!await scope.ServiceProvider.GetRequiredService<IUserProvisionService>().TryProvisionUserAsync(identity))
        {
            throw new UnauthorizedAccessException(SystemAccountName);
        }

        var claims = new List<Claim> { new Claim("sub", identity.SubjectId), new Claim("name", identity.Username) };
        claims.AddRange(identity.Claims);
        return await scope.ServiceProvider.GetRequiredService<IdentityServerTools>().IssueJwtAsync(lifetime, claims);
    }
}
