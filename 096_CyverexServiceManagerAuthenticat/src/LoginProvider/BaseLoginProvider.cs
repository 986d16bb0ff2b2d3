/*
 * Base for login providers: it stores the identity source that each subclass stamps on its
 * identities and gives a no-op default for adding claims later.
 */
using Cyverex.ServiceManager.Authentication.Contracts;
using Cyverex.ServiceManager.Authentication.Contracts.Models;

namespace Cyverex.ServiceManager.Authentication.LoginProvider;

public abstract class BaseLoginProvider : ILoginProvider
{
    private readonly log4net.ILog logger;

    public BaseLoginProvider(log4net.ILog logger, IdentitySource identitySource)
    {
        this.logger = logger;
        IdentitySource = identitySource;
    }

    protected IdentitySource IdentitySource { get; }

    /// <summary>
    /// Providers with nothing to add after login inherit this completed no-op.
    /// </summary>
    public virtual Task BuildRequiredClaims(Identity identity)
    {
        return Task.CompletedTask;
    }

    public abstract Task<Identity> TryLoginAsync(string username, string password);
}
