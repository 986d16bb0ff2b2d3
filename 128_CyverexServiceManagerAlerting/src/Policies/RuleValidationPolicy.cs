/*
 * Validates change alert rules before they are created or updated. First the rule's path must be
 * non-empty and must parse to a path whose last segment is not dynamic. Then its actions are
 * checked: a mail or Teams send action must come after an enabled raise-alert action, and every
 * enabled send action must resolve a connector that passes a test using the settings given in the
 * action. Problems are collected as ValidationResult entries and thrown together in one
 * BadRequestException per stage. A path error is thrown before any action is checked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Alerting.Policies
{
    /// <summary>
    /// Policy for validating alert rule entity types
    /// </summary>
    internal sealed class RuleValidationPolicy : Policy.Contracts.Policy
    {
        private readonly IEdmEntityType ruleType;
        private readonly IConnectorService connectorService;
        private readonly IQueryFactory queryFactory;
        private readonly IAnnotationHelper annotationHelper;
        private readonly ISchema schema;

        public RuleValidationPolicy(
            ILog logger,
            IConnectorService connectorService,
            IQueryFactory queryFactory,
            IAnnotationHelper annotationHelper,
            ISchema schema)
            : base(logger,
                PolicyType.System,
                BuiltinPolicyId.RuleValidation)
        {
            ruleType = schema.GetEntityType("cyverex.graph.changeAlertRule");
            this.queryFactory = queryFactory;
            this.schema = schema;
            this.annotationHelper = annotationHelper;
            this.connectorService = connectorService;
        }

        public override async Task PreCreateAsync(CreateRequest request)
        {
            // The entity type is compared for plain equality, with no IsOrInheritsFrom check, so
            // only requests whose entity type equals changeAlertRule are validated.
            if (request.EntityType != ruleType)
            {
                return;
            }

            GraphObject item = request.Item;

            var results = new List<ValidationResult>();
            string path = item.Get<string>("path");
            // On create the path is always validated, so a rule without a path is rejected.
            results.AddRange(ValidatePath(path));

            if (results.Any())
            {
                throw new BadRequestException(results);
            }

            // A rule without actions skips the action checks.
            IEnumerable<GraphObject> actions = item.GetAsGraphCollection("actions");

            if (actions != null)
            {
                await ValidateActionsAsync(actions.ToList());
            }
        }

        public override async Task PreModifyAsync(ModifyRequest request)
        {
            if (request.EntityType == ruleType)
            {
                if (request is UpdateEntityRequest idu)
                {
                    GraphObject item = idu.Item;

                    // Updates that leave the path unchanged skip path validation.
                    if (item.IsValueSet("path"))
                    {
                        IEnumerable<ValidationResult> results = ValidatePath(item.Get<string>("path"));

                        if (results.Any())
                        {
                            throw new BadRequestException(results);
                        }
                    }

                    // Only the actions sent in the update are validated, not the ones already
                    // stored.
                    IEnumerable<GraphObject> actions = item.GetAsGraphCollection("actions");

                    if (actions != null)
                    {
                        await ValidateActionsAsync(actions.ToList());
                    }
                }
            }
        }

        private IEnumerable<ValidationResult> ValidatePath(string path)
        {
            var result = new List<ValidationResult>();

            // A null or empty path gives a single error, and parsing is skipped.
            if (string.IsNullOrEmpty(path))
            {
                result.Add(new ValidationResult(Errors.Alerts_EmptyPath, new[] { "path" }));

                return result;
            }

            try
            {
                // A path whose last segment is dynamic is rejected. If parsing throws, the
                // exception's message becomes a validation error instead of propagating.
                if (queryFactory.CreatePath(path).LastSegment is DynamicPathSegment)
                {
                    result.Add(new ValidationResult(Errors.Alerts_InvalidPath, new[] { "path" }));
                }
            }
            catch (Exception e)
            {
                result.Add(new ValidationResult(string.Format(Errors.Alerts_PathValidationFailed, e.Message), new[] { "path" }));
            }

            return result;
        }

        private async Task ValidateActionsAsync(List<GraphObject> actions)
        {
            var results = new List<ValidationResult>();

            // All four checks run before anything is thrown, so the caller gets every action error
            // at once. A wrong order does not stop the connector tests.
            results.AddRange(ValidateActionOrder(actions, "cyverex.graph.sendMailAlertActionConfig"));
            results.AddRange(ValidateActionOrder(actions, "cyverex.graph.sendTeamsAlertActionConfig"));
            results.AddRange(await ValidateTeamsActionAsync(actions));
            results.AddRange(await ValidateMailActionAsync(actions));

            if (results.Any())
            {
                throw new BadRequestException(results);
            }
        }

        private IEnumerable<ValidationResult> ValidateActionOrder(List<GraphObject> actions, string typeName)
        {
            // Only the first action of the given type is compared with the first enabled
            // raise-alert action, and that send action's own disabled flag is not checked.
            // Example: [sendMail, raiseAlert] gives index 0 and idx 1, so 0 < 1 is an error.
            // [raiseAlert, sendMail] passes. No enabled raise-alert action gives idx -1, which is
            // an error.
            int index = actions.FindIndex(a => a.GetObjectType().Equals(typeName, StringComparison.OrdinalIgnoreCase));

            if (index != -1)
            {
                int idx = actions.FindIndex(a => a.GetObjectType().Equals("cyverex.graph.raiseAlertActionConfig", StringComparison.OrdinalIgnoreCase) && !a.IsDisabled());
                if (index < idx || idx == -1)
                {
                    return new[]
                    {
                        new ValidationResult(
                            string.Format(Errors.Alerting_RaiseAlertIncorrectOrder, annotationHelper.GetDisplayName(typeName) ?? actions[index].GetName()),
                            new[] { "actions"})
                    };
                }
            }

            return Array.Empty<ValidationResult>();
        }

        private async Task<IEnumerable<ValidationResult>> ValidateTeamsActionAsync(List<GraphObject> actions)
        {
            // Builds Teams connector settings from the action only when a channel or a team is
            // given; otherwise it returns null. Only the values that are present are copied.
            Func<GraphObject, alertConnector> settingsConverter = action =>
            {
                var a = action.ToDerivedType<sendTeamsAlertActionConfig>(schema);

                teamsConnector teamsConfig = null;
                if (!string.IsNullOrEmpty(a?.channel) || !string.IsNullOrEmpty(a?.team))
                {
                    teamsConfig = new teamsConnector();

                    if (!string.IsNullOrEmpty(a.channel))
                    {
                        teamsConfig.channel = a.channel;
                    }

                    if (!string.IsNullOrEmpty(a.team))
                    {
                        teamsConfig.team = a.team;
                    }
                }

                return teamsConfig;
            };

            return await ValidateSendActionAsync(actions, "cyverex.graph.sendTeamsAlertActionConfig", settingsConverter);
        }

        private async Task<IEnumerable<ValidationResult>> ValidateMailActionAsync(List<GraphObject> actions)
        {
            Func<GraphObject, alertConnector> settingsConverter = action =>
            {
                var a = action.ToDerivedType<sendMailAlertActionConfig>(schema);

                recipientConnector conn = null;
                // Builds mail connector settings only when a sender or at least one recipient is
                // given, copying just those values; otherwise it returns null.
                if (!string.IsNullOrEmpty(a.fromAddress) || a.recipients?.Any() == true)
                {
                    conn = new recipientConnector();

                    if (!string.IsNullOrEmpty(a.fromAddress))
                    {
                        conn.sender = a.fromAddress;
                    }

                    if (a.recipients?.Any() == true)
                    {
                        conn.recipients = a.recipients;
                    }
                }

                return conn;
            };

            return await ValidateSendActionAsync(actions, "cyverex.graph.sendMailAlertActionConfig", settingsConverter);
        }

        private async Task<IEnumerable<ValidationResult>> ValidateSendActionAsync(List<GraphObject> actions, string type, Func<GraphObject, alertConnector> settingsConverter)
        {
            var results = new List<ValidationResult>();

            // Only enabled actions whose object type exactly equals the given type are tested.
            // This comparison is case-sensitive, unlike the order check.
            foreach (GraphObject action in actions.Where(a => a.GetObjectType() == type && !a.IsDisabled()))
            {
                try
                {
                    GraphObject connectorRaw = action.Get<GraphObject>("connector");
                    var link = connectorRaw?.ToDerivedType<softLink>();

                    // A mail action with no connector falls back to the default mail connector. If
                    // fetching it fails, the error is only logged, and the missing-channel error
                    // below is reported instead.
                    if (link == null && type == "cyverex.graph.sendMailAlertActionConfig")
                    {
                        try
                        {
                            IMailConnector mailConnector = await connectorService.GetMailConnectorAsync(null);
                            link = mailConnector?.Settings?.ToSoftLink();
                        }
                        catch (Exception e)
                        {
                            logger.Warn("Failed to retrieve default email connector", e);
                        }
                    }

                    // An action with no connector gets a missing-channel error, and the loop moves
                    // on to the next action.
                    if (link == null)
                    {
                        string message = string.Format(Errors.Alerting_ChannelMissing, action.GetName() ?? annotationHelper.GetDisplayName(type));
                        results.Add(new ValidationResult(message, new[] { "actions" }));

                        continue;
                    }

                    alertConnector config = settingsConverter(action);

                    // A link with an id is tested through the connector service by that id.
                    // Otherwise the connector is resolved from the link and tested directly, with
                    // the action's settings in both cases.
                    if (!string.IsNullOrEmpty(link.id))
                    {
                        await connectorService.TestAsync(link.id, false, config);
                    }
                    else
                    {
                        IAlertingConnector connector = await connectorService.GetAsync<IAlertingConnector>(link);
                        await connector.TestAsync(false, config);
                    }
                }
                catch (Exception e)
                {
                    // Any exception from conversion, lookup or testing becomes a validation error
                    // carrying its message, so one failing action does not stop the others from
                    // being checked.
                    string message = string.Format(Errors.Alerting_ActionValidationFailed, action.GetName() ?? annotationHelper.GetDisplayName(type), e.Message);
                    results.Add(new ValidationResult(message, new[] { "actions" }));
                }
            }

            return results;
        }
    }
}
