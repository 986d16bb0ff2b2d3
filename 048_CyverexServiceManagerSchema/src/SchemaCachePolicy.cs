/*
 * Resets the schema service's cache after a create, modify or delete whose entity type is one of
 * the schema-describing types listed in the constructor, so later reads see the changed schema.
 * The types are resolved once into a set when the policy is built. Each post-operation hook asks
 * IsCacheAffected and awaits ResetCacheAsync only on a match; other requests pass through
 * unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;

namespace Cyverex.ServiceManager.Schema
{
    /// <summary>
    /// This policy handles cache reset.
    /// For any CUD operation on schema-specific entities, it resets the schema cache.
    /// </summary>
    internal sealed class SchemaCachePolicy : Policy.Contracts.Policy
    {
        /// <summary>
        /// Entity types resolved from the twelve names in the constructor; each request's entity
        /// type is looked up here.
        /// </summary>
        private readonly HashSet<Microsoft.OData.Edm.IEdmEntityType> handledTypes;
        private readonly ISchemaService schemaService;

        public SchemaCachePolicy(ILog logger, ISchema schema, ISchemaService schemaService)
            : base(logger, PolicyType.Precondition, BuiltinPolicyId.SchemaCache)
        {
            this.schemaService = schemaService;

            // Create handled types.
            handledTypes = new string[]
            {
                "cyverex.graph.structuredType",
                "cyverex.graph.schemaOperation",
                "cyverex.graph.schemaProperty",
                "cyverex.graph.structuralProperty",
                "cyverex.graph.navigationProperty",
                "cyverex.graph.schemaTerm",
                "cyverex.graph.enumType",
                "cyverex.graph.schemaAnnotation",
                "cyverex.graph.propertyAnnotation",
                "cyverex.graph.navigationPropertyAnnotation",
                "cyverex.graph.operationAnnotation",
                "cyverex.graph.typeAnnotation"
            }.Select(a => schema.GetEntityType(a)).ToHashSet();
        }

        #region Overrides

        /// <summary>
        /// Runs after the create. Because the reset is awaited, the hook completes only once the
        /// cache has been cleared, and an exception from the reset propagates to the caller.
        /// </summary>
        public override async Task PostCreateAsync(CreateRequest request)
        {
            if (IsCacheAffected(request))
            {
                await schemaService.ResetCacheAsync();
            }
        }

        /// <summary>
        /// Same check as for create, so modifying, for example, a structural property entity clears
        /// the cache.
        /// </summary>
        public override async Task PostModifyAsync(ModifyRequest request)
        {
            if (IsCacheAffected(request))
            {
                await schemaService.ResetCacheAsync();
            }
        }

        public override async Task PostDeleteAsync(DeleteRequest request)
        {
            if (IsCacheAffected(request))
            {
                await schemaService.ResetCacheAsync();
            }
        }

        #endregion

        /// <summary>
        /// Set membership test on the request's entity type. A type outside the resolved set yields
        /// false and leaves the cache alone.
        /// </summary>
        private bool IsCacheAffected(Request request)
        {
            return handledTypes.Contains(request.EntityType);
        }
    }
}
