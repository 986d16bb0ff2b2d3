/*
 * Creates and migrates the SQL Server tables holding recovery sites and managed subscriptions, and
 * registers the two schema model types against those table names. InitAsync first runs
 * UpgradeAsync when the stored version is older. That step gathers ALTER and UPDATE statements
 * from each version step whose threshold the current version falls below and executes them in one
 * batch. InitAsync then emits CREATE TABLE and index statements for any table still missing.
 * Because upgrades run before creation, a fresh database gets no upgrade statements and relies on
 * the CREATE TABLE text alone, so every column a step adds must also appear there. All statements
 * share the caller's transaction scope.
 */
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Extensions;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery
{
    public sealed class AzureRecoverySiteStorageInitializer : IStorageInitializer, ITableSchemaBuilder
    {
        private readonly ILog logger;
        /// <summary>
        /// Used both to probe for existing tables and to execute the gathered statements.
        /// </summary>
        private readonly IDatabaseCommands dbService;

        public AzureRecoverySiteStorageInitializer(ILog logger, ILinkService linkService, IDatabaseCommands dbService)
        {
            this.logger = logger;
            this.dbService = dbService;
        }

        /// <summary>
        /// Binds each model type to its table name, so the storage layer can map entities of that
        /// type to the tables created in InitAsync.
        /// </summary>
        public void RegisterTables(IEntitySchemaRegistry storageRegistry)
        {
            storageRegistry.RegisterEntity<Cyverex.ServiceManager.Schema.Contracts.Models.Configuration.azureRecoverySite>(SchemaDefinitions.RecoverySitesTable);
            storageRegistry.RegisterEntity<Cyverex.ServiceManager.Schema.Contracts.Models.Configuration.azureSubscription>(SchemaDefinitions.ManagedSubscriptionsTable);
        }

        /// <summary>
        /// currentVersion is the schema version stored before this run and newVersion is the
        /// target. When they are equal, or the stored one is newer, no upgrade statements run and
        /// only missing tables are created. Example: going from 170 to 267 runs the steps for
        /// thresholds 171, 174, 176, 179, 252, 256, 264 and 267, eight in all.
        /// </summary>
        public async Task InitAsync(int currentVersion, int newVersion, ITransactionScope scope)
        {
            if (newVersion > currentVersion)
            {
                await UpgradeAsync(currentVersion, newVersion, scope);
            }

            // Collects statements only for tables absent at this point; an existing table is left
            // as it is, even if its columns differ from the text below.
            List<string> commands = new List<string>();

            if (!dbService.IsTablePresent(SchemaDefinitions.RecoverySitesTable))
            {
                // persistentId is the clustered key, and id defaults to a sequential GUID with its
                // own unique index. The name and createdDateTime index is unique on the pair, so
                // two sites may share a name only if they were created at different times.
                commands.AddRange(new string[]
                {
                    $@"CREATE TABLE [{SchemaDefinitions.RecoverySitesTable}] (
                    [persistentId] bigint NOT NULL IDENTITY,
                    [id] uniqueidentifier NOT NULL DEFAULT (newsequentialid()),
                    [systemEntity] bit NOT NULL,
                    [createdDateTime] datetime2 NOT NULL,
                    [lastModifiedDateTime] datetime2 NOT NULL,
                    [name] nvarchar(450) NULL,
                    [categories] nvarchar(max) NULL,

                    [resourceGroup] nvarchar(90) NULL,
                    [region] nvarchar(50) NULL,
                    [vmSize] nvarchar(50) NULL,
                    [vnetAddresses] nvarchar(18) NULL,
                    [adminUserName] nvarchar(25) NULL,
                    [adminPassword] nvarchar(128) NULL,
                    [deployBastion] bit NOT NULL DEFAULT (0),
                    [deployVmPublicIp] bit NOT NULL DEFAULT (0),
                    [lastDeployedDateTime] datetime2 NULL,
                    [deployedMachines] nvarchar(max) NULL,
                    [relayConnectionString] nvarchar(450) NULL,
                    [storageAccountName] nvarchar(25) NULL,
                    [storageAccountKey] nvarchar(450) NULL,
                    [deploymentResult] nvarchar(max) NULL,
                    [uniqueResourcePrefix] nvarchar(20) NULL,
                    [isStanbyForest] bit NOT NULL DEFAULT (0),
                    [recoveryPlanId] uniqueidentifier NULL,
                    [deploymentStatus] int NOT NULL DEFAULT(0),
                    [lastHealthCheckResult]  int NOT NULL DEFAULT(0),
                    [recoveryStatus] int NOT NULL DEFAULT(0),

                    CONSTRAINT [PK_RecoverySites] PRIMARY KEY CLUSTERED ([persistentId]))",                                
                    $@"CREATE UNIQUE INDEX [IX_RecoverySites_id] ON [RecoverySites] ([id])",
                    $@"CREATE UNIQUE INDEX [IX_RecoverySites_name_time] ON [RecoverySites] ([name], [createdDateTime])"
                });
            }

            // subscriptionId carries a unique index, so each subscription can be stored only once;
            // name is required here, unlike in the sites table.
            if (!dbService.IsTablePresent(SchemaDefinitions.ManagedSubscriptionsTable))
            {
                commands.AddRange(new string[]
                {
                    $@"CREATE TABLE [{SchemaDefinitions.ManagedSubscriptionsTable}] (
                    [persistentId] bigint NOT NULL IDENTITY,                                             
                    [id] uniqueidentifier NOT NULL DEFAULT (newsequentialid()),                          
                    [systemEntity] bit NOT NULL,                                                         
                    [createdDateTime] datetime2 NOT NULL,                                                
                    [lastModifiedDateTime] datetime2 NOT NULL,
                    [name] nvarchar(450) NOT NULL,
                    [subscriptionId] uniqueidentifier NOT NULL,

                    CONSTRAINT [PK_ManagedSubscriptions] PRIMARY KEY CLUSTERED ([persistentId]))",                    
                    $@"CREATE UNIQUE INDEX [IX_ManagedSubscriptions_id] ON [ManagedSubscriptions] ([id])",
                    $@"CREATE UNIQUE INDEX [IX_ManagedSubscriptions_subscriptionId] ON [ManagedSubscriptions] ([subscriptionId])",
                });
            }

            // Execute all commands
            await dbService.ExecuteCommandsAsync(commands, scope: scope);
        }

        /// <summary>
        /// Each if compares the stored version to one step's threshold, so a database skips the
        /// steps it already has and runs the later ones in ascending order. The list is built in
        /// full, with every table-existence check made before any statement executes, and is then
        /// sent as one batch. A new step needs its own threshold check appended after the last one.
        /// </summary>
        private async Task UpgradeAsync(int currentVersion, int newVersion, ITransactionScope scope)
        {
            List<string> commands = new List<string>();

            if (currentVersion < 169)
            {
                commands.AddRange(this.UpgradeVersion168());
            }

            if (currentVersion < 171)
            {
                commands.AddRange(this.UpgradeVersion170());
            }

            if (currentVersion < 174)
            {
                commands.AddRange(this.UpgradeVersion173());
            }

            if (currentVersion < 176)
            {
                commands.AddRange(this.UpgradeVersion175());
            }

            if (currentVersion < 179)
            {
                commands.AddRange(this.UpgradeVersion178());
            }

            if (currentVersion < 252)
            {
                commands.AddRange(this.UpgradeVersion251());
            }

            if (currentVersion < 256)
            {
                commands.AddRange(this.UpgradeVersion255());
            }

            if (currentVersion < 264)
            {
                commands.AddRange(this.UpgradeVersion263());
            }

            if (currentVersion < 267)
            {
                commands.AddRange(this.UpgradeVersion266());
            }
            
            await dbService.ExecuteCommandsAsync(commands, scope: scope);
        }

        /// <summary>
        /// Adds the column only to an existing sites table; if the table is absent the step yields
        /// nothing, because InitAsync creates the table with the column already in it.
        /// </summary>
        private IEnumerable<string> UpgradeVersion168()
        {
            List<string> commands = new List<string>();
            if (dbService.IsTablePresent(SchemaDefinitions.RecoverySitesTable))
            {
                commands.Add("ALTER TABLE [RecoverySites] ADD [deployedMachines] nvarchar(max) NULL");
            }

            return commands;
        }

        private IEnumerable<string> UpgradeVersion170()
        {
            // Adds the admin credential columns with the same sizes as in the CREATE TABLE text.
            List<string> commands = new List<string>();
            if (dbService.IsTablePresent(SchemaDefinitions.RecoverySitesTable))
            {
                commands.Add("ALTER TABLE [RecoverySites] ADD [adminUserName] nvarchar(25) NULL");
                commands.Add("ALTER TABLE [RecoverySites] ADD [adminPassword] nvarchar(128) NULL");
            }

            return commands;
        }

        /// <summary>
        /// NOT NULL with DEFAULT (0) lets SQL Server add the column to a table that already has
        /// rows, filling each of them with 0.
        /// </summary>
        private IEnumerable<string> UpgradeVersion173()
        {
            List<string> commands = new List<string>();
            if (dbService.IsTablePresent(SchemaDefinitions.RecoverySitesTable))
            {
                commands.Add("ALTER TABLE [RecoverySites] ADD [deployVmPublicIp] bit NOT NULL DEFAULT (0)");
            }

            return commands;
        }

        private IEnumerable<string> UpgradeVersion175()
        {
            List<string> commands = new List<string>();
            if (dbService.IsTablePresent(SchemaDefinitions.RecoverySitesTable))
            {
                commands.Add("ALTER TABLE [RecoverySites] ADD [deploymentResult] nvarchar(max) NULL");
            }

            return commands;
        }

        /// <summary>
        /// Adds a 20-character column matching the CREATE TABLE definition.
        /// </summary>
        private IEnumerable<string> UpgradeVersion178()
        {
            List<string> commands = new List<string>();
            if (dbService.IsTablePresent(SchemaDefinitions.RecoverySitesTable))
            {
                commands.Add("ALTER TABLE [RecoverySites] ADD [uniqueResourcePrefix] nvarchar(20) NULL");
            }

            return commands;
        }

        /// <summary>
        /// Renames the older LastDeployed column to lastDeployedDateTime and adds the standby and
        /// recovery plan columns. It then backfills recoveryPlanId for each site from the Links row
        /// whose RightId is the site id and whose type is the link definition with the fixed unique
        /// id. A site without such a link keeps NULL, since the scalar subquery yields no value.
        /// </summary>
        private IEnumerable<string> UpgradeVersion251()
        {
            List<string> commands = new List<string>();
            if (dbService.IsTablePresent(SchemaDefinitions.RecoverySitesTable))
            {
                // sp_rename takes the table-qualified old name and the bare new name.
                commands.Add($"EXEC sp_rename 'RecoverySites.LastDeployed', 'lastDeployedDateTime', 'COLUMN'");
                commands.Add("ALTER TABLE [RecoverySites] ADD [isStanbyForest] bit NOT NULL DEFAULT (0)");
                commands.Add("ALTER TABLE [RecoverySites] ADD [recoveryPlanId] uniqueidentifier NULL");

                // Update recovery plans
                commands.Add("UPDATE RecoverySites SET recoveryPlanId = (SELECT LeftId from Links WHERE RightId = [RecoverySites].[id] AND TypeId = (SELECT id from LinkDefinition WHERE UniqueId = 'AE6F6A08-7377-4327-84B0-CC0630B9D3E3'))");
            }

            return commands;
        }

        private IEnumerable<string> UpgradeVersion255()
        {
            List<string> commands = new List<string>();
            if (dbService.IsTablePresent(SchemaDefinitions.RecoverySitesTable))
            {
                commands.Add($"ALTER TABLE [RecoverySites] ADD [deploymentStatus] int NOT NULL DEFAULT(0)");
                // Existing rows are set to the Deployed value, while rows inserted later default
                // to 0. The column name comes from nameof on the model property, so renaming that
                // property changes the SQL text.
                commands.Add($"UPDATE {SchemaDefinitions.RecoverySitesTable} SET {nameof(Cyverex.ServiceManager.ForestRecovery.Contracts.Models.azureRecoverySite.deploymentStatus)} = {(int)Cyverex.ServiceManager.Schema.Contracts.Models.Configuration.recoverySiteDeploymentStatus.Deployed}");
            }

            return commands;
        }

        /// <summary>
        /// Removes link definitions with the deployedSites relation, then rebuilds
        /// lastHealthCheckResult as a NOT NULL int. The drop must come first because the re-added
        /// column has the same name. Existing rows get the Successful severity value, and
        /// recoveryStatus is added and set to Unknown for every row.
        /// </summary>
        private IEnumerable<string> UpgradeVersion263()
        {
            List<string> commands = new List<string>();
            if (dbService.IsTablePresent(SchemaDefinitions.Link_LinkDefinition))
            {
                commands.Add($"DELETE FROM [{SchemaDefinitions.Link_LinkDefinition}] WHERE [Relation] = 'deployedSites'");
            }

            if (dbService.IsTablePresent(SchemaDefinitions.RecoverySitesTable))
            {
                // The drop statement text is built by dbService rather than written inline.
                commands.Add(dbService.CreateDropColumnCommand(SchemaDefinitions.RecoverySitesTable, nameof(Cyverex.ServiceManager.ForestRecovery.Contracts.Models.azureRecoverySite.lastHealthCheckResult)));
                commands.Add($"ALTER TABLE [RecoverySites] ADD [{nameof(Cyverex.ServiceManager.ForestRecovery.Contracts.Models.azureRecoverySite.lastHealthCheckResult)}] int NOT NULL DEFAULT(0)");
                commands.Add($"UPDATE {SchemaDefinitions.RecoverySitesTable} SET {nameof(Cyverex.ServiceManager.ForestRecovery.Contracts.Models.azureRecoverySite.lastHealthCheckResult)} = {(int)Cyverex.ServiceManager.Schema.Contracts.Models.severity.Successful}");

                commands.Add($"ALTER TABLE [RecoverySites] ADD [{nameof(Cyverex.ServiceManager.ForestRecovery.Contracts.Models.azureRecoverySite.recoveryStatus)}] int NOT NULL DEFAULT(0)");
                commands.Add($"UPDATE {SchemaDefinitions.RecoverySitesTable} SET {nameof(Cyverex.ServiceManager.ForestRecovery.Contracts.Models.azureRecoverySite.recoveryStatus)} = {(int)Cyverex.ServiceManager.Schema.Contracts.Models.Configuration.recoveryStatus.Unknown}");
            }

            return commands;
        }

        /// <summary>
        /// Uses an iterator, so the table check runs when AddRange in UpgradeAsync enumerates it,
        /// which is still before any statement executes.
        /// </summary>
        private IEnumerable<string> UpgradeVersion266()
        {
            if (dbService.IsTablePresent(SchemaDefinitions.RecoverySitesTable))
            {
                yield return $"ALTER TABLE [RecoverySites] ADD [categories]  nvarchar(max) NULL";
            }
        }
    }
}
