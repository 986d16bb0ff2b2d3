/*
 * Builds a UI part that shows a collection-valued complex property as a grid, either read-only or
 * with a command bar for adding, deleting and editing entries. The constructor works out one
 * concrete type name where it can, builds the command buttons, picks one of two layouts and sets
 * the outer style. Buttons, grid and modal holder are tied together by ids that context.GetId
 * derives from the complex property name: "grid" for the list and "new-modal-holder" for the page
 * content that the add, edit and item-click handlers update. Only the layout with actions creates
 * that modal holder.
 */
using System;
using System.Linq;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Core.Commands;
using Cyverex.ServiceManager.UIScheme.Core.Containers;
using Cyverex.ServiceManager.UIScheme.Core.Lists;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Core.Surfaces;
using Cyverex.ServiceManager.UIScheme.Schemes.Resources;
using EnsureThat;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.UIScheme.Schemes.Parts
{
    /// <summary>
    /// UI part whose child components and style are fixed once in the constructor; nothing is
    /// rebuilt afterwards.
    /// </summary>
    public class ComplexCollectionComponent : UIPart
    {
        private readonly IUISchemeContext context;
        /// <summary>
        /// Grid id shared by the command bar's GridId, the handlers' SourceComponentId, the delete
        /// target and the modal holder's ComplexComponentId, so all of them address the same list.
        /// </summary>
        private readonly string detailsListId;
        /// <summary>
        /// Also read by the grid builders to choose the selection mode.
        /// </summary>
        private readonly bool noActions;

        public ComplexCollectionComponent(
            IUISchemeContext context,
            Microsoft.OData.Edm.IEdmStructuredType[] complexPropertyTypes,
            effectiveAnnotation[] effectiveAnnotations,
            bool noActions,
            bool isCreationDisabled,
            string displayName)
        {
            // The property name and parent context id feed every generated id and handler
            // ContextId, so blank values are rejected before anything is built.
            EnsureArg.IsNotNull(context, "context");
            EnsureArg.IsNotEmptyOrWhiteSpace(context.ComplexPropertyName, "ComplexPropertyName");
            EnsureArg.IsNotEmptyOrWhiteSpace(context.ParentContextId, "ParentContextId");

            this.context = context;
            this.noActions = noActions;
            this.detailsListId = context.GetId(context.ComplexPropertyName, "grid");
            // Stays the literal "{0}" unless exactly one type is given and it is not abstract. For
            // example, two types or one abstract type leave "{0}" inside the generated paths.
            var objType = "{0}";
            if (complexPropertyTypes != null && complexPropertyTypes.Length == 1 && !complexPropertyTypes.First().IsAbstract)
            {
                objType = complexPropertyTypes.First().FullTypeName();
            }

            // Edit needs exactly one selected row. Its path ends with the literal text "{1}",
            // because the doubled braces in the interpolated string escape to single ones, and it
            // binds the selected item's "objectType".
            var editButton = new CommandBarItemProps
            {
                Key = context.GetId(context.ComplexPropertyName, "properties"),
                IconName = "Edit",
                Text = Strings.Properties,
                Disabled = true,
                DependsOnSelection = true,
                MultiselectionDisabled = true,
                Action = new ClickAction
                {
                    Handler = new UpdateModelFromSourceHandler
                    {
                        ComponentId = context.GetId(context.ComplexPropertyName, "new-modal-holder"),
                        ContextId = context.ParentContextId,
                        Property = "Parameters".ToCamelCase(),
                        Value = $"{context.SchemePath}/{context.ComplexPropertyName}::{objType}/new?{"ReturnParameters".ToCamelCase()}={{1}}",
                        SourceComponentId = detailsListId,
                        SourceProperty = "SelectedIds".ToCamelCase(),
                        BindedItemPropertyName = "objectType",
                    },
                },
            };

            // With actions the order is add, delete, edit. Add is null when creation is disabled,
            // and both helpers can return null, so the filter drops every missing button.
            var buttons = noActions
                ? new[] { editButton }
                : new[] { isCreationDisabled ? null : GetAddActionButton(context, objType, complexPropertyTypes, effectiveAnnotations), GetDeleteActionButton(context, complexPropertyTypes, effectiveAnnotations), editButton }
                    .Where(b => b is not null).ToArray();

            // Only the layout with actions receives the buttons; the read-only grid has no command
            // bar.
            this.Components = noActions
                ? GetGridWithoutActions(displayName)
                : GetGridWithActions(buttons, false, objType, displayName);

            // A read-only grid takes only the height of its content, while the editable one keeps
            // at least 120px so the command bar and an empty list still have room.
            this.Style = new CssStyle()
            {
                MinHeight = noActions ? "auto" : "120px",
                Position = Position.Relative,
                Margin = noActions ? "8px 8px 20px 8px" : "8px",
            };
        }

        private CommandBarItemProps GetDeleteActionButton(IUISchemeContext context, Microsoft.OData.Edm.IEdmStructuredType[] complexPropertyTypes, effectiveAnnotation[] effectiveAnnotations)
        {
            // Delete is offered for a graph context or for exactly one type; in any other case no
            // button is returned, and the caller filters out the null.
            if (context.IsGraph || complexPropertyTypes.Length == 1)
            {
                var deleteButton = new CommandBarItemProps
                {
                    Key = context.GetId(context.ComplexPropertyName, "remove-object"),
                    IconName = "Delete",
                    Text = Strings.Delete,
                    Disabled = true,
                    DependsOnSelection = true,
                    Action = new ClickAction
                    {
                        Handler = new RemoveSelectedFromListHandler
                        {
                            ComponentId = detailsListId,
                            Property = "Items".ToCamelCase(),
                        },
                    },
                };
                return deleteButton;
            }
            else
            {
                // Null here is expected and removed by the caller's filter.
                return null;
            }
        }

        private CommandBarItemProps GetAddActionButton(IUISchemeContext context, string objType, Microsoft.OData.Edm.IEdmStructuredType[] complexPropertyTypes, effectiveAnnotation[] effectiveAnnotations)
        {
            CommandBarItemProps button = null;
            effectiveAnnotations.GetTermBoolValue(objType, ShortTerms.DisableCreation);

            // With one type the button opens the modal with returnParameters=-1. The holder's
            // regex accepts that negative value, which keeps this request apart from an edit of an
            // existing row.
            if (complexPropertyTypes.Length == 1)
            {
                button = new CommandBarItemProps
                {
                    Key = context.GetId(context.ComplexPropertyName, "add-object"),
                    IconName = "Add",
                    Text = Strings.Add,
                    DependsOnSelection = false,
                    Action = new ClickAction
                    {
                        Handler = new UpdateModelFromSourceHandler
                        {
                            ComponentId = context.GetId(context.ComplexPropertyName, "new-modal-holder"),
                            ContextId = context.ParentContextId,
                            Property = "Parameters".ToCamelCase(),
                            Value = $"{context.SchemePath}/{context.ComplexPropertyName}::{objType}/new?{"ReturnParameters".ToCamelCase()}=-1",
                            SourceComponentId = detailsListId,
                            SourceProperty = "SelectedIds".ToCamelCase(),
                        },
                    },
                };
            }
            else if (complexPropertyTypes.Length > 1 && context.IsGraph)
            {
                // With several types in a graph context, each sub-menu item is keyed by its full
                // type name. Its path keeps the literal "{0}", and BindToClickedItem is set. With
                // several types outside a graph, or with no types, no add button is produced.
                button = new CommandBarItemProps
                {
                    Key = context.GetId(context.ComplexPropertyName, "add-object"),
                    IconName = "Add",
                    Text = Strings.Add,
                    SubMenuProps = complexPropertyTypes.Select(t => new CommandBarItemProps { Key = t.FullTypeName(), Text = GetDisplayName(t, effectiveAnnotations), Action = new ClickAction { Handler = new MenuItemSelectedHandler { ComponentId = context.GetId(context.ComplexPropertyName, "new-modal-holder"), ContextId = context.ParentContextId, Property = "Parameters".ToCamelCase(), Value = $"{context.SchemePath}/{context.ComplexPropertyName}::{{0}}/new", BindToClickedItem = true } } }).ToArray(),
                    Action = new ClickAction
                    {
                        Handler = new MenuItemSelectedHandler
                        {
                            ComponentId = context.GetId(context.ComplexPropertyName, "new-modal-holder"),
                            ContextId = context.ParentContextId,
                            Property = "Parameters".ToCamelCase(),
                            Value = $"{context.SchemePath}/{context.ComplexPropertyName}::{{0}}/new",
                            BindToClickedItem = true,
                        },
                    },
                };
            }

            return button;
        }

        /// <summary>
        /// Looks up the display name for a type from its annotations.
        /// </summary>
        private string GetDisplayName(Microsoft.OData.Edm.IEdmStructuredType type, effectiveAnnotation[] annotations)
        {
            var target = type.FullTypeName();
            // Takes the first annotation whose target equals the full type name. If there is no
            // such annotation, or it has no DisplayName value, the type name converted by
            // ToDisplayName is used instead.
            return annotations.FirstOrDefault(b => b.target == target)?.Get<string>(ShortTerms.DisplayName) ?? target.ToDisplayName();
        }

        /// <summary>
        /// Returns two components: the header and grid, plus the modal holder that the add and edit
        /// handlers target by id.
        /// </summary>
        private UIComponent[] GetGridWithActions(CommandBarItemProps[] buttons, bool isScrollable, string objType, string displayName)
        {
            // The header row keeps the label and the right-aligned command bar on one line; the
            // bar's flex "0 0 auto" stops it from shrinking.
            var wrapper = new Div
            {
                Components = new UIComponent[]
                {
                    new Label { Text = displayName ?? context.ComplexPropertyName.ToDisplayName(), Style = new CssStyle { Display = Display.Flex } },
                    new CommandBar { Id = context.GetId(context.ComplexPropertyName, "cmd-bar"), GridId = detailsListId, Items = buttons, AddResetViewButton = false, AlignPrimarySetToRight = true, Style = new CssStyle { Display = Display.Flex, Flex = "0 0 auto" } },
                },

                Style = new CssStyle
                {
                    AlignItems = AlignItems.Center,
                    JustifyContent = JustifyContent.SpaceBetween,
                    Display = Display.Flex,
                    Width = "100%",
                    FlexWrap = FlexWrap.NoWrap,
                },
            };

            // Called only when actions are enabled, so the selection ternary yields Multiple here.
            // Column clicks toggle sorting, and item clicks open the same modal path as the edit
            // button.
            var detailsList = new DetailsList
            {
                Id = detailsListId,
                ModelProperty = context.ComplexPropertyName.ToCamelCase(),
                LayoutMode = DetailsListLayoutMode.Justified,
                SelectionMode = noActions ? SelectionMode.Single : SelectionMode.Multiple,
                ColumnClickAction = new ClickAction
                {
                    Handler = new SetSortDirectionHandler
                    {
                        ComponentId = detailsListId,
                    },
                },
                ItemClickAction = new ClickAction
                {
                    Handler = new UpdateModelFromSourceHandler
                    {
                        ComponentId = context.GetId(context.ComplexPropertyName, "new-modal-holder"),
                        ContextId = context.ParentContextId,
                        Property = "Parameters".ToCamelCase(),
                        Value = $"{context.SchemePath}/{context.ComplexPropertyName}::{objType}/new?{"ReturnParameters".ToCamelCase()}={{1}}",
                        SourceComponentId = detailsListId,
                        SourceProperty = "SelectedIds".ToCamelCase(),
                        BindedItemPropertyName = "objectType",
                    },
                },

                Style = new CssStyle
                {
                    Border = "1px dashed #A8A8A8",
                    OverflowY = Overflow.Auto,
                },
            };

            UIComponent component;
            // The constructor passes false, so the pane with a sticky header is not used from this
            // class.
            if (isScrollable)
            {
                component = new ScrollablePane
                {
                    ScrollbarVisibility = ScrollbarVisibility.Always,
                    Components = new UIComponent[]
                    {
                        new Sticky { StickyPosition = StickyPositionType.Header, Components = new[] { wrapper } },
                        detailsList,
                    },
                };
            }
            else
            {
                component = new Div
                {
                    Components = new UIComponent[]
                    {
                        wrapper,
                        detailsList,
                    },
                    Style = new CssStyle { Display = Display.Flex, FlexFlow = "column" },
                };
            }

            // Id, ParentContextId and ComplexComponentId match the values the handlers above write
            // to. ComplexPropertyName "Items" is the same grid property that the delete handler
            // removes from.
            return new UIComponent[]
            {
                component,
                new PageContent
                {
                    Id = context.GetId(context.ComplexPropertyName, "new-modal-holder"),
                    SchemePathRegex = "/new($|\\?" + "ReturnParameters".ToCamelCase() + "=-?\\d+$)",
                    ParentContextId = context.ParentContextId,
                    ComplexPropertyName = "Items".ToCamelCase(),
                    ComplexComponentId = detailsListId,
                },
            };
        }

        /// <summary>
        /// Read-only layout with a padded label and a list that has no sort or click handlers and
        /// no modal holder; noActions is always true here, so selection is None.
        /// </summary>
        private UIComponent[] GetGridWithoutActions(string displayName)
        {
            return new UIComponent[]
            {
                new Label { Text = displayName ?? context.ComplexPropertyName.ToDisplayName(), Style = new CssStyle { Display = Display.Flex, Padding = "0 0 8px 0" } },
                new DetailsList
                {
                    Id = detailsListId,
                    ModelProperty = context.ComplexPropertyName.ToCamelCase(),
                    LayoutMode = DetailsListLayoutMode.Justified,
                    SelectionMode = noActions ? SelectionMode.None : SelectionMode.Multiple,
                    Style = new CssStyle
                    {
                        Border = "1px dashed #A8A8A8",
                        OverflowY = Overflow.Auto,
                    },
                },
            };
        }
    }
}
