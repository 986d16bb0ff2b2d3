/*
 * Serves read, search, count, create, modify, delete, media-stream and batch requests against SQL
 * tables described by an entity schema registry. Each public entry point runs its storage work
 * inside the error-retry policy and a storage access lock. Write entry points also open a
 * transaction scope, call a private worker that takes that scope, and commit only afterwards, so
 * batches can run several workers in one transaction. Rows are turned into GraphObjects by
 * AllocateEntity. Writes go through PrepareInsertRow or PrepareUpdateRequest, which split values
 * into plain columns, a serialized JSON blob column, and navigation properties stored as links
 * through the link service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;

using log4net;

using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.OData.Edm;

using MoreLinq;

using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Exceptions;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.Extensions;
using Cyverex.ServiceManager.Storage.SQL;

using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Service.Contracts.Settings;

using LinkRequest = Cyverex.ServiceManager.Storage.Contracts.Models.LinkRequest;
using DeleteRequest = Cyverex.ServiceManager.Provider.Contracts.Requests.DeleteRequest;

namespace Cyverex.ServiceManager.Storage
{
    public class UntypedRepository : IUntypedRepository
    {
        private readonly ILog logger;
        private readonly ISchema edmSchema;
        private readonly IDatabaseCommands databaseCommands;
        private readonly IEntitySchemaRegistry registry;
        private readonly ILinkService linkService;
        private readonly IKeyConverter keyConverter;
        private readonly IQueryBuilder queryBuilder;
        private readonly IJsonGraphConverter jsonGraphConverter;
        /// <summary>
        /// Disposable access handle taken around storage calls. Single-entity calls key it by the
        /// full path string, DirectSearchAsync and DeleteMediaStreamAsync by table name, and
        /// BatchAsync takes it with no key.
        /// </summary>
        private readonly IStorageAccessor maintenanceLock;
        private readonly IGraphSerializer serializer;
        /// <summary>
        /// Read once from the options in the constructor. Here it only supplies DefaultPageSize for
        /// the enumerator that SearchAsync returns.
        /// </summary>
        private readonly ODataSettings settings;
        private readonly IQueryFactory queryFactory;
        private readonly IFileStreamService fileStorage;
        /// <summary>
        /// ExecuteAsync wraps whole units of work. IsRetriable decides whether a failure inside a
        /// batch is rethrown, aborting the batch, or recorded as one nested item's failed status.
        /// </summary>
        private readonly IStorageErrorRetry errorRetry;
        private readonly IExternalLinkService externalLinkService;
        private readonly IContainedLinks containedLinks;
        private readonly ITimeZones timeZones;

        public UntypedRepository(
            IOptions<ODataSettings> options,
            IEntitySchemaRegistry registry,
            IDatabaseCommands databaseCommands,
            ILinkService linkService,
            IKeyConverter keyConverter,
            IJsonGraphConverter jsonGraphConverter,
            IStorageAccessor maintenanceLock,
            IGraphSerializer serializer,
            IQueryFactory queryFactory,
            IQueryBuilder queryBuilder,
            IFileStreamService fileStorage,
            IStorageErrorRetry errorRetry,
            IExternalLinkService externalLinkService,
            IContainedLinks containedLinks,
            ISchema edmSchema,
            ITimeZones timeZones,
            ILog logger)
        {
            this.logger = logger;
            this.databaseCommands = databaseCommands;
            this.registry = registry;
            this.edmSchema = edmSchema;
            this.linkService = linkService;
            this.keyConverter = keyConverter;
            this.queryBuilder = queryBuilder;
            this.jsonGraphConverter = jsonGraphConverter;
            this.serializer = serializer;
            // The options value is captured here, so this instance keeps the settings that were
            // current when it was constructed.
            this.settings = options.Value;
            this.maintenanceLock = maintenanceLock;
            this.queryFactory = queryFactory;
            this.errorRetry = errorRetry;
            this.fileStorage = fileStorage;
            this.externalLinkService = externalLinkService;
            this.containedLinks = containedLinks;
            this.timeZones = timeZones;
        }

        /// <summary>
        /// Builds a single-row query from the request subtype. An entity request queries by entity
        /// id; a navigation request queries by parent id and property name. The first row is then
        /// converted with the schema registered for the request path. No row, or a row whose every
        /// value is null, is reported as ObjectNotFoundException.
        /// </summary>
        public async Task GetAsync(GetObjectRequest request)
        {
            var schema = registry.GetSchema(request.Path);

            Query query = null;
            if (request is GetEntityRequest getReq)
            {
                query = await queryBuilder.BuildGetQueryAsync(getReq.EntityId, request.QueryOptions);
            }
            else if (request is GetNavigationRequest getNav)
            {
                query = await queryBuilder.BuildNavigationQueryAsync(
                    request.QueryOptions,
                    getNav.ParentEntityId,
                    getNav.PropertyName);
            }
            // Any other GetObjectRequest subtype leaves query null, so this throws before the lock
            // or the database is touched.
            EnsureThat.EnsureArg.IsNotNull(query);

            IDictionary<string, object> result = null;
            // The result is assigned inside the lambda, so a retried attempt replaces whatever an
            // earlier attempt produced.
            await errorRetry.ExecuteAsync(async () =>
            {
                using (await maintenanceLock.AccessStorageAsync(request.Path.ToString(true)))
                {
                    result = await databaseCommands.CreateQueryRequest().QuerySingleRowAsync(query);
                }
            });

            if (result is null)
            {
                throw new ObjectNotFoundException(request.Path);
            }

            // A row that exists but carries only null values is treated exactly like a missing
            // row, so callers never receive an empty entity.
            if (result.Values.All(a => a is null))
            {
                throw new ObjectNotFoundException(request.Path);
            }

            // The path goes along so AllocateEntity can pick a derived entity type named by the
            // path over the schema's own type name.
            request.SetResult(AllocateEntity(result, schema, request.Path));
        }

        /// <summary>
        /// No query runs here and the method completes synchronously. The request's result becomes
        /// a StorageEnumerator built from this repository, the request, the query factory and the
        /// configured default page size.
        /// </summary>
        public Task SearchAsync(SearchRequest request)
        {
            request.SetResult(new StorageEnumerator(this, request, queryFactory, settings.DefaultPageSize));

            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs a search and returns the converted rows in result-set order. Optional queryOptions
        /// replace the request's own options when given. Navigator searches are expected to arrive
        /// as SearchNavigationRequest, since ParentId and PropertyName are read from that type.
        /// </summary>
        internal async Task<List<GraphObject>> DirectSearchAsync(SearchRequest request, IQueryOptions queryOptions = null)
        {
            Query query = null;
            if (request.TargetType == TargetType.Entity)
            {
                query = await queryBuilder.BuildSearchQueryAsync(queryOptions ?? request.QueryOptions);
            }
            else if (request.TargetType == TargetType.Navigator)
            {
                var g = request as SearchNavigationRequest;
                query = await queryBuilder.BuildNavigationQueryAsync(
                    queryOptions ?? request.QueryOptions, 
                    g.ParentId,
                    g.PropertyName);
            }
            // A TargetType other than Entity or Navigator leaves query null, and the search stops
            // here.
            EnsureThat.EnsureArg.IsNotNull(query);

            var entities = Enumerable.Empty<IDictionary<string, object>>();

            // The registry lookup by path wins. The schema attached to the built query is used
            // only when the path has no registered schema. This schema supplies both the lock key
            // and the default schema for row conversion.
            var schema = registry.GetSchema(request.Path) ?? query.Schema;

            await errorRetry.ExecuteAsync(async () =>
            {
                using (await maintenanceLock.AccessStorageAsync(schema?.TableName))
                {
                    entities = await databaseCommands.CreateQueryRequest().QueryAsync(query);
                }
            });
            // The list is sized from the row count up front. Rows that are dropped below make the
            // returned list shorter than the result set.
            var res = new List<GraphObject>(entities.Count());
            foreach (var e in entities)
            {
                // Only rows with at least one non-null value become entities. All-null rows are
                // logged at Debug level and skipped; they are not returned as empty objects.
                if (e.Values.Any(a => a is not null))
                {
                    res.Add(AllocateEntity(e, schema, request.Path));
                }
                else
                {
                    logger.Debug("Empty SQL row. Path: " + request.Path.ToString(true));
                }
            }
            return res;
        }

        /// <summary>
        /// Retry wraps lock, transaction and worker together, so each retry attempt takes a fresh
        /// lock and a fresh scope. Commit is the last step inside the scope; if the worker throws,
        /// the scope is disposed without Commit being called.
        /// </summary>
        public async Task CreateAsync(CreateRequest request)
        {
            await errorRetry.ExecuteAsync(async () =>
            {
                using (await maintenanceLock.AccessStorageAsync(request.Path.ToString(true)))
                {
                    using (var scope = await databaseCommands.CreateTransactionScopeAsync())
                    {
                        await CreateAsync(request, scope.Instance);
                        scope.Instance.Commit();
                    }
                }
            });
        }

        /// <summary>
        /// Same retry, lock and transaction wrapping as CreateAsync. The private overload
        /// dispatches between entity updates and link changes.
        /// </summary>
        public async Task ModifyAsync(ModifyRequest request)
        {
            await errorRetry.ExecuteAsync(async () =>
            {
                using (await maintenanceLock.AccessStorageAsync(request.Path.ToString(true)))
                {
                    using (var scope = await databaseCommands.CreateTransactionScopeAsync())
                    {
                        await ModifyAsync(request, scope.Instance);
                        scope.Instance.Commit();
                    }
                }
            });
        }

        /// <summary>
        /// Updates the target of requestPath only where the preCondition filter also matches. It
        /// uses the same retry, lock and transaction wrapping as the other write calls. An empty
        /// preCondition is rejected with BadRequestException by UpdateWithConditionsAsync.
        /// </summary>
        public async Task UpdateWithPreConditionAsync(
            IRequestPath requestPath,
            GraphObject update,
            bool partialUpdate,
            string preCondition)
        {
            await errorRetry.ExecuteAsync(async () =>
            {
                using (await maintenanceLock.AccessStorageAsync(requestPath.ToString(true)))
                {
                    using (var scope = await databaseCommands.CreateTransactionScopeAsync())
                    {
                        await UpdateWithConditionsAsync(requestPath, update, partialUpdate, scope.Instance, preCondition);
                        scope.Instance.Commit();
                    }
                }
            });
        }

        /// <summary>
        /// Contained items are gathered before the row is deleted and removed only after the
        /// transaction has committed. A failing delete therefore throws before they are touched.
        /// Raw requests skip contained items entirely.
        /// </summary>
        public async Task DeleteAsync(DeleteRequest request)
        {
            IEnumerable<ContainedItems> containedItems;
            if (request.IsRawRequest())
            {
                containedItems = Enumerable.Empty<ContainedItems>();
            }
            else
            {
                containedItems = await containedLinks.GetContainedItemsAsync(request.Path, this);
            }

            await errorRetry.ExecuteAsync(async () =>
            {
                using (await maintenanceLock.AccessStorageAsync(request.Path.ToString(true)))
                {
                    using (var scope = await databaseCommands.CreateTransactionScopeAsync())
                    {
                        await DeleteAsync(request, scope.Instance);
                        scope.Instance.Commit();
                    }
                }
            });

            // Removal of contained items runs outside the lock and the transaction. A failure here
            // does not undo the committed delete.
            if (containedItems?.Any() == true)
            {
                await containedLinks.DeleteContainedItemsAsync(containedItems, this);
            }
        }

        /// <summary>
        /// An entity count uses a count query over the request options. A navigator count needs a
        /// CountNavigationRequest for the parent id and relation. Every other combination throws
        /// NotImplementedException before any storage access. The count is written to the response
        /// inside the retried block.
        /// </summary>
        public async Task CountAsync(CountRequest request)
        {
            Query query = null;
            if (request.TargetType == TargetType.Entity)
            {
                query = await queryBuilder.BuildCountQueryAsync(request.QueryOptions);
            }
            else if (request.TargetType == TargetType.Navigator && request is CountNavigationRequest navRequest)
            {
                query = await queryBuilder.BuildNavigationCountQueryAsync(
                    request.QueryOptions, 
                    navRequest.ParentId, 
                    navRequest.Relation);
            }
            else
            {
                throw new NotImplementedException();
            }

            await errorRetry.ExecuteAsync(async () =>
            {
                using (await maintenanceLock.AccessStorageAsync(request.Path.ToString(true)))
                {
                    var counts = await databaseCommands.CreateQueryRequest().QueryAsync<int>(query);
                    // Only the first value of the result is used. For example, a result of [42]
                    // gives 42, while a null or empty result gives 0.
                    request.GetResponse().Count = counts != null && counts.Any() ? counts.First() : 0;
                }
            });
        }

        /// <summary>
        /// Opens the stored stream of a file-media entity. Schemas without IsFileMedia throw
        /// NotSupportedException. The entity row is read by the path's last key, converted to
        /// fileMediaObject and handed to the file stream service with the schema's entity type name
        /// and the read-only flag.
        /// </summary>
        public async Task GetStreamAsync(GetEntityStreamRequest request)
        {
            var schema = registry.GetSchema(request.Path);
            if (!schema.IsFileMedia)
            {
                throw new NotSupportedException();
            }

            // Only the "path" column is selected, so the entity passed to the file stream service
            // carries little beyond its stored location.
            var query = await queryBuilder.BuildGetQueryAsync(request.Path.LastKey, schema, new string[] { "path" });

            IDictionary<string, object> result = null;
            await errorRetry.ExecuteAsync(async () =>
            {
                using (await maintenanceLock.AccessStorageAsync(request.Path.ToString(true)))
                {
                    result = await databaseCommands.CreateQueryRequest().QuerySingleRowAsync(query);
                }
            });

            if (result is null)
            {
                throw new ObjectNotFoundException(request.Path);
            }

            fileMediaObject entity = AllocateEntity(result, schema, request.Path).ToDerivedType<fileMediaObject>();
            // Read-only streams get no callback. Writable streams get UpdateMediaInfo as their
            // close callback, which stores the size reported in MediaInfo back on the entity.
            Action<MediaInfo> onClosed = null;
            if (!request.ReadOnly)
            {
                onClosed = (info) => UpdateMediaInfo(info, request.Path);
            }

            var stream = await fileStorage.OpenStreamAsync(
                entity,
                schema.EntityTypeName,
                request.ReadOnly,
                onClosed);

            request.SetResult(stream);
        }

        /// <summary>
        /// GetBatchType first picks one of three strategies: a single bulk delete, a bulk insert,
        /// or one nested request at a time. Contained items are collected up front for non-raw
        /// batches that may delete. All work then runs in one transaction under an unkeyed storage
        /// lock, timed for the debug log. After the commit, contained items are deleted for nested
        /// deletes that did not fail.
        /// </summary>
        public async Task BatchAsync(BatchRequest request)
        {
            Dictionary<Guid, IEnumerable<ContainedItems>> containedItems = null;
            var batchType = GetBatchType(request);

            if (!request.IsRawRequest())
            {
                //Despite this is batch request, this is implemented as a single call into repositry
                if (batchType == RequestType.Batch || batchType == RequestType.Delete)
                {
                    // Keyed by nested request id, so entries can later be dropped for the ids that
                    // the response reports as failed.
                    var c = await CollectBatchContaintedItemsAsync(request);
                    containedItems = c;
                }
            }

            await errorRetry.ExecuteAsync(async () =>
            {
                try
                {
                    using (var watch = TimeWatcher.Create().Start())
                    {
                        // No key is passed here, unlike the single-entity calls, which key the
                        // lock by request path.
                        using (await maintenanceLock.AccessStorageAsync())
                        {
                            using (var scope = await databaseCommands.CreateTransactionScopeAsync())
                            {
                                // Exactly one branch runs, chosen by GetBatchType. The Create
                                // branch is only chosen when NoResponse is set, so bulk inserts
                                // never write nested statuses.
                                if (batchType == RequestType.Delete)
                                {
                                    await BatchDeleteAsync(request, scope.Instance);
                                }
                                else if (batchType == RequestType.Create)
                                {
                                    await BatchCreateAsync(request, scope.Instance);
                                }
                                else if (batchType == RequestType.Batch)
                                {
                                    await BatchGenericAsync(request, scope.Instance);
                                }

                                scope.Instance.Commit();
                            }
                        }

                        logger.Debug($"SQL batch completed. Time: {watch.Elapsed} Count: {request.NestedRequests.Count}");
                    }
                }
                catch (Exception e)
                {
                    // Every exception is rethrown. The retriable check only decides whether the
                    // failure is logged at Info level before it leaves this block.
                    if (errorRetry.IsRetriable(e))
                    {
                        logger.Info($"SQL batch failed: {e.Message}");
                    }

                    throw;
                }
            });

            if (containedItems?.Any() == true)
            {
                // With NoResponse there are no per-item statuses, so the contained items of every
                // collected delete are removed.
                if (!request.NoResponse)
                {
                    request.GetResponse().FailedIds
                        .ForEach(a => { containedItems.Remove(a); });
                }

                // The remaining entries are flattened into one sequence and deleted in a single
                // call.
                await containedLinks.DeleteContainedItemsAsync(containedItems.Values.SelectMany(a => a), this);
            }
        }

        /// <summary>
        /// Runs nested requests one by one in list order. Reads go through the public GetAsync,
        /// with its own retry, lock and query outside this transaction, and searches only attach an
        /// enumerator. Modify, create and delete use the private overloads on the shared scope.
        /// Each success records a null status.
        /// </summary>
        private async Task BatchGenericAsync(BatchRequest request, ITransactionScope scope)
        {
            foreach (var nested in request.NestedRequests)
            {
                try
                {
                    Task requestExecution = null;
                    switch (nested.Type)
                    {
                        case RequestType.Read:    requestExecution = GetAsync(nested as GetObjectRequest); break;
                        case RequestType.Search:  requestExecution = SearchAsync(nested as SearchRequest); break;
                        case RequestType.Modify:  requestExecution = ModifyAsync(nested as ModifyRequest, scope); break;
                        case RequestType.Create:  requestExecution = CreateAsync(nested as CreateRequest, scope); break;
                        case RequestType.Delete:  requestExecution = DeleteAsync(nested as DeleteRequest, scope); break;
                        default: throw new NotImplementedException();
                    }
                    await requestExecution;

                    if (!request.NoResponse)
                    {
                        request.GetResponse().SetNestedStatus(nested.Id, null);
                    }
                }
                catch (Exception e)
                {
                    // A failure aborts the whole batch when the batch is cancelled, the error is
                    // retriable or the scope has closed. Otherwise only that item is marked
                    // failed. For example, a conflict on the second of three creates with the
                    // scope still open marks item two and moves on to item three.
                    if (request.CancellationToken.IsCancellationRequested || errorRetry.IsRetriable(e) || !scope.IsOpen)
                    {
                        throw;
                    }

                    if (!request.NoResponse)
                    {
                        request.GetResponse().SetNestedStatus(nested.Id, e);
                    }
                }
            }
        }

        /// <summary>
        /// Every nested request is a delete on one table here, as GetBatchType checked. They are
        /// sent in chunks of up to 1000 ids. For example, 2500 deletes become chunks of 1000, 1000
        /// and 500, each a single DELETE with an IN list, all inside the same scope.
        /// </summary>
        private async Task BatchDeleteAsync(BatchRequest batchRequest, ITransactionScope scope)
        {
            var delRequests = batchRequest.NestedRequests.OfType<DeleteRequest>();

            if (!delRequests.Any())
            {
                return;
            }

            var chunks = delRequests.Batch(1000);
            foreach (var chunk in chunks)
            {
                //Cancellation per chunk is handled in the same way as for transaction scope. The whole batch in aborted.
                await BatchChunkDeleteAsync(batchRequest, chunk, scope);
            }
        }

        /// <summary>
        /// Every nested request is a create on one table here, so the schema of the first request
        /// serves for all items. Their items are handed to BulkInsertAsync as a lazy sequence.
        /// </summary>
        private Task BatchCreateAsync(BatchRequest batchRequest, ITransactionScope scope)
        {
            var createRequests = batchRequest.NestedRequests.OfType<CreateRequest>();

            if (!createRequests.Any())
            {
                return Task.CompletedTask;
            }

            var schema = registry.GetSchema(createRequests.First().Path);
            return BulkInsertAsync(
                scope,
                createRequests.Select(a => a.Item),
                schema);
        }

        /// <summary>
        /// Deletes one chunk with a single statement and records the same status, null or the
        /// exception, for every request in the chunk. For file-media schemas it then deletes the
        /// streams of entities whose requests did not fail. Raw batches skip link cleanup.
        /// </summary>
        private async Task BatchChunkDeleteAsync(
            BatchRequest batchRequest,
            IEnumerable<DeleteRequest> requests,
            ITransactionScope scope)
        {
            var schema = registry.GetSchema(requests.First().Path);
            if (schema is null)
            {
                throw new SchemaNotFoundException(requests.First().Path);
            }

            // A raw batch sets rawRequest in the delete below, which then skips deleting the links
            // of the removed rows.
            var bulk = batchRequest.IsRawRequest();
            try
            {
                await BatchDeleteAsync(schema, requests.Select(a => a.EntityId), scope, bulk);
                //If NoResponse is specified, we just let the exception go into the caller
                if (!batchRequest.NoResponse)
                {
                    foreach (var req in requests)
                    {
                        batchRequest.GetResponse().SetNestedStatus(req.Id, null);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Warn($"Batch delete failed. Scope state: {scope.IsOpen}", e); 
                // As in BatchGenericAsync, cancellation, retriable errors and a closed scope
                // propagate and abort the batch. Any other error becomes the failed status of
                // every id in this chunk.
                if (batchRequest.CancellationToken.IsCancellationRequested || errorRetry.IsRetriable(e) || !scope.IsOpen)
                {
                    throw;
                }

                if (!batchRequest.NoResponse)
                {
                    foreach (var req in requests)
                    {
                        batchRequest.GetResponse().SetNestedStatus(req.Id, e);
                    }
                }
            }

            // The response lists ids from every chunk. Ids outside this chunk find no matching
            // request and yield null, so only this chunk's streams are deleted. Stream errors are
            // logged and swallowed by DeleteMediaStreamAsync.
            if (schema.IsFileMedia)
            {
                var response = batchRequest.GetResponse();
                foreach (var reqId in response.NestedIds)
                {
                    if (!response.IsNestedFailed(reqId))
                    {
                        var id = requests.FirstOrDefault(r => r.Id == reqId)?.EntityId;
                        if (!string.IsNullOrEmpty(id))
                        {
                            await DeleteMediaStreamAsync(id, schema);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes all given ids with one IN condition on the key column and logs how many rows
        /// were requested and how many were deleted. For example, ids x and y give a KeyValue of
        /// "(" + ToFilterValue(x) + ", " + ToFilterValue(y) + ")".
        /// </summary>
        private async Task BatchDeleteAsync(
            IEntitySchema schema, 
            IEnumerable<string> ids,
            ITransactionScope scope,
            bool rawRequest)
        {
            var idCol = schema.GetEntityKeyProperty().FullColumn;

            var delReq = this.databaseCommands.CreateDeleteRequest();
            var idFilter = string.Join(", ", ids.Select(r => keyConverter.ToFilterValue(r)));
            var condition = new SimpleCommandCondition
            {
                Expression = ConditionExpression.In,
                Key = idCol,
                KeyValue = "(" + idFilter + ")"
            };
            var deleted = await delReq.ExecuteAsync(condition, schema.TableName, scope);
            
            logger.Info($"Batch deletion of {schema.EntityTypeName}. Requested: {ids.Count()} Deleted: {deleted}");

            //NOTE: Since RO, links are effectively persistent but we don't have ON CASCADE for DELETE feature so links must be deleted manually
            //If should not be the case since Conceptually serviceManager is responsible for the links.
            if (!rawRequest)
            {
                // Ids are parsed with the Guid constructor here, so for non-raw deletes every id
                // must be Guid text or a FormatException escapes to the chunk's error handling.
                await linkService.DeleteAllLinksAsync(schema.TableName, ids
                    .Select(r => new Guid(r))
                    .ToArray(), scope);
            }
        }

        /// <summary>
        /// Dispatches on target type and request subtype. An entity update runs in the given scope.
        /// Link creation and link deletion are called without it. Any other request throws
        /// NotImplementedException. Conflicts are logged at Warn level and rethrown unchanged.
        /// </summary>
        private async Task ModifyAsync(ModifyRequest request, ITransactionScope scope)
        {
            try
            {
                if (request.TargetType == TargetType.Entity && request is UpdateEntityRequest updateRequest)
                {
                    await UpdateAsync(updateRequest, scope); return;
                }
                if (request.TargetType == TargetType.Link && request is ModifyLinkRequest modifyLinkRequest)
                {
                    // Link operations receive no scope from this method, so their writes are not
                    // tied to this transaction by anything passed here.
                    await ModifyLinkAsync(modifyLinkRequest); return;
                }
                if (request.TargetType == TargetType.Link && request is DeleteLinkRequest deleteLinkRequest)
                {
                    await DeleteLinkAsync(deleteLinkRequest); return;
                }
                throw new NotImplementedException();
            }
            catch (ConflictException)
            {
                logger.Warn($"Failed to execute update request due to constraint violation. Path: {request.Path}");
                throw;
            }
        }

        /// <summary>
        /// The schema is required. For file media, the stream is allocated first, which writes
        /// path, size and content type onto the item before the insert. Polymorphic schemas get an
        /// objectType from the path when the item has none.
        /// </summary>
        private async Task CreateAsync(CreateRequest request, ITransactionScope scope)
        {
            try
            {
                var schema = registry.GetSchema(request.Path);
                if (schema is null)
                {
                    throw new SchemaNotFoundException(request.Path);
                }

                if (schema.IsFileMedia)
                {
                    await AllocateMediaStreamAsync(request.Item, schema.EntityTypeName);
                }

                if (schema.IsPolymorph && !request.Item.IsValueSet(CommonProps.objectType))
                {
                    request.Item.Set(CommonProps.objectType, request.Path.EntityType.FullTypeName(), false);
                }

                // With NoResponse, no columns are requested back. Otherwise "*" returns the whole
                // inserted row, which becomes the request's result entity.
                if (request.NoResponse)
                {
                    await InsertSingleAsync(scope, request.Item, schema);
                }
                else
                {
                    var inserted = await InsertSingleAsync(scope, request.Item, schema, resultProps: "*");
                    request.SetResult(AllocateEntity(inserted, schema, request.Path));
                }
            }
            catch (ConflictException e)
            {
                logger.Info($"Failed to execute create request due to constraint violation. Path: {request.Path} Error: {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Deletes one row by key and then the links that reference it, all in the caller's scope.
        /// Link cleanup errors are logged. They propagate only when retriable, so a non-retriable
        /// link failure leaves the row deletion standing.
        /// </summary>
        private async Task DeleteAsync(DeleteRequest request, ITransactionScope scope)
        {
            var schema = registry.GetSchema(request.Path);
            if (schema is null)
            {
                throw new SchemaNotFoundException(request.Path);
            }

            // The stream goes first because DeleteMediaStreamAsync reads path and name from the
            // row, which must still exist.
            if (schema.IsFileMedia)
            {
                await DeleteMediaStreamAsync(request.Path.LastKey, schema);
            }

            var idCol = schema.GetEntityKeyProperty().FullColumn;
            var condition = new SimpleCommandCondition
            {
                Key = idCol,
                KeyValue = keyConverter.ToFilterValue(request.EntityId)
            };
            await databaseCommands.CreateDeleteRequest().ExecuteAsync(condition, tableName: schema.TableName, scope);

            //NOTE: Since RO, links are effectively persistent but we don't have ON CASCADE for DELETE feature so links must be deleted manually
            //If should not be the case since Conceptually serviceManager is responsible for the links.
            //This situation happens when SM rows are deleted as an effect of CustomData deletion.
            try
            {
                // Guid.Parse sits inside the try, so a non-Guid entity id ends up as a logged
                // warning and is not rethrown, since it is not retriable.
                await linkService.DeleteAllLinksAsync(schema.TableName, new Guid[] { Guid.Parse(request.EntityId) }, scope);
            }
            catch (Exception e)
            {
                logger.Warn($"Failed to delete links on entity deletion. Scope state: {scope.IsOpen} Path: {request.Path}", e);
                if (errorRetry.IsRetriable(e))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// External link paths go to their own handler. Otherwise both ends must have registered
        /// schemas and existing rows, and ObjectNotFoundException is thrown for a missing one. The
        /// link is then stored with the two table names as left and right types.
        /// </summary>
        private async Task ModifyLinkAsync(ModifyLinkRequest request)
        {
            if (externalLinkService.IsExternalLink(request.Path))
            {
                await ModifyExternalLinkAsync(request); return;
            }

            // The left schema belongs to the owning entity, whose path is the request path without
            // its last segment (the navigation property).
            var schemaLeftPath = request.Path.RemoveLastSegment();
            var crSchemaLeft = registry.GetSchema(schemaLeftPath);
            if (crSchemaLeft is null)
            {
                throw new SchemaNotFoundException(schemaLeftPath);
            }

            var schemaRight = registry.GetSchema(request.LinkPath);
            if (schemaRight is null)
            {
                throw new SchemaNotFoundException(request.LinkPath);
            }

            //It is not left but Right of the resulting link because the relation resides in the left object
            await CheckPresenseAsync(request.LeftId, crSchemaLeft);
            await CheckPresenseAsync(request.RightId, schemaRight);

            var linkReq = new LinkRequest
            {
                LeftId = request.LeftId,
                Relation = request.PropertyName,
                RightIds = new string[] { request.RightId },
                LeftType = crSchemaLeft.TableName,
                RightType = schemaRight.TableName
            };

            //LinkStore ignores links which are already present in the database
            await linkService.CreateLinksAsync(linkReq);
        }

        /// <summary>
        /// Only the left entity must exist in this store. The right end is an entity obtained from
        /// the external link service for LinkPath, and its id is linked under the fixed type
        /// "ExternalLinks".
        /// </summary>
        private async Task ModifyExternalLinkAsync(ModifyLinkRequest request)
        {
            var leftPath = request.Path.RemoveLastSegment();
            var schema = registry.GetSchema(leftPath);
            if (schema is null)
            {
                throw new SchemaNotFoundException(leftPath);
            }

            //It is not left but Right of the resulting link because the relation resides in the left object
            await CheckPresenseAsync(request.LeftId, schema);

            var externalEntity = await externalLinkService.AllocateEntityAsync(request.LinkPath);

            var linkReq = new LinkRequest
            {
                LeftId = request.LeftId,
                Relation = request.PropertyName,
                RightIds = new string[] { externalEntity.GetId() },
                LeftType = schema.TableName,
                RightType = "ExternalLinks",
            };

            //LinkStore ignores links which are already present in the database
            await linkService.CreateLinksAsync(linkReq);
        }

        /// <summary>
        /// Unlike ModifyLinkAsync, schemas are not checked for null here. LinkPath falls back to
        /// the request path. A null RightId sends an empty RightIds array, leaving its meaning to
        /// the link service.
        /// </summary>
        private async Task DeleteLinkAsync(DeleteLinkRequest request)
        {
            if (externalLinkService.IsExternalLink(request.Path))
            {
                await DeleteExternalLinkAsync(request); return;
            }

            var schemaLeftPath = request.Path.RemoveLastSegment();
            var crSchemaLeft = registry.GetSchema(schemaLeftPath);
            var crSchemaRight = registry.GetSchema(request.LinkPath ?? request.Path);

            var linkReq = new LinkRequest
            {
                LeftId = request.LeftId,
                Relation = request.PropertyName,
                RightIds = request.RightId is null ? Array.Empty<string>() : new string[] { request.RightId },
                LeftType = crSchemaLeft.TableName,
                RightType = crSchemaRight.TableName
            };

            await linkService.DeleteLinkAsync(linkReq);
        }

        /// <summary>
        /// The external entity is fetched before the link is removed, because its id is the right
        /// side of the stored link. CleanupAsync runs only after the link deletion has finished.
        /// </summary>
        private async Task DeleteExternalLinkAsync(DeleteLinkRequest request)
        {
            var externalEntity = await externalLinkService.GetEntityAsync(request.LinkPath);

            var schemaLeftPath = request.Path.RemoveLastSegment();
            var crSchemaLeft = registry.GetSchema(schemaLeftPath);

            var linkReq = new LinkRequest
            {
                LeftId = request.LeftId,
                Relation = request.PropertyName,
                RightIds = request.RightId is null ? Array.Empty<string>() : new string[] { externalEntity.GetId() },
                LeftType = crSchemaLeft.TableName,
                RightType = "ExternalLinks",
            };

            await linkService.DeleteLinkAsync(linkReq);

            await externalLinkService.CleanupAsync(externalEntity);
        }

        /// <summary>
        /// Converts an optional filter into an extra raw condition, updates the row and, unless
        /// NoResponse is set, rereads it. The reread uses the same scope, so it sees this
        /// transaction's uncommitted update.
        /// </summary>
        private async Task UpdateAsync(UpdateEntityRequest request, ITransactionScope scope, string preConditionFilter = null)
        {
            var schema = registry.GetSchema(request.Path);
            if (schema is null)
            {
                throw new SchemaNotFoundException(request.Path);
            }
            var preConditions = string.IsNullOrEmpty(preConditionFilter)
                ? null
                : new[] { ConvertCondition(preConditionFilter, request.Path, schema) };

            await UpdateSingleAsync(request.EntityId, scope, request.Item, schema, request.PartialUpdate, preConditions);
            if (!request.NoResponse)
            {
                request.SetResult(await GetSingleEntityAsync(request.EntityId, request.Path, null, scope));
            }
        }

        /// <summary>
        /// Conditional update with two paths. A single-target path converts the filter and updates
        /// that one key. A multi-target path turns the filter into a search query and reuses that
        /// query's filter text and source as the WHERE clause of a multi-row partial update.
        /// </summary>
        private async Task UpdateWithConditionsAsync(
            IRequestPath requestPath,
            GraphObject update,
            bool partialUpdate,
            ITransactionScope scope,
            string preConditionFilter)
        {
            var schema = registry.GetSchema(requestPath);
            if (schema is null)
            {
                throw new SchemaNotFoundException(requestPath);
            }

            if (preConditionFilter.IsEmpty())
            {
                throw new BadRequestException();
            }

            if (requestPath.IsMultiTarget)
            {
                if (!partialUpdate)
                {
                    //Because the second filter takes precedence in the resulting query, we should avoid conflicting situations when
                    //fewer rows are updated than expected.
                    throw new NotSupportedException();
                }

                var queryOptions = queryFactory.CreateOptions(requestPath.ToString(true), new[] { new FilterOption(preConditionFilter) });

                SelectQuery searchQuery = null;
                if (requestPath.TargetType == TargetType.Entity)
                {
                    searchQuery = await queryBuilder.BuildSearchQueryAsync(queryOptions);
                }
                else if (requestPath.TargetType == TargetType.Navigator)
                {
                    // The navigation request is built from the same options, which supply the
                    // parent id and property name that the navigation query needs.
                    var searchNav = new SearchNavigationRequest(queryOptions);
                    searchQuery = await queryBuilder.BuildNavigationQueryAsync(queryOptions, searchNav.ParentId, searchNav.PropertyName);
                }
                // Only the filter and source of the compiled search query are reused. An empty
                // filter throws NotSupportedException, so a multi-row update is never issued
                // without a WHERE condition.
                var filter = searchQuery.Command.Filter;
                if (filter.IsEmpty())
                {
                    throw new NotSupportedException();
                }

                var source = searchQuery.Command.Source;

                await UpdateMultipleAsync(scope, update, schema, new RawCommandCondition[]
                {
                    new RawCommandCondition
                    {
                        Query = "(" + filter + ")",
                    },
                }, source);
            }
            else
            {
                var conds = new[] { ConvertCondition(preConditionFilter, requestPath, schema) };
                await UpdateSingleAsync(requestPath.LastKey, scope, update, schema, partialUpdate, conds);
            }
        }

        /// <summary>
        /// Parses the filter in the context of the path and translates its expression to SQL text
        /// with the schema, key converter and time zones. The parentheses keep it one unit when it
        /// is combined with the key condition.
        /// </summary>
        private CommandCondition ConvertCondition(string filter, IRequestPath path, IEntitySchema schema)
        {
            var nt = new NodeTranslator(schema, this.keyConverter, this.timeZones, this.logger);
            var queryOptions = queryFactory.CreateOptions(path.ToString(true), new[] { new FilterOption(filter) });
            var rawQuery = nt.TranslateToText(queryOptions.Filter.Expression);
            return new RawCommandCondition
            {
                Query = "(" + rawQuery + ")",
            };
        }

        /// <summary>
        /// Reads one row inside the given scope, so changes made earlier in the same transaction
        /// are visible. Null attrs are passed on to the query builder unchanged. A missing row is
        /// logged and thrown as ObjectNotFoundException.
        /// </summary>
        private async Task<GraphObject> GetSingleEntityAsync(object id, IRequestPath path, IEnumerable<string> attrs, ITransactionScope scope)
        {
            var schema = registry.GetSchema(path);
            var q = await queryBuilder.BuildGetQueryAsync(id, schema, attrs);

            var row = await databaseCommands.CreateQueryRequest().QuerySingleRowAsync(q, scope);

            if (row is null)
            {
                logger.Warn($"An entity was not found. Id: {id} Type: {path.EntityType.Name}");
                throw new ObjectNotFoundException(path);
            }

            return AllocateEntity(row, schema, path);
        }

        /// <summary>
        /// The size the client sent, defaulting to 0, goes to AllocateStreamAsync. A content type
        /// the client set is kept. Path and size are always overwritten with the values the stream
        /// service returned.
        /// </summary>
        private async Task AllocateMediaStreamAsync(GraphObject entity, string objectType)
        {
            var media = entity.ToDerivedType<fileMediaObject>();
            var info = await fileStorage.AllocateStreamAsync(
                media, objectType, entity.Get(CommonProps.size, 0L));

            if (!entity.IsNotNullValue(CommonProps.contentType))
            {
                entity.Set(CommonProps.contentType, info.ContentType, false);
            }

            entity.Set(CommonProps.path, info.Location, false);
            entity.Set(CommonProps.size, info.Size, false);
        }

        /// <summary>
        /// Best effort: it reads path and name under the table lock without a transaction scope,
        /// then deletes the stream when the row was found. A missing row does nothing, and any
        /// exception is logged and swallowed so stream failures never fail the surrounding delete.
        /// </summary>
        private async Task DeleteMediaStreamAsync(object id, IEntitySchema schema)
        {
            try
            {
                var query = await queryBuilder.BuildGetQueryAsync(id, schema, new string[] { "path", "name" });
                IDictionary<string, object> row = null;
                using (await maintenanceLock.AccessStorageAsync(schema.TableName))
                {
                    row = await databaseCommands.CreateQueryRequest().QuerySingleRowAsync(query);
                }

                if (row is not null)
                {
                    fileMediaObject entity = AllocateEntity(row, schema, null).ToDerivedType<fileMediaObject>();
                    await fileStorage.DeleteStreamAsync(entity, schema.EntityTypeName);
                }
            }
            catch (Exception e)
            {
                logger.Warn($"Failed to delete file stream {id}: {e.Message}");
            }
        }

        /// <summary>
        /// Synchronous close callback for writable streams. It blocks through AsyncHelper.Run on a
        /// partial update that only sets size, issued through the public ModifyAsync with its own
        /// lock and transaction and wrapped once more in the retry policy. Failures are logged and
        /// never reach the stream's closer.
        /// </summary>
        private void UpdateMediaInfo(MediaInfo mediaInfo, IRequestPath path)
        {
            try
            {
                AsyncHelper.Run(() =>
                {
                    return errorRetry.ExecuteAsync(() =>
                    {
                        GraphObject update = new GraphObject();
                        update.Set(CommonProps.size, mediaInfo.Size, false);

                        var req = new UpdateEntityRequest(path, update, true);
                        var task = ModifyAsync(req);

                        // This is logged as soon as ModifyAsync has been started, before the
                        // returned task completes, so it does not confirm that the update
                        // succeeded.
                        logger.Info($"Media info update issued {mediaInfo}");

                        return task;
                    });
                });
            }
            catch (Exception e)
            {
                logger.Warn($"Failed to update media info {mediaInfo}", e);
            }
        }

        /// <summary>
        /// Selects only the id column and runs outside any transaction scope, inside its own retry.
        /// A missing row becomes ObjectNotFoundException naming the entity type and id.
        /// </summary>
        private async Task CheckPresenseAsync(object id, IEntitySchema schema)
        {
            await errorRetry.ExecuteAsync(async () =>
            {
                var q = await queryBuilder.BuildGetQueryAsync(id, schema, new string[] { "id" });

                var res = await databaseCommands.CreateQueryRequest().QuerySingleRowAsync(q);
                if (res is null)
                {
                    logger.Warn($"An entity was not found. Id: {id} Table: {schema.TableName}");
                    throw new ObjectNotFoundException(schema?.EntityTypeName, id?.ToString());
                }
            });
        }

        /// <summary>
        /// Converts one SQL row into a GraphObject. Non-null columns are split into table, column
        /// and linked parts: linked-object columns become nested objects, known columns are
        /// converted by their property definitions, and unknown ones become dynamic properties. A
        /// Nested column's JSON is merged in afterwards, and the object type is set when no column
        /// supplied one.
        /// </summary>
        private GraphObject AllocateEntity(IDictionary<string, object> row, IEntitySchema defaultSchema, IRequestPath path)
        {
            string typeName = null;
            string nested = null;
            string tablePrefix = null;

            GraphObject entity = new GraphObject();
            GraphObject dynamicProps = new GraphObject();
            
            foreach (var element in row)
            {
                // Null column values are skipped entirely, so they leave the property unset rather
                // than set to null.
                if (element.Value != null)
                {
                    SqlColumnHelper.SplitColumnName(element.Key, out var table, out var column, out var linked);

                    //Merge single or multi-valued nested linked objects
                    if (linked != null && table == null)
                    {
                        //Leave null elements behind if any to make the feature consistent
                        //This case likely does not happen because result set is usually ordered placing the primary id key first
                        if (element.Value is IDictionary<object, IDictionary<string, object>> vals && vals.Any())
                        {
                            var nestedSchema = registry.GetSchema(linked);
                            var defElement = defaultSchema?.GetProperty(column);

                            // The shape is chosen from the default schema. When the property is
                            // unknown or its EDM type is a collection, every entry becomes a list
                            // element; otherwise only the first entry's value becomes a single
                            // nested object.
                            if (defElement == null || defElement.EdmType.IsCollection())
                            {
                                var nestedObjects = new List<GraphObject>();

                                foreach (var valsNested in vals)
                                {
                                    nestedObjects.Add(AllocateEntity(valsNested.Value, nestedSchema, null));
                                }

                                //Deal with properties with the same name in different tables to avoid already an item with the same key has been added errors
                                if (entity.Get(column) is List<GraphObject> collection)
                                {
                                    collection.AddRange(nestedObjects);
                                }
                                else
                                {
                                    entity.Set(column, nestedObjects, false);
                                }
                            }
                            else
                            {
                                // Any further entries in vals are ignored in the single-valued
                                // case.
                                var nested1 = AllocateEntity(
                                    vals.Values.FirstOrDefault(),
                                    nestedSchema, 
                                    null);

                                entity.Set(column, nested1, false);
                            }
                        }

                        continue;
                    }

                    // The default schema wins for every column. The table prefix is looked up only
                    // when no default schema was given, as for nested objects.
                    var schema = defaultSchema ?? registry.GetSchema(table);
                    // typeName is fixed by the first plain column that has a value. Later columns
                    // from other tables do not change it.
                    if (typeName is null)
                    {
                        //because of inheritance
                        if (path is not null && path.EntityType.IsDerivedFrom(schema?.MainEntityType))
                        {
                            typeName = path.EntityType?.FullTypeName();
                        }

                        // For example, a path naming a type derived from the schema's main type
                        // keeps that derived name; otherwise the schema's own entity type name is
                        // used.
                        typeName ??= schema.EntityTypeName;
                    }
                    var property = schema.GetProperty(column);

                    // Columns without a schema property are gathered separately and attached
                    // through the JSON converter after the loop.
                    if (property is null)
                    {
                        //Dynamic property
                        dynamicProps.Set(column, element.Value, false);
                        continue;
                    }

                    var val = element.Value;
                    if (property.Type.HasFlag(PropertyType.Convertible) && property.Converter is not null)
                    {
                        var value = property.Converter.FromColumnValue(val, property);

                        // For NullableJson properties, a converter returning null keeps the raw
                        // column value instead of dropping it.
                        if (property.Type.HasFlag(PropertyType.NullableJson) && value is null)
                        {
                            value = val;
                        }

                        entity.Set(property.Name, value, false);
                    }
                    else
                    {
                        if (property.Type.HasFlag(PropertyType.Enum))
                        {
                            //Some drivers return values as integer for enumeration, some return a string
                            //The the enumerations are manipulated not only during write operations but also in reading
                            //because inserting the row may return an integer even if a string has in fact been inserted
                            val = TranslateEnumValue(property, val);
                        }

                        if (property.Type.HasFlag(PropertyType.Nested))
                        {
                            // The Nested column holds JSON text that is not stored as a property
                            // itself. It is parsed after the loop once the object type is known.
                            // When several such columns appear, the last one is used.
                            nested = val as string;
                            tablePrefix = table;
                        }
                        else
                        {
                            if (val is DateTime dt && property.EdmType.IsDateTimeOffset())
                            {
                                //Azure SQL (and SQL DB projects) does not allow us to use DATETIMEOFFSET in WHERE statement at all.
                                //At the same time, the value is always returned as DateTimeOffset. In C# we can return DateTime in Utc TZ.
                                val = new DateTimeOffset(dt, TimeSpan.Zero);
                            }

                            entity.Set(property.Name, val, false);
                        }
                    }
                }
            }

            // An object type read from the row's own columns takes precedence over the typeName
            // worked out above.
            var objectType = entity.GetObjectType();

            if (objectType is null)
            {
                entity.SetObjectType(typeName);
                objectType = typeName;
            }

            if (nested is not null)
            {
                var schema = defaultSchema ?? registry.GetSchema(tablePrefix);
                // The JSON is read with the final object type, so polymorphic payloads are built
                // as the entity's actual type.
                var nestedObject = jsonGraphConverter.ToGraphObject(nested, objectType);

                // The keys are copied to an array first because values are replaced while
                // iterating.
                foreach (var key in nestedObject.Properties.Keys.ToArray())
                {
                    var prop = schema.GetProperty(key);
                    if (prop is not null && prop.Type.HasFlag(PropertyType.NullableJson) && prop.Converter is not null)
                    {
                        var inputValue = nestedObject.Get(key);
                        var val = prop.Converter.FromColumnValue(inputValue, prop);
                        // A converter result of null leaves the value that came from the JSON
                        // unchanged.
                        if (val is not null)
                        {
                            nestedObject.Set(key, val, false);
                        }
                    }
                }

                entity.Merge(nestedObject, false);
            }

            if (!dynamicProps.IsEmpty())
            {
                jsonGraphConverter.SetDynamicProps(entity, dynamicProps);
            }

            // External schemas are translated last, after all columns, nested JSON and dynamic
            // properties have been merged.
            if (externalLinkService.IsExternalSchema(defaultSchema))
            {
                entity = externalLinkService.Translate(entity);
            }

            return entity;
        }

        /// <summary>
        /// Inserts one row with the parameters from PrepareInsertRow and returns the columns named
        /// in resultProps. Navigation properties that PrepareInsertRow reported as deep links are
        /// then created or found and linked to the new row's id through the link service.
        /// </summary>
        private async Task<IDictionary<string, object>> InsertSingleAsync(ITransactionScope scope, GraphObject entity, IEntitySchema schema, params string[] resultProps)
        {
            var entityType = edmSchema.GetEntityType(entity.GetObjectType() ?? schema.EntityTypeName);
            var insertReq = databaseCommands.CreateInsertRequest();

            var deepLinks = PrepareInsertRow(entity, schema, (p,v) => insertReq.AddParameter(p, v));
            // When there are deep links but the caller asked for no columns, only id is returned,
            // because the links need the new key. For example, a NoResponse create that carries a
            // linked object still gets its id back.
            var inserted = await insertReq.ExecuteAsync(schema.TableName, scope, schema.HasTriggers,
                deepLinks.Any() && resultProps.Length == 0 ? new[] { CommonProps.id } : resultProps);

            // An empty result, as for an insert that asked for no columns, returns immediately and
            // creates no links.
            if (!inserted.Any())
            {
                return inserted;
            }

            // The id column is cast directly to Guid, so tables with deep links need a Guid key
            // returned under CommonProps.id.
            var entityId = (Guid)inserted[CommonProps.id];

            //Update deep links
            foreach (var linkName in deepLinks)
            {
                var nestedSchema = GetLinkedSchema(entityType, linkName, schema);
                if (nestedSchema is null)
                {
                    continue; //Should not occur
                }

                var linkedObject = entity.Get(linkName);
                var result = await CreateLinkedObjectAsync(nestedSchema, linkedObject, scope);
                // A (null, null) result, meaning no GraphObject and no non-empty collection,
                // creates no link. An empty id array still issues a link request.
                if (result.linkIds is not null && result.schema is not null)
                {
                    var linkReq = new LinkRequest
                    {
                        RightIds = result.linkIds,
                        Relation = linkName,
                        RightType = result.schema,
                        LeftId = entityId.ToString(),
                        LeftType = schema.TableName
                    };

                    await linkService.CreateLinksAsync(linkReq);
                }
            }

            return inserted;
        }

        /// <summary>
        /// Feeds insert values to addValueAction and returns the names of navigation properties
        /// that must be stored as links. Plain values go to their columns with converters applied.
        /// Values of non-link nested arrays and other nested properties are collected into a blob
        /// dictionary. When the schema has a blob, that dictionary is serialized into the first
        /// Nested column.
        /// </summary>
        private HashSet<string> PrepareInsertRow(
            GraphObject entity,
            IEntitySchema schema,
            Action<PropDefinition, object> addValueAction)
        {
            var blob = schema.HasJsonBlob ? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) : null;
            var deepLinks = new HashSet<string>();
            var entityType = edmSchema.GetEntityType(entity.GetObjectType() ?? schema.EntityTypeName);

            foreach (var prop in schema.GetProps().Values)
            {
                // LocalColumn is tested first, so a property carrying it is written even if it
                // also carries Computed, Ignored or Virtual.
                if (prop.Type.HasFlag(PropertyType.LocalColumn))
                {
                    if (entity.Get(prop.Name) is object vd)
                    {
                        var locVal = prop.Converter is not null ? prop.Converter.ToColumnValue(vd) : vd;
                        addValueAction(prop, locVal);
                    }
                }
                else if (prop.Type.HasFlag(PropertyType.Computed) || prop.Type.HasFlag(PropertyType.Ignored) || prop.Type.HasFlag(PropertyType.Virtual))
                {
                    continue;
                }
                else
                {
                    object v = null;
                    if (prop.Type.HasFlag(PropertyType.AutoGenerated) && prop.Generator is not null)
                    {
                        // A value supplied by the client wins. The generator fills in only when
                        // the entity has no value.
                        v = entity.Get(prop.Name) ?? (prop.Generator?.GetValue());
                    }
                    else
                    {
                        v = entity.Get(prop.Name);
                        // Columns marked IsDefaultValueColumn keep null here, which leaves them
                        // out of the insert below instead of sending the schema's DefaultValue.
                        if (v is null && !prop.IsDefaultValueColumn)
                        {
                            v = prop.DefaultValue;
                        }
                    }

                    if (v is not null)
                    {
                        // Non-entity nested arrays never become columns. A registered link target
                        // makes them deep links; otherwise they go into the blob, or are not
                        // written when the schema has no blob.
                        if (prop.Type.HasFlag(PropertyType.NestedArray) && !prop.Type.HasFlag(PropertyType.Entity))
                        {
                            if (IsRegularLink(entityType, prop.Name, schema))
                            {
                                deepLinks.Add(prop.Name);
                            }
                            else if (blob is not null)
                            {
                                blob[prop.Name] = v;
                            }
                        }
                        else
                        {
                            if (prop.Type.HasFlag(PropertyType.Convertible) && prop.Converter is not null)
                            {
                                v = prop.Converter.ToColumnValue(v);
                            }

                            addValueAction(prop, v);
                        }
                    }
                }
            }

            if (blob is not null)
            {
                //Serialize all properties which are being the part of nested objects
                foreach (var pair in GetNestedProps(entity, schema))
                {
                    if (IsRegularLink(entityType, pair.Key, schema))
                    {
                        deepLinks.Add(pair.Key);
                    }
                    else
                    {
                        blob[pair.Key] = pair.Value;
                    }
                }

                // An empty blob adds no parameter at all. A non-empty one gets its type markers
                // and is serialized into the first Nested property; if the schema has none,
                // nothing is written.
                if (blob.Any())
                {
                    UpdateBlobType(entity, blob, schema);
                    var prop = schema.GetProps().Values.FirstOrDefault(item => item.Type.HasFlag(PropertyType.Nested));

                    if (prop is not null)
                    {
                        addValueAction(prop, serializer.Serialize(blob));
                    }
                }
            }

            return deepLinks;
        }

        /// <summary>
        /// Adds one copy row per entity, filled by the same PrepareInsertRow logic, and sends all
        /// rows in one request. Any entity with deep links throws NotImplementedStatusException
        /// before the copy runs, since the copy request cannot create links.
        /// </summary>
        private Task BulkInsertAsync(
            ITransactionScope scope,
            IEnumerable<GraphObject> entities,
            IEntitySchema schema)
        {
            var bulkReq = databaseCommands.CreateCopyRequest();
            foreach (var entity in entities)
            {
                // AddRow must come before the values, because SetValue fills the row most recently
                // added.
                bulkReq.AddRow();
                var unseenDeepLinks = PrepareInsertRow(entity, schema, (p, v) => bulkReq.SetValue(p, v));
                //Base entity schema has no navigation properties
                if (unseenDeepLinks.Any())
                {
                    throw new NotImplementedStatusException();  
                }
            }

            return bulkReq.ExecuteAsync(schema.TableName, scope);
        }

        /// <summary>
        /// A property counts as a link when it is an EDM navigation property whose element type has
        /// a schema registered in this schema's namespace.
        /// </summary>
        private bool IsRegularLink(IEdmEntityType entityType, string property, IEntitySchema schema)
        {
            return GetLinkedSchema(entityType, property, schema) is not null;
        }

        /// <summary>
        /// For collection navigation properties the element type is used. Names that are not
        /// navigation properties, or targets that are not entity types, yield null.
        /// </summary>
        private IEntitySchema GetLinkedSchema(IEdmEntityType entityType,  string property, IEntitySchema schema)
        {
            var navProp = edmSchema.GetNavigationProperty(entityType, property);
            var type = navProp?.Type.Definition.AsElementType();
            if (type is IEdmEntityType linkedType)
            {
                return registry.GetSchema(linkedType, schema.Namespace);
            }

            return null;
        }

        /// <summary>
        /// Updates one row by key, plus any preconditions. PrepareUpdateRequest supplies the column
        /// parameters and fills deepLinks. For blob schemas a partial update patches the stored
        /// JSON and a full update rebuilds it. Deep-linked objects are updated only after the main
        /// row statement has run.
        /// </summary>
        private async Task UpdateSingleAsync(
            string id,
            ITransactionScope scope,
            GraphObject entity,
            IEntitySchema schema,
            bool partial,
            IEnumerable<CommandCondition> preConditions = null)
        {
            var deepLinks = new HashSet<string>();
            var entityType = edmSchema.GetEntityType(entity.GetObjectType() ?? schema.EntityTypeName);

            var updateReq = PrepareUpdateRequest(entityType, entity, schema, partial, deepLinks);

            //Using JSON as column
            if (schema.HasJsonBlob)
            {
                var nested = schema.GetBlobProperty();
                if (nested is not null)
                {
                    var nestedProps = GetNestedProps(entity, schema);
                    if (partial)
                    {
                        await PatchBlobAsync(nested, nestedProps, id, entity, schema, updateReq);
                    }
                    else
                    {
                        await UpdateBlobAsync(nested, nestedProps, id, entity, schema, updateReq);
                    }
                }
            }

            //Executing the request
            var entityIdCol = schema.GetEntityKeyProperty().FullColumn;
            var cond = new SimpleCommandCondition
            {
                Key = entityIdCol,
                KeyValue = keyConverter.ToFilterValue(id)
            };

            // The key condition always comes first and preconditions are appended, so the update
            // only applies where the key and every precondition match.
            var conditions = new List<CommandCondition> { cond };
            if (preConditions is not null)
            {
                conditions.AddRange(preConditions);
            }
            await updateReq.ExecuteAsync(conditions, schema.TableName, scope);

            //Update deep links
            foreach (var linkName in deepLinks)
            {
                var linkedObject = entity.Get(linkName);
                // Each deep link is updated through UpdateLinkedObjectAsync, which reaches back
                // into UpdateSingleAsync, so nested links are walked recursively.
                await UpdateLinkedObjectAsync(linkName, id, entityType, schema, linkedObject, scope);
            }
        }

        /// <summary>
        /// Chooses the columns to write. A full update writes every property except Nested and
        /// NestedObject ones, so omitted values become their default or null. A partial update
        /// writes only properties set on the entity plus RowVersion columns. For example, a full
        /// update without "title" and no default writes null, while a partial update leaves "title"
        /// unchanged.
        /// </summary>
        private IUpdateRequest PrepareUpdateRequest(IEdmEntityType entityType, GraphObject entity, IEntitySchema schema, bool partial, HashSet<string> deepLinks)
        {
            var updateReq = databaseCommands.CreateUpdateRequest();

            IEnumerable<PropDefinition> props;
            if (!partial)
            {
                props = schema.GetProps().Values.Where(p =>
                        !p.Type.HasFlag(PropertyType.NestedObject) &&
                        !p.Type.HasFlag(PropertyType.Nested));
            }
            else
            {
                //setting values for timestamp columns even if they are not set explicitly
                //in order to overwrite an existing value
                var allProps = schema.GetProps().Values.Where(item => item.Type.HasFlag(PropertyType.RowVersion) || entity.IsValueSet(item.Name)).ToArray();
                props = allProps;
            }

            foreach (var prop in props)
            {
                var type = prop.Type;
                // Non-entity nested arrays never become column parameters. Non-null ones that
                // resolve to a registered link are reported to the caller, and a null deepLinks
                // set rejects them with NotSupportedException.
                if (prop.Type.HasFlag(PropertyType.NestedArray) && !prop.Type.HasFlag(PropertyType.Entity))
                {
                    if (entity.IsNotNullValue(prop.Name) && IsRegularLink(entityType, prop.Name, schema))
                    {
                        //Non-null properties-as-links are updated separately
                        if (deepLinks is null)
                        {
                            //Updating nested objects is not supported
                            throw new NotSupportedException();
                        }

                        deepLinks.Add(prop.Name);
                    }

                    continue;
                }

                if (type.HasFlag(PropertyType.LocalColumn) || type.HasFlag(PropertyType.Computed) || type.HasFlag(PropertyType.Ignored) || type.HasFlag(PropertyType.Virtual))
                {
                    continue;
                }

                object val = null;
                // RowVersion columns with a generator always get a fresh value, even when the
                // entity already carries one.
                if (prop.Type.HasFlag(PropertyType.RowVersion) && prop.Generator is not null)
                {
                    //generate a new value (which type can be a base64 string) even if is might already exists
                    val = prop.Generator.GetValue();
                }
                else
                {
                    if (type.HasFlag(PropertyType.AutoGenerated) && !entity.IsNotNullValue(prop.Name))
                    {
                        continue;
                    }

                    val = entity.Get(prop.Name);
                    if (val is null)
                    {
                        //We use SqlParameter.Value = DBNull.Value in order to overwrite any non-null value.
                        //For complex converters, SqlParameter.Value = DEFAULT should be supported.
                        if (prop.DefaultValueFunction is not null)
                        {
                            continue;
                        }

                        val = prop.DefaultValue;
                    }

                    if (val is not null && prop.Type.HasFlag(PropertyType.Convertible) && prop.Converter is not null)
                    {
                        val = prop.Converter.ToColumnValue(val);
                    }
                }

                updateReq.AddParameter(prop, val);
            }

            return updateReq;
        }

        /// <summary>
        /// Partial update of every row matched by the raw conditions, using source from the
        /// compiled search query. A null deepLinks set makes link properties throw
        /// NotSupportedException, and any property that would go into the JSON blob also throws, so
        /// only plain columns can be updated this way.
        /// </summary>
        private async Task UpdateMultipleAsync(
            ITransactionScope scope,
            GraphObject entity,
            IEntitySchema schema,
            IEnumerable<CommandCondition> conditions,
            string source)
        {
            var entityType = edmSchema.GetEntityType(entity.GetObjectType() ?? schema.EntityTypeName);

            var updateReq = PrepareUpdateRequest(entityType, entity, schema, true, null);

            //Using JSON as column
            if (schema.HasJsonBlob)
            {
                var nested = schema.GetBlobProperty();
                if (nested is not null)
                {
                    //Only property merges are supported, not object merges.
                    var hasNestedProps = GetNestedProps(entity, schema)?.Any() == true;
                    if (hasNestedProps)
                    {
                        throw new NotSupportedException();
                    }
                }
            }

            //Executing the request
            await updateReq.ExecuteAsync(conditions, schema.TableName, scope, source);
        }

        /// <summary>
        /// Row shape for ReadBlobAsync. Its property names match the "as Json" and "as Type"
        /// aliases in that query.
        /// </summary>
        internal class JsonBlobObject
        {
            public string Json { get; set; }
            public string Type { get; set; }
        }

        /// <summary>
        /// Reads the stored blob column, and the type column too when the update has no object type
        /// and the schema defines one. Non-null JSON becomes a GraphObject typed by the stored
        /// type, then the update's type, then the schema name. A null blob becomes an empty object,
        /// which for polymorphic schemas keeps a type that differs from the schema's own.
        /// </summary>
        private async Task<GraphObject> ReadBlobAsync(string id, GraphObject entityUpdate, IEntitySchema schema, PropDefinition blobDef, PropDefinition typeDef)
        {
            var objectType = entityUpdate.GetObjectType();
            var nestedSql = blobDef.FullColumn + " as Json";
            if (objectType.IsEmpty() && typeDef != null)
            {
                nestedSql += ", " + typeDef.FullColumn + " as Type";
            }

            var idProp = schema.GetEntityKeyProperty();
            // The SQL text is built by interpolation, with the id passed through the key
            // converter's filter formatting.
            var nestedQry = new Query($"SELECT {nestedSql} FROM {schema.TableName} WHERE {idProp.FullColumn} = {this.keyConverter.ToFilterValue(id)}", schema.TableName);
            
            JsonBlobObject nestedRow = await databaseCommands
                .CreateQueryRequest()
                .QuerySingleAsync<JsonBlobObject>(nestedQry);

            if (nestedRow.Json != null)
            {
                //Deserializable non-null JSON always returns non-null entity. The entity is expected to be created during serialization.
                return jsonGraphConverter.ToGraphObject(nestedRow.Json, nestedRow.Type ?? objectType ?? schema.EntityTypeName);
            }

            var entity = new GraphObject();
            if (schema.IsPolymorph)
            {
                //Nested types are preserved from being erased
                var type = nestedRow.Type ?? entityUpdate.GetObjectType();
                if (type is not null && !type.Is(schema.EntityTypeName))
                {
                    entity.SetObjectType(type);
                }
            }

            return entity;
        }

        /// <summary>
        /// Adds type markers to a non-empty blob without overwriting existing ones. The item's
        /// nestedType is added when present. For polymorphic schemas, an objectType that differs
        /// from the schema's type name is added too. For example, with schema type A, an item of
        /// type B stores objectType B, while an item of type A stores nothing.
        /// </summary>
        private void UpdateBlobType(GraphObject graphItem, Dictionary<string, object> blob, IEntitySchema schema)
        {
            //Any blob which is not empty should have nestedType to ensure data unambiguity.
            if (blob.Any() && !blob.ContainsKey(CommonProps.nestedType))
            {
                var nestedType = graphItem.Get<string>(CommonProps.nestedType);

                if (!string.IsNullOrEmpty(nestedType))
                {
                    blob.Add(CommonProps.nestedType, nestedType);
                }
            }

            if (schema.IsPolymorph)
            {
                //The point here is to figure out, how to ensure that the object is re-created with the valid type upon reading.
                //However we cannot determine whether the resulting entity is likely to be cast to any derived type here.
                //if we explicitly erase the type, there is a risk for upcasting, comparisons, joins functionality.
                //reading the original objectType and restoring it explicitly do not introduce any visible mechanical problems,
                //but the functionality is not possible without reading the previous version of the object first.
                var objType = graphItem.GetObjectType();
                if (!objType.IsEmpty() && !schema.EntityTypeName.Is(objType) && !blob.ContainsKey(CommonProps.objectType))
                {
                    blob.Add(CommonProps.objectType, objType);
                }
            }
        }

        /// <summary>
        /// Resolves linked objects to ids for a new link. Objects that already carry an id are
        /// linked as they are. Objects without one are inserted through InsertSingleAsync, which
        /// also creates their own deep links. Anything that is neither a GraphObject nor a
        /// non-empty GraphObject collection yields (null, null), so the caller skips linking.
        /// </summary>
        private async Task<(IEnumerable<string> linkIds, string schema)> CreateLinkedObjectAsync(
            IEntitySchema schema,
            object linkedObjects,
            ITransactionScope scope)
        {
            //Properties-as-links can be singe-valued and multi-valued
            var entity = linkedObjects as GraphObject;
            if (entity is not null)
            {
                //Single-valued
                if (entity.IsNotNullValue(CommonProps.id))
                {
                    return (new string[] { entity.GetId() }, schema.TableName);
                }

                // Only the id column is requested back. If the insert returns nothing, an empty id
                // array is returned instead of an id.
                var inserted = await InsertSingleAsync(scope, entity, schema, resultProps: CommonProps.id);
                if (!inserted.Any())
                {
                    return (Array.Empty<string>(), schema.TableName);
                }

                return (new string[] { inserted[CommonProps.id].ToString() }, schema.TableName);
            }

            var entities = linkedObjects as IEnumerable<GraphObject>;
            if (entities is null || !entities.Any())
            {
                return (null, null);
            }

            //Multi-valued
            var linkIds = new List<string>();
            foreach (var entity1 in entities)
            {
                if (entity1.IsNotNullValue(CommonProps.id))
                {
                    linkIds.Add(entity1.GetId());
                }
                else
                {
                    var inserted = await InsertSingleAsync(scope, entity1, schema, resultProps: CommonProps.id);
                    if (inserted.Any())
                    {
                        linkIds.Add(inserted[CommonProps.id].ToString());
                    }
                }
            }

            return (linkIds, schema.TableName);
        }

        /// <summary>
        /// Updates objects already reachable through a navigation property. It never creates or
        /// removes links. Each object is partially updated through UpdateSingleAsync by its own id.
        /// When a single object has no id, it is located through the parent's existing links;
        /// collection members without an id throw NotImplementedException.
        /// </summary>
        private async Task UpdateLinkedObjectAsync(
            string property,
            string parentId,
            IEdmEntityType parentType,
            IEntitySchema parentSchema,
            object linkedObjects,
            ITransactionScope scope)
        {
            var linkSchema = GetLinkedSchema(parentType, property, parentSchema);
            if (linkSchema is null)
            {
                return;
            }

            //Properties-as-links can be singe-valued and multi-valued
            var entity = linkedObjects as GraphObject;
            if (entity is not null)
            {
                //Single-valued. It must have id or it will be skipped
                var entityId = entity.GetId();

                // Without an id, the target must be the only object linked from this parent
                // through the property. For example, zero or two matching links throw, and exactly
                // one supplies its RightId.
                if (string.IsNullOrEmpty(entityId))
                {
                    //If multiple links exist, the update cannot be performed.
                    var refs = linkService.GetReferences(parentSchema.TableName, property);
                    if (!refs.Any())
                    {
                        logger.Warn($"Object ID is not specified for a nested object {entity}");
                        throw new NotImplementedException();
                    }

                    var links = await linkService.QueryLinksAsync(refs, new string[] { parentId });
                    if (links.Count() != 1)
                    {
                        logger.Warn($"Object ID is not specified for a nested object {entity}. Link count: {links.Count()}");
                        throw new NotImplementedException();
                    }

                    entityId = links.First().RightId;
                }

                //Always run partial update even if entire property is being updated
                await UpdateSingleAsync(entityId, scope, entity, linkSchema, true);

                return;
            }

            var entities = linkedObjects as IEnumerable<GraphObject>;
            if (entities is null || !entities.Any())
            {
                return;
            }

            foreach (var entity1 in entities)
            {
                var entityId = entity1.GetId();

                if (string.IsNullOrEmpty(entityId))
                {
                    logger.Warn($"Object ID is not specified for a nested object {entity1}");
                    throw new NotImplementedException();
                }

                //Always run partial update even if entire property is being updated
                await UpdateSingleAsync(entityId, scope, entity1, linkSchema, true);
            }
        }

        /// <summary>
        /// Read-modify-write patch of the JSON blob column. The stored blob is read, keys with null
        /// values are removed, other values are set, and the result is written back. When no nested
        /// properties are given, the blob column is not touched. A differing type value in the
        /// update is also written to the type column.
        /// </summary>
        private async Task PatchBlobAsync(
            PropDefinition blobDef,
            IEnumerable<KeyValuePair<string, object>> nestedProps,
            string id,
            GraphObject entity,
            IEntitySchema schema,
            IUpdateRequest request)
        {
            if (!nestedProps.Any())
            {
                return;
            }

            var typeProp = schema.GetTypeProperty();
            var res = await ReadBlobAsync(id, entity, schema, blobDef, typeProp);

            //entity type may also be set in the blob which is not set in the original entity.

            //The function operates with blob only, changing entity here is dangerous at the later operations.
            //However, we allow type reflecting back here because the type may be changed in the update.
            if (typeProp != null)
            {
                var blobType = res.Get<string>(typeProp.Name);
                var typeValue = entity.Get<string>(typeProp.Name);
                if (blobType != null && typeValue != null && blobType != typeValue)
                {
                    request.AddParameter(typeProp, typeValue);
                }
            }

            foreach (var pair in nestedProps)
            {
                if (pair.Value is null)
                {
                    res.Remove(pair.Key);
                }
                else
                {
                    res.Set(pair.Key, pair.Value, false);
                }
            }

            //Do not create JSON in not-polymorph storage when all properties should be erased, set NULL instead
            if (!schema.IsPolymorph && res.Properties.Count == 1 && res.Properties.All(a => a.Key.Is(CommonProps.objectType)))
            {
                request.AddParameter(blobDef, null);
            }
            else
            {
                request.AddParameter(blobDef, serializer.Serialize(res));
            }
        }

        /// <summary>
        /// Full replacement of the JSON blob column. Only nestedType and the stored objectType
        /// survive from the old blob; every other stored key is dropped unless the update supplies
        /// a non-null value for it. The type column changes only when the type property has the
        /// Entity flag and the new value differs.
        /// </summary>
        private async Task UpdateBlobAsync(
            PropDefinition blobDef,
            IEnumerable<KeyValuePair<string, object>> nestedProps,
            string id,
            GraphObject entity,
            IEntitySchema schema,
            IUpdateRequest request)
        {
            //We disallow otherTypeNames property at the client side to prevent situations similar to this where the properties
            //are not transferred across nested objects
            var typeProp = schema.GetTypeProperty();
            var blobUpdate = new GraphObject();

            var nested = await ReadBlobAsync(id, entity, schema, blobDef, typeProp);

            //Nested types are referencing the original(main) type of the object
            var nestedType = nested.Get<object>(CommonProps.nestedType);
            if (nestedType is not null)
            {
                blobUpdate.Set(CommonProps.nestedType, nestedType, false);
            }

            if (typeProp != null)
            {
                var blobType = nested.Get<string>(typeProp.Name);
                //objectType immutability is enforced by restoring the original value
                blobUpdate.Set(CommonProps.objectType, blobType, false);

                var typeValue = entity.Get<string>(typeProp.Name);

                //Non-readonly objectType properties can be reset for nested types
                if (typeProp.Type.HasFlag(PropertyType.Entity) && blobType != null && typeValue != null && blobType != typeValue)
                {
                    request.AddParameter(typeProp, typeValue);
                }
            }

            //set new nested props
            foreach (var pair in nestedProps)
            {
                if (pair.Value is not null)
                {
                    blobUpdate.Set(pair.Key, pair.Value, false);
                }
            }

            request.AddParameter(blobDef, serializer.Serialize(blobUpdate));
        }

        private IEnumerable<KeyValuePair<string, object>> GetNestedProps(GraphObject entity, IEntitySchema schema)
        {
            // Yields only properties that belong in the JSON blob: unknown names
            // (PropertyType.Unknown), Virtual ones and NestedObject ones; Computable properties are
            // always skipped.
            foreach (var pair in entity.Properties)
            {
                var prop = schema.GetProperty(pair.Key);
                var type = prop?.Type ?? PropertyType.Unknown;

                //These properties cannot be serialized normally
                if (type.HasFlag(PropertyType.Computed))
                {
                    continue;
                }

                if (type != PropertyType.Unknown && !type.HasFlag(PropertyType.Virtual) && !type.HasFlag(PropertyType.NestedObject))
                {
                    continue;
                }

                // NullableJson properties with a converter are yielded as their column value, so
                // they serialize the same way they are stored. Other properties are yielded
                // unchanged.
                yield return type.HasFlag(PropertyType.NullableJson) && prop.Converter is not null ? new KeyValuePair<string, object>(pair.Key, prop.Converter.ToColumnValue(pair.Value)) : pair;
            }
        }

        /// <summary>
        /// Returns Delete when every nested request is a delete and all target one table. It
        /// returns Create when NoResponse is set and more than one nested request exist, all
        /// creates on one table. Otherwise it returns Batch. For example, three deletes on one
        /// table give Delete, deletes on two tables give Batch, and a single NoResponse create
        /// gives Batch.
        /// </summary>
        private RequestType GetBatchType(BatchRequest request)
        {
            var delRequests = request.NestedRequests.OfType<DeleteRequest>();

            //CUD request of this type is executed as a single SQL call, but this function should be called externally - by BatchRequest a special predicate method.
            //Each nested request is raised as event only if execution of the repository interface is not optimized for a provided set of sub-requests of other type.
            if (delRequests.Any() && delRequests.Count() == request.NestedRequests.Count &&
                delRequests.DistinctBy(r => registry.GetSchema(r.Path).TableName).Count() == 1)
            {
                //All requests are delete requests and apply to the same type
                return RequestType.Delete;
            }

            if (request.NoResponse && request.NestedRequests.Count > 1)
            {
                var createRequests = request.NestedRequests.OfType<CreateRequest>();
                //The same table is used for all requests
                if (createRequests.Any() && createRequests.Count() == request.NestedRequests.Count && createRequests.DistinctBy(r => registry.GetSchema(r.Path).TableName).Count() == 1)
                {
                    return RequestType.Create;
                }
            }

            return RequestType.Batch;
        }

        /// <summary>
        /// Collects contained items per nested delete id, keeping only non-empty sets. TryAdd keeps
        /// the first entry if an id repeats. Lookups run one after another, before any transaction
        /// is opened.
        /// </summary>
        private async Task<Dictionary<Guid, IEnumerable<ContainedItems>>> CollectBatchContaintedItemsAsync(BatchRequest batchRequest)
        {
            var result = new Dictionary<Guid, IEnumerable<ContainedItems>>();
            foreach (var delReq in batchRequest.NestedRequests.Where(a => a.Type == RequestType.Delete))
            {
                var containedItems = await containedLinks.GetContainedItemsAsync(delReq.Path, this);
                if (containedItems is not null && containedItems.Any())
                {
                    result.TryAdd(delReq.Id, containedItems);
                }
            }
            return result;
        }

        /// <summary>
        /// Normalizes enum column values, which may come back as names or as numbers. A Nullable
        /// enum type is unwrapped first. Strings are parsed by name, ignoring case, or as integers.
        /// Other values go through Enum.ToObject, so a numeric 3 becomes the member with value 3.
        /// Unparseable strings, non-enum properties and any exception all leave the value
        /// unchanged.
        /// </summary>
        private object TranslateEnumValue(PropDefinition property, object value)
        {
            try
            {
                Type enumType = property?.ClrType;
                if (enumType is not null && !enumType.IsEnum)
                {
                    enumType = Nullable.GetUnderlyingType(enumType);
                }

                if (enumType is not null && enumType.IsEnum)
                {
                    if (value is string strVal)
                    {
                        if (Enum.TryParse(enumType, strVal, true, out var result))
                        {
                            value = result;
                        }
                        else if (int.TryParse(strVal, out var intResult))
                        {
                            value = Enum.ToObject(enumType, intResult);
                        }
                    }
                    else
                    {
                        value = Enum.ToObject(enumType, value);
                    }
                }
            }
            catch
            {
                //The value remains unchanged
            }

            return value;

        }
    }
}
