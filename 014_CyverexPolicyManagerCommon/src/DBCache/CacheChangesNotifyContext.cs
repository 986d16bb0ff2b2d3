/*
 * Carries a batch of cache change records as one list.
 */
using System.Collections.Generic;

namespace Cyverex.PolicyManager.Common.DBCache
{
    public class CacheChangesNotifyContext
    {
        public List<CacheChangesNotify> UpdateRecords { get; set; }
    }
}
