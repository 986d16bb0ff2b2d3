/*
 * Chooses a transformer for an EDM primitive kind. The constructor sorts the given transformers
 * into default and custom lists, and GetTransformer tries custom ones first, then defaults.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Cyverex.ServiceManager.UIScheme.Core;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.UIScheme.Transformers.FormControlTransformers;

public class PrimitivePropertyTransformersSet
{
    private readonly IEnumerable<IPrimitivePropertyTransformer> _defaultTransformers = Array.Empty<IPrimitivePropertyTransformer>();
    private readonly IEnumerable<IPrimitivePropertyTransformer> _customTransformers = Array.Empty<IPrimitivePropertyTransformer>();
        
    public PrimitivePropertyTransformersSet(IEnumerable<IPrimitivePropertyTransformer> transformers)
    {
        // Splits transformers by their Default flag; if one group is missing its field stays empty.
        foreach (var tset in transformers.GroupBy(t => t.Default))
        {
            if (tset.Key)
            {
                _defaultTransformers = tset.ToImmutableArray(); 
            }
            else
            {
                _customTransformers = tset.ToImmutableArray();
            }
        }
    }

    public IPrimitivePropertyTransformer GetTransformer(EdmPrimitiveTypeKind propKind, Type customTransformerType)
    {
        if (customTransformerType != null)
        {
            // The type must be exactly equal, so a subclass of customTransformerType does not
            // match. The first transformer in input order that also passes CanCreate is used.
            var ct = _customTransformers.FirstOrDefault(t => customTransformerType == t.GetType() && t.CanCreate(propKind));
            if (ct != null)
            {
                return ct;
            }
        }

        // Returns null if no default transformer accepts the kind.
        return _defaultTransformers.FirstOrDefault(t => t.CanCreate(propKind));
    }
}
