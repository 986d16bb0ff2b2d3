/*
 * Renders a collection of complex OData values as a FixedList form field. AutoMapper maps the
 * list's columns from the collection part of the property descriptions.
 */
using AutoMapper;
using Cyverex.ServiceManager.JsonScheme.Annotations.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Lists;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts.Attributes;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Collections;

[EdmCollectionType(EdmTypeKind.Complex)]
internal class ObjectCollectionPropertyTransformer : PropertyTransformer
{
    public ObjectCollectionPropertyTransformer(ISchemeRequestContext context, IMapper mapper) : base(context, mapper)
    {
    }

    protected override FormField Convert(PropertyDescriptions properyDescriptions)
    {
        // Only the common and collection parts of the descriptions are used; the other two parts
        // are discarded.
        var (commonProperties, _, collectionProperties, _) = properyDescriptions;
        // Only the first six common values are read. The later positions, including the regex and
        // placeholder that the string variant uses, are ignored.
        var (name, displayName, isReadOnly, isRequired, hideWhenEmpty, tooltip, _, _, _, _, _, _) = commonProperties;

        var result = new FixedList
        {
            Name = name,
            Label = Strings.StringUtils.MakeLabel(displayName, name, context.IsAdminUI),
            ReadOnly = isReadOnly,
            Tooltip = tooltip,
            Required = isRequired,
            HideWhenEmpty = hideWhenEmpty,
            Columns = mapper.Map<Column[]>(collectionProperties.columns)
        };
        return result;
    }
}
