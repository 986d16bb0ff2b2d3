/*
 * Resolves managed systems (tenants or domains) by id or by an entity's request path, and caches
 * the resolved system objects under normalized keys. Path lookups first look for a managed-system
 * key or segment inside the path; failing that, they read the target object's managedSystemId and
 * load that system. Loading tries the tenant collection first and then the domain collection, and
 * copies the credential property from the management record onto the live object. OnUpdate and
 * OnDelete evict cache entries; OnUpdateManagementSystem and OnDeleteManagementSystem only log and
 * raise the matching event.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Configuration
{
    internal sealed class ManagementSystems : IManagementSystems, IManagementSystemCache
    {
        #region Public Events

        /// <summary>
        /// Raised synchronously by OnUpdateManagementSystem with the caller's arguments.
        /// </summary>
        public event EventHandler<ManagedSystemUpdateArgs> UpdateManagementSystem;
        /// <summary>
        /// Raised synchronously by OnDeleteManagementSystem with the caller's arguments.
        /// </summary>
        public event EventHandler<ManagedSystemUpdateArgs> DeleteManagementSystem;

        #endregion

        private const string KeyPrefix = "managedSystem";

        /// <summary>
        /// Lazy, so the installation id is read from the database metadata on the first cache-key
        /// request rather than in the constructor.
        /// </summary>
        private readonly Lazy<Guid> guardianSystemId;

        private readonly ISchema schema;

        private readonly ILog logger;

        private readonly IRequestService requestService;

        private readonly IQueryFactory queryFactory;

        private readonly ICacheService cacheService;

        private readonly IEdmEntityType systemType;

        // need database metadata here to avoid circular dependency (IConfiguration -> ISchema -> IConfiguration)
        public ManagementSystems(ILog logger, ISchema schema, IDatabaseMetadata databaseMetadata, IQueryFactory queryFactory, IRequestService requestService, ICacheService cacheService)
        {
            this.requestService = requestService;
            this.queryFactory = queryFactory;
            this.logger = logger;
            this.cacheService = cacheService;
            this.schema = schema;

            // Every path scan and key extraction in this class compares against this entity type.
            this.systemType = schema.GetEntityType("cyverex.graph.managedLiveSystem");
            this.guardianSystemId = new Lazy<Guid>(() =>
           {
               string installationId = databaseMetadata.GetInstallationId();
               // A missing or unparsable installation id falls through to Guid.Empty below.
               if (installationId != null && Guid.TryParse(installationId, out Guid guardianSystemId))
               {
                   return guardianSystemId;
               }

               // No cache entries will be allowed
               return Guid.Empty;
           });
        }

        public async Task<GraphObject> GetSystemByIdAsync(string systemId)
        {
            // A null key means an empty id or the guardian id, so both return null without any
            // lookup.
            string cacheKey = this.GetCacheKey(systemId);
            if (cacheKey == null)
            {
                return null;
            }

            // On a cache miss the factory runs FindSystemAsync, which throws
            // SystemNotFoundException when neither collection has an enabled match.
            return await this.cacheService.GetOrAddAbsoluteAsync(
                cacheKey,
                async () => await this.FindSystemAsync(systemId),
                TimeSpan.Zero);
        }

        public async Task<GraphObject> TryGetSystemAsync(string systemId)
        {
            // Empty ids short-circuit here; any exception from the lookup is logged at Info and
            // also turns into null.
            if (systemId.IsEmpty())
            {
                return null;
            }

            try
            {
                return await this.GetSystemByIdAsync(systemId);
            }
            catch (Exception ex)
            {
                this.logger.Info($"System {systemId} was not found: {ex.Message}");
            }

            return null;
        }

        public async Task<GraphObject> TryGetSourceSystemAsync(string systemId, string originatingSystemId)
        {
            try
            {
                if (string.IsNullOrEmpty(originatingSystemId))
                {
                    return null;
                }

                // The key uses only the originating id, and a found controller is kept for ten
                // minutes.
                string cacheKey = $"dc_{originatingSystemId}";

                return await this.cacheService.GetOrAddAbsoluteAsync(
                    cacheKey,
                    async () =>
                    {
                        try
                        {
                            // Searches the system's domain controllers and matches the originating
                            // id against their invocationId property.
                            string path = GraphPath.Build(GraphPath.Domains, systemId, "controllers");

                            IEnumerable<GraphObject> controllers = await this.requestService.SearchAllAsync(path);

                            return controllers.FindById(originatingSystemId, "invocationId");
                        }
                        catch (Exception ex)
                        {
                            this.logger.Warn($"Failed to get a source DC. System Id: {systemId} OriginatingSystemId: {originatingSystemId}", ex);
                        }

                        return null;
                    },
                    TimeSpan.FromMinutes(10));
            }
            catch (Exception ex)
            {
                // This outer catch covers failures of the cache call itself; failures inside the
                // factory are handled by the inner catch.
                this.logger.Warn($"Failed to get a source system object. System Id: {systemId} OriginatingSystemId: {originatingSystemId}", ex);
            }

            return null;
        }

        public async Task<string> GetSystemPathByEntityAsync(string objectPath)
        {
            // First choice is a system segment already present in the path, which needs no
            // request.
            var odataPath = this.queryFactory.CreatePath(objectPath);
            string path = this.TryGetSystemOdataPath(odataPath)?.ToString(true);

            if (path == null)
            {
                // Fallback: query the target object's managedSystemId, then take the object path
                // of that system.
                string systemId = await this.TryGetObjectSystemIdAsync(odataPath);

                path = (await this.GetSystemByIdAsync(systemId))?.GetObjectPath();
            }

            // Both strategies failed, including the case where the object has no managedSystemId.
            if (path == null)
            {
                this.logger.Info($"Unable to determine a managed system for path {objectPath}");
                throw new SystemNotFoundException(Errors.Common_UnableDetermineSystemPath, objectPath);
            }

            return path;
        }

        public Task<string> GetSystemIdAsync(string objectPath)
        {
            return this.GetEntitySystemIdAsync(objectPath, true);
        }

        /// <summary>
        /// Parses the string into a request path and delegates to the overload below.
        /// </summary>
        private Task<string> GetEntitySystemIdAsync(string objectPath, bool throwIfNotFound)
        {
            var odataPath = this.queryFactory.CreatePath(objectPath);

            return this.GetEntitySystemIdAsync(odataPath, throwIfNotFound);
        }

        private async Task<string> GetEntitySystemIdAsync(IRequestPath odataPath, bool throwIfNotFound)
        {
            // A key on a segment of the managed-system type is used directly; only when it is
            // absent is the object itself queried.
            string systemId = odataPath.LastKeyByType(this.systemType);
            if (string.IsNullOrEmpty(systemId))
            {
                systemId = await this.TryGetObjectSystemIdAsync(odataPath);
            }

            if (throwIfNotFound && string.IsNullOrEmpty(systemId))
            {
                this.logger.Info($"Unable to determine a managed system Id for path {odataPath.ToString(true)}");
                throw new SystemNotFoundException(Errors.Common_UnableDetermineSystemPath, odataPath.ToString(true));
            }

            return systemId;
        }

        public async Task<GraphObject> GetSystemByPathAsync(string objectPath)
        {
            string systemId = await this.GetSystemIdAsync(objectPath);
            return await this.GetSystemByIdAsync(systemId);
        }

        /// <summary>
        /// Unlike GetSystemByPathAsync, an unresolved id or any exception yields null instead of
        /// throwing.
        /// </summary>
        public async Task<GraphObject> TryGetSystemByEntityPathAsync(string objectPath)
        {
            string systemId = null;

            try
            {
                systemId = await this.GetEntitySystemIdAsync(objectPath, false);
                if (string.IsNullOrEmpty(systemId))
                {
                    logger.Info($"Failed to get system by path {objectPath}");
                    return null;
                }

                return await GetSystemByIdAsync(systemId);
            }
            catch (Exception ex)
            {
                this.logger.Info($"Failed to get system by path {objectPath}. System id: {systemId}", ex);
            }

            return null;
        }

        /// <summary>
        /// Same flow as the string overload, but it takes an already parsed path, so no CreatePath
        /// call is made.
        /// </summary>
        public async Task<GraphObject> TryGetSystemByEntityPathAsync(IRequestPath path)
        {
            string systemId = null;

            try
            {
                systemId = await this.GetEntitySystemIdAsync(path, false);
                if (string.IsNullOrEmpty(systemId))
                {
                    logger.Info($"Failed to get system by path {path?.ToString(true)}");
                    return null;
                }

                return await GetSystemByIdAsync(systemId);
            }
            catch (Exception ex)
            {
                this.logger.Info($"Failed to get system by path {path?.ToString(true)}. System id: {systemId}", ex);
            }

            return null;
        }

        private async Task<string> TryGetObjectSystemIdAsync(IRequestPath odataPath)
        {
            try
            {
                GraphObject graphObject = null;

                // A multi-target path (a collection) uses its first matching item; a single-target
                // path is fetched directly. Only managedSystemId is requested in either case.
                if (odataPath.IsMultiTarget)
                {
                    graphObject = await this.requestService.SearchFirstAsync(odataPath.ToString(true), new[] { "managedSystemId" });
                }
                else
                {
                    graphObject = await this.requestService.TryGetAsync(odataPath.ToString(true), new[] { "managedSystemId" });
                }

                return graphObject?.GetManagedSystemId();
            }
            catch (Exception ex)
            {
                this.logger.Warn($"Failed to determine system id. Path: {odataPath}", ex);
            }

            return null;
        }

        private async Task<GraphObject> FindSystemAsync(string systemId)
        {
            // Any parsable GUID is rewritten in "N" form (32 hex digits, no dashes) before it is
            // placed in the id filter.
            if (Guid.TryParse(systemId, out Guid systemIdGuid))
            {
                systemId = systemIdGuid.ToString("N");
            }

            // Tenants are tried before domains; the second search runs only when the first finds
            // nothing enabled.
            var system = await this.FindSystemAsync(systemId, GraphPath.Tenants, GraphPath.MsGraphTenants, "credentials");

            if (system == null)
            {
                system = await this.FindSystemAsync(systemId, GraphPath.Domains, GraphPath.MsAdDomains, "credential");
            }

            if (system == null)
            {
                throw new SystemNotFoundException(Errors.Common_UnableDetermineSystemId, systemId.ToString());
            }

            return system;
        }

        /// <summary>
        /// Returns null when there is no management record or it is disabled. Otherwise it returns
        /// the live object, which may itself be null.
        /// </summary>
        private async Task<GraphObject> FindSystemAsync(string id, string mgmtPath, string livePath, string credPropName)
        {
            // 'Expand' forces a policy to assume this is an external request
            // we can then identify the credential set in the id
            var queryOptions = new QueryOption[]
            {
                new FilterOption($"id eq '{id?.Replace("'", "''")}'"),
                new ExpandOption(credPropName)
            };

            var msgmSystem = await this.requestService.SearchFirstAsync(mgmtPath, new[] { "id" }, queryOptions);

            if (msgmSystem != null && !msgmSystem.IsDisabled())
            {
                var liveSystem = await this.requestService.TryGetAsync(GraphPath.Build(livePath, id));

                if (liveSystem != null)
                {
                    // Copies the expanded credential value from the management record onto the
                    // live object returned to the caller.
                    liveSystem.Set(credPropName, msgmSystem.Get<object>(credPropName));
                }

                return liveSystem;
            }

            return null;
        }

        private IRequestPath TryGetSystemOdataPath(IRequestPath odataPath)
        {
            // The last segment is excluded, so a path that ends at the system itself is resolved
            // by the managedSystemId fallback instead.
            for (int i = 0; i < odataPath.SegmentCount - 1; i++)
            {
                var type = odataPath.GetSegment(i).EdmType as IEdmEntityType;
                // Checks the segment type and then each base entity type in turn until one matches
                // or the chain ends.
                while (type != null)
                {
                    if (type.IsOrInheritsFrom(this.systemType))
                    {
                        // The returned sub-path is cut just past the first matching segment.
                        return odataPath.GetSubPath(i + 1);
                    }

                    type = type.BaseEntityType();
                }
            }

            return null;
        }

        private string GetCacheKey(string systemId)
        {
            if (string.IsNullOrEmpty(systemId))
            {
                return null;
            }

            // normalize the system ids (could be guid without dashes or a string-formatted guid) don't cache guardian
            if (Guid.TryParse(systemId, out Guid systemIdGuid))
            {
                if (systemIdGuid == this.guardianSystemId.Value)
                {
                    return null;
                }

                // Normalizes to the dashed "D" form, so "0f8fad5bd9cb469fa16570867728950e" and
                // "0f8fad5b-d9cb-469f-a165-70867728950e" both map to
                // managedSystem_0f8fad5b-d9cb-469f-a165-70867728950e. Non-GUID ids are kept as
                // given.
                systemId = systemIdGuid.ToString();
            }

            // A mismatch between this key and the one computed in OnUpdate would leave a stale
            // entry cached.
            return $"{KeyPrefix}_{systemId}";
        }

        public Task OnUpdateManagementSystem(ManagedSystemUpdateArgs updateArgs)
        {
            this.logger.InfoFormat("Update cached object: {0}", updateArgs.SystemId);

            this.UpdateManagementSystem?.Invoke(this, updateArgs);

            return Task.CompletedTask;
        }

        public Task OnDeleteManagementSystem(ManagedSystemUpdateArgs updateArgs)
        {
            this.logger.InfoFormat("Delete cached object: {0}", updateArgs.SystemId);

            this.DeleteManagementSystem?.Invoke(this, updateArgs);

            return Task.CompletedTask;
        }

        public void OnUpdate(object sender, ManagedSystemUpdateArgs args)
        {
            try
            {
                string key = this.GetCacheKey(args.SystemId);

                if (key != null)
                {
                    // Evicts the entry so the next GetSystemByIdAsync reloads the system. No key
                    // is produced for empty or guardian ids, so nothing is removed for them.
                    this.cacheService.Remove(key);
                }

            }
            catch (Exception ex)
            {
                // Exceptions are swallowed here so an event handler failure does not reach the
                // event raiser.
                this.logger.Warn("Failed to delete mgmt system cache item: " + ex.Message);
            }
        }

        public void OnDelete(object sender, ManagedSystemUpdateArgs args)
        {
            // Deletion needs the same eviction as an update.
            this.OnUpdate(sender, args);
        }
    }
}
