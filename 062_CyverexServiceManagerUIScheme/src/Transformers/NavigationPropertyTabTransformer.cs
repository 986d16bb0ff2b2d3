/*
 * Fills a navigation-property tab with an editable grid for the related entities. It derives a
 * child context from the navigation property named in the parent's scheme path and builds an
 * EdmGridScheme for it. It then runs injected transformers over the grid's list, deletion form,
 * page contents and command bar. Next it fetches the effective annotations for the path and looks
 * for a picker definition. When one exists, add-link and remove-link buttons go onto the command
 * bar, and the grid's components replace those of the tab.
 */
namespace Cyverex.ServiceManager.UIScheme.Transformers
{
    using Cyverex.ServiceManager.Provider.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts.Exceptions;
    using Cyverex.ServiceManager.Provider.Contracts.Extensions;
    using Cyverex.ServiceManager.Provider.Contracts.Query;
    using Cyverex.ServiceManager.Schema.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Constants;
    using Cyverex.ServiceManager.Schema.Contracts.Models;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
    using Cyverex.ServiceManager.UIScheme.Core;
    using Cyverex.ServiceManager.UIScheme.Core.Actions;
    using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;
    using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
    using Cyverex.ServiceManager.UIScheme.Core.Commands;
    using Cyverex.ServiceManager.UIScheme.Core.Containers;
    using Cyverex.ServiceManager.UIScheme.Core.Lists;
    using Cyverex.ServiceManager.UIScheme.Extentions;
    using Cyverex.ServiceManager.UIScheme.Schemes;
    using Cyverex.ServiceManager.UIScheme.Schemes.Forms;
    using Cyverex.ServiceManager.UIScheme.Schemes.Parts;
    using Cyverex.ServiceManager.UIScheme.Schemes.Resources;

    using EnsureThat;

    using log4net;

    using Microsoft.OData.Edm;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Cyverex.ServiceManager.UIScheme.Core.Extentions;

