/*
 * Declares an asynchronous client for a Graph-style REST service. It covers reads of single
 * entities, collections, raw streams and raw HTTP responses; writes by post, create, patch, put
 * and delete; linking and unlinking references; action and function calls; and batched requests.
 * Most calls take a path, an optional map of extra headers as StringValues, and a cancellation
 * token, with defaults of null and none. Methods named Absolute take a whole address rather than a
 * relative path.
 */
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Microsoft.Extensions.Primitives;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Contracts;

public interface IGraphClient
{
	string BaseUrl { get; }
	/// <summary>
	/// The only settable property, so callers can change the time limit on a client they already
	/// hold.
	/// </summary>
	TimeSpan OverallTimeout { get; set; }
	GraphEndpoint Endpoint { get; }

	/// <summary>
	/// Query options travel as QueryOption values instead of being written into the path string.
	/// </summary>
	Task<T> GetEntityAsync<T>(
		string relativePath,
		IEnumerable<QueryOption> options,
		IDictionary<string, StringValues> headers = null,
		CancellationToken token = default
	);

	Task<GraphSearchResponse<T>> GetEntitiesAsync<T>(
		string relativePath,
		IEnumerable<QueryOption> options,
		IDictionary<string, StringValues> headers = null,
		CancellationToken token = default
	);

	Task<GraphSearchResponse<T>> GetEntitiesAbsoluteAsync<T>(
		string absolutePath,
		IDictionary<string, StringValues> headers = null,
		CancellationToken token = default
	);

	Task PostAsync(
		string path,
		object data,
		IDictionary<string, StringValues> headers = null,
		CancellationToken token = default
	);

	/// <summary>
	/// multiValuedTarget marks whether the target is a collection, as it does in LinkAsync.
	/// </summary>
	Task<T> CreateAsync<T>(
		string path,
		object data,
		bool multiValuedTarget,
		IDictionary<string, StringValues> headers = null,
		CancellationToken token = default
	);

	/// <summary>
	/// Untyped overload: returnType and resultConverter let the caller turn the raw result into a
	/// GraphObject, and the result comes back as object.
	/// </summary>
	Task<object> CallActionAsync(
		string path,
		object data,
		IEdmTypeReference returnType,
		Func<object, GraphObject> resultConverter,
		IDictionary<string, StringValues> headers = null,
		CancellationToken token = default
	);
	Task<T> CallActionAsync<T>(
		string path,
		object data,
		IDictionary<string, StringValues> headers = null,
		CancellationToken token = default
	);

	Task<T> CallActionAbsoluteAsync<T>(
		string path,
		object data,
		IDictionary<string, StringValues> headers = null,
		CancellationToken token = default
	);

	/// <summary>
	/// Same untyped pattern as CallActionAsync, but with query options and no request body.
	/// </summary>
	Task<object> CallFunctionAsync(
		string relativePath,
		IEdmTypeReference returnType,
		Func<object, GraphObject> resultConverter,
		IEnumerable<QueryOption> options,
		IDictionary<string, StringValues> headers = null,
		CancellationToken token = default
	);

	Task LinkAsync(
		string leftPath,
		string rightPath,
		bool multiValuedTarget,
		IDictionary<string, StringValues> headers = null,
		CancellationToken token = default
	);
	Task UnLinkAsync(
		string leftPath,
		IDictionary<string, StringValues> headers = null,
		CancellationToken token = default
	);

	Task<T> PatchAsync<T>(
		string path,
		object data,
		IDictionary<string, StringValues> headers = null,
		CancellationToken token = default
	);

	Task<T> PutAsync<T>(
		string path,
		object data,
		IDictionary<string, StringValues> headers = null,
		CancellationToken token = default
	);

	Task DeleteAsync(
		string path,
		IDictionary<string, StringValues> headers = null,
		CancellationToken token = default
	);

	/// <summary>
	/// Unlike most methods here, headers and token have no defaults and must be passed explicitly.
	/// </summary>
	Task<Stream> GetStreamAsync(string path, IDictionary<string, StringValues> headers,
		CancellationToken token);

	Task<HttpResponseMessage> GetAsync(string path,
		IEnumerable<QueryOption> options,
		IDictionary<string, StringValues> headers,
		CancellationToken token
		);

	/// <summary>
	/// Sends several requests as one MsGraphBatchRequest and returns their answers together in one
	/// MsGraphBatchResponse.
	/// </summary>
	Task<MsGraphBatchResponse> BatchRequestAsync(
		MsGraphBatchRequest batchRequest,
		IDictionary<string, StringValues> headers = null,
		CancellationToken token = default
	);
}
