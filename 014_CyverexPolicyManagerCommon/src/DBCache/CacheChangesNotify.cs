/*
 * Describes one cache change for serialization: which config cache type changed, which item, and
 * what kind of operation.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common.DBCache
{
    [Serializable]
    [DataContract]
    public class CacheChangesNotify
    {
        [DataMember]
        public ConfigCacheTypeEnum CacheType { get; set; }

        [DataMember]
        public string Item { get; set; }

        [DataMember]
        public OperationType OpType { get; set; }
    }
}
