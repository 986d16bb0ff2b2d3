/*
 * Delivers notification messages to SignalR clients through the hub context, and also runs as a
 * hosted background service. OnEventAsync serializes the event body to camel-case JSON. Notify
 * actions are sent at once, to one user or to a source group. Every other action is queued, and a
 * loop started by StartAsync drains the queue in batches: broadcast messages go per source group,
 * targeted ones per user. StopAsync cancels that loop's token and disposes its wake-up event.
 */
namespace Cyverex.ServiceManager.Notifications
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Threading;
    using System.Threading.Tasks;

    using EnsureThat;

    using log4net;

    using Microsoft.AspNetCore.SignalR;
    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.Options;

    using Cyverex.ServiceManager.Graph.Serialization;
    using Cyverex.ServiceManager.Notifications.Contracts;

    internal class NotificationService : INotificationService, IHostedService
    {
        private readonly IHubContext<NofiticationsHub> hubContext;
        private readonly IOptions<NotificationsSettings> options;
        private readonly ILog logger;
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        /// <summary>
        /// Set on each enqueue to wake the background loop. Because it is auto-reset, several Sets
        /// before one wait release it only once, which is why the loop checks the queue again.
        /// </summary>
        private readonly AutoResetEvent messagessReady = new AutoResetEvent(false);
        private readonly ConcurrentQueue<NotificationMessage> messageQueue = new ConcurrentQueue<NotificationMessage>();
        private readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions()
            {
                PropertyNameCaseInsensitive = false,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            };

        public NotificationService(
            IHubContext<NofiticationsHub> hubContext,
            IOptions<NotificationsSettings> options,
            ILog logger)
        {
            EnsureArg.IsNotNull(hubContext, nameof(hubContext));
            EnsureArg.IsNotNull(options, nameof(options));
            EnsureArg.IsNotNull(logger, nameof(logger));
            this.hubContext = hubContext;
            this.options = options;
            this.logger = logger;
            // Enums are written as camel-case strings, and integer enum values are still accepted
            // when reading. The graph converters handle graph objects and graph collections inside
            // bodies.
            this.jsonOptions.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true));
            this.jsonOptions.Converters.Add(new JsonGraphConverter());
            this.jsonOptions.Converters.Add(new JsonGraphCollectionConverter());
        }

        public async Task OnEventAsync(NotificationAction action, NotificationSource source, object body, string clientId)
        {
            try
            {
                var message = new NotificationMessage()
                {
                    UserId = clientId,
                    Action = action,
                    Source = (string)source,
                    Body = JsonSerializer.Serialize(body, this.jsonOptions)
                };

                if (action == NotificationAction.Notify)
                {
                    if (message.UserId != null)
                    {
                        // A Notify with a client ID goes straight to that user. Otherwise it goes
                        // to the group named by the source's ToString. Either way it skips the
                        // queue and batching.
                        await NotifyUserAsync(clientId, new[] { message });
                    }
                    else
                    {
                        await NotifyGroupAsync(source.ToString(), new[] { message });
                    }
                }
                else
                {
                    messageQueue.Enqueue(message);
                    messagessReady.Set();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a notification failure does not fail the
                // caller's operation.
                this.logger.Warn($"Failed to send notification. Source: {source} Action: {action}", ex);
            }
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The loop is started without awaiting so host startup is not blocked. It runs until
            // cancellation or an exception escapes it.
            Task.Run(ListenToNotifications);

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            this.cancel.Cancel();
            this.messagessReady.Dispose();
            return Task.CompletedTask;
        }

        private async Task ListenToNotifications()
        {
            try
            {
                while (!this.cancel.IsCancellationRequested)
                {
                    // Waits only while the queue is empty, so messages enqueued while a batch was
                    // being sent are picked up without a new signal.
                    while (!this.messageQueue.Any())
                    {
                        this.messagessReady.WaitOne();
                    }

                    var newMessages = new List<NotificationMessage>();
                    // The count is checked before each dequeue, so a batch holds at most
                    // MaxMessagesToSend + 1 messages. With a limit of 2, three are taken and the
                    // rest wait for the next pass.
                    while (newMessages.Count <= options.Value.MaxMessagesToSend
                        && this.messageQueue.TryDequeue(out var message))
                    {
                        if (message != null)
                        {
                            newMessages.Add(message);
                        }
                    }

                    // Messages without a user ID are grouped by source and sent to the group named
                    // by the lowercased source string, with one SendAsync call per source.
                    foreach (var messages in newMessages.Where(m => m.UserId == null).GroupBy(m => m.Source))
                    {
                        await NotifyGroupAsync(messages.Key.ToLowerInvariant(), messages.ToArray());
                    }

                    // Messages with a user ID are sent per user, and one call carries all of that
                    // user's messages in the batch.
                    foreach (var messages in newMessages.Where(m => m.UserId != null).GroupBy(m => m.UserId))
                    {
                        await NotifyUserAsync(messages.Key, messages.ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception that escapes the loop ends it, and nothing here restarts it.
                this.logger.Error("ListenToNotificationsTask has exited.", ex);
            }
        }

        private async Task NotifyGroupAsync(string groupName, NotificationMessage[] content)
        {
            try
            {
                this.LogMessages(groupName, content);
                // The cancel token stops sends that are in progress once StopAsync runs. Errors
                // are logged and not rethrown, so one failing group does not stop the batch loop.
                await this.hubContext.Clients.Group(groupName).SendAsync("OnMessages", content, this.cancel.Token);
            }
            catch (Exception ex)
            {
                this.logger.Error("Failed to send messages to group " + groupName, ex);
            }
        }

        private async Task NotifyUserAsync(string userId, NotificationMessage[] content)
        {
            try
            {
                this.LogMessages(userId, content);
                await this.hubContext.Clients.User(userId).SendAsync("OnMessages", content, this.cancel.Token);
            }
            catch (Exception ex)
            {
                this.logger.Error("Failed to send messages to user " + userId, ex);
            }
        }

        private void LogMessages(string target, NotificationMessage[] content)
        {
            // The log text is built only when debug logging is enabled.
            if (this.logger.IsDebugEnabled)
            {
                var logMessage = string.Join("\r\n", content.Select(m => $"    {m.Action}  {m.Source}"));

                this.logger.Debug($"Sending WS events to {target}. Count:{content.Length}\r\n{logMessage}");
            }
        }
    }
}
