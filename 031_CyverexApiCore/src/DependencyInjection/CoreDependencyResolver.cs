/*
 * Adapts a Microsoft.Extensions.DependencyInjection service provider to the Web API resolver
 * interfaces. The root resolver answers single lookups straight from the provider. Each BeginScope
 * wraps a new IServiceScope, which is disposed together with the Web API scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http.Dependencies;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.Api.Core.DependencyInjection
{
    internal sealed class CoreDependencyResolver : IDependencyResolver
    {
        private readonly IServiceProvider serviceProvider;

        public CoreDependencyResolver(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        public IDependencyScope BeginScope()
        {
            return new CoreDependecyScope(serviceProvider.CreateScope());
        }

        /// <summary>
        /// The resolver does not dispose the provider it was given.
        /// </summary>
        public void Dispose()
        {
        }

        public object GetService(Type serviceType)
        {
            return serviceProvider.GetService(serviceType);
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            // At the root, multiple-service lookups always yield an empty sequence, and only
            // scopes resolve them.
            return Enumerable.Empty<object>();
        }
    }

    internal sealed class CoreDependecyScope : IDependencyScope
    {
        private IServiceScope serviceScope;

        internal CoreDependecyScope(IServiceScope serviceScope)
        {
            this.serviceScope = serviceScope;
        }

        public void Dispose()
        {
            // Clearing the field makes a second Dispose a no-op. It also makes later lookups
            // return null instead of reaching a disposed scope.
            serviceScope?.Dispose();
            serviceScope = null;
        }

        public object GetService(Type serviceType)
        {
            return serviceScope?.ServiceProvider?.GetService(serviceType);
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            return serviceScope?.ServiceProvider?.GetServices(serviceType);
        }
    }
}
