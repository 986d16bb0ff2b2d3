/*
 * Type-scoped translation: declares the entity types it handles and converts entities in place,
 * since both entity methods return nothing, and also translates native paths and queries.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Provider.Contracts
{
    public interface IEntityTranslatorHandler
    {
        IEnumerable<IEdmEntityType> HandledTypes { get; }

        void ToNativeEntity(string systemId, GraphObject entity);

        void FromNativeEntity(string systemId, GraphObject entity);

        ODataPathSegment[] ToNativePath(ODataPathSegment[] segments);
        IEnumerable<QueryOption> TranslateQuery(string typeName, IEnumerable<QueryOption> opts);
    }
}
