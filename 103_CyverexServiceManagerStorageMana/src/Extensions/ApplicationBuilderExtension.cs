/*
 * Exposes a storage-management hook on the application pipeline that adds no middleware and
 * returns the same builder for chaining.
 */
using Microsoft.AspNetCore.Builder;

namespace Cyverex.ServiceManager.Storage.Management.Extensions
{
    public static class ApplicationBuilderExtension
    {
        public static IApplicationBuilder UseStorageManagementServices(this IApplicationBuilder appBuilder)
        {           
            return appBuilder;
        }
    }
}
