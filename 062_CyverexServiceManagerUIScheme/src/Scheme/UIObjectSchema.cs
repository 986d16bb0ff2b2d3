/*
 * Builds the per-entity description that a form scheme is generated from. The constructor checks
 * its inputs, then splits the entity's OData properties into three views: primitive or enum
 * fields, structural complex, collection or entity fields sorted by name, and navigation
 * properties filtered and ordered by annotation terms. The context decides whether form
 * annotations drive the navigation order. The graph object, when given, keeps system navigation
 * properties visible and supplies the display name. All state is set once in the constructor and
 * exposed through get-only properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Extentions;
using Cyverex.ServiceManager.UIScheme.Schemes.Resources;
using EnsureThat;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.UIScheme.Scheme
{
    public class UIObjectSchema
    {
        public UIObjectSchema(
            IUISchemeContext context, 
            string name,
            bool allowDeepInsert,
            IEdmEntityType edmEntityType,
            IEnumerable<IEdmProperty> properties,
            effectiveAnnotation[] editableAnnotations,
            effectiveAnnotation[] annotations,
            navigationDescriptor[] navigationDescriptors,
            GraphObject graphObject)
        {
            // SchemePath is checked here because the SchemePath property reads through the context
            // rather than keeping its own copy.
            EnsureArg.IsNotNull(context, nameof(context));
            EnsureArg.IsNotNullOrWhiteSpace(context.SchemePath, nameof(context.SchemePath));
            EnsureArg.IsNotNull(name, nameof(name));
            EnsureArg.IsNotNull(edmEntityType, nameof(edmEntityType));
            EnsureArg.IsNotNull(properties, nameof(properties));
            EnsureArg.IsNotNull(editableAnnotations, nameof(editableAnnotations));
            EnsureArg.IsNotNull(annotations, nameof(annotations));
            EnsureArg.IsNotNull(navigationDescriptors, nameof(navigationDescriptors));

            Context = context;
            Name = name;
            SupportDeepInsert = allowDeepInsert;
            EdmEntityType = edmEntityType;

            // GeneralProperties and ComplexProperties are deferred LINQ queries over the caller's
            // sequence, so they are re-evaluated on each enumeration; NavigationProperties is
            // materialised with ToArray below.
            GeneralProperties = properties.Where(p =>
                p.Type.TypeKind() == EdmTypeKind.Primitive ||
                p.Type.TypeKind() == EdmTypeKind.Enum);

            ComplexProperties = properties
                .Where(p => 
                    p.PropertyKind == EdmPropertyKind.Structural && 
                    (p.Type.TypeKind() == EdmTypeKind.Collection ||
                    p.Type.TypeKind() == EdmTypeKind.Complex ||
                    p.Type.TypeKind() == EdmTypeKind.Entity))
                .OrderBy(p => p.Name);

            var lstNavProps = properties.Where(p => p.PropertyKind == EdmPropertyKind.Navigation).Cast<IEdmNavigationProperty>();
            // Each navigation property gets a sort key, and the key -1 means drop. System-flagged
            // properties are dropped only when no graph object is given. With form annotations the
            // key is the position term. Without a position, a property with a custom view gets -2
            // and sorts ahead of every positioned one, and one with no custom view is dropped.
            // Without form annotations every key is 0, so order falls to the name. Example: D at
            // position 1, A at 3, B with only a custom view and C with neither gives B, D, A.
            var lstSortedNavProps = lstNavProps.Select(p =>
            {
                if (graphObject == null &&
                    p.GetPrimitiveTermValue<bool>(annotations, ShortTerms.System, EdmEntityType) == true)
                {
                    return (-1L, p);
                }

                if (context.UseFormAnnotations)
                {
                    var navPos = p.GetTermIntValue(annotations, ShortTerms.NavigationPropertyPosition, EdmEntityType);
                    var customView = p.GetTermValue<string>(EdmEntityType, annotations, ShortTerms.CustomView);
                    return (navPos == null ? (string.IsNullOrWhiteSpace(customView) ? -1 : -2) : navPos.GetValueOrDefault(), p);
                }

                return (0L, p);
            });

            // A position term that is itself -1 is also removed by this filter, the same as the
            // drop marker.
            NavigationProperties = lstSortedNavProps.Where(item => item.Item1 != -1)
                .OrderBy(item => item.Item1)
                .ThenBy(item => item.Item2.Name)
                .Select(item => item.Item2).ToArray();

            EditableAnnotations = editableAnnotations;
            Annotations = annotations;
            NavigationPropertyDescriptors = navigationDescriptors;

            GraphObject = graphObject;
            // DisplayName stays null when there is no graph object.
            if (GraphObject != null)
            {
                DisplayName = GetDislayName();
            }
        }
        public bool SupportDeepInsert { get; }
        public IEdmEntityType EdmEntityType { get; }

        public string SchemePath => Context.SchemePath;
        public IUISchemeContext Context { get; }
        public string Name { get; }
        public string DisplayName { get; }
        public IEnumerable<IEdmProperty> GeneralProperties { get; }
        public IEnumerable<IEdmNavigationProperty> NavigationProperties { get; }
        public IEnumerable<IEdmProperty> ComplexProperties { get; }
        public effectiveAnnotation[] EditableAnnotations { get; }
        public effectiveAnnotation[] Annotations { get; }
        public GraphObject GraphObject { get; }
        public navigationDescriptor[] NavigationPropertyDescriptors { get; }

        /// <summary>
        /// Picks the label for the loaded object. It first uses the object's own name if that is
        /// non-empty. Otherwise it takes the first ANR-flagged property that has a value,
        /// preferring objectName, then any property whose name contains "name" in any case, then
        /// the rest in annotation order, since OrderBy is stable. After that it falls back to the
        /// name or id values, then the generic Properties resource. Example: with mail and
        /// displayName both set, displayName wins.
        /// </summary>
        private string GetDislayName()
        {
            // names is deferred, so it is only evaluated if the early return below is not taken.
            var names = Annotations.Where(a => a.Get(ShortTerms.ANRSet, default(bool?)) == true)
                .Select(item => item.GetTargetPropName());

            var objectName = GraphObject.GetObjectName() ?? string.Empty;
            if (!string.IsNullOrEmpty(objectName))
            {
                return objectName;
            }
            
            var dislayProps = names
                .Where(item => GraphObject.IsValueSet(item))
                .OrderBy(item => item == "objectName" ? -2 : item.Contains("name", StringComparison.OrdinalIgnoreCase) ? -1 : 0);

            var dislayProp = dislayProps.FirstOrDefault();
            if (dislayProp != null)
            {
                objectName = GraphObject.Get<string>(dislayProp, null);
            }

            // A chosen property whose value is blank also falls through to these fallbacks.
            if (string.IsNullOrWhiteSpace(objectName))
            {
                objectName = GraphObject.Get<string>("name", null) ??
                       GraphObject.Get<string>("id", null) ?? Strings.Properties;
            }
            return objectName;
        }
    }
}
