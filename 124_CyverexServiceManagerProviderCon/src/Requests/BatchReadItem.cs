/*
 * Describes one batched read: its target path, a single-valued flag, the selected properties and
 * the query options.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    public class BatchReadItem
    {
        public string Path { get; set; }
        public bool SingleValued { get; set; }
        public IEnumerable<string> Props { get; set; }
        public IEnumerable<QueryOption> Options { get; set; }
    }
}
