/*
 * Convert renders every Duration property as read-only text. The base ToReadonly builds it from
 * the property's common properties and its formatter and null-value decorators, so no editable
 * input comes out of this method.
 */
using AutoMapper;
using Cyverex.ServiceManager.JsonScheme.Annotations.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts.Attributes;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Primitives;

[EdmPrimitiveType(EdmPrimitiveTypeKind.Duration)]
internal class DurationPropertyTransformer : PropertyTransformer
{
    public DurationPropertyTransformer(ISchemeRequestContext context, IMapper mapper) : base(context, mapper) { }

    protected override FormField Convert(PropertyDescriptions properyDescriptions)
    {
        var (properties, decorators, _, _) = properyDescriptions;

        return ToReadonly(properties, decorators);
    }
}
