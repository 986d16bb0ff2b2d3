using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    /// <summary>
    /// Holds all instances of oData options for a request
    /// </summary>
    public interface IQueryOptions
    {
        /// <summary>
        /// Gets the entity type for the query.
        /// </summary>
        IEdmEntityType EntityType { get; }

        /// <summary>
        /// Gets or sets a value indicating how many records to skip before returning values.
        /// </summary>
        int Skip { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of items to return in the same request.
        /// </summary>
        int Top { get; set; }

        /// <summary>
        /// Gets or sets the sort order for the query.
        /// </summary>
        IQueryOrder Order { get; set; }

        /// <summary>
        /// Gets or sets the group by option for the query.
        /// It specifies a set of aggregation methods
        /// that summarize the requested information.
        /// </summary>
        IQueryApply Apply { get; set; }

        /// <summary>
        /// Gets or sets the filter option for this query.
        /// </summary>
        IQueryFilter Filter { get; set; }

        /// <summary>
        /// Gets or sets the specific attributes requested.
        /// </summary>
        IQueryAttributes Attributes { get; set; }

        /// <summary>
        /// Gets or sets the path for the query.
        /// </summary>
        IRequestPath Path { get; set; }

        /// <summary>
        /// Gets or sets the skip token to use.
        /// </summary>
        string SkipToken { get; set; }

        /// <summary>
        /// Gets or sets the DeltaToken for the query.
        /// </summary>
        string DeltaToken { get; set; }

        /// <summary>
        /// Gets a value indicating if this query is a delta query or not.
        /// </summary>
        bool IsDelta { get; }

        /// <summary>
        /// Builds a set of valid OData options
        /// </summary>
        /// <returns>A set of valid OData options</returns>
        IEnumerable<QueryOption> Build();

        /// <summary>
        /// Apply List related query options to the provided graph objects
        /// </summary>
        /// <param name="entities">Graph object collection to be processed</param>
        /// <returns>List of graph objects after applying the options</returns>
        IEnumerable<GraphObject> ApplyToGraph(IEnumerable<GraphObject> entities);

        /// <summary>
        /// Apply List related query options to the provided generic collection
        /// </summary>
        /// <typeparam name="T">An entity type</typeparam>
        /// <param name="entities">Generic entities to be processed</param>
        /// <returns>List of generic after applying the options</returns>
        IEnumerable<T> ApplyTo<T>(IEnumerable<T> entities) where T : class;
    }
}
