/*
 * Creates the Counters table and its unique index on id when the table does not yet exist. The
 * collected statements then run through the database commands service inside the caller's
 * transaction scope.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using log4net;

namespace Cyverex.ServiceManager.Statistics
{
	public sealed class StorageInitializer : IStorageInitializer
	{
		#region Private data members

		private readonly ILog logger;
		private readonly IDatabaseCommands dbService;

		#endregion

		#region Constructors

		public StorageInitializer(ILog logger, IDatabaseCommands dbService)
		{
			this.logger = logger;
			this.dbService = dbService;
		}

		#endregion

		#region Public methods

		public async Task InitAsync(int currentVersion, int newVersion, ITransactionScope scope)
		{
			var commands = new List<string>();

			// Only the table's presence is checked, so an existing table skips both statements,
			// the index included.
			if (!dbService.IsTablePresent("Counters"))
			{
				// persistentId is the identity clustered key, while id defaults to a sequential
				// GUID and is kept unique by the index that follows.
				commands.AddRange(
					new[]
					{
					"CREATE TABLE [Counters] (\r\n" +
					"                    [persistentId] bigint NOT NULL IDENTITY,\r\n" +
					"                    [id] uniqueidentifier NOT NULL DEFAULT (newsequentialid()),\r\n" +
					"                    [systemEntity] bit NOT NULL,\r\n" +
					"                    [managedSystemId] nvarchar(450) NULL,\r\n" +
					"                    [createdDateTime] datetime2 NOT NULL,\r\n" +
					"                    [lastModifiedDateTime] datetime2 NOT NULL,\r\n" +
					"                    [name] nvarchar(450) NOT NULL,\r\n" +
					"                    [description] nvarchar(max) NULL,\r\n" +
					"                    [disabled] bit NOT NULL,\r\n" +
					"                    [categories] nvarchar(max) NULL,\r\n" +
					"                    \r\n" +
					"                    [jsonBlob] nvarchar(max) NULL,\r\n\r\n" +
					"                    CONSTRAINT [PK_Counters] PRIMARY KEY CLUSTERED([persistentId]))",
					"CREATE UNIQUE INDEX [IX_Counters_id] ON [Counters] ([id])",
					});
			}

			// This call is made even when commands is empty.
			await this.dbService.ExecuteCommandsAsync(commands, scope, 0, true);
		}

		#endregion
	}
}
