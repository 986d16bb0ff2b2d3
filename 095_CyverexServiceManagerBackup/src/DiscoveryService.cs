/*
 * Runs a job action that collects link data for the entity sets captured in the job's snapshot
 * state. ExecuteActionAsync reads the SnapshotState runtime variable and builds one
 * EntitySetBackupConfig per enabled backup action whose set exists in that snapshot. It then
 * handles delta links for every config before forward links, and completes one checkpoint per
 * snapshot entity set. Processed links are recorded on the shared EntitySetState objects, so later
 * steps skip them and checkpoint completion can read them. A counters instance created from the
 * action context gathers the stats returned in the result.
 */
namespace Cyverex.ServiceManager.Backup
{
    using Cache;
    using Cyverex.ServiceManager.Backup.Contracts;
    using Cyverex.ServiceManager.Common.Contracts.Dependency;
    using Cyverex.ServiceManager.Jobs.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts.Query;
    using Cyverex.ServiceManager.Resources;
    using Cyverex.ServiceManager.Schema.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Extensions;
    using Cyverex.ServiceManager.Schema.Contracts.Models;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
    using Cyverex.ServiceManager.Service.Contracts;
    using Cyverex.ServiceManager.Statistics.Contracts.Services;
    using Cyverex.ServiceManager.Storage.Contracts;
    using EnsureThat;
    using log4net;
    using Microsoft.OData.Edm;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// Discovery action for backup jobs; all collaborators come from the constructor and are only
    /// read afterwards, so per-run state lives in the snapshot and the counters.
    /// </summary>
    internal sealed class DiscoveryService : IDiscoveryService
    {
        private readonly ILog logger;
        private readonly ISchema schema;
        private readonly IRequestService requestService;
        private readonly IQueryFactory queryFactory;
        private readonly ILinkLookupService linkLookupService;
        private readonly ILinkBackupService linkBackupService;
        private readonly Cyverex.ServiceManager.Configuration.Contracts.Providers.IManagementSystems managementSystems;
        private readonly ICheckpointService checkpointService;
        private readonly ICorrelationService correlationService;
        private readonly IStatisticsService statisticsService;
        private readonly IDatabaseHealth databaseHealth;
        private readonly IFactory<IBackupCounters> countersFactory;

        public DiscoveryService(
            IQueryFactory queryFactory,
            IRequestService requestService,
            IStatisticsService statisticsService,
            ISchema schema,
            ILinkLookupService linkLookupService,
            ILinkBackupService linkBackupService,
            Cyverex.ServiceManager.Configuration.Contracts.Providers.IManagementSystems managementSystems,
            ICheckpointService checkpointService,
            ICorrelationService correlationService,
            IDatabaseHealth databaseHealth,
            IFactory<IBackupCounters> countersFactory,
            ILog logger)
        {            
            this.logger = logger;
            this.schema = schema;
            this.requestService = requestService;
            this.linkLookupService = linkLookupService;
            this.linkBackupService = linkBackupService;
            this.queryFactory = queryFactory;
            this.managementSystems = managementSystems; 
            this.checkpointService = checkpointService;
            this.correlationService = correlationService;
            this.statisticsService = statisticsService;
            this.countersFactory = countersFactory;
            this.databaseHealth = databaseHealth;
        }

