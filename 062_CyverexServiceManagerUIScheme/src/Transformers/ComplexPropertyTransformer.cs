/*
 * Fills a complex property part with UI components for one complex property of the current object.
 * Transform takes the property name from the last scheme path segment and builds a child context
 * for it. From that context it builds an object schema and appends components in a fixed order:
 * general properties, inline complex properties, then structured complex collections. It then
 * copies the id, parent context id, model path and OData type from the schema's context onto the
 * part. The part is changed in place and returned.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Extentions;
using Cyverex.ServiceManager.UIScheme.Schemes.Parts;
using log4net;
using EnsureThat;
using Microsoft.OData.Edm;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.UIScheme.Transformers;


internal class ComplexPropertyTransformer : TransformerBase, IUIComponentTransformer<ComplexPropertyPart>
{
    private readonly IEdmTypeToUIConverter edmTypeToUIConverter;
    private readonly IUIObjectSchemaFactory objectSchemaFactory;
    public ComplexPropertyTransformer(ISchema edmScheme, IQueryFactory queryFactory, IExternalRequestService requestService, IEdmTypeToUIConverter edmTypeToUIConverter, IUIObjectSchemaFactory objectSchemaFactory, ILog log) : base(edmScheme, queryFactory, requestService, log)
    {
        EnsureArg.IsNotNull(edmTypeToUIConverter, nameof(edmTypeToUIConverter));
        this.edmTypeToUIConverter = edmTypeToUIConverter;
        this.objectSchemaFactory= objectSchemaFactory;
    }

    public async Task<ComplexPropertyPart> Transform(ComplexPropertyPart source, IUISchemeContext context, DynamicUIScheme dynamicUIScheme)
    {
        EnsureArg.IsNotNull(source, nameof(source));

        // Only the text before the first "::" names the property; "address::x" gives "address",
        // and a segment without "::" is used whole.
        var pathSegments = context.SchemePath.GetLastPathSegment().Split("::");
        var complexPropertyName = pathSegments[0];
        var complexContext = context.CreateChildContext(context.SchemePath, complexPropertyName: complexPropertyName);
        // The parent's new-object flag is passed on, so the child schema is built for the same
        // create or edit state.
        var objectSchema = await this.objectSchemaFactory.Create(complexContext, context.IsNewObject);

        var general = edmTypeToUIConverter.FromGeneralProperties(objectSchema.Context, objectSchema.EdmEntityType, objectSchema.GeneralProperties, objectSchema.Annotations, objectSchema.GraphObject, false);
        source.Components = source.Components.Concat(general);

        // collections like address, logical address, etc aren't displayed as complex properties inline, they have navigation page
        var complexStructuredCollection = objectSchema.ComplexProperties.Where(p => p.Type.IsCollection() && p.Type.Definition.AsElementType() is IEdmStructuredType);
        // What is left, scalar complex values and collections of non-structured elements, is
        // rendered inline below.
        var complexProperties = objectSchema.ComplexProperties.Except(complexStructuredCollection);

        source.Id = context.GetId(complexPropertyName);
        // The part's id is set before this call, which receives the part itself.
        source.Components = source.Components.Concat(await edmTypeToUIConverter.FromComplexProperties(source, objectSchema.Context, objectSchema.EdmEntityType, complexProperties, objectSchema.Annotations, objectSchema.GraphObject));
        source.Components = Enumerable.Concat(source.Components, edmTypeToUIConverter.FromComplexCollection(objectSchema.Context, objectSchema.EdmEntityType, complexStructuredCollection, objectSchema.Annotations, objectSchema.GraphObject));
        source.ParentContextId = objectSchema.Context.ParentContextId;
        source.ModelProperty = objectSchema.Context.ComplexModelPath;
        source.ODataType = objectSchema.Context.ODataType;
        return source;
    }
}
