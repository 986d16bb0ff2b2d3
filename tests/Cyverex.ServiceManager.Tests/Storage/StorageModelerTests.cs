using Cyverex.ServiceManager.Storage;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.Schema;
using log4net;
using Microsoft.OData.Edm;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Storage;

/// <summary>
/// The DDL that the storage modelers write for a schema class, through DatabaseModelerFactory as the
/// storage module joins it; the database answers through fakes that record each command.
/// </summary>
public class StorageModelerTests
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(StorageModelerTests));

    private static (IDatabaseModelerFactory Factory, List<string> Executed) CreateFactory(
        int databaseVersion, int schemaVersion, string[] presentTables, string[] presentColumns)
    {
        var executed = new List<string>();
        var tables = new HashSet<string>(presentTables, StringComparer.OrdinalIgnoreCase);
        var schema = FakeOf<IDatabaseSchema>.Create((method, args) => method.Name switch
        {
            nameof(IDatabaseSchema.IsTablePresent) => tables.Contains((string)args[0]!),
            nameof(IDatabaseSchema.IsColumnPresent) => presentColumns.Contains((string)args[1]!, StringComparer.OrdinalIgnoreCase),
            // The indexes of a table that was already there are there too.
            nameof(IDatabaseSchema.IsIndexPresent) => presentTables.Contains((string)args[1]!, StringComparer.OrdinalIgnoreCase),
            _ => null,
        });
        var commands = FakeOf<IDatabaseCommands>.Create((method, args) =>
        {
            if (method.Name == nameof(IDatabaseCommands.TryExecuteAsync) && args[0] is string sql)
            {
                executed.Add(sql);
                // A created table is there for the commands that follow, as in the database.
                var created = System.Text.RegularExpressions.Regex.Match(sql, @"^CREATE TABLE \[(\w+)\]");
                if (created.Success)
                {
                    tables.Add(created.Groups[1].Value);
                }
                return Task.FromResult(new CommandExecutionResult { Command = sql });
            }
            return null;
        });
        var metadata = FakeOf<IDatabaseMetadata>.Create((method, args) => method.Name switch
        {
            nameof(IDatabaseMetadata.GetDatabaseVersion) => databaseVersion,
            "get_" + nameof(IDatabaseMetadata.SchemaVersion) => schemaVersion,
            _ => null,
        });
        var factory = new DatabaseModelerFactory(new ModelerConditions(schema, Log), metadata, commands, schema, Log);
        return (factory, executed);
    }

    [Fact]
    public async Task ArchiveDatabases_NewDatabase_CreatesTableWithTemplateColumnsAndIndexes()
    {
        var (factory, executed) = CreateFactory(400, 400, Array.Empty<string>(), Array.Empty<string>());
        var modeler = factory.Create("Archives");

        await new ArchiveDatabaseStorageInitializer(Log).InitAsync(modeler);
        var results = await modeler.SaveAsync();

        Assert.Equal(3, executed.Count);
        Assert.All(results, r => Assert.False(r.ExecutionResult.Failed));
        var create = executed[0];
        Assert.StartsWith("CREATE TABLE [ArchiveDatabases] ([persistentId] bigint NOT NULL IDENTITY,", create);
        // The directory-object template brings the id, audit, name and description columns before the table's own.
        foreach (var column in new[]
        {
            "[id] uniqueidentifier NOT NULL DEFAULT (newsequentialid())",
            "[builtIn] bit NOT NULL",
            "[createdDateTime] datetime2 NOT NULL",
            "[categories] nvarchar(max) NULL",
            "[name] nvarchar(450) NOT NULL",
            "[description] nvarchar(max) NULL",
            "[disabled] bit NOT NULL DEFAULT (0)",
            "[databaseType] int NOT NULL DEFAULT (0)",
            "[attached] bit NOT NULL DEFAULT (0)",
        })
        {
            Assert.Contains(column, create);
        }
        Assert.EndsWith("CONSTRAINT [PK_ArchiveDatabases] PRIMARY KEY CLUSTERED ([persistentId]))", create);
        Assert.Equal("CREATE UNIQUE INDEX [IX_ArchiveDatabases_id] ON [ArchiveDatabases] ([id])", executed[1]);
        Assert.Equal("CREATE INDEX [IX_ArchiveDatabases_name] ON [ArchiveDatabases] ([name])", executed[2]);
    }

    [Fact]
    public async Task ArchiveDatabases_OlderDatabase_AddsOnlyTheMissingColumnsOfTheUpgrade()
    {
        // Version 351 predates the upgrade to 352; "categories" is already there, the table and its indexes too.
        var (factory, executed) = CreateFactory(351, 400, new[] { "ArchiveDatabases" },
            new[] { "persistentId", "id", "builtIn", "createdDateTime", "lastModifiedDateTime", "categories", "name", "databaseType", "attached" });
        var modeler = factory.Create("Archives");

        await new ArchiveDatabaseStorageInitializer(Log).InitAsync(modeler);
        await modeler.SaveAsync();

        Assert.Equal(new[]
        {
            "ALTER TABLE [ArchiveDatabases] ADD [disabled] bit NOT NULL DEFAULT (0)",
            "ALTER TABLE [ArchiveDatabases] ADD [description] nvarchar(max) NULL",
        }, executed);
    }

    [Fact]
    public async Task DecimalProperty_NewTable_ColumnKeepsFractionalDigits()
    {
        var (factory, executed) = CreateFactory(400, 400, Array.Empty<string>(), Array.Empty<string>());
        var modeler = factory.Create("Prices");
        var amount = new EdmEntityType("cyverex.graph", "price").AddStructuralProperty("amount", EdmPrimitiveTypeKind.Decimal);

        modeler.AddTable("Prices", TableTemplate.Raw, false).Add(amount);
        await modeler.SaveAsync();

        // A price such as 9.99 is stored with its cents, not rounded to 10.
        Assert.Contains("[amount] decimal(38,18) NULL", executed[0]);
    }
}
