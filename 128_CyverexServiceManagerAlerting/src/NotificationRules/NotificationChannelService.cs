/*
 * Turns notification rules into alerts and connector messages, and manages the channel objects
 * those rules send through. CreateChannelsAsync builds one channel per distinct connector and
 * links each into a collection. SendNotificationAsync expands the rule's subject and body against
 * the target item, optionally raises a system alert, then sends through each enabled channel after
 * dropping duplicates. CreateAuxConfig turns mail and Teams channel settings into per-send
 * connector overrides, which both sending and ValidateAsync pass to the connector. ChannelComparer
 * defines when two channels count as duplicates.
 */
using System.Diagnostics.CodeAnalysis;

using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Authorization.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;

using log4net;

using Microsoft.Extensions.Primitives;

namespace Cyverex.ServiceManager.Alerting.NotificationRules;

public class NotificationChannelService : INotificationChannelService
{
    private readonly ILog logger;
    private readonly IRequestService requestService;
    private readonly IConnectorService connectorService;
    private readonly IFactory<IVariables> variablesFactory;
    private readonly IMessageLogger messageLogger;
    private readonly ISystemAlertsService systemAlertsService;
    private readonly IPortalUriFormatter portalUriFormatter;
    private readonly IAlertActionsBuilder alertActionsBuilder;
    /// <summary>
    /// Holds no state, so one instance serves every deduplication call.
    /// </summary>
    private readonly ChannelComparer channelComparer = new();

    public NotificationChannelService(ILog logger, IMessageLogger messageLogger, IConnectorService connectorService, IFactory<IVariables> variablesFactory, IRequestService requestService, IPortalUriFormatter portalUriFormatter, IAlertActionsBuilder alertActionsBuilder, ISystemAlertsService systemAlertsService)
    {
        this.logger = logger;
        this.requestService = requestService;
        this.connectorService = connectorService;
        this.variablesFactory = variablesFactory;
        this.messageLogger = messageLogger;
        this.systemAlertsService = systemAlertsService;
        this.portalUriFormatter = portalUriFormatter;
        this.alertActionsBuilder = alertActionsBuilder;
    }

    public async Task CreateChannelsAsync(string collectionPath, IEnumerable<softLink> connectorLinks)
    {
        // A null or empty link list returns without any request.
        if (connectorLinks?.Any() != true)
        {
            return;
        }

        // Loads every connector concurrently, keeps one object per connector id, and maps each to
        // a new channel. Connector types without a channel type map to null, and
        // CreateChannelAsync skips those.
        await Task.WhenAll((await Task.WhenAll(connectorLinks.Select(c => requestService.GetAsync(c.objectPath)))).DistinctBy(a => a.GetId()).Select(AllocateNotificationChannel).Select(c => CreateChannelAsync(collectionPath, c)));
    }

