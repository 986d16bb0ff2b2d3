/*
 * Offers request operations by string path and returns GraphObject-derived models or response
 * objects. Every method takes an ExecutionFlow that defaults to ExecutionFlow.Default and a
 * customOptions dictionary of StringValues that defaults to null. Reads include single gets,
 * searches for the first item, a page or everything, batched reads and counts. Writes include
 * create, update, delete, link and unlink, and some of them also have batch, Try or no-response
 * variants. Generic methods require new() on T, so a result type must have a parameterless
 * constructor.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.Extensions.Primitives;

namespace Cyverex.ServiceManager.Provider.Contracts
{
	public interface IRequestService
	{
		Task<T> GetAsync<T>(string path, IEnumerable<string> attributes = null, IEnumerable<QueryOption> options = null,
			ExecutionFlow flow = ExecutionFlow.Default, IDictionary<string, StringValues> customOptions = null)
			where T : GraphObject, new();

		/// <summary>
		/// suppressAnyError, defaulting to true, is the only parameter this method has beyond those
		/// of GetAsync.
		/// </summary>
		Task<T> TryGetAsync<T>(string path, IEnumerable<string> attributes = null,
			IEnumerable<QueryOption> options = null, ExecutionFlow flow = ExecutionFlow.Default,
			bool suppressAnyError = true, IDictionary<string, StringValues> customOptions = null)
			where T : GraphObject, new();

		Task<SearchResponse> SearchAsync(string path, IEnumerable<string> attributes = null, IEnumerable<QueryOption> options = null,
			ExecutionFlow flow = ExecutionFlow.Default, IDictionary<string, StringValues> customOptions = null);

		/// <summary>
		/// SearchFirstAsync, SearchPageAsync and SearchAllAsync take the same parameters as
		/// SearchAsync but return a typed item or list instead of a SearchResponse.
		/// </summary>
		Task<T> SearchFirstAsync<T>(string path, IEnumerable<string> attributes = null, IEnumerable<QueryOption> options = null,
			ExecutionFlow flow = ExecutionFlow.Default, IDictionary<string, StringValues> customOptions = null)
			where T : GraphObject, new();

		Task<List<T>> SearchPageAsync<T>(string path, IEnumerable<string> attributes = null, IEnumerable<QueryOption> options = null,
			ExecutionFlow flow = ExecutionFlow.Default, IDictionary<string, StringValues> customOptions = null)
			where T : GraphObject, new();

		Task<List<T>> SearchAllAsync<T>(string path, IEnumerable<string> attributes = null, IEnumerable<QueryOption> options = null,
			ExecutionFlow flow = ExecutionFlow.Default, IDictionary<string, StringValues> customOptions = null)
			where T : GraphObject, new();

		/// <summary>
		/// Unlike the other methods, it takes no path argument, only a sequence of BatchReadItem.
		/// </summary>
		Task<List<BatchReadResponse>> BatchReadAsync(IEnumerable<BatchReadItem> items, ExecutionFlow flow = ExecutionFlow.Default,
			IDictionary<string, StringValues> customOptions = null);

		Task<long> CountAsync(string path, IEnumerable<QueryOption> options = null, ExecutionFlow flow = ExecutionFlow.Default,
			IDictionary<string, StringValues> customOptions = null);

		Task<T> CreateAsync<T>(string path, GraphObject values, ExecutionFlow flow = ExecutionFlow.Default,
			IDictionary<string, StringValues> customOptions = null)
			where T : GraphObject, new();

		/// <summary>
		/// TryCreateAsync and TryUpdateAsync wrap their CreateResponse or UpdateResponse in
		/// RequestExecutionResult, while CreateAsync returns a typed T.
		/// </summary>
		Task<RequestExecutionResult<CreateResponse>> TryCreateAsync(string path, GraphObject values,
			ExecutionFlow flow = ExecutionFlow.Default, IDictionary<string, StringValues> customOptions = null);

		Task DeleteAsync(string path, ExecutionFlow flow = ExecutionFlow.Default,
			IDictionary<string, StringValues> customOptions = null);

		Task<BatchResponse> BatchCreateAsync(string path, IEnumerable<GraphObject> values,
			ExecutionFlow flow = ExecutionFlow.Default, IDictionary<string, StringValues> customOptions = null);

		Task BatchCreateNoResponseAsync(string path, IEnumerable<GraphObject> values,
			ExecutionFlow flow = ExecutionFlow.Default, IDictionary<string, StringValues> customOptions = null);

		/// <summary>
		/// Both batch update overloads default patch to true, while UpdateAsync, TryUpdateAsync and
		/// UpdateNoResponseAsync default it to false. Leaving the argument out therefore gives
		/// batch and single updates different modes.
		/// </summary>
		Task<BatchResponse> BatchUpdateAsync(string path, IEnumerable<GraphObject> values, bool patch = true,
			ExecutionFlow flow = ExecutionFlow.Default, IDictionary<string, StringValues> customOptions = null);

		Task<BatchResponse> BatchUpdateAsync(string path, IEnumerable<BatchUpdateItem> values, bool patch = true,
			ExecutionFlow flow = ExecutionFlow.Default, IDictionary<string, StringValues> customOptions = null);

		/// <summary>
		/// Takes one path plus a sequence of id strings, where DeleteAsync takes only a single
		/// path.
		/// </summary>
		Task<BatchResponse> BatchDeleteAsync(string path, IEnumerable<string> ids,
			ExecutionFlow flow = ExecutionFlow.Default, IDictionary<string, StringValues> customOptions = null);

		/// <summary>
		/// The two UpdateAsync overloads differ in generic arity: this one returns T, and the
		/// non-generic one returns UpdateResponse.
		/// </summary>
		Task<T> UpdateAsync<T>(string path, GraphObject values, bool patch = false,
			ExecutionFlow flow = ExecutionFlow.Default, IDictionary<string, StringValues> customOptions = null)
			where T : GraphObject, new();

		Task<UpdateResponse> UpdateAsync(string path, GraphObject values, bool patch = false,
			ExecutionFlow flow = ExecutionFlow.Default, IDictionary<string, StringValues> customOptions = null);

		Task<RequestExecutionResult<UpdateResponse>> TryUpdateAsync(string path, GraphObject values, bool patch = false,
			ExecutionFlow flow = ExecutionFlow.Default, IDictionary<string, StringValues> customOptions = null);

		Task UpdateNoResponseAsync(string path, GraphObject values, bool patch = false,
			ExecutionFlow flow = ExecutionFlow.Default, IDictionary<string, StringValues> customOptions = null);

		Task LinkAsync(string leftPath, string rightPath, ExecutionFlow flow = ExecutionFlow.Default,
			IDictionary<string, StringValues> customOptions = null);

		Task UnlinkAsync(string leftPath, string rightPath, ExecutionFlow flow = ExecutionFlow.Default,
			IDictionary<string, StringValues> customOptions = null);

		/// <summary>
		/// parameters defaults to null, so an action can be called without arguments. The result is
		/// an untyped object.
		/// </summary>
		Task<object> ExecuteActionAsync(string path, IDictionary<string, object> parameters = null,
			ExecutionFlow flow = ExecutionFlow.Default, IDictionary<string, StringValues> customOptions = null);

		/// <summary>
		/// readOnly has no default and must always be passed.
		/// </summary>
		Task<MediaStream> GetStreamAsync(string path, bool readOnly, ExecutionFlow flow = ExecutionFlow.Default,
			IDictionary<string, StringValues> customOptions = null);
	}
}
