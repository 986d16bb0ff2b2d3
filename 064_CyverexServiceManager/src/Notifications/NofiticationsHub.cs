/*
 * SignalR hub, open only to Bearer-authenticated users, that puts each connection in one group per
 * notification source it subscribes to. Subscriptions come from the connection request's "type"
 * query values and its "tz" cookie. OnConnectedAsync joins the groups, and OnDisconnectedAsync
 * works out the same set again from the same request and leaves them. Both therefore rely on
 * GetSubScriptions giving the same answer for one connection. Group names are the sources'
 * ToString values.
 */
namespace Cyverex.ServiceManager.Notifications
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.SignalR;
    using Microsoft.Extensions.Logging;

    using Cyverex.ServiceManager.Notifications.Contracts;

    using EnsureThat;

    [Authorize(AuthenticationSchemes = "Bearer")]
    internal class NofiticationsHub : Hub
    {
        private readonly INotificationSources notificationSources;
        private readonly ILogger<NofiticationsHub> log;

        public NofiticationsHub(INotificationSources notificationSources, ILogger<NofiticationsHub> log)
        {
            EnsureArg.IsNotNull(notificationSources, nameof(notificationSources));
            EnsureArg.IsNotNull(log, nameof(log));

            this.notificationSources = notificationSources;
            this.log = log;
        }

        public override async Task OnConnectedAsync()
        {
            log.LogInformation($"User '{Context.User.Identity.Name}' connected. Connection ID: {Context.ConnectionId}");

            // Subscriptions are read from the HTTP request, so a connection without one is
            // rejected by throwing before any group is joined.
            if (this.Context.GetHttpContext() == null)
            {
                throw new InvalidOperationException("Http context is not present");
            }

            // The result is enumerated twice, once to join groups and once for the log line.
            // GetSubScriptions returns an already built set, so both passes see the same sources.
            var subscriptions = GetSubScriptions();

            await Task.WhenAll(subscriptions
                .Select(s => s.ToString())
                .Select(s => Groups.AddToGroupAsync(Context.ConnectionId, s))
                .ToArray());

            log.LogInformation($"User '{Context.User.Identity.Name}' subscribed with parameters: {string.Join(";", subscriptions.Select(s => s.ToString()))}");

            await base.OnConnectedAsync();
        }

        public override async Task OnDisconnectedAsync(Exception exception)
        {
            log.LogInformation($"User '{Context.User.Identity.Name}' disconnected. Connection ID: {Context.ConnectionId}, Exception: {exception?.ToString()}");

            // Same check as on connect: without the HTTP request, the groups to leave cannot be
            // worked out.
            if (this.Context.GetHttpContext() == null)
            {
                throw new InvalidOperationException("Http context is not present");
            }

            var subscriptions = GetSubScriptions();

            await Task.WhenAll(subscriptions
                .Select(s => s.ToString())
                .Select(s => Groups.RemoveFromGroupAsync(Context.ConnectionId, s))
                .ToArray());

            log.LogInformation($"User '{Context.User.Identity.Name}' unsubscribed with parameters: {string.Join(";", subscriptions.Select(s => s.ToString()))}");

            await base.OnDisconnectedAsync(exception);
        }

        private IEnumerable<NotificationSource> GetSubScriptions()
        {
            var httpReq = Context.GetHttpContext().Request.Query;

            int tz;
            // A missing or non-numeric "tz" cookie leaves tz at 0.
            _ = int.TryParse(this.Context.GetHttpContext().Request.Cookies["tz"], out tz);

            var subscriptions = new HashSet<NotificationSource>();

            // Each "type" value has the form name or name:modelId. A repeated query key yields
            // several values, and each value becomes one subscription.
            if (httpReq.TryGetValue("type", out var sources))
            {
                const string splitter = ":";

                foreach (var src in sources)
                {
                    var srcParams = src.Split(splitter);
                    var sourceName = srcParams.First();
                    if (sourceName.Equals(NotificationSources.ChangeStatsNotificationSource, StringComparison.OrdinalIgnoreCase))
                    {
                        // For a value such as X:42, where X matches the change-stats source name
                        // in any case, modelId is 42. With no number, or a non-numeric one, it is
                        // 0.
                        _ = int.TryParse(srcParams.Skip(1).FirstOrDefault(), out int modelId);
                        subscriptions.Add(notificationSources.GetChangeStats(modelId, tz));
                    }
                    else
                    {
                        subscriptions.Add(notificationSources.Get(sourceName));
                    }
                }

                // This can only happen when the "type" key is present with no values.
                if (!subscriptions.Any())
                {
                    throw new Cyverex.ServiceManager.Notifications.Contracts.Exceptions.InvalidSubscriptionException(
                        "Subscription parameters are not specified.");
                }
            }
            else
            {
                // Without a "type" parameter, the connection gets the sources
                // GetUsersTimezoneDependantNotificationSources returns for the cookie's tz value.
                subscriptions = new (notificationSources.GetUsersTimezoneDependantNotificationSources(tz));
            }

            return subscriptions;
        }
    }
}
