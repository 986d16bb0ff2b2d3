/*
 * Registers the authentication settings and login services with dependency injection. Three
 * ILoginProvider implementations are added as scoped services, each keyed by its IdentitySource
 * name so callers can pick one per source. The authentication service is added as a singleton.
 */
using Cyverex.ServiceManager.Authentication.Contracts.Models;
using Cyverex.ServiceManager.Authentication.LoginProvider;
using Cyverex.ServiceManager.Common.Contracts.Dependency;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using Contracts = Cyverex.ServiceManager.Authentication.Contracts;

namespace Cyverex.ServiceManager.Authentication.Extensions;

public static class ServiceCollectionExtension
{
    public static IServiceCollection AddAuthenticationServices(this IServiceCollection services, IConfiguration configuration)
    {
        // Binds AuthenticationSettings from the "AuthenticationSettings" configuration section.
        var authenticationSettings = configuration.GetSection("AuthenticationSettings");
        var loginProvidersServices = services
            .Configure<AuthenticationSettings>(authenticationSettings)
            .AddScoped<Contracts.ILoginProvider, WindowsLoginProvider>(IdentitySource.Windows.ToString())
            .AddScoped<Contracts.ILoginProvider, AzureLoginProvider>(IdentitySource.Azure.ToString())
            .AddScoped<Contracts.ILoginProvider, AgentLoginProvider>(IdentitySource.Agent.ToString());

        // A single AuthenticationService instance serves the whole application lifetime.
        loginProvidersServices.AddSingleton<Contracts.IAuthenticationService, AuthenticationService>();
        // Returns the same collection so that registrations can be chained.
        return services;
    }
}
