/*
 * Builds the command-bar, filter-bar and group-by menu entries for a generated UI scheme from an
 * entity type's OData operations and effective annotations. Each Fill method reads annotations
 * through the request service, turns operations or annotated properties into UI actions with
 * chained handlers, and writes the result back into components that already exist in the layout or
 * the injected command bar. FillPropertiesActions adds operation buttons for a single object's
 * property pane. FillGridActions adds grid operations and per-type "add" submenus.
 * FillGridFarActions sets up grouping, the filter menu and the quick filter bar. The methods add
 * to the existing item lists instead of replacing them, so calling one twice duplicates its
 * entries.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;
using Cyverex.ServiceManager.UIScheme.Core.Commands;
using Cyverex.ServiceManager.UIScheme.Core.Extentions;
using Cyverex.ServiceManager.UIScheme.Core.Filtering;
using Cyverex.ServiceManager.UIScheme.Core.Forms;
using Cyverex.ServiceManager.UIScheme.Core.Lists;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Extentions;
using Cyverex.ServiceManager.UIScheme.Scheme;
using Cyverex.ServiceManager.UIScheme.Transformers;
using Microsoft.OData.Edm;
using System.Net.Http;
using TableColumn = Cyverex.ServiceManager.UIScheme.Core.Lists.Column;
using Strings = Cyverex.ServiceManager.UIScheme.Schemes.Resources.Strings;
using Icons = Cyverex.ServiceManager.UIScheme.Schemes.Client.Icons;

namespace Cyverex.ServiceManager.UIScheme.Transformers
{
    #region [ Command Bar Actions Transformer ]

    /// <summary>
    /// Holds one scheme's command bar, schema, entity type and context for its whole lifetime;
    /// every Fill method works against these captured values rather than taking them as arguments,
    /// except FillGridFarActions, which gets its own context and annotations.
    /// </summary>
    internal class CommandBarActionsTransformer : ICommandBarActionsTransformer
    {
        private readonly CommandBar commandBar;
        private readonly ISchema scheme;
        private readonly DynamicUIScheme dynamicUIScheme;
        private readonly IEdmEntityType edmEntityType;
        private readonly IUISchemeContext context;
        /// <summary>
        /// Produces the grid command builder; FillGridActions passes it the filtered operations,
        /// the entity type, the action annotations, the context, the parent grid context id
        /// (possibly null) and the grid id, in that order.
        /// </summary>
        private readonly Func<OperationSpecifier[], IEdmEntityType, IEnumerable<effectiveAnnotation>, IUISchemeContext, string, string, IGridActionFactory> gridActionFactory;
        private readonly IExternalRequestService requestService;

        /// <summary>
        /// Only stores its arguments; no I/O happens until one of the Fill methods is awaited.
        /// </summary>
        public CommandBarActionsTransformer(IExternalRequestService requestService, CommandBar commandBar, ISchema scheme, DynamicUIScheme dynamicUIScheme, IEdmEntityType edmEntityType, IUISchemeContext context, Func<OperationSpecifier[], IEdmEntityType, IEnumerable<effectiveAnnotation>, IUISchemeContext, string, string, IGridActionFactory> gridActionFactory)
        {
            this.requestService = requestService;
            this.commandBar = commandBar;
            this.scheme = scheme;
            this.dynamicUIScheme = dynamicUIScheme;
            this.edmEntityType = edmEntityType;
            this.context = context;
            this.gridActionFactory = gridActionFactory;
        }

        /// <summary>
        /// Appends one command-bar item per visible operation of the object's type, each posting to
        /// the object's own URL, and routes the dialog or response handlers so the property pane
        /// closes or refreshes afterwards.
        /// </summary>
        public async Task FillPropertiesActions(UIObjectSchema objectSchema)
        {
            // Action annotations are fetched once and reused both to build operation specifiers
            // and for the per-operation HideConfirmation and ShowResult term lookups below.
            var actionAnnotations = await requestService.ExecuteActionAsync(context.SchemePath.GetEffectiveActionAnnotationsPath()) as IEnumerable<effectiveAnnotation>;

            var actions = scheme.GetOperations(objectSchema.EdmEntityType, false)
                .Select(Action => Action.ToSpecifier(actionAnnotations))
                .Where(item =>
                {
                    // Operations with a positive order are always kept. A non-positive order means
                    // the operation would otherwise be shown only when it can run without a form.
                    if (item.Order <= 0)
                    {
                        // When form annotations are disabled, keep it if it has parameter
                        // annotations or no required parameters; a null parameter list counts as
                        // zero through the "is null or 0" pattern. For example, one required
                        // parameter and no annotations drops it. With form annotations enabled,
                        // every non-positive-order operation is dropped.
                        return context.UseFormAnnotations == false ? (item.ParameterAnnotations?.Any() == true || item.Operation.Parameters?.Count(p => p.IsOptional == false) is null or 0) : false;
                    }
                    return true;
                })
                .OrderBy(item => item.Order)
                .ToArray();

            // Alert contexts and the edit form are used as they are; any other context is replaced
            // by its parent, which is the grid whose "props" component gets closed and whose last
            // opened props are re-called.
            var gridContext = context.ParentContextId.StartsWith("alerts_") || context.ParentContextId == "ctx_edit-form" ? context.ParentContextId : context.ParentContextId.GetParentContext();

            // Sets the props panel's isOpen to false in the grid context; it is used as the close
            // handler for delete operations so the pane of a removed object disappears.
            var closeHandler = new UpdateModelHandler()
            {
                BindToClickedItem = false,
                Property = "IsOpen".ToCamelCase(),
                Value = false,
                ComponentId = gridContext.GetId("props"),
                ContextId = gridContext
            };

            // The selector returns null for items that must not appear, and the trailing Where
            // removes them before they are appended after the existing items.
            commandBar.Items = commandBar.Items.Concat(actions.Select(o =>
            {
                // Default follow-up is to reload the last opened props pane so the object's
                // changed state is shown; the branches below may wrap or replace it.
                Handler? handler = new CallLastOpenPropsHandler { CallContextId = gridContext };

                // A stream return type means the response is a download, so it also disables the
                // confirmation prompt and the 200/204 response handlers further down.
                var returnTypeIsStream = o.Operation.ReturnType is not null && o.Operation.ReturnType.IsStream();

                bool hideConfirmation = returnTypeIsStream || actionAnnotations.GetTermBoolValue(o.Operation.Signature, ShortTerms.HideConfirmation) == true;
                bool showResult = actionAnnotations.GetTermBoolValue(o.Operation.Signature, ShortTerms.ShowResult) == true;
                bool isGrantAccess = o.Operation.FullName == "cyverex.graph.grantAccess";
                bool isDelete = o.Operation.FullName == "cyverex.graph.delete";

                // The object path forms the operation URL; for example objectPath "users/42" and
                // operation "disable" give "/v0/users/42/disable".
                var objectPath = objectSchema.GraphObject.Get<string>("objectPath");

                string type = objectSchema.GraphObject.Get<string>("type");

                // Grant access is offered only for user and device objects; returning null here
                // removes the item through the final Where.
                if (isGrantAccess)
                {
                    if (type != "user" && type != "device")
                    {
                        return null;
                    }
                }

                // A parameter dialog is needed when there are annotated parameters to fill in, or
                // when a title or description was annotated for the dialog, even with no
                // parameters.
                bool collectsParameters = (o.ParameterAnnotations?.Any() == true && o.Operation?.Parameters?.Any() == true) ||
                    !string.IsNullOrEmpty(o.Title) || !string.IsNullOrEmpty(o.Description);

                var url = $"/v0/{objectPath}/{o.Operation.Name}";

                UIAction? action = null;

                // Grant access opens its own configuration control instead of the generic
                // parameter dialog and refreshes the view when that control closes.
                if (isGrantAccess)
                {
                    action = new ClickAction
                    {
                        Handler = new ShowControlHandler
                        {
                            ControlId = "GrantAccess",
                            Folder = "Configuration",
                            RefreshAfterClose = true,
                            CallContextId = gridContext
                        }
                    };
                }
                else if (collectsParameters)
                {
                    var operationParams = o.Operation.Parameters;

                    // With parameter annotations present, only parameters that have an annotation
                    // of the same name become form fields. The SelectMany pairing keeps the
                    // parameters' order and yields a parameter once for each annotation carrying
                    // its name.
                    if (o.ParameterAnnotations is not null && o.ParameterAnnotations.Any())
                    {
                        operationParams = o.Operation.Parameters.SelectMany(p => o.ParameterAnnotations, (p, a) => new { p, a }).Where(a => a.p.Name == a.a.Name).Select(a => a.p);
                    }

                    // Parameters that OperationParamToFormField cannot map return null and are
                    // dropped, so the form may have fewer fields than the operation has
                    // parameters.
                    var formFields = operationParams
                            .Select(p =>
                                p.OperationParamToFormField(o.ParameterAnnotations?.FirstOrDefault(a => a.Name == p.Name)))
                            .Where(a => a is not null)
                            .ToArray();

                    // Focus goes to the first remaining field; with no fields the dialog shows
                    // only title, description and footer.
                    if (formFields.Any())
                        formFields[0].AutoFocus = true;

                    // With ShowResult set, the props reload is followed by opening the returned
                    // object in a detached scheme; "{response:id}" is a placeholder filled from
                    // the response.
                    handler = showResult == false ? handler : new BatchHandler(new Handler[]
                    {
                        handler,
                        new ShowControlHandler
                        {
                            ControlId = "scheme",
                            Parameters = new
                            {
                                schemeId = "{response:id}",
                                contextId = "ctx_detached"
                            }
                        }
                    });

                    // The dialog sends the collected values itself to the operation URL, as GET
                    // for functions and POST for actions, and then runs the close handler; delete
                    // uses the props-closing handler because the object no longer exists.
                    action = new ClickAction
                    {
                        Handler = new ShowControlHandler
                        {
                            ControlId = "CollectActionParametersDialog",
                            Parameters = new Form
                            {
                                Annotations = formFields,
                                Title = o.Title,
                                Description = o.Description,
                                CloseHandler = isDelete ? closeHandler : handler,
                                Url = url,
                                Method = o.Operation.IsFunction ? HttpMethod.Get : HttpMethod.Post,
                                SendEmptyValues = false,
                                Footer = o.Footer
                            }
                        }
                    };
                }
                else
                {
                    // Same ShowResult wrapping as the dialog branch, used here as the response
                    // handler of the direct call.
                    handler = showResult == false ? handler : new BatchHandler(new Handler[]
                    {
                        handler,
                        new ShowControlHandler
                        {
                            ControlId = "scheme",
                            Parameters = new
                            {
                                schemeId = "{response:id}",
                                contextId = "ctx_detached"
                            }
                        }
                    });

                    // Operations without a dialog are called directly with an empty body. Success
                    // codes 200 and 204 both run the handler, and a confirmation naming the
                    // operation is shown unless hidden.
                    action = new AjaxAction
                    {
                        Url = url,
                        IsStream = returnTypeIsStream,
                        Method = o.Operation.IsFunction ? HttpMethod.Get : HttpMethod.Post,
                        ResponseHandlers = returnTypeIsStream ? null :
                        new Dictionary<int, Handler>
                        {
                                { 200, handler },
                                { 204, handler }
                        },
                        Body = "",
                        ConfirmationMessage = hideConfirmation ? null : string.Format(Strings.ConfirmationMessage, o.DisplayName ?? o.Operation.Name.ToDisplayName())
                    };
                }

                // For delete through a dialog, the close handler is replaced so that, after
                // closing the props pane, the main grid is told to refresh its filtered selection.
                if (o.Operation.Name == "delete")
                {
                    if (action is ClickAction clickAction && clickAction.Handler is ShowControlHandler handlerWithParameters)
                    {
                        var deleteCloseHandler = new BatchHandler(new Handler[]
                        {
                            closeHandler,
                            new SendSignalHandler
                            {
                                ControlId = "ctx_grid_grid",
                                Signal = "filterSelected"
                            }
                        });
                        (handlerWithParameters.Parameters as Form)!.CloseHandler = deleteCloseHandler;
                    }
                }

                // For undelete called directly, both success handlers are replaced by a single
                // close signal instead of reloading the props of the restored object.
                if (o.Operation.Name == "undelete")
                {
                    if (action is AjaxAction ajaxAction)
                    {
                        var undeleteCloseHandler = new BatchHandler(new Handler[]
                        {
                            new SendSignalHandler
                            {
                                Signal = "close"
                            }
                        });
                        (ajaxAction.ResponseHandlers[200], ajaxAction.ResponseHandlers[204]) = (undeleteCloseHandler, undeleteCloseHandler);
                    }
                }

                // DependsOnSelection is set only for entity-bound operations, so collection-bound
                // ones stay enabled without a selected row; the key is "action" plus the operation
                // name, for example "actiondisable".
                return new CommandBarItemProps
                {
                    Key = "action" + o.Operation.Name,
                    Text = o.DisplayName ?? o.Operation.Name.ToDisplayName(),
                    IconName = o.Icon ?? Icons.LookupIcon(o.Operation.Name),
                    Action = action,
                    DependsOnSelection = o.Operation.BindingType.TypeKind == EdmTypeKind.Entity,
                    DependsOn = o.DependsOn,
                    GroupName = o.GroupName
                };
            }).Where(a => a is not null)).ToArray();
        }

        /// <summary>
        /// Configures the far side of the grid's command bar (group-by menu, filter menu) and the
        /// quick filter bar, using the given annotations and context rather than the constructor's
        /// context.
        /// </summary>
        public async Task FillGridFarActions(effectiveAnnotation[] annotations, IEnumerable<QueryPropAnnotation>? queryPropAnnotations, IUISchemeContext context)
        {
            var typeName = edmEntityType.FullTypeName();

            // The type-level EnableQuickFilter term can turn the quick filter on even when no
            // property qualifies for it.
            var enableQuickFilter = annotations.GetTermBoolValue(typeName, ShortTerms.EnableQuickFilter);

            // The local commandBar hides the field of the same name; this method changes the
            // command bar found in the layout, and the three components are assumed to exist.
            var detailsList = dynamicUIScheme.Layout.Components.FindFirstComponent<DetailsList>()!;
            var quickFilterBar = dynamicUIScheme.Layout.Components.FindFirstComponent<QuickFilterBar>()!;
            var commandBar = dynamicUIScheme.Layout.Components.FindFirstComponent<CommandBar>()!;
            var parentGridId = detailsList.Id;

            // Only properties with an object picker or of the query interval type can become quick
            // filter fields; all others are dropped before the decision below.
            queryPropAnnotations = queryPropAnnotations?.Where(a => a.Picker != null || a.Type == "cyverex.graph.queryInterval");

            // Workflow contexts never get a quick filter. Otherwise it appears when a picker or
            // interval property exists or the type enables it explicitly.
            bool showQuickFilter = !context.IsWorkflow &&
                (
                queryPropAnnotations?.Any() == true ||
                enableQuickFilter == true
                );

            // Custom filters in the filter menu are allowed exactly when the quick filter bar is
            // shown, so the two stay consistent.
            commandBar.FilterMenu = new FilterMenu
            {
                QueryUrl = "v0/configuration/savedQueries",
                TargetType = typeName,
                AllowCustomFilters = showQuickFilter,
                HasQuickFilter = showQuickFilter
            };

            // The group key is the last path segment of the annotated target; for example the
            // target "ns.user/department" gives the key "department", with the annotation's value
            // as the menu text.
            var propertyGroups = annotations
                .GetPropertyTermAnnotations(typeName, ShortTerms.GridGroupBy)
                .Select(a => new { Key = a.target.Split("/").LastOrDefault(), Group = a.Get<string>(ShortTerms.GridGroupBy) });

            // The type-level GridGroupBy value picks which group entry starts out checked.
            var defaultGroupBy = annotations.GetTargetAnnotation(typeName)?.Get<string>(ShortTerms.GridGroupBy);

            // Each entry sets the grid's groupBy property and then saves that property under the
            // "view" settings key, so the choice persists.
            var groups = propertyGroups.Select(v =>
                new CommandBarItemProps
                {
                    Key = v.Key,
                    Text = v.Group,
                    ItemType = ContextualMenuItemType.Normal,
                    Action = new ClickAction
                    {
                        Handler = new BatchHandler()
                        {
                            Handlers = new Handler[]
                            {
                                new UpdateModelHandler
                                {
                                    ComponentId = parentGridId,
                                    Property = nameof(DetailsList.GroupBy).ToCamelCase(),
                                    Value = v.Key
                                },
                                new SaveSettingsHandler
                                {
                                    SourceComponentId = parentGridId,
                                    SourceProperties = new[]
                                    {
                                        nameof(DetailsList.GroupBy).ToCamelCase()
                                    },
                                    Key = "view"
                                }
                            }
                        }
                    },
                    Checked = v.Key == defaultGroupBy
                });

            // The menu is built only when at least one property carries a GridGroupBy annotation.
            if (groups.Any())
            {
                // A "no grouping" entry with an empty key is put first. It clears groupBy through
                // the same set-and-save pair and is never checked.
                groups = new CommandBarItemProps[]
                {
                    new()
                    {
                        Key = "",
                        Text = Strings.NoGrouping,
                        ItemType = ContextualMenuItemType.Normal,
                        Action = new ClickAction
                        {
                            Handler = new BatchHandler()
                            {
                                Handlers = new Handler[]
                                {
                                    new UpdateModelHandler
                                    {
                                        ComponentId = parentGridId,
                                        Property = nameof(DetailsList.GroupBy).ToCamelCase(),
                                        Value = string.Empty
                                    },
                                    new SaveSettingsHandler
                                    {
                                        SourceComponentId = parentGridId,
                                        SourceProperties = new[]
                                        {
                                            nameof(DetailsList.GroupBy).ToCamelCase()
                                        },
                                        Key = "view"
                                    }
                                }
                            }
                        }
                    }
                }.Concat(groups);

                // The group-by button goes before the existing far items. Its text is the first
                // submenu entry, which is always the "no grouping" label.
                commandBar.FarItems = new CommandBarItemProps[]
                {
                    new()
                    {
                        Key = "groupBy",
                        IconName = "GroupedList",
                        SubMenuProps = groups,
                        Text = groups.First().Text
                    }
                }
                .Concat(commandBar.FarItems);
            }

            // Each element is one property's list of predefined date intervals. They are handed
            // out in order to interval filters below, not matched by name.
            var dateFilterAnnotations = annotations
                            .GetPropertyTermValues<IEnumerable<GraphObject>>(typeName, ShortTerms.QuickFilterDateIntervals)
                            .ToArray();

            // Counts the interval filters already built; the n-th interval filter, in Order order,
            // takes the n-th interval list.
            int dateFilterAnnotationPos = 0;

            if (showQuickFilter)
            {
                // Filter fields are built in ascending Order. Each property becomes an object
                // picker, a date range or a plain field, and null results are removed.
                var savedQueryAnnotations = queryPropAnnotations?.OrderBy(a => a.Order).Select((a =>
                {
                    if (a.Picker is not null)
                    {
                        // Only the first entity set of the picker is used for the query path and
                        // the select property.
                        string? queryPath = a.Picker?.EntitySets?.FirstOrDefault()?.Path;

                        return new ObjectPickerAnnotation
                        {
                            Columns = a.Picker?.Columns?.Select(c => new TableColumn
                            {
                                FieldName = c.Name,
                                isResizable = false,
                                ColumnActionsMode = ColumnActionsMode.Disabled,
                                Name = c.DisplayName
                            }).ToArray(),
                            Name = a.Name,
                            Label = a.Picker?.Name.ToDisplayName(),
                            ShortName = a.Picker?.ShortName,
                            PopupTitle = $"{Strings.Select} {a.Picker?.Name.ToDisplayName()}",
                            PopupCloseButtonName = Strings.Select,
                            Multiselect = true,
                            MaxItems = a.MaxItems,
                            QueryPath = queryPath is not null ? $"v0/{queryPath}" : null,
                            SelectPropertyName = a.Picker?.EntitySets?.FirstOrDefault()?.Select,
                            Scope = a.Picker?.Scope?.Name is not null ? new Scope(a.Picker.Scope.Name, a.Picker.Scope?.Path) : null,
                            Order = a.Order
                        };
                    }
                    else
                    if (a.Type == "cyverex.graph.queryInterval")
                    {
                        // Without any interval annotations the property falls through to the
                        // plain-field case below instead of becoming a date range.
                        if (dateFilterAnnotations.Any())
                        {
                            // The label falls back to the display name from the target type's
                            // dynamic filter parameters when the property has none.
                            var info = annotations.GetTermValue<IEnumerable<GraphObject>>(a.TargetType, ShortTerms.DynamicFilterParametersSQ)?.FirstOrDefault();

                            // The first predefined range in the list also becomes the initially
                            // selected range.
                            var predefinedRanges = dateFilterAnnotations.Skip(dateFilterAnnotationPos)?.FirstOrDefault()?.Select(d => new PredefinedRange { Name = d.GetName(), Value = d.Get<string>("value") })?.ToArray();

                            var infoAnnotation = new DateTimeRangeAnnotation
                            {
                                Label = a.DisplayName ?? info?.Get<string>("displayName")?.ToDisplayName(),
                                Name = a.Name,
                                ShortName = a.DisplayName,
                                Type = a.Type,
                                PredefinedRanges = predefinedRanges,
                                PredefinedRange = predefinedRanges?.FirstOrDefault()?.Value,
                                Order = a.Order
                            };

                            // Moving the position here ties each interval list to exactly one date
                            // range field.
                            dateFilterAnnotationPos++;

                            return infoAnnotation;
                        }
                    }

                    // A remaining typed property becomes a plain field labelled with the entity
                    // type's display name; an untyped one yields null and is filtered out.
                    if (a.Type is not null)
                    {
                        return new FormFieldAnnotation
                        {
                            Label = edmEntityType.GetDisplayName(annotations).ToDisplayName(),
                            Name = a.Name,
                            Type = a.Type,
                            Order = a.Order
                        };
                    }
                    return null;

                })).Where(a => a is not null).Select(a => a!).ToArray() ?? Array.Empty<FormFieldAnnotation>();

                // The free-text advanced filter is always appended after the annotation-driven
                // fields.
                var advancedFilterAnnotation = new TextFieldAnnotation()
                {
                    Label = nameof(savedQuery.advancedFilter).ToDisplayName(),
                    Name = nameof(savedQuery.advancedFilter),
                    ShortName = "Advanced",
                    Type = "Edm.String"
                };

                // Selects the default saved query for this type; for typeName "ns.user" the filter
                // reads "default eq true and targetType eq 'ns.user'".
                var queryOptions = new QueryOption[]
                {
                    new FilterOption($"{nameof(savedQuery.@default)} eq true and {nameof(savedQuery.targetType)} eq '{typeName}'")
                };

                // Only the id, name and advanced filter of the first match are requested for the
                // default query.
                var savedQueryLink = await requestService.SearchFirstAsync(GraphPath.Queries, new string[] { nameof(savedQuery.id), nameof(savedQuery.name), nameof(savedQuery.advancedFilter) }, queryOptions);

                quickFilterBar.DefaultQuery = savedQueryLink.ToDerivedType<savedQuery>();
                quickFilterBar.TargetType = typeName;
                quickFilterBar.GridId = parentGridId;
                quickFilterBar.GridContextId = dynamicUIScheme.Context.ParentContextId;
                quickFilterBar.Annotations = savedQueryAnnotations.Concat(new TextFieldAnnotation[] { advancedFilterAnnotation }).ToArray();
                quickFilterBar.Url = "v0/configuration/savedQueries";
                // Saved queries are offered only on the main grid, identified by its
                // "ctx_grid_grid" id.
                quickFilterBar.ShowSavedQueries = parentGridId == "ctx_grid_grid";
            }
            else
            {
                // Without a quick filter the bar stays in the layout but is hidden through CSS.
                quickFilterBar.Style = new CssStyle { Display = Display.None };
            }
        }

        /// <summary>
        /// Adds the entity type's grid operations to the command bar, turns the "add" command into
        /// a per-type submenu when the type has subtypes, and keeps the remove command last.
        /// </summary>
        public async Task FillGridActions()
        {
            var actionAnnotations = await requestService.ExecuteActionAsync(context.SchemePath.GetEffectiveActionAnnotationsPath()) as IEnumerable<effectiveAnnotation>;

            // Operations from both GetOperations calls are combined before filtering.
            var actions = scheme.GetOperations(edmEntityType, true)
                .Concat(scheme.GetOperations(edmEntityType, false))
                .Select(Action => Action.ToSpecifier(actionAnnotations))
                .Where(item =>
                {
                    // HideFromGrid wins over any order; otherwise the same order rule as in
                    // FillPropertiesActions applies.
                    if (item.HideFromGrid)
                    {
                        return false;
                    }
                    if (item.Order <= 0)
                    {
                        return context.UseFormAnnotations == false ? (item.ParameterAnnotations?.Any() == true || item.Operation.Parameters?.Count(p => p.IsOptional == false) is null or 0) : false;
                    }
                    return true;
                })
                .OrderBy(item => item.Order)
                .ToArray();

            var detailsList = dynamicUIScheme.Layout.Components.FindFirstComponent<DetailsList>()!;
            var parentGridId = detailsList.Id;

            // Grids reached through a navigation property get no parent grid context id; top-level
            // grids use the id before the grid's own.
            var parentGridContextId = string.IsNullOrWhiteSpace(context.NavigationPropertyName) ? detailsList.Id.GetPrevId() : null;

            // The add command is recognised only by a key ending in "add-object".
            var addCommand = commandBar.Items.FirstOrDefault(c => c.Key.EndsWith("add-object"));

            // The hierarchy list is reversed before use; its order sets both the submenu order and
            // which type's annotation wins in the DistinctBy below.
            var typeHierarchy = Enumerable.Reverse(scheme.GetTypeHierarchy(edmEntityType, false));

            // A submenu is built only when the hierarchy returned has more than one type.
            if (addCommand is not null && typeHierarchy.Count() > 1)
            {
                var typeAnnotations = new List<effectiveAnnotation>();

                foreach (var type in typeHierarchy)
                {
                    // Annotations are fetched per type so that each submenu entry can show that
                    // type's own display name.
                    var annotationsPath = GraphPath.Build(new[] { context.SchemePath, type.FullTypeName() }).GetEffectiveAnnotationsPath();

                    typeAnnotations.AddRange(await requestService.ExecuteActionAsync(annotationsPath) as IEnumerable<effectiveAnnotation>);
                }

                // DistinctBy keeps the first annotation for each target, so earlier types in the
                // reversed hierarchy take precedence.
                typeAnnotations = typeAnnotations.DistinctBy(a => a.target).ToList();

                var addAction = addCommand.Action;

                // For wizard-style add actions, each type gets a deep clone whose control id names
                // its own wizard, built from the last dotted part of the type name.
                if ((addAction as ClickAction)?.Handler is ShowControlHandler)
                {
                    addCommand.SubMenuProps = typeHierarchy.Select(t =>
                    {
                        // The deep clone keeps each submenu entry's handler separate; changing the
                        // shared handler would alter every entry and the original command.
                        var typeAction = ObjectCloner.Clone(addAction, true) as ClickAction;
                        var showControlHandler = typeAction!.Handler as ShowControlHandler;
                        var typeName = t.FullTypeName().Split(".").Last().ToPascalCase();

                        showControlHandler!.ControlId = "New" + typeName + "Wizard";

                        return new CommandBarItemProps
                        {
                            Key = "action" + showControlHandler.ControlId,
                            Text = t.GetDisplayName(typeAnnotations),
                            Action = typeAction
                        };
                    }).ToArray();
                }

                // For navigation-style add actions, the type name is put into the target before
                // "/new"; for example "items/new" with type "ns.admin" becomes
                // "items/ns.admin/new".
                if ((addAction as ClickAction)?.Handler is UpdateModelHandler)
                {
                    addCommand.SubMenuProps = typeHierarchy.Select(t =>
                    {
                        var typeAction = ObjectCloner.Clone(addAction, true) as ClickAction;
                        var updateModelHandler = typeAction!.Handler as UpdateModelHandler;
                        var typeName = t.FullTypeName();
                        var value = updateModelHandler!.Value.ToString();

                        // Values that do not end in "/new" are copied unchanged, so every such
                        // entry navigates to the same place.
                        if (value.EndsWith("/new"))
                        {
                            value = value.Substring(0, value.Length - 4) + "/" + typeName + "/new";
                        }

                        updateModelHandler.Value = value;

                        return new CommandBarItemProps
                        {
                            Key = "actionnew" + typeName,
                            Text = t.GetDisplayName(typeAnnotations),
                            Action = typeAction
                        };
                    }).ToArray();
                }
            }

            // The factory builds the grid's operation commands from the filtered operations; a
            // null or empty result leaves the command bar untouched.
            IEnumerable<CommandBarItemProps>? commands = gridActionFactory(actions, edmEntityType, actionAnnotations, context, parentGridContextId, parentGridId).Create();

            if (commands is not null && commands.Any())
            {
                var resultCommands = commandBar.Items.Concat(commands).ToList();
                
                // The command whose key ends in "remove-object" is moved to the end of the list so
                // that it comes after the appended operation commands.
                var removeCommand = resultCommands.Find(c => c.Key.EndsWith("remove-object"));

                if (removeCommand is not null)
                {
                    resultCommands.Remove(removeCommand);
                    resultCommands.Add(removeCommand);
                }

                commandBar.Items = resultCommands;
            }
        }
    }

    #endregion
}
