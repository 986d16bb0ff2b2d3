/*
 * Builds, in its constructor, the declarative description of a grid page. The page has a toolbar
 * row (search box, command bar and a blocking confirmation panel), a quick filter bar, a
 * scrollable multi-select details list, an edit-properties panel and a holder for a "new" form.
 * Components reach each other through IDs made by Context.GetId, so the search box, command items,
 * sort handler and confirm panel all target the grid and the modal by those shared IDs. Buttons
 * act by writing model properties through UpdateModelHandler or by opening a control through
 * ShowControlHandler, and no logic runs in this class. Context must be set before Layout is built,
 * because every GetId call in the layout reads it.
 */
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Core.Commands;
using Cyverex.ServiceManager.UIScheme.Core.Containers;
using Cyverex.ServiceManager.UIScheme.Core.Filtering;
using Cyverex.ServiceManager.UIScheme.Core.Lists;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Core.Surfaces;
using Cyverex.ServiceManager.UIScheme.Schemes.Attributes;
using Cyverex.ServiceManager.UIScheme.Schemes.Forms;
using Cyverex.ServiceManager.UIScheme.Schemes.Parts;
using Cyverex.ServiceManager.UIScheme.Schemes.Resources;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.UIScheme.Schemes;

/// <summary>
/// Each attribute names one component type tied to this scheme; DetailsList, ConfirmDeletionForm,
/// PageContent and CommandBar instances are all built in the layout below.
/// </summary>
[Transformer(typeof(DetailsList))]
[Transformer(typeof(NewObjectForm))]
[Transformer(typeof(ConfirmDeletionForm))]
[Transformer(typeof(PageContent))]
[Transformer(typeof(CommandBar))]
public class EdmGridScheme : DynamicUIScheme
{
    public override string UrlPattern => "";

