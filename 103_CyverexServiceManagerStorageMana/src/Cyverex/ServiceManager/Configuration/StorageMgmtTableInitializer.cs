/*
 * Defines the database tables behind storage management and brings older databases up to the
 * current layout. RegisterTables binds managedStorage, backupSet and deletedEntity to the table
 * names Storages, BackupSets and RecycleBin. InitAsync declares those same tables column by
 * column, so the names used in both methods must match. When the modeler reports an upgrade in
 * progress, InitAsync first registers numbered upgrade steps, each adding columns that later
 * joined the table definitions. The full definitions are declared afterwards in every case.
 */
namespace Cyverex.ServiceManager.Configuration
{
    using System.Threading.Tasks;
    using Cyverex.ServiceManager.Schema.Contracts.Models;
    using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
    using Cyverex.ServiceManager.Storage.Contracts;
    using Cyverex.ServiceManager.Storage.Contracts.Schema;
    using log4net;

    /// <summary>
    /// Defines the <see cref="StorageMgmtTableInitializer" />.
    /// </summary>
    public sealed class StorageMgmtTableInitializer : IStorageInitializer, ITableSchemaBuilder
    {
        private readonly ILog logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="StorageMgmtTableInitializer"/> class.
        /// </summary>
        /// <param name="logger">The logger<see cref="ILog"/>.</param>
        public StorageMgmtTableInitializer(ILog logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Gets the Name.
        /// </summary>
        public string Name => "Backup Locations";

        /// <summary>
        /// The RegisterTables.
        /// </summary>
        /// <param name="storageRegistry">The storageRegistry<see cref="IEntitySchemaRegistry"/>.</param>
        public void RegisterTables(IEntitySchemaRegistry storageRegistry)
        {
            // These names are the same strings passed to AddTable and GetTable below, so a change
            // here needs the same change there.
            storageRegistry.RegisterEntity<managedStorage>("Storages");
            storageRegistry.RegisterEntity<backupSet>("BackupSets");
            storageRegistry.RegisterEntity<deletedEntity>("RecycleBin");
        }

        /// <summary>
        /// The InitAsync.
        /// </summary>
        /// <param name="modeler">The modeler<see cref="IDatabaseModeler"/>.</param>
        /// <returns>The <see cref="Task"/>.</returns>
        public async Task InitAsync(IDatabaseModeler modeler)
        {
            // Upgrade steps are registered before the tables are declared, and only while an
            // upgrade is running; otherwise no step is added.
            if (modeler.IsUpgradeInProgress)
            {
                await UpgradeAsync(modeler);
            }

            // Storages uses the PolyDirectoryObject template and mixes managedStorage columns with
            // fileStorage.temporary. The unique index means no two rows may share a name.
            modeler.AddTable("Storages", TableTemplate.PolyDirectoryObject)
                .AddText(nameof(managedStorage.purpose), int.MaxValue)
                .AddInt(nameof(managedStorage.type))
                .AddText(nameof(managedStorage.location), int.MaxValue)
                .AddInt(nameof(managedStorage.state))
                .AddText(nameof(managedStorage.errors), int.MaxValue)
                .AddBool(nameof(fileStorage.temporary), false, false)
                .AddUniqueIndex(nameof(managedStorage.name));

            // Every column added by an upgrade step below also appears here, with the same
            // arguments. A new column therefore has to be added both here and in a new upgrade
            // step. hostId and storageId are indexed, but not uniquely.
            modeler.AddTable("BackupSets", TableTemplate.DirectoryObject)
                .AddDate(nameof(backupSet.backupDateTime))
                .AddDate(nameof(backupSet.completionDateTime))
                .AddInt64(nameof(backupSet.size))
                .AddGuid(nameof(backupSet.agentId))
                .AddGuid(nameof(backupSet.hostId))
                .AddText(nameof(backupSet.hostName), int.MaxValue)
                .AddText(nameof(backupSet.domainName), int.MaxValue)
                .AddText(nameof(backupSet.forestName), int.MaxValue)
                .AddText(nameof(backupSet.osVersion), 64)
                .AddGuid(nameof(backupSet.storageId))
                .AddGuid(nameof(backupSet.backupId))
                .AddGuid(nameof(backupSet.parentBackupSetId))
                .AddGuid(nameof(backupSet.chainId))
                .AddText(nameof(backupSet.metadata), int.MaxValue)
                .AddBinary(nameof(backupSet.compressedMetadata), int.MaxValue)
                .AddText(nameof(backupSet.location), int.MaxValue)
                .AddText(nameof(backupSet.components), int.MaxValue)
                .AddInt(nameof(backupSet.type))
                .AddInt(nameof(backupSet.storageType))
                .AddText(nameof(backupSet.partitions), int.MaxValue)
                .AddBool(nameof(backupSet.isDNS), false, false)
                .AddBool(nameof(backupSet.isCloudBackup), false, false)
                .AddBool(nameof(backupSet.isTemporary), false, false)
                .AddText(nameof(backupSet.agentVersion), 64)
                .AddBool(nameof(backupSet.isEncrypted), false, false)
                .AddText(nameof(backupSet.passphrase), int.MaxValue)
                .AddIndex(nameof(backupSet.hostId))
                .AddIndex(nameof(backupSet.storageId));

            // RecycleBin uses the Base template plus a JSON column. The unique index pairs
            // nestedType with originalId, so a given original id can be recorded only once per
            // nested type. originalId is written as a string literal here, not through nameof, so
            // a rename of the property would not update it.
            modeler.AddTable("RecycleBin", TableTemplate.Base)
                .AddJson()
                .AddBool(nameof(deletedEntity.builtIn))
                .AddDate(nameof(deletedEntity.deletedDateTime), false)
                .AddText(nameof(deletedEntity.objectName), 450)
                .AddText(nameof(deletedEntity.originalObjectPath), int.MaxValue)
                .AddCSText(nameof(deletedEntity.originalId), 450, false)
                .AddText(nameof(deletedEntity.nestedType), 450)
                .AddUniqueIndex(nameof(deletedEntity.nestedType), "originalId");
        }

        /// <summary>
        /// The UpgradeAsync.
        /// </summary>
        /// <param name="modeler">The modeler<see cref="IDatabaseModeler"/>.</param>
        /// <returns>The <see cref="Task"/>.</returns>
        private Task UpgradeAsync(IDatabaseModeler modeler)
        {
            // Each key is one more than the number in the method's name: for example, 148 runs
            // UpgradeVersion147 and 363 runs UpgradeVersion362. The steps are registered in
            // ascending order.
            modeler.AddUpgrade(148, this.UpgradeVersion147);
            modeler.AddUpgrade(159, this.UpgradeVersion158);
            modeler.AddUpgrade(164, this.UpgradeVersion163);
            modeler.AddUpgrade(167, this.UpgradeVersion166);
            modeler.AddUpgrade(168, this.UpgradeVersion167);
            modeler.AddUpgrade(173, this.UpgradeVersion172);
            modeler.AddUpgrade(270, this.UpgradeVersion269);
            modeler.AddUpgrade(363, this.UpgradeVersion362);

            // Registration does no asynchronous work, so an already completed task is returned.
            return Task.CompletedTask;
        }

        /// <summary>
        /// The UpgradeVersion147.
        /// </summary>
        /// <param name="upgrade">The upgrade<see cref="IDatabaseUpgrade"/>.</param>
        private void UpgradeVersion147(IDatabaseUpgrade upgrade)
        {
            // Removes the whole BackupSets table together with its rows.
            upgrade.GetTable("BackupSets")
                .Drop();
        }

        /// <summary>
        /// The UpgradeVersion158.
        /// </summary>
        /// <param name="upgrade">The upgrade<see cref="IDatabaseUpgrade"/>.</param>
        private void UpgradeVersion158(IDatabaseUpgrade upgrade)
        {
            // Adds domainName, forestName and osVersion with the same lengths used in InitAsync:
            // int.MaxValue for the names and 64 for osVersion.
            upgrade.GetTable("BackupSets")
                .AddText(nameof(backupSet.domainName), int.MaxValue)
                .AddText(nameof(backupSet.forestName), int.MaxValue)
                .AddText(nameof(backupSet.osVersion), 64);
        }

        /// <summary>
        /// The UpgradeVersion163.
        /// </summary>
        /// <param name="upgrade">The upgrade<see cref="IDatabaseUpgrade"/>.</param>
        private void UpgradeVersion163(IDatabaseUpgrade upgrade)
        {
            // partitions and isDNS get the same arguments as in InitAsync, so upgraded and freshly
            // created tables match.
            upgrade.GetTable("BackupSets")
                .AddText(nameof(backupSet.partitions), int.MaxValue)
                .AddBool(nameof(backupSet.isDNS), false, false);
        }

        private void UpgradeVersion166(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("BackupSets")
                .AddBool(nameof(backupSet.isCloudBackup), false, false)
                .AddBool(nameof(backupSet.isTemporary), false, false);
        }

        private void UpgradeVersion167(IDatabaseUpgrade upgrade)
        {
            // This is the only step that changes Storages; it adds fileStorage.temporary with the
            // same arguments as in InitAsync.
            _ = upgrade.GetTable("Storages")
                .AddBool(nameof(fileStorage.temporary), false, false);
        }

        private void UpgradeVersion172(IDatabaseUpgrade upgrade)
        {
            // agentVersion is limited to 64, the same length as osVersion.
            upgrade.GetTable("BackupSets")
                .AddText(nameof(backupSet.agentVersion), 64);
        }

        private void UpgradeVersion269(IDatabaseUpgrade upgrade)
        {
            // isEncrypted and passphrase are added together, in the same order as in the
            // BackupSets definition.
            upgrade.GetTable("BackupSets")
                .AddBool(nameof(backupSet.isEncrypted), false, false)
                .AddText(nameof(backupSet.passphrase), int.MaxValue);
        }

        private void UpgradeVersion362(IDatabaseUpgrade upgrade)
        {
            // compressedMetadata is a binary column, unlike the text metadata column that precedes
            // it in InitAsync.
            upgrade.GetTable("BackupSets")
                .AddBinary(nameof(backupSet.compressedMetadata), int.MaxValue);
        }
    }
}
