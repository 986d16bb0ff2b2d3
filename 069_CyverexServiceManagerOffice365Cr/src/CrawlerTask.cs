/*
 * Pairs a target entity set with a second entity set named as its instance source.
 */
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Office365.Crawler.Contracts
{
    public class CrawlerTask
    {
        public IEdmEntitySet EntitySet { get; set; }

        public IEdmEntitySet InstanceSourceEntitySet { get; set; }
    }
}
