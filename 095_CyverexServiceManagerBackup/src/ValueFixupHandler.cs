/*
 * Prepares restore patches before they are sent. Before an update, it replaces null values of
 * collection-typed properties with empty arrays in the platform and on-prem patches. Before both
 * updates and creates, it writes "@odata.type" onto the platform patch and its child objects when
 * the target sits under an Office path. OnPreUpdateAsync finds the parent collection from the live
 * object's original path, while OnPreCreateAsync uses the creation path directly. Both hooks
 * change the EntityUpdate in place and return an already completed task.
 */
namespace Cyverex.ServiceManager.Backup
{
    #region Using Directives

    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Cyverex.ServiceManager.Backup.Models;
    using Cyverex.ServiceManager.Office365.Contracts.Extensions;
    using Cyverex.ServiceManager.Provider.Contracts.Extensions;
    using Cyverex.ServiceManager.Provider.Contracts.Query;
    using Cyverex.ServiceManager.Schema.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Extensions;
    using Cyverex.ServiceManager.Schema.Contracts.Models;
    using log4net;
    using Microsoft.OData.Edm;

    #endregion

    public class ValueFixupHandler : IRestoreHandler
    {
        private readonly ILog logger;
        private readonly IAnnotationLookup annotationLookup;
        private readonly IQueryFactory queryFactory;
        private readonly ISchema schema;

        public ValueFixupHandler(IQueryFactory queryFactory, IAnnotationLookup annotationLookup, ISchema schema, ILog logger)
        {
            this.logger = logger;
            this.annotationLookup = annotationLookup;
            this.queryFactory = queryFactory;
            this.schema = schema;
        }

        public Task OnPreUpdateAsync(UpdateTarget target, EntityUpdate entityUpdate, RestoreContext context)
        {
            if (!entityUpdate.PlatformPatch.IsEmpty())
            {
                // Replace null values with empty collections in non-nullable collections.
                CollectionFixup(target.ObjectType, entityUpdate.PlatformPatch);
            }

            // Each patch is fixed against its own entity type, so the on-prem patch is checked
            // against OnPremType rather than ObjectType.
            if (!entityUpdate.OnPremPatch.IsEmpty())
            {
                // Replace null values with empty collections in non-nullable collections.
                CollectionFixup(target.OnPremType, entityUpdate.OnPremPatch);
            }

            var originalPath = queryFactory.CreatePath(target.LiveObject.GetOriginalPath());

            // Type handling runs only when the original path parses and points at a single
            // instance. Its parent path is the collection that holds that instance.
            if (originalPath?.IsInstance ?? false)
            {
                var instancePath = originalPath.GetParentPath();

                // Update type if declared type of patch is not the same as original type
                this.SetDataType(target, entityUpdate, instancePath);
            }

            return Task.CompletedTask;
        }

        public Task OnPreCreateAsync(CreationTarget target, EntityUpdate entityUpdate, RestoreContext context)
        {
            // Because you can not post abstract path - parent path must be specific instance of collection
            this.SetDataType(target, entityUpdate, this.queryFactory.CreatePath(target.Path));

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns without changes when there is no parent path or it is not an Office path.
        /// Otherwise the platform patch is typed and its children are retyped, even when the
        /// top-level type already matches.
        /// </summary>
        private void SetDataType(RestoreTarget target, EntityUpdate entityUpdate, IRequestPath parentPath)
        {
            if (parentPath == null ||
                !parentPath.IsOfficePath())
            {
                return;
            }

            // Patch does not have type specification
            // User can forget to specify type so we must do it for him
            if (parentPath.EntityType != target.ObjectType)
            {
                var typeName = $"#{target.ObjectType.FullTypeName()}";
                entityUpdate.PlatformPatch.Set("@odata.type", typeName, false);
            }

            // Propagate type to child objects
            // This helps deserializer to associate children with correct type
            foreach (var collection in entityUpdate.PlatformPatch.GetPropertyNames().ToArray())
            {
                // Properties that do not read as a graph collection come back null and are
                // skipped, so scalar values are left untouched.
                var children = entityUpdate.PlatformPatch.GetAsGraphCollection(collection);

                if (children == null)
                {
                    continue;
                }

                foreach (var child in children)
                {
                    var childType = child.GetObjectType();

                    if (childType != null)
                    {
                        child.Set("@odata.type", $"#{childType}", false);
                        // Once its type is copied into "@odata.type" with a "#" prefix, the
                        // child's "objectType" entry is removed. Children without an object type
                        // keep their entries as they are.
                        child.Remove("objectType");
                    }
                }
            }
        }

        private void CollectionFixup(Microsoft.OData.Edm.IEdmEntityType objectType, GraphObject update)
        {
            // A null type, or one in the "microsoft.ad" namespace, leaves the patch unchanged.
            if (objectType == null || objectType.Namespace.Equals("microsoft.ad"))
            {
                return;
            }

            // The names are copied to a list first because Set changes the patch while the loop
            // runs.
            foreach (var property in update.GetPropertyNames().ToList())
            {
                if (update.Get(property) == null)
                {
                    var declaredProperty = schema.GetStructuredProperty(objectType, property);

                    // Only properties the schema declares as collections become empty arrays.
                    // Unknown properties and null scalars stay null.
                    if (declaredProperty != null && Microsoft.OData.Edm.EdmTypeSemantics.IsCollection(declaredProperty.Type))
                    {
                        update.Set(property, Array.Empty<object>(), false);
                    }
                }
            }
        }
    }
}
