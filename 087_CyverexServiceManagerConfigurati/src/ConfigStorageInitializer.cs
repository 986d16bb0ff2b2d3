/*
 * Declares the configuration tables to a database modeler under the name "Configuration" and,
 * during an upgrade, also registers two data migrations. InitAsync registers those migrations
 * before it declares the tables. The first rewrites state values in Domains and Tenants through a
 * SQL CASE built from an enum mapping. The second renames a column in AuxiliaryFiles.
 */
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Configuration
{
    public sealed class ConfigStorageInitializer : IStorageInitializer
    {
        private readonly ILog logger;

        public ConfigStorageInitializer(ILog logger)
        {
            this.logger = logger;
        }

        public string Name => "Configuration";

        public async Task InitAsync(IDatabaseModeler modeler)
        {
            // Upgrade steps are registered only while an upgrade is in progress, and always before
            // the table declarations below.
            if (modeler.IsUpgradeInProgress)
                await UpgradeAsync(modeler);

            // Every table builds on the DirectoryObject template; long text columns get
            // int.MaxValue as their length, shorter ones 450 or 100.
            modeler.AddTable("Credentials", TableTemplate.DirectoryObject)
                .AddInt("type")
                .AddText("password", int.MaxValue)
                .AddText("refreshToken", int.MaxValue)
                .AddDate("lastAcquiredDateTime");

            // The unique index on name rejects two domains with the same name; Tenants, Settings
            // and MaintenanceSettings add the same index.
            modeler.AddTable("Domains", TableTemplate.DirectoryObject)
                .AddInt("state")
                .AddText("preferredDC", int.MaxValue)
                .AddText("preferredGC", int.MaxValue)
                .AddText("objectType", 450)
                .AddText("forestName", 450)
                .AddText("forestId", 450)
                .AddText("dnsHost", 450)
                .AddText("distinguishedName", 450)
                .AddText("domainSid", 100)
                .AddUniqueIndex("name");

            modeler.AddTable("Tenants", TableTemplate.DirectoryObject)
                .AddInt("azureCloud")
                .AddInt("state")
                .AddUniqueIndex("name");

            modeler.AddTable("Settings", TableTemplate.DirectoryObject)
                .AddText("value", int.MaxValue)
                .AddUniqueIndex("name");

            // MaintenanceSettings stores its payload through AddJson rather than through named
            // columns.
            modeler.AddTable("MaintenanceSettings", TableTemplate.DirectoryObject)
                .AddJson()
                .AddUniqueIndex("name");

            modeler.AddTable("AuxiliaryFiles", TableTemplate.DirectoryObject)
                .AddText("contentType", 450, false, string.Empty)
                .AddText("path", int.MaxValue)
                .AddInt64("size");
        }

        private Task UpgradeAsync(IDatabaseModeler modeler)
        {
            // Each call pairs a version number with the migration method that the modeler runs for
            // it.
            modeler.AddUpgrade(156, UpgradeVersion155);
            modeler.AddUpgrade(351, UpgradeVersion350);
            return Task.CompletedTask;
        }

        private void UpgradeVersion155(IDatabaseUpgrade upgrade)
        {
            // Each mapping pair becomes one WHEN clause; for example, a pair 1→3 yields "WHEN
            // state = 1 THEN 3", and the clauses are joined with spaces.
            var values = string.Join(" ", Cyverex.ServiceManager.Common.Contracts.Extensions.EnumExtension.MapValues<Cyverex.ServiceManager.Schema.Contracts.legacySeverity2, Cyverex.ServiceManager.Schema.Contracts.severity>().Select(item => $"WHEN state = {item.Key} THEN {item.Value}"));
            // ELSE state keeps values outside the mapping. CASE reads each row's original state
            // once, so a value mapped onto another key is not remapped in the same update.
            upgrade.GetTable("Domains").RawUpdateCommand($"state = CASE {values} ELSE state END");
            upgrade.GetTable("Tenants").RawUpdateCommand($"state = CASE {values} ELSE state END");
        }

        private void UpgradeVersion350(IDatabaseUpgrade upgrade)
        {
            // Renames the column "Categoriess" to "categories".
            upgrade.GetTable("AuxiliaryFiles").RenameColumn("Categoriess", "categories");
        }
    }
}
