/*
 * Persists a forest as a directoryObject that adds only the non-nullable collectionDateTime,
 * stored under the key collectionDateTime.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery
{
    public class persistentForest : directoryObject
    {
        public DateTime collectionDateTime
        {
            get { return GetMember<DateTime>("collectionDateTime"); }
            set
            {
                SetMember(value, "collectionDateTime");
            }
        }
    }
}
