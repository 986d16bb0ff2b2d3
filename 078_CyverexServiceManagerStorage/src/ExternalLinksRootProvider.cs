/*
 * Supplies one fixed external-links root entity to the base singleton provider under the key
 * "externalLinks". The entity is made by a static factory because the base constructor argument is
 * evaluated before this instance exists.
 */
using log4net;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Storage;

namespace Cyverex.ServiceManager.Storage
{

    public class ExternalLinksRootProvider : BaseSingletonProvider
    {
        
        private readonly ILog logger;

        public ExternalLinksRootProvider(ILog logger)
            : base("externalLinks", CreateInstance())
        {
            this.logger = logger;
        }

        static singletonEntity CreateInstance()
        {
            // The id comes from a well-known identifier and builtIn is set, so each provider
            // instance yields the same identity.
            externalLinksRoot instance = new()
            {
                id = WellKnownId.ExternalRoot.ToString(),
                objectName = "externalLinks",
                builtIn = true,
                objectType = "cyverex.graph.externalLinksRoot"
            };
            return instance;
        }
    }
}
