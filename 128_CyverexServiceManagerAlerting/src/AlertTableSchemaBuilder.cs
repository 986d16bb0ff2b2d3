/*
 * Registers six alerting model types with the storage schema registry in one RegisterTables call,
 * pairing each type with its table name: alerts, rules, connectors, rule history, notification
 * rules and notification channels.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Storage.Contracts.Schema;

namespace Cyverex.ServiceManager.Alerting
{
    public sealed class AlertTableSchemaBuilder : ITableSchemaBuilder
    {
        public void RegisterTables(IEntitySchemaRegistry storageRegistry)
        {
            storageRegistry.RegisterEntity<alert>("Alerts");
            storageRegistry.RegisterEntity<alertRule>("Rules");
            storageRegistry.RegisterEntity<alertConnector>("Connectors");
            storageRegistry.RegisterEntity<alertingRecord>("RulesHistory");
            storageRegistry.RegisterEntity<notificationRule>("NotificationRules");
            storageRegistry.RegisterEntity<notificationChannel>("NotificationChannels");
        }
    }
}
