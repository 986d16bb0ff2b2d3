using log4net;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.DependencyInjection;
using Cyverex.ServiceManager.Storage.Contracts.SQL;

namespace Cyverex.ServiceManager.Storage.Schema
{
    /// <summary>
    /// Initializes the Provider.
    /// </summary>
    [Service(typeof(IStorageInitializer))]
    public sealed class ArchiveDatabaseStorageInitializer
        : IStorageInitializer
    {
        /// <summary>
        /// The logger.
        /// </summary>
        private readonly ILog logger;

        /// <summary>
        /// The database service.
        /// </summary>
        private readonly IDatabaseCommands dbService;

        /// <summary>
        /// Initializes a new instance of the <see cref="ArchiveDatabaseStorageInitializer"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="dbService">The database service.</param>
        public ArchiveDatabaseStorageInitializer(
            ILog logger,
            IDatabaseCommands dbService)
        {
            this.logger = logger;
            this.dbService = dbService;
        }

        /// <summary>
        /// Initializes the provider.
        /// </summary>
        /// <param name="currentVersion">The current version of the storage. Zero for no version.</param>
        /// <param name="newVersion">The new version of the storage.</param>
        /// <param name="scope">The transaction scope.</param>
        /// <returns>The task.</returns>
        public async Task InitAsync(
            int currentVersion,
            int newVersion,
            ITransactionScope scope)
        {
            // Perform upgrade.
            if (newVersion > currentVersion)
            {
                // Runs before the table check, so any upgrade step sees the schema as it stood
                // before this call.
                await UpgradeAsync(
                    currentVersion,
                    newVersion,
                    scope);
            }

            // Stays empty when the table already exists, so running the initializer twice creates
            // nothing again.
            var commands = new List<string>();

            // Only the table's presence is checked; if the table exists, its indexes are assumed
            // to exist as well.
            if (!dbService.IsTablePresent("ArchiveDatabases"))
            {
                // Table first, then indexes, because both indexes reference its columns; the id
                // column defaults to a sequential GUID to keep inserts near the end of the unique
                // index.
                commands.AddRange(new[]
                {
                    $@"CREATE TABLE [ArchiveDatabases] (
                    [persistentId] bigint NOT NULL IDENTITY,
                    [id] uniqueidentifier NOT NULL DEFAULT (newsequentialid()),
                    [systemEntity] bit NOT NULL,
                    [createdDateTime] datetime2 NOT NULL,
                    [lastModifiedDateTime] datetime2 NOT NULL,
                    [objectType] nvarchar(450) NULL,
                    [name] nvarchar(450) NOT NULL,
                    [databaseType] int NOT NULL DEFAULT(0),
                    [attached] bit NOT NULL DEFAULT(0),
                    [jsonBlob] nvarchar(max) NULL,

                    CONSTRAINT[PK_ArchiveDatabases] PRIMARY KEY CLUSTERED([persistentId]))",
                    @"CREATE UNIQUE INDEX [IX_ArchiveDatabases_id] ON [ArchiveDatabases] ([id])",
                    @"CREATE INDEX [IX_ArchiveDatabases_name] ON [ArchiveDatabases] ([name])"
                });
            }

            // Execute commands.
            await dbService.ExecuteCommandsAsync(
                commands,
                scope,
                0,
                true);
        }

        /// <summary>
        /// Upgrades the provider.
        /// </summary>
        /// <param name="currentVersion">The current version of the storage. Zero for no version.</param>
        /// <param name="newVersion">The new version of the storage.</param>
        /// <param name="scope">The transaction scope.</param>
        /// <returns>The task.</returns>
        private async Task UpgradeAsync(
            int currentVersion,
            int newVersion,
            ITransactionScope scope)
        {
        }
    }
}
