/*
 * Reads, checks and restores soft-deleted objects through a recycle bin resolved per management
 * system. Each public lookup turns the string path into a request path, resolves the bin path for
 * the owning management system and runs a bin action against it. The bin path is fetched once per
 * management system and kept in a shared concurrent cache for this instance's lifetime. Undeleting
 * runs the bin's undelete action and then waits for the object at its original path. A separate
 * helper maps a live directory-object path to its deleted-items path without any request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Settings;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using log4net;
using Microsoft.Extensions.Options;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Backup
{
    public class RecycleBin : IRecycleBin
    {
        private readonly ILog logger;
        private readonly ISchema schema;
        private readonly IAwaiter awaiter;
        private readonly IQueryFactory queryFactory;
        private readonly IRequestService requestService;
        private readonly IManagementSystems managementSystems;
        private readonly RestoreSettings restoreSettings;
        /// <summary>
        /// Maps a management system path to its recycle bin path, including null when the system
        /// reports none, so each system is read at most once unless concurrent first calls race.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> binPaths = new ConcurrentDictionary<string, string>();

        public RecycleBin(ILog logger, ISchema schema, IQueryFactory queryFactory, IRequestService requestService, IManagementSystems managementSystems,
            IOptions<RestoreSettings> settings, IAwaiter awaiter)
        {
            this.logger = logger;
            this.schema = schema;
            this.requestService = requestService;
            this.queryFactory = queryFactory;
            this.awaiter = awaiter;
            this.managementSystems = managementSystems;
            // A null options wrapper or a null Value falls back to default restore settings
            // instead of failing later on timeout lookups.
            restoreSettings = settings?.Value ?? new RestoreSettings();
        }

        public async Task<Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject> GetSoftDeletedAsync(string path)
        {
            var entityPath = queryFactory.CreatePath(path);
            var binPath = await GetRecyleBinPathAsync(entityPath);
            return await GetSoftDeletedAsync(path, binPath);
        }

        public async Task<Schema.Contracts.Models.GraphObject>  TryGetSoftDeletedAsync(string path)
        {
            try
            {
                return await GetSoftDeletedAsync(path);
            }
            catch (Exception e)
            {
                // Any failure, including a failed bin path or management system lookup, is logged
                // as a warning and reported as not found.
                logger.Warn($"Unable to retrieve a soft deleted item {path}", e);
            }

            return null;
        }

        public async Task<bool> IsSoftDeletedAsync(string path)
        {
            // False covers both a missing item and a lookup that threw.
            return await TryGetSoftDeletedAsync(path) != null;
        }

        public async Task<Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject> UndeleteAsync(string path, Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject update, CancellationToken token)
        {
            var entityPath = queryFactory.CreatePath(path);

            // The action addresses the object by its last key and full entity type name; the
            // update is sent as the properties applied on undelete.
            var actionParams = new Dictionary<string, object>
            {
                { "id", entityPath.LastKey }, { "objectType", entityPath.EntityType.FullName() }, { "properties", update }
            };

            var binPath = await GetRecyleBinPathAsync(entityPath);

            await requestService.ExecuteActionAsync(new[] { binPath, "cyverex.graph.undelete" }, actionParams);
            
            // The undelete action alone is not used as the result; the object is read back at its
            // original path, bounded by PostCreateWaitTimeout and the caller's token.
            var item = await awaiter.WaitForObjectThrowAsync(path, restoreSettings.PostCreateWaitTimeout, cancellationToken: token);
            logger.Info($"Soft delete object is undeleted: {item}");

            return item;
        }

        private async Task<Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject> GetSoftDeletedAsync(string path, string binPath)
        {
            var entityPath = queryFactory.CreatePath(path);
            var actionParams = new Dictionary<string, object>
            {
                { "ids", new[] { entityPath.LastKey } },
                { "objectType", entityPath.EntityType.FullName() }
            };

            // The cast uses "as", so a result that is not a sequence of graph objects becomes null
            // and the method returns null.
            var items = await requestService.ExecuteActionAsync(GraphPath.Build(binPath, "cyverex.graph.getByIds"), actionParams)
                as IEnumerable<Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject>;

            var item = items?.FirstOrDefault();
            
            if (item != null)
            {
                logger.Info($"Object {path} is found in the recycle bin. Deletion time: {item.Get("deletedDateTime")?.ToString()}");
                return item;
            }

            return null;
        }

        public IRequestPath GetDeletedEntityPath(IRequestPath livePath)
        {
            // Only types that are or inherit from microsoft.graph.directoryObject have a
            // deleted-items path; any other type yields null.
            if (livePath.EntityType.IsOrInheritsFrom(schema.GetEntityType("microsoft.graph.directoryObject")))
            {
                string path;
                // A multi-target path maps to the deleted collection for the type; a single target
                // adds its last key, e.g. tenant path, "directory/deletedItems", type name, key.
                if(livePath.IsMultiTarget)
                    path = GraphPath.Build(livePath.GetTenantPath(), "directory/deletedItems", livePath.EntityType.FullTypeName());
                else
                    path = GraphPath.Build(livePath.GetTenantPath(), "directory/deletedItems",
                    livePath.EntityType.FullTypeName(), livePath.LastKey);

                return queryFactory.CreatePath(path);
            }

            return null;
        }

        private async Task<string> GetRecyleBinPathAsync(IRequestPath entityPath)
        {
            var mgmtSystemPath = await managementSystems.GetSystemPathByEntityAsync(entityPath.ToString(true));
            // Lookups and writes use the same string key, so a cached null is returned as null
            // without another request.
            if (!binPaths.TryGetValue(mgmtSystemPath, out string binPath))
            {
                binPath = (await requestService.GetAsync(mgmtSystemPath)).Get("recycleBinPath", (string)null);
                binPaths[mgmtSystemPath.ToString()] = binPath;
            }

            return binPath;
        }
    }
}