    public async Task SendNotificationAsync(notificationRule rule, GraphObject targetItem)
    {
        // Cast all channels to their actual derived type first so that recipient info
        // (needed to exclude channels that have no qualifying recipients) is available below.
        notificationChannel[] typedChannels =
            rule?.channels?
                .Where(c => c.connector != null && !c.disabled)
                .Select(CastChannel)
                .ToArray();

        // With no usable channel and no alert requested there is nothing to send, so variables are
        // never expanded.
        if (typedChannels?.Any() != true && !rule.createAlert)
        {
            return;
        }

        IVariables variables = variablesFactory.GetInstance();
        variables.Set("TargetItem", targetItem);
        variables.Set("NotificationRule", rule);

        string body = FormatNotificationText(await variables.ExpandAsync(rule.body));

        string subject = FormatNotificationText(await variables.ExpandAsync(rule.subject));

        string targetPath = targetItem.GetObjectPath();

        // The local function reads the current body, which here is the expanded text before any
        // action HTML is appended. If the body already links to the target but does not link to
        // the rule's own object, the details action points at the rule instead, so the action adds
        // a link the text lacks.
        if (IsLinkedInBody(targetPath) && !string.IsNullOrEmpty(rule.objectPath) && !IsLinkedInBody(rule.objectPath))
        {
            targetPath = rule.objectPath;
        }

        // Stays null when no path is known, so no details action is offered.
        alertAction[] actions = !string.IsNullOrEmpty(targetPath) ? alertActionsBuilder.BuildGraphReference(targetPath, Messages.Alerting_ClickForDetails) : null;

        if (rule.createAlert)
        {
            // Runs before any channel send and swallows its own errors, so a failed alert never
            // stops the messages.
            await CreateAlertAsync(rule, subject, body, actions, targetItem);
        }

        if (typedChannels?.Any() == true)
        {
            string messageActions = alertActionsBuilder.FormatHtml(actions);

            if (string.IsNullOrEmpty(body))
            {
                body = messageActions;
            }
            else
            {
                // Avoids a doubled break when the expanded text already ends with one.
                body = body.EndsWith("<br>") ? $"{body}{messageActions}" : $"{body}<br>{messageActions}";
            }

            // Deduplicate channels that use the same connector with the same settings.
            notificationChannel[] distinctConnectors = typedChannels.DistinctBy(
                a => a,
                channelComparer).ToArray();

            // Only for debug logging: it lists each channel whose id is not among the kept
            // channels.
            if (logger.IsDebugEnabled && distinctConnectors.Length != typedChannels.Count())
            {
                foreach (notificationChannel item in typedChannels.Where(a => distinctConnectors.FindById(a.id, nameof(entity.id)) == null).ToArray())
                {
                    logger.Debug($"Notification channel is excluded: {item}");
                }
            }

            // Sends on all kept channels concurrently. Connector failures are caught and logged
            // inside SendMessageAsync.
            await Task.WhenAll(distinctConnectors.Select(c => SendMessageAsync(c, subject, body, rule.severity, targetItem)));
        }

        // Returns false for an empty path. Otherwise it checks, ignoring case, whether the portal
        // URL for the path appears in the body.
        bool IsLinkedInBody(string objectPath)
        {
            if (string.IsNullOrEmpty(objectPath))
            {
                return false;
            }

            string url = portalUriFormatter.FormatUrl(objectPath, null, null);

            return body?.Contains(url, StringComparison.OrdinalIgnoreCase) ?? false;
        }
    }

    public async Task ValidateAsync(IRequestPath channelPath, GraphObject update)
    {
        // A null or empty update has nothing to validate.
        if (update == null || update.IsEmpty())
        {
            return;
        }

        notificationChannel channel = await requestService.GetAsync<notificationChannel>(channelPath.ToString(true));

        // Validation runs on the stored channel with the pending update applied, so the connector
        // test sees the settings as they would be saved.
        channel.Merge(update);

        if (!channel.IsDisabled())
        {
            IAlertingConnector connector = await connectorService.GetAsync<IAlertingConnector>(channel?.connector);

            // Tests the connector with the channel's overrides without sending a message. Disabled
            // channels are not tested.
            await connector.TestAsync(sendMessage: false, CreateAuxConfig(channel));
        }
    }

