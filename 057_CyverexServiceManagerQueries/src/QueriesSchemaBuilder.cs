/*
 * Registers the OData model for saved queries: a savedQueries entity set with a buildQueryFilter
 * action, a dictionary singleton exposing an update action, and the queryInterval complex type.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Queries
{
    public sealed class QueriesSchemaBuilder : ISchemaBuilder
    {
        /// <inheritdoc />
        public void RegisterTypes(IModelBuilder modelBuilder)
        {
            var queries = modelBuilder.AddEntitySet<savedQuery>("savedQueries");
            var buildQueryFilter = queries.Action("buildQueryFilter");
            buildQueryFilter.Parameter<string>("additionalFilter");
            buildQueryFilter.Returns<string>();
            // The same action name is bound again, this time to the collection. Unlike the
            // per-entity version, it takes the savedQuery itself as a required queryBody parameter
            // alongside the optional additionalFilter; both versions return a string.
            var buildQueryFilterCollection = queries.Collection.Action("buildQueryFilter");
            buildQueryFilterCollection.Parameter<string>("additionalFilter");
            buildQueryFilterCollection.Parameter<savedQuery>("queryBody").Required();
            buildQueryFilterCollection.Returns<string>();
            var dictionary = modelBuilder.AddSingleton<dictionaryRoot>("dictionary");
            dictionary.Action("update");
            modelBuilder.AddComplexType<queryInterval>();
        }

        /// <inheritdoc />
        public void OnPostBuild(EdmModel model, IAnnotationCollector annotationCollector)
        {
        }
    }
}
