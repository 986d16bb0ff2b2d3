/*
 * For reads under the history root, sets objectPath on the returned item to the object's partition
 * path followed by its id. Before gets and searches, it adds id to the selection when objectPath
 * is wanted, because the path is built from the item's id. After a get, SetPathAsync decides the
 * item's actual type and asks the history service for that type's partition path.
 */
using System;
using System.Linq;
using Microsoft.OData.Edm;
using log4net;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using static Cyverex.ServiceManager.Schema.Contracts.Extensions.GraphExtension;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup.Policies
{
    [Obsolete]
    internal sealed class HistoryPathPolicy : Policy.Contracts.Policy
    {
        private readonly ISchema schema;
        private readonly IEdmEntityType rootType;
        private readonly IHistoryService historyService;

        public HistoryPathPolicy(ILog logger, ISchema schema, IHistoryService historyService)
            : base(logger, PolicyType.PostProcess, BuiltinPolicyId.HistoryObjectPath)
        {
            this.historyService = historyService;
            this.schema = schema;
            this.rootType = schema.GetEntityType("cyverex.graph.historyRoot");
        }

        public override Task PreGetAsync(GetObjectRequest request)
        {
            this.PrepareRequest(request);

            return Task.CompletedTask;
        }

        public override Task PreSearchAsync(SearchRequest request)
        {
            this.PrepareRequest(request);

            return Task.CompletedTask;
        }

        public override async Task PostGetAsync(GetObjectRequest request)
        {
            if (request.Attributes.IsSelectedOrDefault("objectPath"))
            {
                await this.SetPathAsync(request.GetResponse().Item, request.Path);
            }
        }

        private async Task SetPathAsync(GraphObject entity, IRequestPath path)
        {
            // An objectPath that is already set is kept, and navigator targets get no path.
            if (entity == null || entity.IsValueSet("objectPath") || path.TargetType == TargetType.Navigator)
            {
                return;
            }

            if (path?.EntityType == null)
            {
                return;
            }

            if (!this.IsHistoryPath(path))
            {
                return;
            }

            var targetType = path.EntityType;
            var objectType = entity.GetObjectType();

            // A type name carried by the item overrides the path's type, so items of a derived
            // type resolve to that type's partition.
            if (objectType != null)
            {
                targetType = this.schema.GetEntityType(objectType);
            }

            // Since && binds tighter than ||, a path is built when there are more than three
            // segments, or when a resolved type differs from the path type. For example, a
            // three-segment path whose type matches the item leaves objectPath unset.
            if (path.SegmentCount > 3 || targetType != null && path.EntityType != targetType)
            {
                var pathSegment = await this.historyService.GetPartitionPathAsync(targetType ?? path.EntityType);

                // A null or empty partition path leaves objectPath unset.
                if (!string.IsNullOrEmpty(pathSegment))
                {
                    var objectPath = GraphPath.Build(pathSegment, entity.GetId());

                    entity.SetObjectPath(objectPath);
                }
            }
        }

        private void PrepareRequest(ReadRequest request)
        {
            // Adding id ensures GetId has a value when SetPathAsync builds the path after the
            // read.
            if (this.IsHistoryPath(request.Path)
                && request.Attributes.IsSelectedOrDefault("objectPath")
                && !request.Attributes.IsSelectedOrDefault("id"))
            {
                request.Attributes.AddSelected("id");
            }
        }
        /// <summary>
        /// A path counts as history when its first segment's EdmType is the historyRoot type; an
        /// empty path yields null and so false.
        /// </summary>
        private bool IsHistoryPath(IRequestPath path)
            => path.GetSegments().FirstOrDefault()?.EdmType == rootType;
    }
}
