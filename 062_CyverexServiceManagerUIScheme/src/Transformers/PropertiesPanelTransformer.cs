/*
 * Fills a properties panel for one object, building on the object schema that the factory creates
 * from the context. When an object is loaded, it copies the object's identity into the command bar
 * and the title settings into the title component. It then lets a command bar actions transformer
 * add property actions and appends pivot tabs: a general tab, one tab per entity-typed navigation
 * property, and an optional modified-properties tab. The singletons pattern from the request
 * service is prefixed to each tab's SchemePath regex. The source panel is changed in place and
 * returned.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Constants = Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Custom;
using Cyverex.ServiceManager.UIScheme.Core.Navigation;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.UIScheme.Extentions;
using Cyverex.ServiceManager.UIScheme.Schemes.Forms;
using Cyverex.ServiceManager.UIScheme.Schemes.Resources;
using EnsureThat;
using log4net;
using Microsoft.OData.Edm;
using MoreLinq;

using Cyverex.ServiceManager.UIScheme.Core.Commands;
using system = Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using System.Linq;
using Microsoft.OData.Edm.Vocabularies;
using Cyverex.ServiceManager.UIScheme.Extentions;
using Cyverex.ServiceManager.UIScheme.Core.Custom;
using Cyverex.ServiceManager.Provider.Contracts;
using EnsureThat;
using System;
using System.Threading.Tasks;
using MoreLinq;
using log4net;
using Cyverex.ServiceManager.UIScheme.Core.Navigation;
using Cyverex.ServiceManager.UIScheme.Scheme;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.UIScheme.Schemes.Resources;
using Cyverex.ServiceManager.UIScheme.Schemes.Forms;

namespace Cyverex.ServiceManager.UIScheme.Transformers;

internal class PropertiesPanelTransformer : TransformerBase, IUIComponentTransformer<PropertiesPanel>
{
    private readonly IUIObjectSchemaFactory objectSchemaFactory;

    private readonly Func<CommandBar, ISchema, DynamicUIScheme, IEdmEntityType, IUISchemeContext, ICommandBarActionsTransformer>
        commandBarActionsTransformerFactory;


    public PropertiesPanelTransformer(ISchema edmScheme, IQueryFactory queryFactory,  IExternalRequestService requestService,
        IEdmTypeToUIConverter edmTypeToUIConverter, IUIObjectSchemaFactory objectSchemaFactory,
        Func<CommandBar, ISchema, DynamicUIScheme, IEdmEntityType, IUISchemeContext, ICommandBarActionsTransformer> commandBarActionsTransformerFactory,
        ILog log)
        : base(edmScheme, queryFactory, requestService, log)
    {
        EnsureArg.IsNotNull(edmTypeToUIConverter, nameof(edmTypeToUIConverter));
        EnsureArg.IsNotNull(objectSchemaFactory, nameof(objectSchemaFactory));
        EnsureArg.IsNotNull(commandBarActionsTransformerFactory, nameof(commandBarActionsTransformerFactory));

        this.objectSchemaFactory = objectSchemaFactory;
        this.commandBarActionsTransformerFactory = commandBarActionsTransformerFactory;
    }

    public async Task<PropertiesPanel> Transform(PropertiesPanel source, IUISchemeContext context, DynamicUIScheme dynamicUIScheme)
    {
        EnsureArg.IsNotNull(source, nameof(source));

        EnsureArg.IsNotNull(context, nameof(context));

        // Schema creation is told whether the object is new; the result supplies the entity type,
        // annotations, property lists and, when one is loaded, the graph object used below.
        var objectSchema = await this.objectSchemaFactory.Create(context, context.IsNewObject);

        var isMicrosoftObject = objectSchema.EdmEntityType.FullName().StartsWith("microsoft.", StringComparison.OrdinalIgnoreCase);

        var objectTitleComponent = source.Components.FindFirstComponent<ObjectTitle>();

        var commandBar = source.Components.FindFirstComponent<CommandBar>();
        // Without a loaded graph object, neither ObjectInfo nor the title component is filled, but
        // the actions step and the tabs below still run.
        if (objectSchema.GraphObject != null)
        {
            var objectId = objectSchema.GraphObject.GetId();
            // Falls back to the name value when the object has no object name.
            var objectName = objectSchema.GraphObject.GetObjectName() ?? objectSchema.GraphObject.GetName();
            var objectTypeDisplayName = objectSchema.GraphObject.Get<string>("type");
            var objectDescription = objectSchema.GraphObject.Get<string>("description");
            var objectType = objectSchema.GraphObject.GetObjectType();
            commandBar.ObjectInfo = new ObjectInfo
            {
                Id = objectId,
                Name = objectName,
                Type = objectTypeDisplayName,
                ObjectType = objectType,
            };

            if (objectTitleComponent != null)
            {
                // The title property comes from the type's TitleProperty annotation, defaulting to
                // "name" when that annotation is absent.
                var titleProperty = objectSchema.Annotations.GetTermValue<string>(objectType,
                        Constants.ShortTerms.TitleProperty)
                    ?? "name";

                var titleEdmProperty = objectSchema.GeneralProperties.FirstOrDefault(p => p.Name == titleProperty);
                var titleAnnotation = titleEdmProperty?.GetPropertyAnnotation(objectSchema.EdmEntityType,
                    objectSchema.Annotations);
                // The title counts as read-only unless the property exists with an annotation
                // whose ReadOnly is not true; a missing property or ReadOnly = true gives true,
                // while ReadOnly = false or unset gives false.
                var isTitleReadonly = titleAnnotation == null || titleAnnotation.Get<bool?>(Constants.ShortTerms.ReadOnly) == true;
                var mirror = objectSchema.GeneralProperties.FirstOrDefault(p => p.Name == "description");
                var descriptionAnnotation = mirror?.GetPropertyAnnotation(objectSchema.EdmEntityType,
                    objectSchema.Annotations);
                var isDescriptionReadonly = descriptionAnnotation == null || descriptionAnnotation.Get<bool?>(Constants.ShortTerms.ReadOnly) == true;

                objectTitleComponent.TitleProperty = titleProperty;
                objectTitleComponent.IsTitleReadonly = isTitleReadonly;
                // Null means the type has no description property; an empty string means the
                // property exists but the object holds no value.
                objectTitleComponent.Description = objectSchema.GeneralProperties.FirstOrDefault(p => p.Name == "description") != null 
                    ? objectDescription ?? ""
                    : null;
                // The read-only flag is set only alongside a description and stays null when
                // Description is null.
                objectTitleComponent.IsDescriptionReadonly = objectTitleComponent.Description != null
                    ? isDescriptionReadonly
                    : null;

                objectTitleComponent.ObjectFacts = objectSchema.Annotations.GetTermValue<string[]>(objectType,
                    Constants.ShortTerms.ObjectFacts);
            }
        }

        // Runs after ObjectInfo has been set on the command bar it receives, and is called even
        // when no graph object was loaded.
        await this.commandBarActionsTransformerFactory(commandBar, this.EdmScheme, dynamicUIScheme, objectSchema.EdmEntityType, context).FillPropertiesActions(objectSchema);

        var path = context.SchemePath.Split("/").ToArray();

        var pivot = source.Components.FindFirstComponent<Pivot>();
        pivot.ContextId = source.ContextId;

        // Fetched once and used as the prefix of every tab's SchemePath regex.
        var singletonsMatchRegex = await RequestService.GetSingletonsMatchRegex();

        // Only the type's first property set feeds the general tab; with none, the header falls
        // back to Strings.General and the position stays null.
        var generalPropertySet = objectSchema.Annotations.GetTermValue<GraphObject[]>(objectSchema.EdmEntityType.FullTypeName(), Constants.ShortTerms.PropertySets)?.FirstOrDefault();
        pivot.Items = pivot.Items.Concat(new[]
        {
            new PivotItem
            {
                HeaderText = generalPropertySet?.Get<string>(Constants.ShortTerms.DisplayName) ?? Strings.General,
                SchemePath = $"{singletonsMatchRegex}{UrlPatternUtils.GetUrlPattern("/general/edit")}",
                ObjectId = $"{context.SchemePath}/general/edit",
                NavigationPropertyPosition = generalPropertySet?.Get<long>(Constants.ShortTerms.NavigationPropertyPosition, 0)
            }
        });

        if (objectSchema.NavigationProperties.Any())
        {
            // Only navigation properties whose type is an entity get a tab; collection-typed ones
            // have TypeKind Collection and are left out.
            var navigationProperties = objectSchema.NavigationProperties.Where(p => p.Type.Definition.TypeKind ==
                                                                                    EdmTypeKind.Entity);
            pivot.Items = pivot.Items.Concat(navigationProperties.Select(p =>
            {
                // Display name and order come from the descriptor of the same name; without one,
                // the header is the property name in title form and the position is null.
                var navigationDescriptor = objectSchema.NavigationPropertyDescriptors.FirstOrDefault(d => d.name == p.Name);
                var customView = objectSchema.Annotations.GetTermValue<string>($"{objectSchema.EdmEntityType.FullTypeName()}/{p.Name}", Constants.ShortTerms.CustomView);
                // For a current path "users/42" and property "groups", ObjectId is
                // "users/42/prop/groups/edit", or "users/42/groups" when a CustomView annotation
                // exists on the target "<type>/groups".
                var schemePath = $"{context.SchemePath}/prop/{p.Name}/edit";
                if (!string.IsNullOrWhiteSpace(customView))
                {
                    schemePath = $"{context.SchemePath}/{p.Name}";
                }
                // The SchemePath regex needs "prop/" somewhere in the path and an ending of
                // "/<property>/edit", so it matches the default ObjectId form and not the
                // custom-view one.
                return new PivotItem
                {
                    HeaderText = navigationDescriptor?.displayName ?? p.Name.ToTitleName(),
                    CustomView = customView,
                    SchemePath = $"{singletonsMatchRegex}(?=.*prop\\/)(.*\\/{p.Name}\\/edit$)",
                    ObjectId = schemePath,
                    NewSchemePath = $"{context.SchemePath}/{p.Name}",
                    NavigationPropertyPosition = navigationDescriptor?.navigationOrder,
                };
            }));
            // OrderBy is stable and puts null positions before any number, so unpositioned tabs
            // stay ahead in their original order; this sort only runs when navigation properties
            // exist.
            pivot.Items = pivot.Items.OrderBy(p => p.NavigationPropertyPosition);
        }

        var showModifiedPropertiesTab = objectSchema.Annotations.GetTermValue<string>(objectSchema.EdmEntityType.FullTypeName(), Constants.ShortTerms.ShowModifiedPropertiesTab);
        // Prepended after the sort, so this tab always comes first; its header text is the
        // annotation's own string.
        if (!string.IsNullOrWhiteSpace(showModifiedPropertiesTab))
        {
            pivot.Items = new PivotItem[]
            {
                new()
                {
                    HeaderText = showModifiedPropertiesTab,
                    SchemePath = $"{singletonsMatchRegex}{UrlPatternUtils.GetUrlPattern("/dynprops")}",
                    ObjectId = $"{context.SchemePath}/dynprops",
                }
            }.Concat(pivot.Items);
        }

        // The same source instance is returned, with its components changed in place.
        return source;
    }
}
