/*
 * Combines common, decorator and collection property information with an EDM type in one record.
 */
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Forms
{
    public record PropertyDescriptions(CommonProperties CommonProperties, DecoratorsInfo DecoratorsInfo, CollectionProperties CollectionProperties, IEdmType Type);
}
