/*
 * Policy on requests that target the message log settings entity, matched by a fixed id under
 * either the component settings or the message log settings type. Before an update it rejects any
 * level other than debug, informational, warning or error. After an update it makes the message
 * log service reapply its settings. The enableLogging and disableLogging actions call the service
 * and record this policy as the request's handler. After effectiveActionAnnotations it reads the
 * stored settings and strips the toolbar position from the annotation that matches the current
 * state.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using log4net;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Microsoft.OData.Edm;
using PolicyType = Cyverex.ServiceManager.Policy.Contracts.PolicyType;
using SchemaConstants = Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.Logging.Policies
{
    public sealed class MessagesSettingsPolicy : Policy.Contracts.Policy
    {
        private readonly IEdmEntityType messagesSettingType;
        private readonly IEdmEntityType componentSettingType;
        private readonly IRequestService requestService;
        private readonly IMessageLogService settingsService;

        public MessagesSettingsPolicy(ILog logger, ISchema schema, IMessageLogService settingsService,
            IRequestService requestService) : base(logger, type: PolicyType.Entity,
            policyId: Policy.Contracts.BuiltinPolicyId.MessageSettings)
        {
            this.requestService = requestService;
            this.settingsService = settingsService;
            // The types are resolved once; IsMessageSettingsRequest compares request types against
            // these instances by reference.
            this.componentSettingType = schema.GetEntityType("cyverex.graph.componentSettings");
            this.messagesSettingType = schema.GetEntityType("cyverex.graph.messageLogSettings");
        }

        /// <summary>
        /// Rejects an update whose "level" property is not a severity from debug to error, so other
        /// values never reach the settings.
        /// </summary>
        public override Task PreModifyAsync(ModifyRequest request)
        {
            //in cae it's settings request we need to check it
            if (this.IsMessageSettingsRequest(request))
            {
                if (request is UpdateEntityRequest update)
                {
                    foreach (var pair in update.Item.Properties)
                    {
                        if (pair.Key == "level")
                        {
                            severity severity;
                            // Only a value already typed as severity passes; a string such as
                            // "debug" or a plain number is rejected here.
                            if (pair.Value is severity _)
                                severity = (severity)pair.Value;                            
                            else
                                throw new BadRequestException(Resources.Errors.Logging_InvalidLoggingLevel);

                            // An allowed severity moves on to the next property; every other
                            // severity value falls through to the throw.
                            if (severity is severity.debug or severity.informational
                                or severity.warning or severity.error)
                                continue;

                            throw new BadRequestException(Resources.Errors.Logging_InvalidLoggingLevel);
                        }
                    }
                }
            }
            return Task.CompletedTask;
        }

        public override async Task PostModifyAsync(ModifyRequest request)
        {
            //in cae it's settings request we need to check it
            if (this.IsMessageSettingsRequest(request))
            {
                if (request is UpdateEntityRequest update)
                {
                    // Runs for every update to the settings entity, whatever properties it
                    // changed.
                    await this.settingsService.ReconfigureAsync();
                    return;
                }
            }
        }

        public override async Task PreExecuteAsync(ActionRequest request)
        {
            if (!this.IsMessageSettingsRequest(request))
                return;

            if (request.Action == "enableLogging")
            {
                await this.settingsService.EnableAsync();
                // Records this policy's id as the request's handler once the service call has
                // finished.
                request.SetHandlerId(this.Id);
            }
            else if (request.Action == "disableLogging")
            {
                await this.settingsService.DisableAsync();
                request.SetHandlerId(this.Id);
            }
        }

        public override async Task PostExecuteAsync(ActionRequest request)
        {
            // Only the effectiveActionAnnotations action on the settings entity continues; it
            // changes the response that action has already produced.
            if (!this.IsMessageSettingsRequest(request) || request.Action
                    != "effectiveActionAnnotations")
                return;
            
            // Reads the stored settings under the service settings path with the same fixed id
            // used to match requests.
            var settingsObject = await this.requestService.TryGetAsync(GraphPath.Build(GraphPath.ServiceSettings,
                    "DB3BDEEE-6D67-4BBC-84A5-F74C6135C410"));
            var settings = settingsObject.ToDerivedType<messageLogSettings>();
            OverrideAnnotations(request, settings);            
        }

        private bool IsMessageSettingsRequest(Request request)
        {
            return (request.EntityType == this.componentSettingType || 
                    request.EntityType == this.messagesSettingType) &&
                   request.Path.LastKey.IsIdEqual("DB3BDEEE-6D67-4BBC-84A5-F74C6135C410");
        }

        private void OverrideAnnotations(ActionRequest request, messageLogSettings settings)
        {
            // Leaves the response untouched when its result is not a sequence of
            // effectiveAnnotation.
            if (request.GetResponse().Result is not IEnumerable<effectiveAnnotation> old)
                return;

            // Null settings or a missing or false "disabled" select enableLogging; only "disabled"
            // equal to true selects disableLogging.
            var logAnnotation = settings?.Get("disabled", false) == true
                    ? "cyverex.graph.disableLogging" 
                    : "cyverex.graph.enableLogging";
            // If the response has no annotation for that operation, ?. skips it. Otherwise only
            // the matched annotation loses its toolbar position term.
            old.GetOperationAnnotation(logAnnotation)?
                .Remove(SchemaConstants.ShortTerms.ActionToolbarPosition);            
        }
    }
}
