/*
 * Returns the application builder unchanged, so the call adds no middleware and only allows
 * chaining.
 */
using Microsoft.AspNetCore.Builder;

namespace Cyverex.ServiceManager.PowerShell;

public static class ApplicationBuilderExtension
{
    public static IApplicationBuilder UsePowerShellServices(this IApplicationBuilder builder)
    {
        return builder;
    }
}
