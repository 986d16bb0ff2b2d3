/*
 * Reads and writes schema types and other graph objects through the request service, using the raw
 * database execution flow for every call. Single-type lookups, creates and updates go straight to
 * the request service. Bulk add, remove and update go through SaveChunksAsync, which calls the
 * given batch operation once for each slice of up to 10000 items, in order.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Newtonsoft.Json;
using Ensure.That;
using log4net;
using System.Collections.Generic;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Microsoft.OData.UriParser;
using System.Linq;
using Microsoft.OData.Edm;
using System;

namespace Cyverex.ServiceManager.Schema
{
	public class DatabaseSchemaStorage : ISchemaStorage
	{
		private readonly ILog logger;
		private readonly IRequestService requestService;

		public DatabaseSchemaStorage(IRequestService requestService, ILog logger)
		{
			this.logger = logger;
			this.requestService = requestService;
		}

		public async Task<Contracts.Models.Schema.structuredType> GetTypeAsync(string fullName)
		{
			// Single quotes in the name are doubled so the value stays inside the quoted filter
			// literal; for example, O'Brien becomes fullName eq 'O''Brien'.
			return await requestService.SearchFirstAsync<Contracts.Models.Schema.structuredType>(GraphPath.Types,
				options: new List<QueryOption> { new FilterOption($"fullName eq '{fullName?.Replace("'", "''")}'") },
				flow: ExecutionFlow.RawDatabase);
		}

		public async Task<Contracts.Models.Schema.structuredType> CreateTypeAsync(
			Contracts.Models.Schema.structuredType type)
		{
			var result = await requestService.CreateAsync<Contracts.Models.Schema.structuredType>(GraphPath.Types, type, flow: ExecutionFlow.RawDatabase);
			logger.Info($"Created entity type {result.fullName}");
			return result;
		}

		public async Task UpdateTypeAsync(Contracts.Models.Schema.structuredType type, string id)
		{
			// The update target is the types collection path followed by the id as its key
			// segment.
			await requestService.UpdateAsync(GraphPath.Build(new[] { GraphPath.Types, id }), type, flow: ExecutionFlow.RawDatabase);
			logger.Info($"Updated entity type {type.fullName}");
		}

		public Task<List<T>> GetAllAsync<T>(string path, string filter, string orderProperty)
			 where T : entity, new()
		{
			// A top of int.MaxValue requests every matching row rather than one page.
			var options = new List<QueryOption>
			{
				new TopOption(int.MaxValue)
			};

			// Filter and ordering are both optional; a null or empty value leaves that option out
			// of the query.
			if (!string.IsNullOrEmpty(filter))
			{
				options.Add(new FilterOption(filter));
			}

			if (!string.IsNullOrEmpty(orderProperty))
			{
				options.Add(new OrderOption(orderProperty, ascending: true));
			}

			return requestService.SearchAllAsync<T>(path, options: options, flow: ExecutionFlow.RawDatabase);
		}

		public async Task AddAsync(IEnumerable<GraphObject> added, string path)
		{
			// An empty input makes no request-service call at all.
			if (added.Any())
			{
				await SaveChunksAsync(added, chunk => requestService.BatchCreateNoResponseAsync(path, chunk,
					ExecutionFlow.RawDatabase));
			}
		}

		public async Task RemoveAsync(IEnumerable<GraphObject> removed, string path)
		{
			if (removed.Any())
			{
				// Deletion needs only the keys, so each chunk is reduced to the ids from GetId.
				await SaveChunksAsync(removed, chunk => requestService.BatchDeleteAsync(path, chunk.Select(a => a.GetId()),
					ExecutionFlow.RawDatabase));
			}
		}

		public async Task UpdateAsync(IEnumerable<GraphObject> updated, string path)
		{
			if (updated.Any())
			{
				// Each object is paired with its own id, and the whole object is sent as the
				// values to apply.
				await SaveChunksAsync(updated, chunk => requestService.BatchUpdateAsync(path, chunk.Select(
					 a => new BatchUpdateItem()
					 {
						 Id = a.GetId(),
						 Values = a
					 }).ToArray(), flow: ExecutionFlow.RawDatabase));
			}
		}

		/// <summary>
		/// Items are sent 10000 at a time. A failed chunk is logged and rethrown, so earlier
		/// chunks may already be saved when the caller sees the error.
		/// </summary>
		private async Task SaveChunksAsync(IEnumerable<GraphObject> items, 
			Func<IEnumerable<GraphObject>, Task> saver)
		{
			if (items.Any())
			{
				var skip = 0;

				while (true)
				{
					// Skip/Take enumerates items again from the start on each pass; 25000 items
					// give chunks of 10000, 10000 and 5000, and the next empty chunk ends the
					// loop.
					var chunk = items.Skip(skip).Take(10000).ToArray();

					if (!chunk.Any())
					{
						break;
					}

					try
					{
						await saver(chunk);
					}
					catch (Exception ex)
					{
						logger.Warn("Schema: failed to save chunk: " + ex.Message);
						throw;
					}

					// Advancing by the real chunk length keeps the last, shorter chunk from being
					// skipped or repeated.
					skip += chunk.Count();
				}
			}
		}
	}
}