    /// <summary>
    /// Holds no per-call state; each Transform call builds its own grid scheme and child context.
    /// </summary>
    internal class NavigationPropertyTabTransformer :
        TransformerBase,
        IUIComponentTransformer<NavigationPropertyTab>
    {
        /// <summary>
        /// Each injected transformer fills one component type found in the generated grid layout.
        /// </summary>
        private readonly IUIComponentTransformer<DetailsList> gridTransformer;
        private readonly IUIComponentTransformer<ConfirmDeletionForm> confirmDeletionFormTransformer;
        private readonly IUIComponentTransformer<PageContent> pageContentTransformer;
        private readonly IUIComponentTransformer<CommandBar> commandBarTransformer;
        private readonly IUIObjectSchemaFactory objectSchemaFactory;

        public NavigationPropertyTabTransformer(
            ISchema edmScheme,
            IQueryFactory queryFactory,
            IExternalRequestService requestService,
            IUIComponentTransformer<DetailsList> gridTransformer,
            IUIComponentTransformer<ConfirmDeletionForm> confirmDeletionFormTransformer,
            IUIComponentTransformer<PageContent> pageContentTransformer,
            IUIComponentTransformer<CommandBar> commandBarTransformer,
            IUIObjectSchemaFactory objectSchemaFactory,
            ILog log)
            : base(edmScheme, queryFactory, requestService, log)
        {
            this.gridTransformer = gridTransformer;
            this.confirmDeletionFormTransformer = confirmDeletionFormTransformer;
            this.pageContentTransformer = pageContentTransformer;
            this.commandBarTransformer = commandBarTransformer;
            this.objectSchemaFactory = objectSchemaFactory;
        }

        /// <summary>
        /// Mutates and returns the same source instance rather than creating a new tab.
        /// </summary>
        public async Task<NavigationPropertyTab> Transform(
            NavigationPropertyTab source,
            IUISchemeContext parentContext,
            DynamicUIScheme dynamicUIScheme)
        {
            EnsureArg.IsNotNull(source);

            // The navigation property name serves both as the key for the component id and as the
            // child context's scheme path.
            string navPropertyName = parentContext.SchemePath.GetNavPropertyName();

            var argIndex = parentContext.GetId(navPropertyName);

            // The child keeps the parent's ParentContextId but is tied to the component id looked
            // up for the navigation property.
            var context = parentContext.CreateChildContext(
                    parentContextId: parentContext.ParentContextId,
                    parentComponentId: argIndex,
                    schemePath: navPropertyName);

            var grid = new EdmGridScheme(context, dynamicUIScheme.GlobalStyles, new UISchemeSettings());

            var list = grid.Layout.Components.FindFirstComponent<DetailsList>();
            // The list is located before transforming; its Id is later reused by AddLinkButtons as
            // the handlers' call context.
            await this.gridTransformer.Transform(list, context, dynamicUIScheme);

            var confirmDeletion = grid.Layout.Components.FindFirstComponent<ConfirmDeletionForm>();
            await this.confirmDeletionFormTransformer.Transform(confirmDeletion, context, dynamicUIScheme);

            // All page contents are transformed concurrently; WhenAll completes only when every
            // task does and faults if any of them fails.
            await Task.WhenAll(grid.Layout.Components
                .FindComponents<PageContent>()
                .Select(p => this.pageContentTransformer.Transform(p, context, dynamicUIScheme)).ToArray());

            var commandBar = grid.Layout.Components.FindFirstComponent<CommandBar>();

            // Unlike the other sub-transformers, the command bar gets the grid scheme itself as
            // its third argument instead of dynamicUIScheme.
            await this.commandBarTransformer.Transform(commandBar, context, grid);

            string[] effectiveAnnotationUrl = context.SchemePath.GetEffectiveAnnotationsPath();
            // The `as` cast yields null when the action result is not that sequence type, and that
            // null is passed on to the term lookup.
            var effectiveAnnotation = await this.RequestService.ExecuteActionAsync(effectiveAnnotationUrl, null, null)
                                          as IEnumerable<effectiveAnnotation>;

            GraphObject picker = null;
            // The path is built from the parent's scheme path, so its last navigation property is
            // the one this tab represents.
            IRequestPath path = QueryFactory.CreatePath(parentContext.SchemePath);
            IEdmNavigationProperty lastPathSegment = path.LastNavigationProperty();

            if (lastPathSegment != null)
            {
                // The picker term is resolved against the parent path's entity type, falling back
                // to the type that declares the navigation property.
                picker = lastPathSegment.GetTermValue<GraphObject>(path.GetParentPath().EntityType ?? lastPathSegment.DeclaringType, effectiveAnnotation, ShortTerms.PickerDefinition);
            }

            // Without a picker definition the tab keeps only the grid's own commands.
            if (picker != null)
            {
                this.AddLinkButtons(commandBar, context, grid, picker);
            }

            // Only the components and context id are copied onto the tab; the grid scheme object
            // itself is discarded.
            source.Components = grid.Layout.Components;
            source.ContextId = grid.Layout.ContextId;

            return source;
        }

        private void AddLinkButtons(CommandBar commandBar, IUISchemeContext context, EdmGridScheme grid, GraphObject pickerAnnotation)
        {
            // The list's Id becomes the CallContextId of both handlers, tying them to this grid.
            var gridId = grid.
                Layout.
                Components.
                FindFirstComponent<DetailsList>().
                Id;

            var annotation = new QueryPickerAnnotation(pickerAnnotation);
            // Each entity set path gets a "v0/" prefix, so "Users" becomes "v0/Users"; Select
            // mutates the existing objects and ToArray forces that to run once.
            annotation.EntitySets =
                annotation
                    .EntitySets
                    .Select(e =>
                    {
                        e.Path = "v0/" + e.Path;
                        return e;
                    })
                    .ToArray();

            // Falls back to Strings.Link when the annotation gives no action name; SavePath for
            // scheme path P is "v0/P/$ref".
            var linkButtonForAdding = new CommandBarItemProps()
            {
                Key = "addLink",
                Text = annotation.LinkActionName ?? Strings.Link,
                IconName = "AddLink",
                Action = new ClickAction
                {
                    Handler = new AddLinkHandler()
                    {
                        SavePath = "v0/" + context.SchemePath + "/$ref",
                        Picker = annotation,
                        CallContextId = gridId
                    }
                },
                DependsOnSelection = false,
                DisabledCategories = new string[] { "addLink" }
            };

            // Starts disabled and depends on selection, so it only becomes usable once rows are
            // selected in the grid.
            var linkdButtonForRemoving = new CommandBarItemProps()
            {
                Key = "removeLink",
                IconName = "RemoveLink",
                Text = annotation.UnlinkActionName ?? Strings.Unlink,
                Disabled = true,
                DependsOnSelection = true,
                DisabledCategories = new string[] { "removeLink" },
                Action = new ClickAction
                {
                    Handler = new RemoveLinkHandler()
                    {
                        SavePath = "v0/" + context.SchemePath + "/$ref",
                        CallContextId = gridId,
                        ConfirmMessage = Strings.RemoveLinkConfirmMessage
                    }
                }
            };

            // The two link buttons are appended after the items the command bar transformer
            // already produced.
            commandBar.Items = commandBar.Items.Concat(new CommandBarItemProps[] { linkButtonForAdding, linkdButtonForRemoving });
        }
    }
}
