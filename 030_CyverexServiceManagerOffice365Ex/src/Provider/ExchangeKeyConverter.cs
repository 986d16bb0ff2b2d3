/*
 * Derives entity ids for Exchange objects from the key property of their native schema type.
 * GetKey resolves the entity type to its native type and caches the camel-cased name of its first
 * declared key per type name. FromNative reads that property from the entity, Base64-encodes it
 * for listed types, and otherwise falls back to the entity's existing id.
 */
using Cyverex.ServiceManager.Office365.Exchange.Contracts;
using Cyverex.ServiceManager.Office365.Exchange.Serialization;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using System.Text;
using System.Collections.Concurrent;
using Cyverex.ServiceManager.Common.Contracts;
using System.Linq;

namespace Cyverex.ServiceManager.Office365.Exchange.Provider;

public class ExchangeKeyConverter : IExchangeKeyConverter
{
    private readonly ILog logger;
    private readonly ISchema schema;
    private readonly IExchangeSchema exchangeSchema;
    /// <summary>
    /// Cache of type name to key property name. Null results are cached too, so a type without a
    /// native key is not looked up again.
    /// </summary>
    private ConcurrentDictionary<string, string> keys;
    /// <summary>
    /// Types whose key values are Base64-encoded, matched case-insensitively.
    /// </summary>
    private readonly HashSet<string> encodeTypes = new(StringComparer.OrdinalIgnoreCase) { "microsoft.exo.recipientPermission" };

    public ExchangeKeyConverter(ILog logger, ISchema schema, IExchangeSchema exchangeSchema)
    {
        this.logger = logger;
        this.schema = schema;
        this.exchangeSchema = exchangeSchema;
        keys = new ConcurrentDictionary<string, string>();
    }

    public string FromNative(GraphObject entity, string typeName, string parentId = null)
    {
        // The type recorded on the entity wins over the caller's type name.
        typeName = entity.GetObjectType() ?? typeName;
        var keyName = GetKey(typeName);
        if (keyName != null)
        {
            var idProp = entity.Get(keyName);
            if (idProp != null)
            {
                var value = idProp.ToString();
                if (encodeTypes.Contains(typeName))
                    value = Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
                return value;
            }
        }

        return entity.GetId();
    }

    public string GetKey(string typeName)
    {
        if (typeName == null)
            return null;

        if (keys.TryGetValue(typeName, out var value))
            return value;

        var type = schema.GetStructuredType(typeName);
        if (type is IEdmEntityType entityType)
        {
            var nativeEntityType = exchangeSchema.GetNativeType(entityType) as IEdmEntityType;
            if (nativeEntityType != null)
                value = nativeEntityType.DeclaredKey?.FirstOrDefault().Name.Camelize();
        }

        // GetOrAdd keeps the first stored value if another thread cached this type concurrently.
        return keys.GetOrAdd(typeName, value);
    }
}
