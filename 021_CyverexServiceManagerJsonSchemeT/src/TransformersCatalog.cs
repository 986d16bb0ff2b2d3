/*
 * Maps lookup keys to transformer classes, for single values and collections.
 */
using System.Collections.Immutable;

namespace Cyverex.ServiceManager.JsonScheme.Transformers;

internal record TransformersCatalog(
    ImmutableDictionary<string, Type> Types,
    ImmutableDictionary<string, Type> collectionTypes
);
