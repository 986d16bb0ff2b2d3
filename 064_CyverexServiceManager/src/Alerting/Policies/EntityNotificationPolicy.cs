/*
 * Raises add, modify and remove notifications after entity create, update and delete requests
 * complete, running as a post-stage policy. The constructor maps entity types to notification
 * sources once. Each Post* handler looks up the request's type in that map, builds a property
 * graph and passes it to the notification service. A request whose type has no mapped source
 * produces no event.
 */
namespace Cyverex.ServiceManager.Alerting.Policies
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using log4net;

    using Microsoft.OData.Edm;

    using Cyverex.ServiceManager.Notifications.Contracts;
    using Cyverex.ServiceManager.Policy.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts.Requests;
    using Cyverex.ServiceManager.Schema.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Extensions;

    internal sealed class EntityNotificationPolicy : Policy
    {
        private readonly INotificationService notificationService;
        private readonly ISchema schema;
        /// <summary>
        /// Filled once in the constructor and only read afterwards. A type is a key here only if
        /// GetTypeHierarchy returned it for some generic source's type.
        /// </summary>
        private readonly Dictionary<IEdmEntityType, NotificationSource> typedNotificationSources;

        public EntityNotificationPolicy(
            ILog logger,
            INotificationService notificationService,
            INotificationSources notificationSources,
            ISchema schema)
            : base(logger, PolicyType.Post, Cyverex.ServiceManager.Policy.Contracts.BuiltinPolicyId.EntityNotification)
        {
            // Only sources that name a type and have the Generic flag are mapped, each under every
            // type GetTypeHierarchy yields for it. The dictionary constructor throws on a
            // duplicate key, so two such sources that reach the same type make construction fail.
            typedNotificationSources = new Dictionary<IEdmEntityType, NotificationSource>(
                notificationSources.GetAll()
                .Where((s) => s.Type != null && s.Generic)
                .SelectMany((s) =>
                {
                    return schema.GetTypeHierarchy(schema.GetEntityType(s.Type), true)
                        .Select((t) => new KeyValuePair<IEdmEntityType, NotificationSource>(t as IEdmEntityType, s));
                }));

            this.notificationService = notificationService;
            this.schema = schema;
        }

        public override async Task PostCreateAsync(CreateRequest request)
        {
            NotificationSource source = GetSource(request.EntityType);
            // If the request's entity type has no source, the item's own object type is resolved
            // through the schema and tried instead.
            if (source == null)
            {
                string type = request.Item.GetObjectType();
                if (type != null)
                {
                    source = GetSource(schema.GetEntityType(type));
                }
            }

            if (source != null)
            {
                var graph = request.CreatedEntity?.RemoveNestedObjects();

                // A missing created entity, or one left empty after nested objects are removed,
                // sends nothing.
                if (graph == null || graph.IsEmpty())
                {
                    return;
                }

                await notificationService.OnEventAsync(NotificationAction.Add, source, graph.Properties);
            }
        }

        public override async Task PostModifyAsync(ModifyRequest request)
        {
            // Only UpdateEntityRequest modifications are notified. Other ModifyRequest kinds fall
            // through without an event.
            if (request is UpdateEntityRequest updateReq)
            {
                var source = GetSource(request.EntityType);
                if (source != null)
                {
                    var graph = updateReq.UpdatedEntity?.RemoveNestedObjects();

                    if (graph == null || graph.IsEmpty())
                    {
                        return;
                    }

                    // Sets the ID from the last key of the request path, so the event identifies
                    // the updated entity.
                    graph.SetId(updateReq.Path.LastKey);
                    await notificationService.OnEventAsync(NotificationAction.Modify, source, graph.Properties);
                }
            }
        }

        public override async Task PostDeleteAsync(DeleteRequest request)
        {
            // A delete issued as part of a parent request raises no event of its own.
            if (request.ParentRequest != null)
            {
                return;
            }

            var source = GetSource(request.EntityType);
            if (source != null)
            {
                // A remove event carries only the deleted entity's ID, taken from the last path
                // key.
                var graph = new Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject();
                graph.SetId(request.Path.LastKey);
                await notificationService.OnEventAsync(NotificationAction.Remove, source, graph.Properties);
            }
        }

        private NotificationSource GetSource(IEdmEntityType type)
        {
            this.typedNotificationSources.TryGetValue(type, out var source);
            return source;
        }
    }
}