        /// <summary>
        /// The order of the steps is significant: links must be processed before checkpoints
        /// complete, because checkpoints of sets without a config fall back to the links marked
        /// processed. Any exception is logged and rethrown, so a failed run completes no
        /// checkpoints and reports no counter completion.
        /// </summary>
        public async Task<actionResult> ExecuteActionAsync(IJobActionContext context, discoveryActionConfig config)
        {
            this.logger.Info($"Starting the discovery action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

            try
            {
                // SnapshotState must have been stored by an earlier action of the same job; if it
                // is missing, EnsureArg throws and the failure goes through the catch below.
                var snapshotState = context.JobContext.RuntimeVariables.Get<SnapshotState>("SnapshotState");
                EnsureArg.IsNotNull(snapshotState);

                await this.databaseHealth.CheckCollectionThresholdAsync(true);
                var counters = this.countersFactory.CreateInstance(context);

                var backupConfigs = await this.GetBackupConfigsAsync(context, snapshotState);
                await this.ProcessLinksAsync(context, config, backupConfigs, counters);
                await this.UpdateCheckpointsAsync(backupConfigs, snapshotState);

                // Runs after checkpoints complete, so counter completion only happens once every
                // checkpoint call has succeeded.
                await counters.OnJobCompletionAsync(snapshotState);

                this.logger.Info("Discovery action has been completed.");
                return new commonActionResult
                {
                    id = context.ActionId,
                    name = config.name,
                    stats = counters.GetStats(),
                    idleRun = counters.IsIdleRun,
                };
            }
            catch (Exception ex)
            {
                this.logger.Error("Failed to perform discovery.", ex);
                throw;
            }
        }

        /// <summary>
        /// Completes a checkpoint for every entity set in the snapshot, including sets that no
        /// enabled backup action matched.
        /// </summary>
        private async Task UpdateCheckpointsAsync(IEnumerable<EntitySetBackupConfig> backupConfigs, SnapshotState snapshotState)
        {
            this.logger.Info("Updating checkpoint states.");

            foreach (var entitySet in snapshotState.EntitySets)
            {
                // Matching compares against the EntitySetState instances that
                // GetBackupConfigsAsync obtained from this same snapshot.
                var config = backupConfigs.FirstOrDefault(a => a.EntitySet == entitySet);
                string[] properties = config?.Action?.selectedProperties;
                // A null, empty or exactly ["*"] selection means all properties. For example,
                // ["*"] is expanded below, while ["*", "name"] has length 2 and is stored
                // unchanged.
                if (properties == null || !properties.Any() || (properties.Length == 1 && properties[0] == "*"))
                {
                    // Collects the structural properties of every type in the hierarchy of the
                    // set's entity type, removing duplicates shared between levels.
                    properties = this.schema.GetTypeHierarchy(this.schema.GetEntityType(entitySet.Type), true)
                                            ?.SelectMany(t => schema.GetStructuralProps(t)).Distinct().ToArray();
                }

                // With a config, the checkpoint records the configured link properties, including
                // any added by allForwardLinks. Without one, it records whatever links were marked
                // processed on the set.
                var links = config?.LinkProps.Select(p => p.Property) ?? entitySet.ProcessedLinks;
                this.logger.Debug($"Completing checkpoint {entitySet.CheckPoint.id} Links: {links?.Count()} Processed links: {entitySet.ProcessedLinks.Count()} Props: {properties.Length}");
                await this.checkpointService.CompleteAsync(
                    entitySet.CheckPoint.id,
                    entitySet.SyncCookie,
                    new CheckpointProps
                    {
                        Structured = properties,
                        Links = links,
                    }
                );
            }
        }

        /// <summary>
        /// The first loop only reports messages for links newly enabled since the last collection;
        /// the data for those links is gathered by the delta and forward passes below.
        /// </summary>
        private async Task ProcessLinksAsync(IJobActionContext context, discoveryActionConfig discoveryConfig, IEnumerable<EntitySetBackupConfig> backupConfigs, IBackupCounters counters)
        {
            // Process initial collection for newly enabled link props for non-full sync sets.
            foreach (var config in backupConfigs.Where(c => !c.EntitySet.FirstRun && !c.EntitySet.FullSync))
            {
                var newLinks = config.LinkProps.Select(p => p.Property).Except(config.EntitySet.LastCollectedLinks);
                if (newLinks.Any())
                {
                    foreach (var newLink in newLinks)
                    {
                        await context.Messages.ReportAsync(Messages.Backup_LinkInitialCollection, config.EntitySet.Type, newLink, config.System.GetObjectName());
                    }
                }
            }
            
            // Delta links run first because they mark links, and reversed properties on related
            // sets, as processed. ProcessForwardLinksAsync then filters those out and does not
            // collect them again.
            await this.ProcessDeltaLinksAsync(context, backupConfigs, counters);

            foreach (var config in backupConfigs)
            {                
                await this.ProcessForwardLinksAsync(context, discoveryConfig, config, counters);
            }
        }

        /// <summary>
        /// Only enabled backupActionConfig entries whose entity set is found in the snapshot
        /// produce a config. The lookup key is the system id, the full entity type name and the
        /// checkpoint name. Actions without a matching set are skipped without any message.
        /// </summary>
        private async Task<IEnumerable<EntitySetBackupConfig>> GetBackupConfigsAsync(IJobActionContext context, SnapshotState snapshotState)
        {
            var backupConfigs = new List<EntitySetBackupConfig>();

            foreach (var actionConfig in context.JobContext.ActionConfigs.OfType<backupActionConfig>().Where(a => !a.disabled))
            {
                var path = this.queryFactory.CreatePath(actionConfig.entitySet);
                var system = await this.managementSystems.GetSystemByPathAsync(actionConfig.entitySet);
                var entitySet = snapshotState.GetEntitySet(system.GetId(), path.EntityType.FullTypeName(), actionConfig.checkpointName);
                if (entitySet != null)
                {
                    var config = new EntitySetBackupConfig()
                    {
                        Action = actionConfig,
                        EntitySet = entitySet, 
                        System = system,
                        LinkProps = this.linkLookupService.ResolveNames(entitySet.Type, actionConfig.links),
                    };

                    // The forward links are appended to the explicitly named ones without removing
                    // duplicates, so a link named in both places appears twice in LinkProps.
                    if (actionConfig.allForwardLinks)
                    {
                        config.LinkProps = config.LinkProps.Concat(this.linkLookupService.GetForwardLinks(entitySet.Type)).ToArray();
                    }

                    backupConfigs.Add(config);
                }
            }

            return backupConfigs;
        }

        /// <summary>
        /// Collects forward links that are not yet processed, are not delta links and are not back
        /// links.
        /// </summary>
        private async Task ProcessForwardLinksAsync(IJobActionContext context, discoveryActionConfig discoveryConfig, EntitySetBackupConfig backupConfig, IBackupCounters counters)
        {
            var entitySet = backupConfig.EntitySet;

            // Forward links which are not found in processed links list.
            var links = backupConfig.LinkProps.Where(
                item => !entitySet.IsLinkProcessed(item.Property) 
                && !entitySet.IsDeltaLink(item.Property)
                && !item.IsBackLink
            ).Select(p => p.Property).ToArray();

            // When nothing qualifies, the method returns before the cancellation check and without
            // reporting a message.
            if (!links.Any())
            {
                return;
            }
                        
            context.ThrowIfCancellationRequested();
            await context.Messages.ReportAsync(Messages.Job_ProcessingLinks, string.Join(", ", links));
            await this.linkBackupService.BackupForwardLinksAsync(
                context, entitySet, links.ToArray(), backupConfig.Action.filter, discoveryConfig.parallelismDegree, counters
            );

            // Links are marked processed only after the backup call returns. If that call throws,
            // none of them are marked.
            foreach (var link in links)
            {
                entitySet.MarkLinkProcessed(link);
            }
        }

        /// <summary>
        /// For each delta link, the related entity sets are resolved so that LinkedTypes covers
        /// only sets that this job actually backs up.
        /// </summary>
        private async Task ProcessDeltaLinksAsync(IJobActionContext context, IEnumerable<EntitySetBackupConfig> backupConfigs, IBackupCounters counters)
        {
            foreach (var nextConfig in backupConfigs)
            {                
                var deltaLinks = nextConfig.LinkProps.Where(p => nextConfig.EntitySet.IsDeltaLink(p.Property)).ToArray();
                if (deltaLinks.Any())
                {
                    foreach (var linkInfo in deltaLinks)
                    {
                        // Works on a new LinkPropInfo built from linkInfo, because LinkedTypes is
                        // overwritten below. The configured linkInfo is still used for the cache
                        // check.
                        var effectiveLinkInfo = new LinkPropInfo(linkInfo);
                        EntitySetState[] relatedSets = null;
                        // A set counts as related when it comes from the same system, its config
                        // includes the reversed property, and its type is the same as or derives
                        // from one of the linked types. For example, a link from type A to type B
                        // with reverse property R matches a B set of the same system that lists R.
                        // LinkedTypes then narrows to that set's type.
                        if (!effectiveLinkInfo.IsBackLink && effectiveLinkInfo.LinkedTypes != null)
                        {
                            // When multiple same entity type sets exists from different systems, then related backlinks set should be the same system.
                            relatedSets = effectiveLinkInfo.LinkedTypes.SelectMany(linkedType => backupConfigs.Where(related => {
                                                 return related.EntitySet.SystemId == nextConfig.EntitySet.SystemId && related.LinkProps.Any(r => r.Property == effectiveLinkInfo.ReversedProperty) && schema.IsDerivedOrSameType(related.EntitySet.Type, linkedType);
                                             })
                                             .Select(item => item.EntitySet)
                                    ).Distinct().ToArray();

                            effectiveLinkInfo.LinkedTypes = relatedSets.Select(item => item.Type).Distinct().ToArray();
                        }
                        else
                        {
                            // Back links and links with no known linked types get an empty
                            // LinkedTypes, and relatedSets stays null.
                            effectiveLinkInfo.LinkedTypes = Array.Empty<string>();
                        }

                        context.ThrowIfCancellationRequested();
                        // Only cached links are backed up here, but the link is still marked
                        // processed afterwards, so the forward pass never collects a delta link.
                        if (nextConfig.EntitySet.IsCachedLink(linkInfo.Property))
                        {
                            await context.Messages.ReportAsync(Messages.Job_ProcessingDeltaLinks, linkInfo.Property);
                            await this.linkBackupService.BackupDeltaLinksAsync(context, nextConfig.EntitySet, effectiveLinkInfo, counters);
                        }

                        nextConfig.EntitySet.MarkLinkProcessed(effectiveLinkInfo.Property);

                        // Marking the reversed property on each related set stops the forward pass
                        // from collecting the other side of the same relationship again.
                        if (relatedSets != null)
                        {
                            foreach (var item in relatedSets)
                            {
                                item.MarkLinkProcessed(effectiveLinkInfo.ReversedProperty);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pairs one enabled backup action with its snapshot entity set, its management system and
        /// its resolved link properties.
        /// </summary>
        private sealed class EntitySetBackupConfig
        {
            internal EntitySetState EntitySet { get; set; }
            internal backupActionConfig Action { get; set; }
            /// <summary>
            /// Names resolved from the action's links, plus the type's forward links when
            /// allForwardLinks is set.
            /// </summary>
            internal IEnumerable<LinkPropInfo> LinkProps { get; set; }
            internal Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject System { get; set; }
        }
    }
}
