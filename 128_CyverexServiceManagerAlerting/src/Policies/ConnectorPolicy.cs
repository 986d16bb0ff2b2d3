/*
 * Applies connector-specific rules to requests on alert connector entities, meaning the
 * alertConnector type or a type whose direct base type is alertConnector. On reads, it tests the
 * stored connector to fill the computed "configured" flag. On external creates and updates, it
 * validates and tests the submitted settings, fills credential defaults and refuses to disable the
 * default connector. After updates and deletes, it asks the connector service to reset that
 * connector. It also serves the test, send, setAsDefault and getDefaultMailconnector actions, and
 * trims an annotation for the default connector. The schema types are resolved once in the
 * constructor and compared by reference against each request's entity type.
 */
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Alerting.Policies
{
    /// <summary>
    /// Runs both before and after processing under the built-in Connector id; that Id is what
    /// SetHandlerId records when an action is served here.
    /// </summary>
    internal sealed class ConnectorPolicy : Policy.Contracts.Policy
    {
        private readonly ISchema schema;
        private readonly IEdmEntityType mailConnectorType;
        private readonly IEdmEntityType smtpConnectorType;
        private readonly IEdmEntityType teamsConnectorType;
        private readonly IEdmEntityType connectorType;
        private readonly IConnectorService connectorService;
        private readonly IRequestService requestService;
        /// <summary>
        /// These are the base alertConnector property names except "disabled", matched
        /// case-insensitively. Because "disabled" is left out, an update that only re-enables a
        /// connector still counts as touching non-base fields, so the connector is retested.
        /// </summary>
        private readonly HashSet<string> baseProperties;

        public ConnectorPolicy(ILog logger, IConnectorService connectorService, IRequestService requestService,
            ISchema schema) : base(logger, PolicyType.PreAndPostProcess, BuiltinPolicyId.Connector)
        {
            this.connectorType = schema.GetEntityType("cyverex.graph.alertConnector");
            this.mailConnectorType = schema.GetEntityType("cyverex.graph.mailConnector");
            this.smtpConnectorType = schema.GetEntityType("cyverex.graph.smtpConnector");
            this.teamsConnectorType = schema.GetEntityType("cyverex.graph.teamsConnector");
            this.connectorService = connectorService;
            this.requestService = requestService;
            this.schema = schema;
            this.baseProperties = schema.GetProperties(connectorType).Select(a => a.Name).Where(a => a != "disabled")
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        public override async Task PostGetAsync(GetObjectRequest request)
        {
            if (this.IsConnectorRequest(request))
            {
                // The connector test runs only when "configured" is selected explicitly or through
                // select-all, so other reads skip it.
                if (request.Attributes.IsAllSelected || request.Attributes.IsSelected("configured"))
                {
                    var entity = request.GetResponse().Item;
                    // Any exception from loading or testing the connector is swallowed and
                    // reported as configured = false instead of failing the read.
                    try
                    {
                        var connector = await this.connectorService.GetAsync<IAlertingConnector>(request.Path.LastKey);
                        await connector.TestAsync(false);
                        entity.Set("configured", true);
                    }
                    catch 
                    {
                        entity.Set("configured", false);
                    }
                }
            }
        }

        public override async Task PreCreateAsync(CreateRequest request)
        {
            // Only external requests are validated; internal creates go through unchecked.
            if (request.IsExternal)
            {
                if (this.IsConnectorRequest(request))
                {
                    if (string.IsNullOrEmpty(request.Item.GetName()))
                        throw new BadRequestException(Errors.Alerting_ChannelNameEmpty);

                    // The test runs on the item as submitted, before the credential defaults below
                    // are applied; a thrown exception aborts the create.
                    await this.connectorService.TestAsync(this.CastConnector(request.Item));

                    //ensure passwordCredential type
                    if (request.Item.Get("credentials") is GraphObject credentials)
                    {
                        // A credentials object with no object type is treated as a password
                        // credential, and an undefined credential type becomes generic.
                        if (string.IsNullOrEmpty(credentials.GetObjectType()))
                            credentials.SetObjectType("cyverex.graph.passwordCredential");
                        if (credentials.Get<credentialType>("type", credentialType.undefined) == credentialType.undefined)
                            credentials.Set("type", credentialType.generic);
                    }
                }
            }
        }

        public override async Task PreModifyAsync(ModifyRequest request)
        {
            if (request.IsExternal)
            {
                if (IsConnectorRequest(request))
                {
                    if (request is UpdateEntityRequest update)
                    {
                        // Disabling is checked against the stored item, because the update body
                        // alone does not say whether this connector is the default.
                        if (update.Item.IsDisabled())
                        {
                            //default can not be disabled
                            var defaultConnector = await requestService.TryGetAsync(request.Path.ToString(true), attributes: new[] { "default" });
                            // If the stored connector cannot be read, the result is null, which
                            // counts as not default, so the disable is allowed.
                            if (defaultConnector?.Get<bool>("default") ?? false)
                                throw new BadRequestException(Errors.Alerting_DefaultConnectorCannotDisable);
                        }
                        //test connector
                        if (!update.Item.IsDisabled() && update.Item.GetPropertyNames().Any(a => !this.baseProperties.Contains(a)))
                        {
                            var currentItem =
                                await requestService.TryGetAsync(request.Path.ToString(true));
                            if (currentItem != null)
                            {
                                // The partial update is merged into the stored item so the test
                                // sees the full resulting settings; if nothing is stored, no test
                                // runs.
                                currentItem.Merge(update.Item);
                                await this.connectorService.TestAsync(request.Path.LastKey, false, this.CastConnector(currentItem));
                            }
                        }
                    }
                }
            }
        }

        public override async Task PostModifyAsync(ModifyRequest request)
        {
            // Unlike the pre-hook, this also runs for internal updates, so every entity update
            // resets the connector by its key.
            if (IsConnectorRequest(request) && request is UpdateEntityRequest update)
            {
                await this.connectorService.ResetAsync(request.Path.LastKey);
            }
        }

        public override async Task PostDeleteAsync(DeleteRequest request)
        {
            if (this.IsConnectorRequest(request))
            {
                await connectorService.ResetAsync(request.Path.LastKey);
            }
        }

        public override async Task PreExecuteAsync(ActionRequest request)
        {
            // The action test takes optional "settings" and "sendMessage" parameters; sendMessage
            // defaults to true. A missing settings object is cast to null and passed on as null.
            if (IsConnectorRequest(request) && request.Action == "test")
            {
                var connector = request.GetParameter<GraphObject>("settings");
                var sendMessage = request.GetParameter("sendMessage", true);
                await this.connectorService.TestAsync(request.Path.LastKey, sendMessage, this.CastConnector(connector));
                // Setting the handler id and returning marks the action as served and skips the
                // later branches.
                request.SetHandlerId(this.Id);
                return;
            }

            // Mail and SMTP connectors both resolve to IMailConnector and share the same send
            // path.
            if (request.EntityType == this.mailConnectorType || request.EntityType == this.smtpConnectorType)
            {
                if (request.Action == "send")
                {
                    var sender = request.GetParameter<string>("from");
                    var subject = request.GetParameter<string>("subject");
                    var body = request.GetParameter<string>("body");
                    // A missing recipients or attachments parameter stays null instead of becoming
                    // an empty array.
                    var recipients = request.GetParameter<IEnumerable<string>>("recipients")?.ToArray();
                    var attachments = request.GetParameter<IEnumerable<GraphObject>>("attachments")?
                        .Select(a => a.ToDerivedType<attachment>()).ToArray();
                    var connector = await connectorService.GetAsync<IMailConnector>(request.Path.LastKey);
                    await connector.SendMessageAsync(sender, recipients, subject, body, attachments);
                    request.SetHandlerId(this.Id);
                    return;
                }
            }

            if (request.EntityType == this.teamsConnectorType)
            {
                if (request.Action == "send")
                {
                    //order must be exchanged
                    var body = request.GetParameter<string>("subject");
                    // The "subject" parameter fills the first message argument and "body" the
                    // second. "team" is passed in the position named sender, next to "channel".
                    var subject = request.GetParameter<string>("body");
                    var attachments = request.GetParameter<IEnumerable<GraphObject>>("attachments")?
                        .Select(a => a.ToDerivedType<attachment>()).ToArray();
                    var mentions = request.GetParameter<IEnumerable<GraphObject>>("mentions")?
                        .Select(a => a.ToDerivedType<mention>()).ToArray();
                    var sender = request.GetParameter<string>("team");
                    var channel = request.GetParameter<string>("channel");
                    var connector = await connectorService.GetAsync<ITeamsConnector>(request.Path.LastKey);
                    await connector.SendMessageAsync(body, subject, mentions, attachments, sender, channel);
                    request.SetHandlerId(this.Id);
                    return;
                }
            }

            // setAsDefault is served only for mail and SMTP connectors; for other connector types
            // this method leaves the action unhandled.
            if (request.EntityType == this.mailConnectorType || request.EntityType == this.smtpConnectorType)
            {
                if (request.Action == "setAsDefault")
                {
                    await this.connectorService.SetDefaultAsync(request.Path.LastKey);
                    request.SetHandlerId(this.Id);
                    return;
                }
            }

            // getDefaultMailconnector is served only on the connector collection, not on a single
            // connector.
            if (request.IsMultiTarget && request.EntityType == this.connectorType)
            {
                if (request.Action == "getDefaultMailconnector")
                {
                    var connector = await this.connectorService.GetMailConnectorAsync();
                    if (connector?.Settings != null)
                    {
                        // The stored entity is re-read by its path with all attributes; if that
                        // read finds nothing, the in-memory settings object is returned instead.
                        var entity = await this.requestService.TryGetAsync(connector.Settings.GetObjectPath(), attributes: new[] { "*" }) 
                                     ?? connector?.Settings;
                        request.SetResult(entity);
                    }
                    // The handler id is set even when no default mail connector exists, so the
                    // action completes with no result.
                    request.SetHandlerId(this.Id);
                }
            }
        }

        public override async Task PostExecuteAsync(ActionRequest request)
        {
            if (request.EntityType == this.connectorType || request.EntityType?.BaseType == this.connectorType)
            {
                // Only single-connector requests for effective action annotations are adjusted,
                // and only when the addressed connector is currently the default.
                if (!request.IsMultiTarget && request.Action == "effectiveActionAnnotations")
                {
                    var connectorId = request.Path.LastKey;
                    if (!string.IsNullOrEmpty(connectorId))
                    {
                        var connector = await this.requestService.TryGetAsync(
                            GraphPath.Build(GraphPath.AlertConnectors, connectorId), attributes: new[] { "default" }, flow: ExecutionFlow.Default);
                        if (connector != null && connector.Get<bool>("default"))
                        {
                            this.OverrideActionAnnotation(request);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only one level of inheritance is checked: a type derived from a subtype of
        /// alertConnector does not match.
        /// </summary>
        private bool IsConnectorRequest(Request request) => 
            request.EntityType == this.connectorType || request.EntityType?.BaseType == this.connectorType;

        /// <summary>
        /// An item that is already an alertConnector, or is null, is returned unchanged. Otherwise
        /// the object type name picks the derived model, and an unknown type name yields null.
        /// </summary>
        private alertConnector? CastConnector(GraphObject? connector)
        {
            if(connector is alertConnector || connector is null)
                return connector as alertConnector;
            if (connector.GetObjectType() == "cyverex.graph.teamsConnector")
                return connector.ToDerivedType<teamsConnector>(this.schema);
            if (connector.GetObjectType() == "cyverex.graph.mailConnector")
                return connector.ToDerivedType<mailConnector>(this.schema);
            if (connector.GetObjectType() == "cyverex.graph.smtpConnector")
                return connector.ToDerivedType<smtpConnector>(this.schema);
            return null;
        }

        /// <summary>
        /// If the response result is not a sequence of effective annotations, nothing is changed.
        /// Otherwise the toolbar-position term is removed from the setAsDefault operation
        /// annotation, when that annotation is present.
        /// </summary>
        private void OverrideActionAnnotation(ActionRequest request)
        {
            if (request.GetResponse().Result is not IEnumerable<effectiveAnnotation> effectiveAnnotation)
                return;
            effectiveAnnotation.GetOperationAnnotation("cyverex.graph.setAsDefault")?
                .Remove(Schema.Contracts.Constants.ShortTerms.ActionToolbarPosition);
        }
    }
}
