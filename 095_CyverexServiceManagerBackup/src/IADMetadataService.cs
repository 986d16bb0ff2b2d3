/*
 * Declares async lookups of attribute metadata and link attribute metadata by object path; the
 * link metadata type is the one Links accepts.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

namespace Cyverex.ServiceManager.Backup
{
    public interface IADMetadataService
    {
        Task<IEnumerable<attributeMetadata>> GetMetadataAsync(string objectPath);

        Task<IEnumerable<linkAttributeMetadata>> GetLinkMetadataAsync(string objectPath);
    }
}
