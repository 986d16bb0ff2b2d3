/*
 * Supplies one fixed archive root entity to the base singleton provider under the key "archive".
 * The entity is made by a static factory because the base constructor call runs before this
 * instance exists.
 */
using log4net;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Storage
{

    public class ArcihiveRootProvider : BaseSingletonProvider
    {
        
        private readonly ILog logger;

        public ArcihiveRootProvider(ILog logger)
            : base("archive", CreateInstance())
        {
            this.logger = logger;
        }

        static singletonEntity CreateInstance()
        {
            // The id comes from a well-known identifier and builtIn is set, so every provider
            // instance hands out an entity with the same identity.
            archiveRoot instance = new()
            {
                id = WellKnownId.ArchiveRoot.ToString(),
                objectName = "archive",
                builtIn = true,
                objectType = "cyverex.graph.archiveRoot"
            };
            return instance;
        }
    }
}
