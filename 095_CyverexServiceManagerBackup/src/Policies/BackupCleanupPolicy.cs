/*
 * Removes dependent records when certain entities are deleted. Before a diff container is deleted,
 * it clears the items under the container's "records" sub-path. After a job execution history item
 * is deleted, it clears the differences whose jobInstanceId matches. Both cases share one loop
 * that searches item ids page by page and deletes each item, logging failures instead of throwing
 * them.
 */
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

using log4net;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Backup.Policies
{
    [Obsolete]
    sealed class BackupCleanupPolicy : Policy.Contracts.Policy
    {
        public BackupCleanupPolicy(ILog logger, IRequestService requestService, ISchema schema) : base(logger, PolicyType.System, BuiltinPolicyId.BackupCleanup)
        {
            // Resolved once here; the hooks compare the request's type to these with ==, which for
            // this interface is reference equality.
            this.diffContainerType = schema.GetEntityType("cyverex.graph.diffContainer");
            this.jobInstanceType = schema.GetEntityType("cyverex.graph.jobExecutionHistoryItem");
            this.requestService = requestService;
        }

        public override async Task PreDeleteAsync(DeleteRequest request)
        {
            if (request.EntityType == diffContainerType)
            {
                // Runs before the delete so the child records go first; the path becomes
                // "<container path>/records" and no filter is applied.
                await DeleteItemsAsync(string.Join("/", request.Path.ToString(true), "records"), null);
            }
        }

        public async override Task PostDeleteAsync(DeleteRequest request)
        {
            if (request.EntityType == jobInstanceType)
            {
                // Single quotes are doubled for the OData string literal, so an id a'b is sent as
                // 'a''b'.
                await DeleteItemsAsync(GraphPath.Differences, "jobInstanceId eq '" + $"{request.EntityId}".Replace("'", "''") + "'");
            }
        }

        private async Task DeleteItemsAsync(string path, string filter)
        {
            try
            {
                var skip = 0;
                while (true)
                {
                    var options = new List<QueryOption>()
                    {
                        new TopOption(300),
                        new SkipOption(skip)
                    };
                    if (!string.IsNullOrEmpty(filter))
                    {
                        options.Add(new FilterOption(filter));
                    }
                    // Only the id field is requested, since each item is deleted by path and id
                    // alone.
                    var items = await requestService.SearchPageAsync(path, new[] { "id" }, options, ExecutionFlow.ForcedDirect);
                    if (!items.Any())
                    {
                        break;
                    }
                    // Skip advances only past items whose delete failed, since deleted items
                    // leave the result set. The loop ends only when a page comes back empty.

                    foreach (var item in items)
                    {
                        try
                        {
                            logger.Info("Deleting " + item.GetId() + ". Path: " + path);
                            await requestService.DeleteAsync(new[] { path, item.GetId() }, ExecutionFlow.ForcedJob);
                        }
                        catch (Exception e)
                        {
                            logger.Warn("Failed to delete a child " + item.GetId() + ". Path: " + path, e);
                            // For example, if two deletes fail on a page, the next search skips
                            // those two items.
                            skip++;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Search errors end the loop here, so the surrounding delete request never sees
                // them.
                logger.Warn("Failed to delete children. Path: " + path, e);
            }
        }

        readonly IEdmEntityType diffContainerType;
        readonly IEdmEntityType jobInstanceType;
        readonly IRequestService requestService;
    }
}