    /// <summary>
    /// All setup happens here. After the base call, the constructor only assigns Context and
    /// Layout; styles supplies the search box style, and uISchemeSettings supplies the page size
    /// used for top-level grids.
    /// </summary>
    public EdmGridScheme(IUISchemeContext parentContext
        , IGlobalStyles styles
        , UISchemeSettings uISchemeSettings
        ) : base(parentContext, styles, uISchemeSettings)
    {
        // This ID is used in two places: as the ContextId of the layout root and as the explicit
        // ContextId of the close handler. Both must therefore refer to the same context.
        var gridContextId = parentContext.GetContextId("ctx_grid");

        // Every component ID below comes from this child context. Only the add-object handler and
        // the new-modal holder go back to Context.ParentContextId, so the "new" form lives in the
        // parent's context rather than the grid's.
        Context = parentContext.CreateChildContext(null, gridContextId);

        // The close action is built before the layout so that one instance can be given to the
        // confirm panel's Action and to the ConfirmDeletionForm. Whichever of them triggers it,
        // the same IsOpen=false write is sent to the modal. The BatchHandler holds a single
        // handler here, so more steps can be added to closing without changing either caller.
        var closeConfirmAction = new ClickAction
        {
            Handler = new BatchHandler
            {
                Handlers = new[]
                {
                    new UpdateModelHandler
                    {
                        // The modal's IsOpen is written in the grid context, where the delete
                        // button below writes it without a ContextId; both must reach the same
                        // model for open and close to match.
                        ContextId = gridContextId,
                        ComponentId = Context.GetId("confirm-modal"),
                        Property = "IsOpen".ToCamelCase(),
                        Value = false
                    }
                }
            }
        };

        // The root column flex box holds four children in this order: the toolbar area, the grid
        // area, the edit-properties panel from ControlsFactory, and a PageContent. The PageContent
        // is "new-modal-holder", which matches the "/new" URL pattern under the parent context.
        // The add-object item writes its Parameters to show the new-object form there.
        Layout = new Div
        {
            ContextId = gridContextId,
            Components = new UIComponent[]
            {
                new Div
                {
                    // The toolbar area stacks two things vertically: the row with the search box,
                    // command bar and confirm panel, and below it the QuickFilterBar.
                    Components = new UIComponent[]
                    {
                        new Div
                        {
                            // The search box, command bar and confirm panel sit side by side in a
                            // row flex. The command bar's flex "1 0 auto" lets it take the
                            // remaining width after the search box.
                            Components = new UIComponent[]
                            {
                                new SearchBox
                                {
                                    // GridId points the search at the same "grid" ID as the
                                    // details list below. A 1500 ms debounce means a query is only
                                    // sent once typing has paused for that long.
                                    Id = Context.GetId("search-by-name"),
                                    Placeholder = Strings.SearchByName,
                                    Style = styles.SearchBox,
                                    DebounceMs = 1500,
                                    GridId = Context.GetId("grid")
                                },
                                new CommandBar
                                {
                                    Id = Context.GetId("cmd-bar"),
                                    Items = new[]
                                    {
                                        new CommandBarItemProps
                                        {
                                            // There are four items. Refresh writes the string "new
                                            // Date()" to the grid's LastUpdated property. Add
                                            // writes Parameters on the new-modal holder in the
                                            // parent context. Properties starts disabled, depends
                                            // on selection and is disabled for multiple selection;
                                            // it opens the "scheme" control with the selected
                                            // item's objectPath placeholder and the grid ID.
                                            // Delete also depends on selection, but allows several
                                            // selected rows, and sets the confirm modal's IsOpen
                                            // to true. FarItems is an empty array, so nothing
                                            // appears on the far side.
                                            Key = "refresh",
                                            IconName = "Refresh",
                                            Text = Strings.Refresh,
                                            Split = true,
                                            Action = new ClickAction
                                            {
                                                Handler = new UpdateModelHandler
                                                {
                                                    ComponentId = Context.GetId("grid"),
                                                    Property = "LastUpdated".ToCamelCase(),
                                                    Value = "new Date()"
                                                }
                                            }
                                        },
                                        new CommandBarItemProps
                                        {
                                            Key = "add-object",
                                            IconName = "Add",
                                            Text = Strings.Add,
                                            Action = new ClickAction
                                            {
                                                Handler = new UpdateModelHandler
                                                {
                                                    ComponentId = Context.GetId("new-modal-holder"),
                                                    ContextId = Context.ParentContextId,
                                                    Property = "Parameters".ToCamelCase(),
                                                    Value = string.Empty
                                                }
                                            }
                                        },
                                        new CommandBarItemProps
                                        {
                                            Key = "properties",
                                            IconName = "Edit",
                                            Text = Strings.Properties,
                                            Disabled = true,
                                            MultiselectionDisabled = true,
                                            DependsOnSelection = true,
                                            Action = new ClickAction
                                            {
                                                Handler = new ShowControlHandler
                                                {
                                                    ControlId = "scheme",
                                                    Parameters = new
                                                    {
                                                        path = "{selectedItem:objectPath}",
                                                        gridId = Context.GetId("grid")
                                                    }
                                                }
                                            }
                                        },
                                        new CommandBarItemProps
                                        {
                                            Key = "remove-object",
                                            IconName = "Delete",
                                            Text = Strings.Delete,
                                            Disabled = true,
                                            DependsOnSelection = true,
                                            Action = new ClickAction
                                            {
                                                Handler = new UpdateModelHandler
                                                {
                                                    ComponentId = Context.GetId("confirm-modal"),
                                                    Property = "IsOpen".ToCamelCase(),
                                                    Value = true
                                                }
                                            }
                                        }
                                    },
                                    FarItems = new CommandBarItemProps[0],
                                    Style = new CssStyle
                                    {
                                        Padding = "0 0 0 16px",
                                        Height = "40px",
                                        Background = "transparent",
                                        Width = "100%",
                                        Display = Display.Flex,
                                        Flex = "1 0 auto"
                                    }
                                },
                                new Panel
                                {
                                    Id = Context.GetId("confirm-modal"),
                                    Action = closeConfirmAction,
                                    IsBlocking = true,
                                    Components = new UIComponent[]
                                    {
                                        new ConfirmDeletionForm(Context, closeConfirmAction)
                                    },
                                    Style = new CssStyle
                                    {
                                        AlignItems = AlignItems.Center,
                                        Display = Display.Flex,
                                        FlexFlow = "column nowrap",
                                        Height = "200px",
                                        Left = 0,
                                        MaxHeight = "50vh",
                                        Right = 0,
                                        Top = 210,
                                        Width = "400px",
                                        MinWidth = "200px",
                                        Margin = "0 auto",
                                        MaxWidth = "450px !important"
                                    }
                                }
                            },
                            Style = new CssStyle
                            {
                                AlignItems = AlignItems.FlexStart,
                                Display = Display.Flex,
                                BorderBottom = "1px solid #D9D9D9",
                                Background = "white",
                                Padding = "4px 8px",
                                FlexFlow = "row",
                                Width = "100%",
                                Flex = "1 0 auto"
                            }
                        },
                        new QuickFilterBar()
                    },
                    Style = new CssStyle
                    {
                        Width = "100%"
                    }
                },
                new Div
                {
                    Components = new UIComponent[]
                    {
                        new ScrollablePane
                        {
                            // The outer Div is relatively positioned, scrolls horizontally and
                            // hides vertical overflow. Vertical scrolling is therefore left to
                            // this pane, which shows scrollbars only when the content needs them.
                            ScrollbarVisibility = ScrollbarVisibility.Auto,
                            Components = new UIComponent[]
                            {
                                new DetailsList
                                {
                                    // The "grid" ID is the target of the search box, the refresh
                                    // item, the column sort handler and the properties item's
                                    // gridId parameter. Changing it here requires changing all of
                                    // them. Paging depends on nesting depth: at Context.Level 0
                                    // SupportPaging is true and PageSize is taken from settings,
                                    // while at Level 1 SupportPaging is false and PageSize is
                                    // null. Clicking a column header sets the sort direction on
                                    // this same grid. LoadAction is an AjaxAction whose
                                    // ResponseHandlers dictionary starts empty, so no status code
                                    // has a handler mapped to it here.
                                    Id = Context.GetId("grid"),
                                    LayoutMode = DetailsListLayoutMode.FixedColumns,
                                    SelectionMode = SelectionMode.Multiple,
                                    SupportPaging = Context.Level == 0,
                                    PageSize = Context.Level == 0 ? uISchemeSettings.PageSize : null,
                                    ColumnClickAction = new ClickAction
                                    {
                                        Handler = new SetSortDirectionHandler
                                        {
                                            ComponentId = Context.GetId("grid")
                                        }
                                    },
                                    LoadAction = new AjaxAction
                                    {
                                        ResponseHandlers = new Dictionary<int, Handler>()
                                    }
                                }
                            }
                        }
                    },
                    Style = new CssStyle
                    {
                        Position = Position.Relative,
                        Height = "100%",
                        Width = "100%",
                        OverflowX = Overflow.Auto,
                        OverflowY = Overflow.Hidden
                    }
                },
                ControlsFactory.CreateEditPropsPanel(Context),
                new PageContent
                {
                    Id = Context.GetId("new-modal-holder"),
                    SchemePathRegex = "/new".GetUrlPattern(),
                    ParentContextId = Context.ParentContextId
                }
            },
            Style = new CssStyle
            {
                Position = Position.Relative,
                FlexFlow = "column",
                Height = "100%",
                Display = Display.Flex,
                Background = "white"
            }
        };
    }
}