    private async Task CreateAlertAsync(notificationRule rule, string subject, string body, alertAction[] actions, GraphObject targetItem)
    {
        try
        {
            string alertMeta = null;

            // The metadata tags alerts raised for one target, for example target id "42" gives
            // "nrd_42".
            string targetId = targetItem?.GetId();

            if (!string.IsNullOrEmpty(targetId))
            {
                alertMeta = "nrd_" + targetId;
            }

            // The new alert carries the metadata only when the rule asks to dismiss related
            // alerts.
            systemAlert alert = await systemAlertsService.CreateAsync(
                subject,
                actions,
                rule.severity,
                dimissable: true,
                metadata: rule.dismissAlertWithRelatedRules ? alertMeta : null,
                message: body,
                ownerId: null,
                correlationId: targetId);

            // Whenever the target has an id, new alerts with the same metadata and correlation id
            // are searched, excluding the one just created, and each match is dismissed. Values
            // are escaped before going into the filter.
            if (alertMeta != null)
            {
                // Clear any previously created alerts.
                string options = $"{nameof(systemAlert.status)} eq '{alertStatus.@new}' and {nameof(systemAlert.metadata)} eq '{UriHelper.EscapeValue(alertMeta)}' and {nameof(systemAlert.correlationId)} eq '{UriHelper.EscapeValue(targetId)}' and {nameof(systemAlert.id)} ne '{UriHelper.EscapeValue(alert.id)}'";

                List<GraphObject> alerts = await requestService.SearchAllAsync(GraphPath.Alerts, new string[] { nameof(entity.id) }, new FilterOption[] { new FilterOption(options) }, ExecutionFlow.Elevated);

                if (alerts != null && alerts.Any())
                {
                    await Task.WhenAll(alerts.Select(a => systemAlertsService.DismissAsync(a.GetId())));
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure in creating or dismissing alerts is only logged as a warning.
            logger.Warn($"Failed to create notification rule alert '{subject}': {ex.Message}");
        }
    }

    private async Task CreateChannelAsync(string collectionPath, notificationChannel channel)
    {
        if (channel == null || string.IsNullOrEmpty(collectionPath))
        {
            return;
        }

        // The stored object returned by the create call replaces the local one, because its object
        // path is needed for the link.
        channel = await requestService.CreateAsync<notificationChannel>(collectionPath, channel);

        await requestService.LinkAsync(collectionPath, channel.objectPath);
    }

    private async Task SendMessageAsync(notificationChannel channel, string subject, string body, severity severity, GraphObject targetItem)
    {
        const string IdField = "fullExecutionPath";

        // When the target carries an execution path, the log entry is written against that path
        // and the target object is passed as null. Otherwise the entry is written against the
        // target object.
        string fullExecutionPath = targetItem?.Get<string>(IdField);

        GraphObject target = string.IsNullOrEmpty(fullExecutionPath) ? targetItem : null;

        string connectorName = channel?.connector?.GetObjectName();

        try
        {
            // Resolves the connector from the channel's link and sends with the channel's
            // overrides, which may be null.
            await (await connectorService.GetAsync<IAlertingConnector>(channel?.connector)).SendMessageAsync(
                body,
                subject,
                severity,
                CreateAuxConfig(channel));

            await messageLogger.LogMessageAsync(
                fullExecutionPath,
                target,
                channel?.connector,
                null,
                severity.success,
                null,
                null,
                Messages.Alerting_NotificationRuleMessageSent,
                connectorName);
        }
        catch (Exception ex)
        {
            // A send failure is recorded as an error entry with the exception message and is not
            // rethrown, so other channels still send.
            await messageLogger.LogMessageAsync(
                fullExecutionPath,
                target,
                channel?.connector,
                null,
                severity.error,
                null,
                null,
                Messages.Alerting_NotificationRuleSendFailed,
                connectorName,
                ex.Message);
        }
    }

    private GraphObject CreateAuxConfig(notificationChannel channel)
    {
        // Dispatches on the stored object type string, not on the runtime class. Any other type
        // gets no overrides.
        if ("cyverex.graph.teamsNotificationChannel".Equals(channel.objectType, StringComparison.OrdinalIgnoreCase))
        {
            return CreateAuxConfig(channel.ToDerivedType<teamsNotificationChannel>());
        }

        // Pass sender and recipient overrides from mail notification channels to the connector.
        if ("cyverex.graph.mailNotificationChannel".Equals(channel.objectType, StringComparison.OrdinalIgnoreCase))
        {
            return CreateAuxConfig(channel.ToDerivedType<mailNotificationChannel>());
        }

        return null;
    }

    private recipientConnector CreateAuxConfig(mailNotificationChannel notifChannel)
    {
        // Returns null unless a sender or at least one recipient is set. This keeps the
        // connector's own defaults, and the guard below matches this condition, so aux is never
        // null when assigned.
        recipientConnector aux = null;

        if (!string.IsNullOrEmpty(notifChannel?.fromAddress) || notifChannel?.recipients?.Any() == true)
        {
            aux = new recipientConnector();
        }

        if (!string.IsNullOrEmpty(notifChannel?.fromAddress))
        {
            aux.sender = notifChannel?.fromAddress;
        }

        if (notifChannel?.recipients?.Any() == true)
        {
            aux.recipients = notifChannel?.recipients;
        }

        return aux;
    }

    private async Task<IEnumerable<notificationChannel>> GetChannelsAsync(string collectionPath)
    {
        // Loads every object in the collection and casts each to its channel type.
        IEnumerable<GraphObject> channels = await requestService.SearchAllAsync(collectionPath);

        return channels.Select(a => CastChannel(a));
    }

    private notificationChannel CastChannel(GraphObject channel)
    {
        // Unknown types fall back to the base channel type, so callers always get a
        // notificationChannel.
        if (channel.IsObjectType("cyverex.graph.teamsNotificationChannel"))
        {
            return channel.ToDerivedType<teamsNotificationChannel>();
        }

        if (channel.IsObjectType("cyverex.graph.mailNotificationChannel"))
        {
            return channel.ToDerivedType<mailNotificationChannel>();
        }

        return channel.ToDerivedType<notificationChannel>();
    }

    private teamsConnector CreateAuxConfig(teamsNotificationChannel notifChannel)
    {
        // Null when neither team nor channel is set. Otherwise only the non-empty values are
        // copied.
        teamsConnector aux = null;

        if (!string.IsNullOrEmpty(notifChannel.team) || !string.IsNullOrEmpty(notifChannel.channel))
        {
            aux = new teamsConnector();

            if (!string.IsNullOrEmpty(notifChannel.team))
            {
                aux.team = notifChannel.team;
            }

            if (!string.IsNullOrEmpty(notifChannel.channel))
            {
                aux.channel = notifChannel.channel;
            }
        }

        return aux;
    }

    private notificationChannel AllocateNotificationChannel(GraphObject connector)
    {
        notificationChannel channel = null;

        // Teams connectors get Teams channels, and SMTP and mail connectors both get mail
        // channels. Every other connector gets null.
        if (connector.IsObjectType("cyverex.graph.teamsConnector"))
        {
            channel = new teamsNotificationChannel
            {
                objectType = "cyverex.graph.teamsNotificationChannel"
            };
        }
        else if (connector.IsObjectType("cyverex.graph.smtpConnector") || connector.IsObjectType("cyverex.graph.mailConnector"))
        {
            channel = new mailNotificationChannel
            {
                objectType = "cyverex.graph.mailNotificationChannel"
            };
        }

        if (channel == null)
        {
            return null;
        }

        // Uses the connector's display name, falling back to its object name.
        channel.name = connector?.GetName() ?? connector.GetObjectName();

        channel.connector = connector?.ToSoftLink();

        return channel;
    }

    private string FormatNotificationText(string text)
    {
        // Null becomes empty, so later body handling never sees null.
        if (text == null)
        {
            return string.Empty;
        }

        if (!string.IsNullOrEmpty(text))
        {
            // Carriage-return pairs must be replaced before bare newlines, otherwise "\r\n" would
            // leave a stray "\r". For example, "a\r\nb\nc" becomes "a<br>b<br>c".
            text = text.Replace("\r\n", "<br>");
            text = text.Replace("\n", "<br>");
        }

        return text;
    }

    private class ChannelComparer : IEqualityComparer<notificationChannel>
    {
        public bool Equals(notificationChannel left, notificationChannel right)
        {
            return CompareChannels(left, right);
        }

        public int GetHashCode([DisallowNull] notificationChannel obj)
        {
            // Hashes only by object type, so channels of one type share a bucket and
            // CompareChannels decides equality.
            return obj.GetObjectType()?.GetHashCode() ?? int.MinValue;
        }

        private bool CompareChannels(notificationChannel left, notificationChannel right)
        {
            // Different runtime classes are never duplicates.
            if (left?.GetType() != right.GetType())
            {
                return false;
            }

            // A left channel without a connector never equals anything, so it is always kept.
            // Otherwise both channels must link to the same connector id.
            if (left.connector == null || !left.connector.GetId().IsIdEqual(right?.connector?.GetId()))
            {
                return false;
            }

            if (left.disabled != right.disabled)
            {
                return false;
            }

            if ((left as teamsNotificationChannel) is var leftTeamChannel && leftTeamChannel != null &&
                (right as teamsNotificationChannel) is var rightTeamChannel && rightTeamChannel != null)
            {
                // Teams channels match when team and channel are equal ignoring case.
                return string.Equals(leftTeamChannel.team, rightTeamChannel.team, StringComparison.OrdinalIgnoreCase) && string.Equals(leftTeamChannel.channel, rightTeamChannel.channel, StringComparison.OrdinalIgnoreCase);
            }

            // Channels with different recipient lists must not be considered equal.
            if ((left as mailNotificationChannel) is var leftMailChannel && leftMailChannel != null &&
                (right as mailNotificationChannel) is var rightMailChannel && rightMailChannel != null)
            {
                // A null recipient list counts the same as an empty one, so null and [] are equal.
                if (leftMailChannel.recipients == null)
                {
                    return rightMailChannel == null || rightMailChannel.recipients?.Any() != true;
                }

                if (rightMailChannel.recipients == null)
                {
                    return !leftMailChannel.recipients.Any();
                }

                // Order and case are ignored, for example ["b@x","a@x"] equals ["a@x","b@x"].
                return leftMailChannel.recipients.OrderBy(a => a).SequenceEqual(rightMailChannel.recipients.OrderBy(a => a), StringComparer.OrdinalIgnoreCase);
            }

            // Channels of the base type or any other class are never treated as duplicates.
            return false;
        }
    }
}
