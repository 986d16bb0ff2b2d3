/*
 * Builds the command bar items for an entity grid from operation specifiers, the grid's entity
 * type and the annotations attached to each operation signature. Create chooses between two paths:
 * subscription grids get a simple mapping with one item per operation, and every other grid goes
 * through GetAdditionalActions. That method sorts each operation into a kind (grant access,
 * selection-bound batch, saved query, parameterized form or plain request) and asks the matching
 * private Create* helper for its UIAction. Several helpers start from the AjaxAction of
 * CreateParameterLessAction and then replace its URL, body or response handlers by status code.
 * Placeholders such as {bind:...}, {selectedItem:objectPath} and {response:id} are left in the
 * output for the client to resolve.
 */
using System.Net.Http;
using System.Runtime;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;
using Cyverex.ServiceManager.UIScheme.Core.Commands;
using Cyverex.ServiceManager.UIScheme.Core.Forms;
using Cyverex.ServiceManager.UIScheme.Extentions;
using Cyverex.ServiceManager.UIScheme.Schemes.Client;
using Cyverex.ServiceManager.UIScheme.Schemes.Resources;
using Microsoft.OData.Edm;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.UIScheme.Transformers
{
    /// <summary>
    /// Every input comes in through the constructor and is only read afterwards, so one instance
    /// can produce the same item list on each call to Create.
    /// </summary>
    public class GridActionFactory : IGridActionFactory
    {
        /// <summary>
        /// The operations that can become command bar items. Filtering and classification happen
        /// later, per item, in GetAdditionalActions or CreateSubscriptionActions.
        /// </summary>
        private readonly OperationSpecifier[] actionSpecifiers;
        private readonly IEdmEntityType edmEntityType;
        /// <summary>
        /// Annotations looked up by operation signature to read the hide-confirmation, show-result,
        /// multiselect and action-parameter terms.
        /// </summary>
        private readonly IEnumerable<Schema.Contracts.Models.Schema.effectiveAnnotation> actionAnnotations;
        private readonly IUISchemeContext context;
        /// <summary>
        /// Used only as the source context of batch actions; the dismissAll check reads
        /// context.ParentContextId instead of this field.
        /// </summary>
        private readonly string parentContextId;
        /// <summary>
        /// The grid component id that is embedded in bind expressions; the value "dummy" marks a
        /// detached grid.
        /// </summary>
        private readonly string parentGridId;

        public GridActionFactory(
            OperationSpecifier[] actionSpecifiers, 
            IEdmEntityType edmEntityType, 
            IEnumerable<Schema.Contracts.Models.Schema.effectiveAnnotation> actionAnnotations,
            IUISchemeContext context,
            string parentContextId,
            string parentGridId)
        {
            this.actionSpecifiers = actionSpecifiers;
            this.edmEntityType = edmEntityType;
            this.actionAnnotations = actionAnnotations;
            this.context = context;
            this.parentContextId = parentContextId;
            this.parentGridId = parentGridId;
        }

        /// <summary>
        /// ToArray forces the lazy LINQ pipelines to run once here, so each call builds fresh
        /// action objects.
        /// </summary>
        public CommandBarItemProps[] Create()
        {
            // The entity type is matched by full name, so only "cyverex.graph.subscription" takes
            // the subscription path.
            return edmEntityType.FullName() == "cyverex.graph.subscription" ?
                CreateSubscriptionActions(this.actionSpecifiers, this.parentGridId).ToArray() : 
                GetAdditionalActions(this.actionSpecifiers, this.actionAnnotations, this.parentGridId).ToArray();
        }

      

        /// <summary>
        /// SelectMany lets each operation yield no item, one item, or two items (a create item plus
        /// an edit item) for reports and alert rules.
        /// </summary>
        private IEnumerable<CommandBarItemProps> GetAdditionalActions(
            OperationSpecifier[] actionSpecifiers,
            IEnumerable<Schema.Contracts.Models.Schema.effectiveAnnotation> actionAnnotations,
            string parentGridId)
        {
            // queryAlertRule and queryReportJob are dropped before classification and never
            // produce an item on this path.
            return actionSpecifiers
                .Where(a => a.Operation.FullName != "cyverex.graph.queryAlertRule" && a.Operation.FullName != "cyverex.graph.queryReportJob")
                .SelectMany(o =>
            {

                // dismissAll is offered only when the surrounding context is the grid context
                // "ctx_grid"; anywhere else it yields an empty array and so no item.
                if (o.Operation.FullName == "cyverex.graph.dismissAll" && this.context.ParentContextId != "ctx_grid")
                {
                    return new CommandBarItemProps[0];
                }

                // A detached grid has no selection to bind to, and it routes operations that still
                // ask for confirmation into the modal branch.
                var detached = parentGridId == "dummy";

                var returnsStream = o.Operation.ReturnType?.IsStream() == true;

                // Comparing with == true treats a missing annotation or a null value as false for
                // all three flags.
                var hideConfirmation = actionAnnotations!.GetTermBoolValue(o.Operation.Signature!, ShortTerms.HideConfirmation) == true;
                // The result window also needs the operation to return an entity type, because the
                // result handlers open the response's id.
                var resultWindowEnable = actionAnnotations!.GetTermBoolValue(o.Operation.Signature!, ShortTerms.ShowResult) == true && o.Operation.ReturnType is IEdmEntityType;
                var multiselect = actionAnnotations!.GetTermBoolValue(o.Operation.Signature!, ShortTerms.Multiselect) == true;

                // Only entity-bound operations on a non-detached grid act on the selected rows.
                var isDependantFromSelection = o.Operation.BindingType.TypeKind == EdmTypeKind.Entity && !detached;
                var isGrandAccessAction = o.Operation.FullName == "cyverex.graph.grantAccess";

                // This stays null when the annotation is absent, which differs from an empty list:
                // the modal branch below needs it to be non-null.
                var actionParams = actionAnnotations!.GetTermValue<IEnumerable<GraphObject>>(o.Operation.Signature!, ShortTerms.ActionParameters)
                    ?.Select(v => new OperationParamAnnotation(v));

                // An operation counts as parameterized only if it has parameters and also some
                // form content. For example, a parameterized operation with no ActionParameters
                // annotation but with a Title is parameterized, yet with actionParams null it
                // falls to the parameterless branch unless the grid is detached.
                var isParameterized = (o.Operation.Parameters?.Any() == true) && (actionParams != null && actionParams.Any() || !string.IsNullOrEmpty(o.Title) || !string.IsNullOrEmpty(o.Description));

                // Default URL for forms and exports; unlike the parameterless URL it has no
                // trailing "()".
                var actionUrl = $"/v0/{context.SchemePath}/{o.Operation.Name}";

                UIAction action = null!;

                // Branch order decides the kind. For example, an entity-bound createReport with no
                // parameters and no multiselect becomes a batch action before the saved-query test
                // is reached.
                if (isGrandAccessAction)
                {
                    action = CreateGrantConsentAction();
                }
                else if (isDependantFromSelection && !isParameterized && !multiselect) // batch actions
                {
                    action = CreateDependantFromSelectionAction(o, hideConfirmation, returnsStream, resultWindowEnable);
                }
                else if (IsSavedQueryAction(o)) // report actions
                {
                    action = CreateSavedQueryAction(o, parentGridId);
                }
                else if (isParameterized && actionParams != null || detached && !hideConfirmation) // funtion and action with modal
                {
                    // Selection-bound forms post to the selected item's object path instead of the
                    // scheme path.
                    if (isDependantFromSelection)
                    {
                        actionUrl = $"/v0/{{selectedItem:objectPath}}/{o.Operation.Name}";
                    }

                    // actionParams may be null here when the detached condition chose this branch;
                    // CreateParameterizedAction then maps the parameters without annotations.
                    action = CreateParameterizedAction(actionUrl, o, actionParams!, parentGridId);
                }
                else // function and action without any parameters  and with confimation (not detached)
                {
                    // With multiselect set, a selection-bound operation can land here, and the URL
                    // then uses the selected item's object path.
                    action = CreateParameterLessAction(o, isDependantFromSelection, hideConfirmation, returnsStream);
                }

                //specific case for export operations
                if (o.Operation.FullName == "cyverex.graph.export")
                    return [CreateExportAction(o, parentGridId, actionUrl)];


                // Selection-bound and grant-access items start disabled. MultiselectionDisabled is
                // true, for example, for a selection-bound parameterized operation without
                // multiselect, and it is false whenever multiselect is set.
                var actionsProps = new CommandBarItemProps()
                {
                    Key = "action" + o.Operation.Name,
                    Text = o.DisplayName ?? StringUtils.ToDisplayName(o.Operation.Name),
                    IconName = o.Icon ?? Icons.LookupIcon(o.Operation.Name),
                    Disabled = isDependantFromSelection | isGrandAccessAction,
                    Action = action,
                    DependsOnSelection = isDependantFromSelection,
                    DependsOn = o.DependsOn,
                    MultiselectionDisabled = (isGrandAccessAction || isDependantFromSelection && isParameterized) && !multiselect,
                    DisabledCategories = new[] { o.Operation.Name },
                    GroupName = o.GroupName
                };


                // This relies on the action being the AjaxAction from CreateParameterLessAction,
                // whose 200 handler is a ShowControlHandler. That message handler is wrapped in a
                // batch that also stamps the grid's LastUpdated and refreshes four alert
                // components, and the batch is used for both 200 and 204.
                if (o.Operation.FullName == "cyverex.graph.dismissAll")
                {
                    var actionhandler = ((actionsProps.Action as AjaxAction)!.ResponseHandlers[200] as ShowControlHandler)!;
                    (actionsProps.Action as AjaxAction)!.ResponseHandlers[200] = (actionsProps.Action as AjaxAction)!.ResponseHandlers[204] =
                        new BatchHandler(new Handler[] { actionhandler, new UpdateModelHandler() { ComponentId = parentGridId, Property = StringUtils.ToCamelCase("LastUpdated"), Value = "new Date()" },
                        new RefreshComponentHandler() { ComponentIds = ["staticAlerts", "changeAlerts", "systemAlerts", "popupAlerts"] } });
                }

                // A list is used because report and alert-rule operations append a second, edit
                // item.
                var reslut = new List<CommandBarItemProps>
                {
                    actionsProps
                };

                // The create and edit report items are bound to opposite conditions on
                // qf.{grid}.job, so the create item shows when the grid has no report job and the
                // edit item shows when it has one.
                if (o.Operation.FullName == "cyverex.graph.createReport")
                {
                    actionsProps.Visible = false;
                    actionsProps.Bindings = [new()
                    {
                        Property = StringUtils.ToCamelCase("Visible"),
                        Value = $"!{{bind:qf.{parentGridId}.job}}"
                    }];
                    // The edit item opens the bound job's reportingJob view as a scheme in the
                    // detached context, and it is always limited to a single selection.
                    reslut.Add(new CommandBarItemProps()
                    {
                        Key = "actioneditReport",
                        Text = Strings.EditReport,
                        IconName = Icons.LookupIcon(o.Operation.Name) + "+EditSolid12",
                        Disabled = isDependantFromSelection,
                        Visible = false,
                        Action = new ClickAction()
                        {
                            Handler = new ShowControlHandler()
                            {
                                ControlId = "scheme",
                                Parameters = new { url = $"{GraphPath.Jobs}/{{bind:qf.{parentGridId}.job.id}}/cyverex.graph.reportingJob", schemeId = "ctx_detached" }
                            }
                        },
                        DependsOnSelection = isDependantFromSelection,
                        MultiselectionDisabled = true,
                        Bindings = [new()
                    {
                        Property = StringUtils.ToCamelCase("Visible"),
                        Value = $"{{bind:qf.{parentGridId}.job}}"
                    }]
                    });
                }
                else if (resultWindowEnable)
                {
                    // A form dialog opens the created entity when it closes; the casts assume the
                    // ClickAction came from CreateParameterizedAction.
                    var clickAction = action as ClickAction;
                    if (clickAction != null)
                    {
                        ((clickAction.Handler as ShowControlHandler).Parameters as Form).CloseHandler = new ShowControlHandler()
                        {
                            ControlId = "scheme",
                            Parameters = new { url = "{response:id}", schemeId = "ctx_detached" }
                        };
                    }

                    // For a plain request, a 200 response opens the returned entity in place of
                    // the message control.
                    var clickAjaxAction = action as AjaxAction;
                    if (clickAjaxAction != null)
                        clickAjaxAction.ResponseHandlers[200] =
                            new ShowControlHandler()
                            {
                                ControlId = "scheme",
                                Parameters = new { url = "{response:id}", schemeId = "ctx_detached" }
                            };
                }
                else if (o.Operation.FullName == "cyverex.graph.createAlertRule")
                {
                    actionsProps.Visible = false;
                    actionsProps.Bindings = [new()
                    {
                        Property = StringUtils.ToCamelCase("Visible"),
                        Value = $"!{{bind:qf.{parentGridId}.alertRule}}"
                    }];
                    // Mirrors the edit report item, but opens the bound alert rule's own path
                    // instead of a job view.
                    reslut.Add(new CommandBarItemProps()
                    {
                        Key = "actioneditAlert",
                        Text = Strings.EditAlert,
                        IconName = Icons.LookupIcon(o.Operation.Name) + "+EditSolid12",
                        Disabled = isDependantFromSelection,
                        Visible = false,
                        Action = new ClickAction()
                        {
                            Handler = new ShowControlHandler()
                            {
                                ControlId = "scheme",
                                Parameters = new { url = $"{GraphPath.AlertRules}/{{bind:qf.{parentGridId}.alertRule.id}}", schemeId = "ctx_detached" }
                            }
                        },
                        DependsOnSelection = isDependantFromSelection,
                        MultiselectionDisabled = true,
                        Bindings = [new()
                    {
                        Property = StringUtils.ToCamelCase("Visible"),
                        Value = $"{{bind:qf.{parentGridId}.alertRule}}"
                    }]
                    });
                }

                return reslut.ToArray();

            });
        }

        /// <summary>
        /// Opens the GrantAccess control from the Configuration folder; no request is sent until
        /// that control sends one.
        /// </summary>
        private UIAction CreateGrantConsentAction()
        {
            return new ClickAction()
            {
                Handler = new ShowControlHandler()
                {
                    ControlId = "GrantAccess",
                    Folder = "Configuration"
                }
            };
        }
        /// <summary>
        /// Reached only from the subscription path, for the import operation.
        /// </summary>
        private UIAction CreateLicenseImportAction()
        {
            return new ClickAction()
            {
                Handler = new ShowControlHandler()
                {
                    ControlId = "ImportLicenseWizard",
                    Folder = "Configuration"
                }
            };
        }

        /// <summary>
        /// These two operations create an item from the grid's current saved query, so they need
        /// the query id in their request body.
        /// </summary>
        private bool IsSavedQueryAction(OperationSpecifier o)
        {
            return o.Operation.FullName == "cyverex.graph.createReport" || o.Operation.FullName == "cyverex.graph.createAlertRule";
        }
        /// <summary>
        /// The action is built without selection and with confirmation hidden, and the body's
        /// parentid resolves to the path of the grid's active filter query.
        /// </summary>
        private UIAction CreateSavedQueryAction(OperationSpecifier o, string parentGridId)
        {
            AjaxAction action = CreateParameterLessAction(o, false, true, false) as AjaxAction;

            var body = new
            {
                parentid = $"{GraphPath.Queries}/{{bind:viewSettings.{parentGridId}.filter.id}}"
            };

            action!.Body = JsonConvert.SerializeObject(body).ToString();
            // Success opens the newly created report or alert rule by its response id in the
            // detached context.
            action.ResponseHandlers[200] = new ShowControlHandler()
            {
                ControlId = "scheme",
                Parameters = new { url = "{response:id}", schemeId = "ctx_detached" }
            };

            return action;
        }

        private UIAction CreateParameterizedAction(
            string saveActionUrl, OperationSpecifier o, IEnumerable<OperationParamAnnotation> actionParams, string parentGridId)
        {


            // Starts from all of the operation's parameters.
            var commandParams = o.Operation.Parameters;

            //removeAt unspecified parameters
            if (actionParams?.Any() == true && actionParams.Count() != commandParams?.Count())
            {
                // When the annotations name only some parameters, the form keeps only the
                // operation parameters whose names match, compared case-insensitively. For
                // example, parameters a, b and c with annotations for "a" and "C" give fields a
                // and c.
                commandParams = o.Operation.Parameters
                        .Where(p => actionParams.Any(a => a.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase))).ToArray();
            }


            // Each parameter is paired with its annotation, or with null when none matches;
            // parameters that convert to no field are dropped.
            var formFields = commandParams
                    .Select(p => p.OperationParamToFormField(actionParams?.FirstOrDefault(a => a.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase))))
                    .Where(a => a != null).ToArray();

            // Empty values are not sent, and GridId ties the form to the grid it was opened from.
            var form = new Form
            {
                Annotations = formFields!,
                Title = o.Title,
                Description = o.Description,
                Url = saveActionUrl,
                Method = HttpMethod.Post,
                SendEmptyValues = false,
                Footer = o.Footer,
                GridId = parentGridId
            };

            // No request is sent on click; the dialog collects the form fields and posts them to
            // saveActionUrl.
            var action = new ClickAction()
            {
                Handler = new ShowControlHandler()
                {
                    ControlId = "CollectActionParametersDialog",
                    Parameters = form
                }
            };

            // For export, the filter field is pre-filled with the grid filter and the quick-filter
            // effective filter joined by "and", it cannot be edited, and the form has no close
            // handler.
            if (o.Operation.FullName == "cyverex.graph.export")
            {
                var pDate = formFields != null ? formFields.FirstOrDefault(a => a.Name == "filter") : null;
                if (pDate != null)
                {
                    (pDate as TextFieldAnnotation).Value = $"{{bind:viewSettings.{parentGridId}.filter.filter}} and {{bind:viewSettings.{parentGridId}.qf.effectiveFilter}}";
                    pDate.Disabled = true;
                }
                form.CloseHandler = null;
            }


            return action;
        }

        /// <summary>
        /// Builds a single request to the operation name followed by "()", using GET for functions
        /// and POST for actions. Callers often patch the returned handler map by status code, so
        /// its 200, 204 and 500 entries are the defaults they start from.
        /// </summary>
        private UIAction CreateParameterLessAction(OperationSpecifier o, bool dependsOnSelection, bool isConfirmHidden, bool isStream = false)
        {
            var cmdPath = o.Operation.Name + "()";
            var baseAction = new AjaxAction() { Method = o.Operation.IsFunction ? HttpMethod.Get : HttpMethod.Post };
            baseAction.Url = $"/v0/{(dependsOnSelection ? "{selectedItem:objectPath}" : context.SchemePath)}/{cmdPath}";
            baseAction.IsStream = isStream;

            // A hidden confirmation yields null. Otherwise the operation's description is used,
            // and only without one is the generic message formatted with the display name.
            baseAction.ConfirmationMessage = !isConfirmHidden ?
                (o.Description ?? string.Format(Strings.ConfirmationMessage, (o.DisplayName ?? StringUtils.ToDisplayName(o.Operation.Name)))) : null;

            // 200 and 204 show a message control, and 500 shows the error text from the response
            // body's "message" property.
            baseAction.ResponseHandlers = new Dictionary<int, Handler>()
            {
                {
                    200,  new ShowControlHandler() { ControlId = "message" }
                },
                {
                    204, new ShowControlHandler() { ControlId = "message" }
                },
                {
                500, new ShowErrorFromResponseHandler()
                {
                    BodyProperty = "message"
                }
                }
            };

            return baseAction;
        }


        /// <summary>
        /// One request is sent per selected row: the selection ids are read from the source grid,
        /// and each row's objectPath fills {0} in the template URL.
        /// </summary>
        private UIAction CreateDependantFromSelectionAction(OperationSpecifier o, bool isConfirmHidden, bool isStream, bool showResult)
        {
            var action = new BatchAjaxAction()
            {
                SourceContextId = parentContextId,
                SourceComponentId = parentGridId,
                SourceArrayProperty = StringUtils.ToCamelCase("SelectedIds"),
                SourceKeyProperty = "objectPath",
                TemplateAction = new AjaxAction()
                {
                    Url = "/v0/{0}/" + o.Operation.Name,
                    Method = o.Operation.IsFunction ? HttpMethod.Get : HttpMethod.Post,
                    Body = "",
                    ConfirmationMessage = (isConfirmHidden || isStream) ? null :
                        string.Format(Strings.ConfirmationMessage, (o.DisplayName ?? StringUtils.ToDisplayName(o.Operation.Name))),
                    ResponseHandlers = new Dictionary<int, Handler>()
                    {
                        {
                            500, new ShowErrorFromResponseHandler()
                            {
                                BodyProperty = "message"
                            }
                        }
                    },
                    IsStream = isStream
                }
            };

            // Without show-result, only 500 has a handler, so successful responses trigger no
            // handler in this map.
            if (showResult)
            {
                action.TemplateAction.ResponseHandlers[200] = action.TemplateAction.ResponseHandlers[204] =
                         new ShowControlHandler()
                         {
                             ControlId = "scheme",
                             Parameters = new { url = "{response:id}", schemeId = "ctx_detached" }
                         };
            }

            return action;
        }

        /// <summary>
        /// Each operation maps to at most one item. Import and export get dedicated actions,
        /// getCounters opens a scheme in the grid's own context, and the rest redirect, except that
        /// they are skipped when form annotations are in use.
        /// </summary>
        private IEnumerable<CommandBarItemProps> CreateSubscriptionActions(OperationSpecifier[] actionSpecifiers, string parentGridId)
        {
            return actionSpecifiers.Select(a =>
            {
                UIAction action = null;
                if (a.Operation.FullName == "cyverex.graph.import")
                {
                    action = CreateLicenseImportAction();
                }
                else if (a.Operation.FullName == "cyverex.graph.export")
                {
                    string actionUrl = $"/v0/{context.SchemePath}/{a.Operation.Name}";
                    return CreateExportAction(a, parentGridId, actionUrl);
                }
                else
                {
                    Handler handler = new RedirectHandler();

                    //Specific handling of querry counters 
                    if (a.Operation.FullName.Equals("cyverex.graph.getCounters", StringComparison.OrdinalIgnoreCase))
                    {
                        handler = new ShowControlHandler()
                        {
                            ControlId = "scheme",
                            Parameters = new { url = "{response:id}", schemeId = parentGridId }
                        };
                    }
                    else if (a.Operation.ReturnType.HasName("cyverex.graph.webLink"))
                    {
                        handler = new RedirectHandler();
                    }
                    else if (context.UseFormAnnotations)
                    {
                        // The null result is removed by the Where below, so the operation gets no
                        // item.
                        return null;
                    }

                    action = new AjaxAction()
                    {
                        Method = a.Operation.IsFunction ? HttpMethod.Get : HttpMethod.Post,
                        Url = $"/v0/{context.SchemePath}/{a.Operation.Name}()",
                        ResponseHandlers = new Dictionary<int, Handler>()
                        {
                            { 200,  handler},
                            { 500, new ShowErrorFromResponseHandler()
                            {
                                BodyProperty = "message"
                            }
                            }
                        }
                    };
                }

                // Subscription items ignore the specifier's Icon and set no disabled or selection
                // flags.
                return new CommandBarItemProps()
                {
                    Key = "action" + a.Operation.Name,
                    Text = a.DisplayName ?? StringUtils.ToDisplayName(a.Operation.Name),
                    IconName = Icons.LookupIcon(a.Operation.Name),
                    Action = action
                };
            }).Where(a => a != null).ToArray();
        }
        /// <summary>
        /// Builds a split button with one sub-item per file format, xlsx, csv and pdf. Each
        /// sub-item posts the grid's filter, columns and sort to saveActionUrl and, on success,
        /// stores its format under "view:exportFormat".
        /// </summary>
        private CommandBarItemProps CreateExportAction(OperationSpecifier o, string parentGridId, string saveActionUrl)
        {
            var subtify = new List<CommandBarItemProps>();

            foreach (var format in new[] { reportFileFormat.xlsx, reportFileFormat.csv, reportFileFormat.pdf })
            {
                AjaxAction subAction = CreateParameterLessAction(o, false, true, false) as AjaxAction;

                // The sort direction is a client-side conditional whose branches are the names of
                // the orderByDirection values, written into the string.
                var body = new
                {
                    exportformat = format,
                    parentid = $"{{bind:viewSettings.{parentGridId}.filter.filter}}",
                    columns = $"{{bind:viewSettings.{parentGridId}.columns[fieldName]}}",  
                    sortfield = $"{{bind:viewSettings.{parentGridId}.columns[isSorted=true].fieldName}}",
                    sortdirection = $"{{bind:viewSettings.{parentGridId}.columns[isSorted=true].isSortedDescending ? {orderByDirection.descending} : {orderByDirection.ascending}}}",
                }
                ;

                subAction!.Body = JsonConvert.SerializeObject(body).ToString();

                // The default message handlers are removed so a success only saves the chosen
                // format; the 500 error handler is kept.
                subAction.ResponseHandlers.Remove(200);
                subAction.ResponseHandlers.Remove(204);

                subAction!.Url = saveActionUrl;
                subAction.ResponseHandlers[200] = new SaveSettingsHandler()
                {
                    Key = "view:exportFormat",
                    Value = format,
                    SourceComponentId = parentGridId
                };

                subAction.ResponseHandlers[204] = new SaveSettingsHandler()
                {
                    Key = "view:exportFormat",
                    Value = format,
                    SourceComponentId = parentGridId
                };


                // Keys are made unique per format, for example "action" + name + "_csv", and the
                // format name is shown in upper case in the text.
                subtify.Add(new CommandBarItemProps()
                {
                    Key = "action" + o.Operation.Name + "_" + format.ToString(),
                    Text = (o.DisplayName ?? StringUtils.ToDisplayName(o.Operation.Name)) + " to " + format.ToString().ToUpper(),
                    IconName = Icons.LookupIcon(o.Operation.Name),
                    Action = subAction
                });

            }

            // The main button reuses the format saved in the grid's settings, sends no sort
            // direction and keeps the parameterless "()" URL, since its Url is not replaced with
            // saveActionUrl.
            var action = CreateParameterLessAction(o, false, true, false) as AjaxAction;

            var body2 = new
            {
                exportformat = "{bind:viewSettings." + parentGridId + ".filter.exportFormat}",
                parentid = $"{{bind:viewSettings.{parentGridId}.filter.filter}}",
                columns = $"{{bind:viewSettings.{parentGridId}.columns[fieldName]}}",
                sortfield = $"{{bind:viewSettings.{parentGridId}.columns[isSorted=true].fieldName}}"
            }
            ;

            action!.Body = JsonConvert.SerializeObject(body2).ToString();
            // With 200 and 204 removed, only the 500 error handler is left on the main button.
            action.ResponseHandlers.Remove(200);
            action.ResponseHandlers.Remove(204);

            return new CommandBarItemProps()
            {
                Key = "action" + o.Operation.Name,
                Text = o.DisplayName ?? StringUtils.ToDisplayName(o.Operation.Name),
                IconName = Icons.LookupIcon(o.Operation.Name),
                Action = action,
                SubMenuProps = subtify,
                Split = true
            };

        }

    }
}
