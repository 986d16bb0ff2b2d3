using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using MoreLinq;
namespace Cyverex.ServiceManager.Provider.Serialization;

/// <summary>
/// Routes entity, path and query translation to per-type handlers; types without a handler pass
/// through unchanged.
/// </summary>
public class EntityTranslator : IEntityTranslator
{
    #region Field(s)
    private readonly Dictionary<string, IEntityTranslatorHandler> handlers = new();
    private readonly ILog logger;
    private readonly IJsonGraphConverter graphConverter;
    #endregion
    #region Init
    public EntityTranslator(
        ILog logger,
        ISchema schema,
        IJsonGraphConverter graphConverter,
        IEnumerable<IEntityTranslatorHandler> handlers)
    {
        this.logger = logger;
        this.graphConverter = graphConverter;

        // Collect all directly supported types.
        foreach (var handler in handlers)
        {
            // TryAdd keeps the first handler registered for a type, so handler order decides which
            // one wins a type claimed twice.
            handler.HandledTypes.ForEach(a => this.handlers.TryAdd(a.FullTypeName(), handler));
        }

        // Now lets project all derived types.
        foreach (var handler in handlers)
        {
            // Get all derived types which are not managed in the base type.
            var derivedTypes = from type in handler.HandledTypes
                               from derivedType in
                               (from a in schema.GetTypeHierarchy(type, true)
                               where a != type
                               select a)
                               .OfType<IEdmEntityType>()
                               select derivedType;

            // Register them with the handler.
            derivedTypes.ForEach(a => this.handlers.TryAdd(a.FullTypeName(), handler));
        }
    }
    #endregion
    #region IEntityTranslator Members
    /// <summary>
    /// The handler is picked by the entity's own object type first and only falls back to typeName
    /// when that is null.
    /// </summary>
    public GraphObject ToNativeEntity(string systemId, GraphObject entity, string typeName)
    {
        // First convert the GraphObject.
        var nativeEntity = this.graphConverter.FromGraphObject(entity);

        // Get handler.
        var handler = GetHandler(entity, typeName);

        // Invoke handler.
        handler?.ToNativeEntity(systemId, nativeEntity);

        // Job done :)
        return nativeEntity;
    }
    public GraphObject FromNativeEntity(string systemId, object jsonObject, string typeName)
    {
        // Check for null.
        if (jsonObject is null)
        {
            // A null input yields null without touching the converter or any handler.
            return null;
        }

        // First convert from JSON model to GraphObject.
        var nativeEntity = this.graphConverter.ToGraphObject(jsonObject, typeName);

        // Get handler.
        var handler = GetHandler(nativeEntity, typeName);

        // Invoke handler.
        handler?.FromNativeEntity(systemId, nativeEntity);

        // Job done :)
        return nativeEntity;
    }
    public ODataPathSegment[] ToNativePath(ODataPathSegment[] segments)
    {
        // There could be multiple handlers for the same
        // type and path, therefore even if the path did change
        // we need to continue with the remaining handlers :)
        this.handlers.Values.Distinct().ForEach(h =>
        {
            // Every distinct handler sees the output of the one before it, so the order of the
            // handler values can change the final path.
            segments = h.ToNativePath(segments);
        });

        // Done chap.
        return segments;
    }
    public IEnumerable<QueryOption> TranslateQuery(string typeName, IEnumerable<QueryOption> opts)
    {
        // Get handler.
        IEnumerable<QueryOption> nativeOpts = null;
        var handler = GetHandler(null, typeName);
        if (handler is not null)
        {
            nativeOpts = handler.TranslateQuery(typeName, opts);
        }
        // A handler returning null means "no change", so the original options are passed on.
        return nativeOpts ?? opts;
    }
    #endregion
    #region Member(s)
    private IEntityTranslatorHandler GetHandler(GraphObject entity, string typeName)
    {
        IEntityTranslatorHandler handler = null;

        // Get type identifier.
        var type = entity?.GetObjectType() ?? typeName;
        // Empty or missing type names skip the lookup and give no handler.
        if (!type.IsEmpty())
        {
            this.handlers.TryGetValue(type, out handler);
        }

        return handler;
    }
    /// <summary>
    /// Resolves a handler from the entity type of a request path; a null path or entity type yields
    /// no handler.
    /// </summary>
    private IEntityTranslatorHandler GetHandler(IRequestPath path)
    {
        IEntityTranslatorHandler handler = null;

        // Get type identifier.
        var type = path?.EntityType?.FullTypeName();
        if (!type.IsEmpty())
        {
            this.handlers.TryGetValue(type, out handler);
        }

        return handler;
    }
    #endregion
}
