/*
 * Declares an asynchronous contract that turns one tenant's EDM model and a set of crawler tasks
 * into vocabulary annotations.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;

namespace Cyverex.ServiceManager.Office365.Crawler.Contracts.Contracts
{
    public interface IMsGraphCrawler
    {
        Task<IEnumerable<IEdmVocabularyAnnotation>> CollectAsync(string tenantId, IEdmModel model, IEnumerable<CrawlerTask> tasks);
    }
}
