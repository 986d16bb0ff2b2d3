/*
 * Exposes the notifications SignalR hub at "/hubs/notifications" and fills the
 * INotificationSources singleton with every source clients may subscribe to. The registry comes
 * from the root provider, so AddNotifications must have run, or GetRequiredService throws. Sources
 * registered with Register are non-generic and those registered with RegisterGeneric are generic.
 * Each name is paired with a graph object type, except AppEvents and ChangeStats, which pass null.
 */
using Cyverex.ServiceManager.Notifications.Contracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.Notifications.DependencyInjection
{
    public static class ApplicationBuilderExtension
    {
        public static IApplicationBuilder UseNotifications(this IApplicationBuilder builder)
        {
            builder.UseEndpoints(endpoints =>
            {
                endpoints.MapHub<NofiticationsHub>("/hubs/notifications");
            });

            var notifications = builder.ApplicationServices.GetRequiredService<INotificationSources>();

            // AppEvents is registered without an object type, so it is not tied to any graph
            // object.
            notifications.Register(WellknownNotificationSources.AppEvents.ToString(), null);
            // "ChangeStats" matches the registry's "changestats" name case-insensitively, so
            // Register expands it into one source per time-zone-independent period and ignores the
            // null object type.
            notifications.Register(WellknownNotificationSources.ChangeStats.ToString(), null);
                        // Jobs, RecoveryPlans, BackupPlans and alert go through Register, so their
                        // sources are created with the generic flag off.
                        notifications.Register(WellknownNotificationSources.Jobs.ToString(),"cyverex.graph.job");

            notifications.Register(WellknownNotificationSources.RecoveryPlans.ToString(), "cyverex.graph.activeDirectoryRecoveryJob");
            notifications.Register(WellknownNotificationSources.BackupPlans.ToString(), "cyverex.graph.domainControllersBackupJob");
            
            notifications.Register("alert", "cyverex.graph.alert");

            // The entries from here on use RegisterGeneric, which stores the same name/object-type
            // pair but with the generic flag set. A name whose key repeats an earlier one replaces
            // that entry.
            notifications.RegisterGeneric("managedTenant", "cyverex.graph.managedTenant");

            notifications.RegisterGeneric("connectionCredential", "cyverex.graph.connectionCredential");

            notifications.RegisterGeneric("historyRecord", "cyverex.graph.historyRecord");

            notifications.RegisterGeneric("managedPartition", "cyverex.graph.managedPartition");

            notifications.RegisterGeneric("alertConnector", "cyverex.graph.alertConnector");

            notifications.RegisterGeneric("alertRule", "cyverex.graph.alertRule");

            notifications.RegisterGeneric("jobRecord", "cyverex.graph.jobRecord");

            notifications.RegisterGeneric("retentionRule", "cyverex.graph.retentionRule");

            notifications.RegisterGeneric("statisticsCounter", "cyverex.graph.statisticsCounter");

            notifications.RegisterGeneric("azureSyncConfiguration", "cyverex.graph.azureSyncConfiguration");

            notifications.RegisterGeneric("authorityPrincipal", "cyverex.graph.authorityPrincipal");

            notifications.RegisterGeneric("componentSettings", "cyverex.graph.componentSettings");

            notifications.RegisterGeneric("managedHost", "cyverex.graph.managedHost");

            notifications.RegisterGeneric("backupSet", "cyverex.graph.backupSet");

            notifications.RegisterGeneric("forestRecoveryDCSettings", "cyverex.graph.forestRecoveryDCSettings");

            notifications.RegisterGeneric("singleDCRestoreSettings", "cyverex.graph.singleDCRestoreSettings");

            notifications.RegisterGeneric("backupDCSettings", "cyverex.graph.backupDCSettings");

            notifications.RegisterGeneric("fileStorage", "cyverex.graph.fileStorage");

            notifications.RegisterGeneric("archiveDatabase", "cyverex.graph.archiveDatabase");

            // Returning the builder lets further pipeline calls be chained.
            return builder;
        }
    }
}
