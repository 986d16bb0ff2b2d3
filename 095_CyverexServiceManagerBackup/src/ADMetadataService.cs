/*
 * Reads replication metadata for one directory object. Each method asks the request service for
 * one attribute of the object at the given path. It then turns that attribute into a typed
 * collection. If the request returns nothing, the result is null, not an empty sequence.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using log4net;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using Microsoft.Extensions.Primitives;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Backup
{
    internal sealed class ADMetadataService : IADMetadataService
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;

        public ADMetadataService(ILog logger, IRequestService requestService)
        {
            this.logger = logger;
            this.requestService = requestService;
        }

        public async Task<IEnumerable<attributeMetadata>?> GetMetadataAsync(string objectPath)
        {
            // The attribute name requested here must match the name read back on the next line, or
            // the collection comes back from the wrong key.
            var metadata = await requestService.TryGetAsync(objectPath, new[] { "attributeMetadata" });
            return metadata?.GetAsGraphCollection<attributeMetadata>("attributeMetadata");
        }

        public async Task<IEnumerable<linkAttributeMetadata>?> GetLinkMetadataAsync(string objectPath)
        {
            var metadata = await requestService.TryGetAsync(objectPath, new[] { "linkAttributeMetadata" });
            return metadata?.GetAsGraphCollection<linkAttributeMetadata>("linkAttributeMetadata");
        }
    }
}
