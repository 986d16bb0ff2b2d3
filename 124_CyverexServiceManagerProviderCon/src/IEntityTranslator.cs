/*
 * Converts entities, paths and query options between the graph model and a native form, keyed by
 * system id and type name. The To methods go toward the native form; FromNativeEntity goes back
 * from a raw object.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.OData.UriParser;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Provider.Contracts
{
    public interface IEntityTranslator
    {

        GraphObject ToNativeEntity(string systemId, GraphObject entity, string typeName);

        GraphObject FromNativeEntity(string systemId, object jsonObject, string typeName);

        ODataPathSegment[] ToNativePath(ODataPathSegment[] segments);

        IEnumerable<QueryOption> TranslateQuery(string typeName, IEnumerable<QueryOption> opts);
    }
}
