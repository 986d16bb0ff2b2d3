/*
 * Registers the notification services. It binds NotificationsSettings from the configuration
 * section of the same name and adds SignalR with camelCase JSON payloads. NotificationSources and
 * NotificationService are each registered once as concrete singletons. Their interface and
 * hosted-service registrations resolve that same instance, so registrations and background work
 * share state.
 */
using Cyverex.ServiceManager.Alerting.Policies;
using Cyverex.ServiceManager.Notifications.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;

namespace Cyverex.ServiceManager.Notifications.DependencyInjection
{
    public static class ServiceCollectionExtension
    {
        public static IServiceCollection AddNotifications(this IServiceCollection services, IConfiguration configuration)
        {
            services.Configure<NotificationsSettings>(configuration.GetSection(nameof(NotificationsSettings)));

            services.AddSignalR().AddJsonProtocol(o =>
            {
                o.PayloadSerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
            });

            services.AddSingleton<NotificationSources>();

            // Forwarding to the concrete registration keeps a single registry. Sources added
            // through the interface in UseNotifications are therefore visible to anything that
            // resolves NotificationSources directly.
            services.AddSingleton<INotificationSources, NotificationSources>(sp => sp.GetService<NotificationSources>());

            // SignalR asks this provider for a user id per connection when messages are targeted
            // at users.
            services.AddSingleton<IUserIdProvider, UserIdProvider>();

            // Notification policies
            services.AddPolicy<EntityNotificationPolicy>();

            // Notification service

            services.AddSingleton<NotificationService>();

            services.AddSingleton<INotificationService, NotificationService>(sp => sp.GetService<NotificationService>());
            // The hosted service is the same NotificationService object handed out as
            // INotificationService, so the service being started and stopped is the one callers
            // use.
            services.AddHostedService(sp => sp.GetService<NotificationService>());

            return services;
        }
    }
}
