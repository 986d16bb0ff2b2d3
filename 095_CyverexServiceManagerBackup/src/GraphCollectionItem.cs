/*
 * Holds one collection element with its structured type, properties, optional hash and unique key,
 * plus a flag recording whether it was matched.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Backup
{
    internal class GraphCollectionItem
    {
        internal IEdmStructuredType Type;
        internal GraphObject Item;
        internal IEnumerable<GraphProperty> Properties;
        internal bool Matched;
        internal long? Hash;
        internal string UniqueKey;
    }
}
