/*
 * Resolves the form annotations service from the dependency injection container, always asking for
 * the admin form annotations service type and casting it to the service contract.
 */
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts;
using System;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.DependencyInjection
{
    internal class FormAnnotationsFactory : IFormAnnotationsFactory
    {
        private readonly IServiceProvider serviceProvider;

        public FormAnnotationsFactory(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        public IFormAnnotationsService GetService(bool isAdminUI) => (IFormAnnotationsService)serviceProvider.GetService(typeof(Forms.AdminFormAnnotationsService));
    }
}
