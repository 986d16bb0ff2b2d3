/*
 * Builds the OData EDM model and mounts it under the "v1.0" route prefix, with route name
 * "Cyverex.Graph". GetModel registers the model types with the convention builder. AddAnnotations
 * then marks the WebAction and Rule types with the Capabilities term GetOnPostSetSupported set to
 * false. The annotations attach to the finished model, so they must follow GetEdmModel.
 */
using Cyverex.Api.Graph.Contracts.Filters;
using Cyverex.Api.Graph.Model;
using Cyverex.Api.Graph.Routing;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;
using System.Web.Http;
using Route = System.Web.Http.RouteAttribute;

namespace Cyverex.Api.Graph
{
    internal static class GraphApiConfig
    {
        // Use this class to set configuration options for your API

        internal static void Register(HttpConfiguration config)
        {
            config.MapODataServiceRoute("Cyverex.Graph", "v1.0", GetModel());
        }

        private static IEdmModel GetModel()
        {
            var builder = new ODataConventionModelBuilder();
            // Property and navigation names are exposed in lower camel case, so Name becomes
            // "name"; type names keep their case.
            builder.EnableLowerCamelCase();
            builder.Namespace = "cyverex.graph";
            builder.ComplexType<CyverexObject>();
            builder.ComplexType<WebActionResult>();
            builder.ComplexType<CommandExecutionResult>();
            builder.ComplexType<CyverexReferenceAttributeValue>();
            builder.EntityType<Entity>();
            builder.EntityType<Rule>();
            builder.EntityType<WebAction>();
            builder.EntityType<WebQuery>();
            // Only rules and adminUnits are entity sets. WebAction and WebQuery, as Rule subtypes,
            // can appear in the rules set.
            builder.EntitySet<Rule>("rules");
            builder.EntitySet<AdminUnit>("adminUnits");
            var model = builder.GetEdmModel();
            AddAnnotations(model);
            return model;
        }

        private static void AddAnnotations(IEdmModel model)
        {
            EdmTerm getOnPost = new EdmTerm(
               "Org.OData.Capabilities.V1", "GetOnPostSetSupported",
               EdmPrimitiveTypeKind.Boolean);

            // The lookup name joins builder.Namespace with the CLR class name, so it must change
            // if either changes. The cast to EdmModel relies on GetEdmModel returning that
            // concrete class.
            var getOnPostAnnotation = new EdmVocabularyAnnotation(
                model.FindDeclaredType("cyverex.graph.WebAction") as IEdmVocabularyAnnotatable,
                getOnPost,
                new EdmBooleanConstant(false));

            ((EdmModel)model).SetVocabularyAnnotation(getOnPostAnnotation);

            getOnPostAnnotation = new EdmVocabularyAnnotation(
                model.FindDeclaredType("cyverex.graph.Rule") as IEdmVocabularyAnnotatable,
                getOnPost,
                new EdmBooleanConstant(false));

            ((EdmModel)model).SetVocabularyAnnotation(getOnPostAnnotation);
        }
    }
}
