using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Queries
{
   /// <summary>
   /// Contract for building, checking and running queries. Every member is asynchronous, so callers
   /// must await each call before using its result or relying on its checks. The validation methods
   /// return no value. Per their documented exceptions, they report a bad filter, target type or
   /// query by throwing InvalidPropertyException, so a caller that completes without an exception
   /// may go on. The two GetQueryResults overloads differ only in the options argument. A single
   /// IQueryOptions yields one enumerator, while a sequence of QueryOption yields a list of
   /// enumerators.
   /// </summary>
   public interface IQueriesService
   {

      /// <summary>
      ///     Merges the query conditions into an advanced filter.
      /// </summary>
      /// <param name="query">The query whose conditions need to be compiled into a filter.</param>
      Task<string> BuildFilterAsync( GraphObject query );

      /// <summary>
      ///     Validates the specified advanced filter.
      /// </summary>
      /// <param name="filter">The advanced filter to validate.</param>
      /// <param name="targetType">The type of the value specified in the <paramref name="filter" /> parameter.</param>
      /// <exception cref="InvalidPropertyException"><paramref name="targetType" /> is an empty string or <see langword="null" />; or the specified <paramref name="filter" /> is invalid.</exception>
      Task ValidateAdvancedFilterAsync( string filter, string targetType );

      /// <summary>
      ///     Validates the query.
      /// </summary>
      /// <param name="query">The query whose filter needs to be validated.</param>
      /// <exception cref="InvalidPropertyException"><paramref name="query" /> is not specified; or the <c>filter</c> property is empty or <see langword="null" />; or the <c>fields</c> property is invalid; or the <c>orderBy</c> property is invalid.</exception>
      Task ValidateQueryAsync( GraphObject query );

      /// <summary>
      ///     Executes a query with the specified parameters and returns the results.
      /// </summary>
      /// <param name="query">The query that will be executed.</param>
      /// <param name="options">The options and parameters to be used when executing the query.</param>
      Task<IGraphEnumerator> GetQueryResults( savedQuery query, IQueryOptions options );

      /// <summary>
      ///     Executes a query with the specified parameters and returns the results.
      /// </summary>
      /// <param name="query">The query that will be executed.</param>
      /// <param name="options">The options and parameters to be used when executing the query.</param>
      Task<List<IGraphEnumerator>> GetQueryResults( savedQuery query, IEnumerable<QueryOption> options );

   }
}
