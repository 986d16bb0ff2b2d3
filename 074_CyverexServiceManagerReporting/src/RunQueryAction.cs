/*
 * Runs a saved query as a job action. ExecuteAsync loads the saved query with all attributes and
 * resolves the target path. It checks that the query's target type and the target entity type are
 * related by derivation in either direction. It then builds query parameters from properties, the
 * effective filter and an ordering. In data producer mode a reader pages through results and hands
 * each page to the context's data receiver; otherwise only one search page is requested, and any
 * failure is reported to the job messages, logged and rethrown.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Service.Contracts;
using EnsureThat;
using log4net;
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Schema.Contracts;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Reporting
{
    internal sealed class RunQueryAction : IJobAction
    {
        private readonly ILog logger;
        private readonly ISchema schema;
        private readonly IRequestService requestService;
        private readonly IQueryFactory queryFactory;
        private readonly IReaderFactory readerFactory;


        public RunQueryAction(ISchema schema, IReaderFactory readerFactory, IRequestService requestService, IQueryFactory queryFactory, ILog logger)
        {
            this.schema = schema;
            this.requestService = requestService;
            this.queryFactory = queryFactory;
            this.readerFactory = readerFactory;
            this.logger = logger;
        }


        public async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            var queryActionConfig = context.GetConfig<runQueryActionConfig>();

            EnsureArg.IsNotNull(queryActionConfig);
            EnsureArg.IsNotNull(queryActionConfig.savedQuery);

            logger.Info($"Starting the query action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId} Query: {queryActionConfig.savedQuery.objectName}");

            try
            {
                var query = await requestService.GetAsync<savedQuery>(queryActionConfig.savedQuery.objectPath, attributes: new[] { "*" });

                // The action's own target takes precedence over the query's default target; if
                // both are missing, null is passed to CreatePath.
                var targetPath = queryFactory.CreatePath(queryActionConfig.target?.objectPath ?? query.defaultTarget?.objectPath);

                // An empty targetType skips the check. Otherwise, if the query targets type A and
                // the path's entity is B derived from A, the first call passes; if the path's
                // entity is a base of A, the second passes. Unrelated types throw.
                if (!string.IsNullOrEmpty(query.targetType)
                    && !(schema.IsDerivedOrSameType(query.targetType, targetPath.EntityType.FullTypeName())
                        || schema.IsDerivedOrSameType(targetPath.EntityType.FullTypeName(), query.targetType)))
                {
                    throw new BadRequestException(string.Format(Errors.Reporting_SavedQueryWrongTarget,
                        query.GetObjectName(), targetPath.EntityType.Name));
                }

                // Configured properties replace the query's properties as a whole rather than
                // being merged with them.
                var queryParams = new QueryParameters(queryActionConfig.properties ?? query.properties);

                queryParams.AddFilter(query.effectiveFilter);

                // Ordering comes from the config if explicitly set, otherwise from the query if
                // set there, otherwise none is added.
                if (queryActionConfig.IsValueSet(nameof(queryActionConfig.orderBy)))
                {
                    queryParams.AddOrder(queryActionConfig.orderBy, queryActionConfig.orderDirection);
                }
                else if (query.IsValueSet(nameof(query.orderBy)))
                {
                    queryParams.AddOrder(query.orderBy, query.orderDirection);
                }

                if (queryActionConfig.dataProducer)
                {
                    // Producer mode has nowhere to deliver pages without a receiver.
                    if (context.DataReceiver == null)
                    {
                        throw new BadRequestException();
                    }

                    // Reader options are built from what the receiver returns, while actionData
                    // below carries the original queryParams.
                    var options = (await context.DataReceiver.GetQueryParamsAsync(context, targetPath, queryParams)).BuildOptions();

                    // One actionData instance is reused for every page; only Items is replaced on
                    // each iteration.
                    var actionData = new JobActionData
                    {
                        Path = targetPath,
                        QueryParams = queryParams
                    };

                    var reader = readerFactory.CreateReader(targetPath.ToString(true), null, null,
                        options);

                    while (!reader.Finished)
                    {
                        try
                        {
                            // Cancellation is checked before every page read.
                            context.ThrowIfCancellationRequested();

                            actionData.Items = await reader.ReadNextAsync();
                        }
                        catch (UnsupportedQueryException ex)
                        {
                            await context.Messages.ReportWarningAsync(Messages.Reporting_UnsupportedQueryNoOrder, ex.Message);
                            logger.Warn($"Search failed due to unsupported options: {ex}");

                            // Every OrderOption is removed and the same read is retried once, and
                            // the reader keeps running unordered for later pages. An exception
                            // from the retry is not caught by the sibling catch below and goes to
                            // the outer handler.
                            reader.DefaultOptions = reader.DefaultOptions.Where(o => !(o is OrderOption)).ToArray();

                            actionData.Items = await reader.ReadNextAsync();
                        }
                        catch (Exception ex)
                        {
                            logger.Warn("Run query failed", ex);
                            throw;
                        }

                        // A receiver returning false stops paging early, and the action still
                        // reports success.
                        if (!await context.DataReceiver.PutDataAsync(context, actionData))
                        {
                            break;
                        }
                    }
                }
                else
                {
                    // Outside producer mode, only one page is requested and its result is
                    // discarded.
                    await requestService.SearchPageAsync(targetPath.ToString(true), options: queryParams.BuildOptions());
                }

                return new runQueryActionResult
                {
                    id = context.ActionId,
                    name = queryActionConfig.name,
                    executionResult = executionResult.success,
                    errors = null
                };
            }
            catch (Exception ex)
            {
                // The error is posted to the job's messages before logging and rethrowing, so the
                // caller still receives the exception.
                await context.Messages.ReportErrorAsync(ex.Message);
                logger.Error("Failed to perform run query action.", ex);
                throw;
            }
        }
    }
}
