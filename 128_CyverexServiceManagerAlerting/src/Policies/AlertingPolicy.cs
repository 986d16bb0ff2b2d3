/*
 * Adds alert-related side effects to create and update requests. Every update request and every
 * create, of any entity type, is forwarded to the alerting service. When the created entity is of
 * an alert type, a new-alert event is also written, carrying the alert id, its rule and its text
 * as parameters. The event goes to the request's own action message log when the request has one,
 * and to the message logger otherwise.
 */
#region Uses
using System.Diagnostics.CodeAnalysis;
using System.Security.Authentication;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using log4net;
using Microsoft.OData.Edm;

#endregion

namespace Cyverex.ServiceManager.Alerting.Policies;

/// <summary>
///     An alerting policy.
/// </summary>
/// <seealso cref="Cyverex.ServiceManager.Policy.Contracts.Policy" />
[SuppressMessage("Minor Code Smell", "S1135:Track uses of \"TODO\" tags", Justification = "Reviewed.")]
[SuppressMessage("Technical Debt", "S1133:Deprecated code should be removed", Justification = "Reviewed.")]
[SuppressMessage("Minor Code Smell", "S4017:Method signatures should not contain nested generics", Justification = "Reviewed.")]
[SuppressMessage("Minor Code Smell", "S1192:String literals should not be duplicated", Justification = "Reviewed.")]
[SuppressMessage("Major Code Smell", "S107:Methods should not have too many parameters", Justification = "Reviewed.")]
[SuppressMessage("Minor Code Smell", "S3927:Parameter names used into ArgumentException constructors should match an existing one", Justification = "Reviewed.")]
[SuppressMessage("Minor Code Smell", "S4487:Unread \"private\" fields should be removed", Justification = "WIP")]
[SuppressMessage("Usage", "CA1816:Dispose methods should call SuppressFinalize", Justification = "Reviewed.")]
[SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "Reviewed.")]
internal sealed class AlertingPolicy : Policy.Contracts.Policy
{
    private readonly IAlertingService alertingService;
    /// <summary>
    /// Only creates of these types produce an event entry.
    /// </summary>
    private readonly HashSet<IEdmEntityType> alertTypes = new();
    /// <summary>
    /// Used only when the request carries no action message log.
    /// </summary>
    private readonly IMessageLogger messageLogger;
    /// <summary>
    /// Looks up the alerting rule named by a new alert's ruleId.
    /// </summary>
    private readonly IRequestService requestService;

    /// <summary>
    ///     Initializes a new instance of the <see cref="AlertingPolicy" /> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    /// <param name="alertingService">The alerting service.</param>
    /// <param name="schema">The schema.</param>
    /// <param name="messageLogger">The message logger.</param>
    /// <param name="requestService">The request service.</param>
    public AlertingPolicy(ILog logger, IAlertingService alertingService, ISchema schema,
        IMessageLogger messageLogger, IRequestService requestService) : base(
        logger, PolicyType.PreExecute, BuiltinPolicyId.Alerting)
    {
        alertTypes.UnionWith(schema.GetTypeHierarchy(schema.GetEntityType("cyverex.graph.alert"), true).OfType<IEdmEntityType>());
        this.messageLogger = messageLogger;
        this.alertingService = alertingService;
        this.requestService = requestService;
    }

    /// <inheritdoc />
    public override async Task PostModifyAsync(ModifyRequest request)
    {
        // Runs for every entity type; the names of the properties on OriginalItem are passed along
        // with the updated entity.
        if (request is UpdateEntityRequest update)
        {
            await alertingService.OnUpdateAsync(request.Path, update.OriginalItem.GetPropertyNames(), update.UpdatedEntity);
        }
    }

    /// <inheritdoc />
    public override async Task PostCreateAsync(CreateRequest request)
    {
        var entity = request.CreatedEntity;
        // Called for every created entity before the alert check, so alerts reach the alerting
        // service as well as the event log.
        await alertingService.OnCreateAsync(entity, request.Path.EntityType);
        if (alertTypes.Contains(request.EntityType))
        {
            await LogAlertMessageAsync(entity?.ToDerivedType<alert>(), request);
        }
    }


    private async Task LogAlertMessageAsync(alert? alert, Request request)
    {
        alertRule? rule = null;
        // With no ruleId no lookup is made; a ruleId that finds no rule also leaves rule null and
        // the rule parameters are skipped.
        if (!string.IsNullOrEmpty(alert.ruleId))
        {
            rule = await requestService.TryGetAsync<alertRule>(GraphPath.Build(GraphPath.AlertRules, alert.ruleId),
                flow: ExecutionFlow.RawData);
        }

        // Parameters are added in order: alert id always, rule id and name when the rule was
        // found, then the text when present. An alert with message Disk full and no rule yields
        // Alert ID and Alert Text.
        var parameters = new List<keyValuePair>();
        parameters.Add(new keyValuePair
        {
            name = "Alert ID",
            value = alert.id
        });
        if (rule != null)
        {
            parameters.Add(new keyValuePair
            {
                name = "Alerting Rule ID",
                value = rule.id
            });
            parameters.Add(new keyValuePair
            {
                name = "Alerting Rule",
                value = rule.name
            });
        }

        if (!string.IsNullOrEmpty(alert.message))
        {
            parameters.Add(new keyValuePair
            {
                name = "Alert Text",
                value = alert.message
            });
        }

        // Null when the alert has no targetObject or it is not a GraphObject.
        var targetObject = alert.Get("targetObject") as GraphObject;
        Func<EventLogId, Task> logMethod;
        // Both branches log the same parameters, target and subject; they differ only in where the
        // entry is written.
        if (request.ActionMessages != null)
        {
            logMethod = id => request.ActionMessages.LogEventAsync(null, targetObject, id,
                parameters.ToArray(), null, alert.subject);
        }
        else
        {
            logMethod = id => messageLogger.LogMessageAsync(null, null, null, targetObject, id,
                parameters?.ToArray(), null, alert.subject);
        }

        // An alert without an object type counts as a system alert; risk is tested before change,
        // and a type matching neither logs NewSystemAlert.
        var objectType = alert.GetObjectType() ?? "cyverex.graph.systemAlert";
        EventLogId eventId = EventLogId.NewSystemAlert;
        if (objectType.Is("cyverex.graph.riskAlert"))
        {
            eventId = EventLogId.NewRiskAlert;
        }
        else if (objectType.Is("cyverex.graph.changeAlert"))
        {
            eventId = EventLogId.NewChangeAlert;
        }

        await logMethod(eventId);
    }
}
