/*
 * Adapts a command bar definition to the entity set that the current scheme path addresses.
 * Transform resolves the path to an entity type and fetches its effective annotations through the
 * request service. Those annotations decide whether the search box is hidden, whether the add and
 * remove buttons stay, and how the add button's click handler is set up. The bar is then bound to
 * the first details list in the layout. Grid actions are filled by a per-call actions transformer
 * built from the injected factory. The source bar is changed in place and returned.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Core.Commands;
using Cyverex.ServiceManager.UIScheme.Core.Exceptions;
using Cyverex.ServiceManager.UIScheme.Core.Extentions;
using Cyverex.ServiceManager.UIScheme.Core.Lists;
using Cyverex.ServiceManager.UIScheme.Extentions;
using EnsureThat;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.UIScheme.Transformers;


internal class CommandBarTransformer : IUIComponentTransformer<CommandBar>
{
    private readonly ISchema schema;
    private readonly IExternalRequestService requestService;
    private readonly IQueryFactory queryFactory;
    private readonly IQueryAnnotations queryAnnotations;
    /// <summary>
    /// Called once per Transform call, after the items are trimmed, so the actions transformer sees
    /// the final item list and the resolved entity type.
    /// </summary>
    private readonly Func<CommandBar, ISchema, DynamicUIScheme, IEdmEntityType, IUISchemeContext, ICommandBarActionsTransformer> commandBarActionsTransformerFactory;

    public CommandBarTransformer(ISchema schema, IExternalRequestService requestService, IQueryFactory queryFactory, IQueryAnnotations queryAnnotations, Func<CommandBar, ISchema, DynamicUIScheme, IEdmEntityType, IUISchemeContext, ICommandBarActionsTransformer> commandBarActionsTransformerFactory)
    {
        EnsureArg.IsNotNull(schema, nameof(schema)); EnsureArg.IsNotNull(requestService, nameof(requestService));
        EnsureArg.IsNotNull(queryFactory, nameof(queryFactory));
        EnsureArg.IsNotNull(queryAnnotations, nameof(queryAnnotations));
        EnsureArg.IsNotNull(commandBarActionsTransformerFactory, nameof(commandBarActionsTransformerFactory));
        this.schema = schema;
        this.requestService = requestService;
        this.queryFactory = queryFactory;
        this.queryAnnotations = queryAnnotations;
        this.commandBarActionsTransformerFactory = commandBarActionsTransformerFactory;
    }

    public async Task<CommandBar> Transform(CommandBar source, IUISchemeContext context, DynamicUIScheme dynamicUIScheme)
    {
        EnsureArg.IsNotNull(source, nameof(source));

        // The parsed path supplies the entity type, and its last segment shows whether the list is
        // reached through a navigation property.
        var requestPath = queryFactory.CreatePath(context.SchemePath);
        var entityType = requestPath.EntityType;
        var schemePath = context.SchemePath.GetEffectiveAnnotationsPath();

        var result = await requestService.ExecuteActionAsync(schemePath);
        // This one annotation array feeds every support check below and is passed on to the
        // far-action filling.
        var annotations = (result as IEnumerable<effectiveAnnotation>).ToArray();

        TransformSearchBox(source, dynamicUIScheme, requestPath, annotations);

        // Remove unused buttons from command bar
        var addButton = source.Items.FirstOrDefault(i => i.Key == "add-object");
        var removeButton = source.Items.FirstOrDefault(i => i.Key == "remove-object");
        var navProp = (requestPath.LastSegment as NavigationPropertySegment)?.NavigationProperty;

        // && binds tighter than ||, so the add button always stays when form annotations are off.
        // Otherwise the entity type and the navigation property must both allow insert, so a path
        // that does not end in a navigation segment drops the button.
        if (entityType.IsInsertSupported(annotations) && navProp != null && navProp.IsInsertSupported(annotations) || !context.UseFormAnnotations)
        {
            // Once the button is kept, the bar must hold add-object with a click action and an
            // UpdateModelHandler, or the scheme is rejected.
            if (addButton == null)
            {
                throw new InvalidUISchemeException("Unable to find command bar item with id: add-object");
            }

            if (!(addButton.Action is ClickAction clickAction))
            {
                throw new InvalidUISchemeException("Unable to find click action for item with id: add-object");
            }

            if (!(clickAction.Handler is UpdateModelHandler updateModelHandler))
            {
                throw new InvalidUISchemeException("Unable to find UpdateModelHandler in click action for item with id: add-object");
            }

            // This is set even for the types below, whose handler is then replaced entirely.
            updateModelHandler.Value = context.SchemePath + "/new";

            // For these entity types the update-model handler gives way to a wizard control from
            // the Configuration folder, and the list reloads when the wizard closes.
            if (entityType.Name == "managedTenant" || entityType.Name == "managedPartition")
            {
                clickAction.Handler = new ShowControlHandler
                {
                    ControlId = entityType.Name == "managedTenant" ? "NewManagedTenantWizard" : "NewManagedDomainWizard",
                    Folder = "Configuration",
                    ReloadAfterClose = true
                };
            }
            else if (entityType.Name == "cloudSubscription")
            {
                clickAction.Handler = new ShowControlHandler
                {
                    ControlId = "NewManagedSubscriptionWizard",
                    Folder = "Configuration",
                    ReloadAfterClose = true
                };
            }
        }
        else
        {
            // This branch runs only with form annotations on, when insert is denied.
            source.Items = source.Items.Except(new[] { addButton });
        }

        // Unlike the add check, turning form annotations off keeps the remove button whatever the
        // delete support. With them on, both the entity type and the navigation property must
        // allow delete.
        if (!entityType.IsDeleteSupported(annotations) || navProp == null || !navProp.IsDeleteSupported(annotations))
        {
            if (context.UseFormAnnotations)
            {
                source.Items = source.Items.Except(new[] { removeButton });
            }
        }

        // The layout must contain a DetailsList, because its id is read without a null check.
        var defaultListControl = dynamicUIScheme.Layout.Components.FindFirstComponent<DetailsList>();
        source.GridId = defaultListControl.Id;

        var actionsTransformer = commandBarActionsTransformerFactory(source, schema, dynamicUIScheme, entityType, context);
        await actionsTransformer.FillGridActions();
        // Type-level annotations are fetched only when effective annotations exist, and far
        // actions need both.
        if (annotations.Any())
        {
            var tAnnotations = await this.queryAnnotations.GetTypeAnnotationsAsync(entityType.FullName());
            await actionsTransformer.FillGridFarActions(annotations, tAnnotations, context);
        }

        return source;
    }

    /// <summary>
    /// Hides the layout's first search box if the navigation target turns off basic filtering, or
    /// if neither contains nor starts-with search is marked supported on the entity type. With no
    /// search box, nothing changes.
    /// </summary>
    private void TransformSearchBox(CommandBar source, DynamicUIScheme scheme, IRequestPath requestPath, effectiveAnnotation[] annotations)
    {
        var searchBox = scheme.Layout.Components.FindFirstComponent<SearchBox>();
        // This local helper is declared before the null check but is only called after it.
        void HideSearchBox()
        {
            searchBox.Style.Display = Core.Styles.Display.None;
            // Методом исключения, просто устанавливаем отступ у слева командной строки, при отсутствии строки поиска.
            source.Style.Padding = "0px";
        }

        if (searchBox == null)
        {
            return;
        }

        if (!IsFilterSupport(requestPath, annotations))
        {
            HideSearchBox();
            return;
        }

        bool? containSupported = requestPath.EntityType.GetTermBoolValue(annotations, ShortTerms.SearchContainsSupported);
        bool? startsWithSupported = requestPath.EntityType.GetTermBoolValue(annotations, ShortTerms.SearchStartsWithSupported);
        // A missing term counts as unsupported here, so null and false both hide the box, and a
        // single true keeps it.
        if (containSupported != true && startsWithSupported != true)
        {
            HideSearchBox();
        }
    }

    /// <summary>
    /// Builds the annotation target from the full type name of the segment before the last, a slash
    /// and the navigation identifier; for example, "NS.Tenant" and "users" give "NS.Tenant/users".
    /// It returns null if the path does not end in a navigation property.
    /// </summary>
    private string makePropTarget(IRequestPath path)
    {
        if (path.LastSegment is NavigationPropertySegment navsegment)
        {
            return path.GetReverseSegment(1).EdmType.FullTypeName() + "/" + navsegment.Identifier;
        }

        return null;
    }

    /// <summary>
    /// Unlike the search terms, filtering counts as supported when the term is missing or the path
    /// has no navigation segment.
    /// </summary>
    private bool IsFilterSupport(IRequestPath path, effectiveAnnotation[] annotations)
    {
        var target = makePropTarget(path);
        if (target != null)
        {
            bool? searchBasicFilterSupported = annotations.GetTermBoolValue(target, ShortTerms.SearchBasicFilterSupported);
            return searchBasicFilterSupported ?? true;
        }

        return true;
    }
}
