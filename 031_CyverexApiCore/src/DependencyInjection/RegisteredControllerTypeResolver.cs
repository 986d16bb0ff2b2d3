using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.Api.Core.DependencyInjection
{
    /// <summary>
    /// The controllers Web API finds, less those of this assembly that the host did not register: 067's Graph
    /// controllers are compiled here with the API core and belong to their own model and server.
    /// </summary>
    internal sealed class RegisteredControllerTypeResolver : DefaultHttpControllerTypeResolver
    {
        private readonly HashSet<Type> registered;

        public RegisteredControllerTypeResolver(IServiceCollection services)
        {
            this.registered = new HashSet<Type>(services.Select(d => d.ServiceType));
        }

        public override ICollection<Type> GetControllerTypes(IAssembliesResolver assembliesResolver)
        {
            return base.GetControllerTypes(assembliesResolver)
                .Where(t => t.Assembly != typeof(RegisteredControllerTypeResolver).Assembly || this.registered.Contains(t))
                .ToList();
        }
    }
}
