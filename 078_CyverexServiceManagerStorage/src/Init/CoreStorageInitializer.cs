/*
 * Defines the StorageJobs and StorageCommands tables, which record storage initialization jobs and
 * the commands each job ran. It declares how those tables link to each other and to
 * MaintenanceSettings, and binds both tables to their entity types. InitAsync calls the upgrade
 * hook when an upgrade is in progress; the hook does nothing. It then adds both tables.
 * GetDefinitions returns two key links, and RegisterTablesAsync maps each table to a model type.
 * Its Priority is int.MinValue, the smallest possible int, while CommonStorageInitializer uses 1.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Storage;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.Schema;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Init;

/// <summary>
/// Bootstraps the tables designed to support storage.
/// </summary>
public sealed class CoreStorageInitializer : IStorageInitializer, ITableSchemaBuilder, ILinkDefintionBuilder
{
    private readonly log4net.ILog logger;

    /// <summary>
    /// Creates a new class instance.
    /// </summary>
    public CoreStorageInitializer(log4net.ILog logger)
    {
        this.logger = logger;
    }

    /// <inheritdoc />
    public string Name => "Core";

    /// <summary>
    /// The priority order in which this instance should be processed compared to other instances.
    /// </summary>
    public int Priority => int.MinValue;

    ///<inheritdoc />
    public async Task InitAsync(IDatabaseModeler modeler)
    {
        // UpgradeAsync returns a completed task without registering any steps, so this branch
        // leaves the schema unchanged.
        if (modeler.IsUpgradeInProgress)
        {
            await UpgradeAsync(modeler);
        }

        //Storage Jobs
        modeler.AddTable("StorageJobs", TableTemplate.PersistentEntity).AddName(450)
                .AddDate("startedDateTime")
                .AddDate("stoppedDateTime")
                .AddEnum<executionResult>("result", true, executionResult.none)
                .AddInt("databaseVersion")
                .AddInt("commandCount")
                .AddGuid("componentId", true);

        // Each command row points at its job through jobId. That column is indexed and is the
        // RightKey of the job-to-commands link.
        modeler.AddTable("StorageCommands", TableTemplate.PersistentEntity)
                .AddText("targetName", 128, true)
                .AddText("commandText", int.MaxValue, true)
                .AddDate("startedDateTime")
                .AddDate("stoppedDateTime")
                .AddText("module", 128, true)
                .AddEnum<executionResult>("result", true, executionResult.none)
                .AddInt("databaseVersion")
                .AddInt("executionAttempts")
                .AddInt("affectedRowCount")
                .AddText("errors", int.MaxValue, true)
                .AddGuid("jobId")
                .AddIndex("jobId");
    }

    /// <summary>
    /// These fixed GUIDs are the UniqueId values of the two links in GetDefinitions. Changing one
    /// gives that link a new identity.
    /// </summary>
    private readonly Guid jobCommands = new("DFDB0509-8905-4758-90F6-130B3513055A");
    private readonly Guid settingsJobs = new("A5B0686A-3FAC-4BCE-927E-A5C70B344B19");

    /// <inheritdoc />
    public IEnumerable<LinkDefinition> GetDefinitions() => new LinkDefinition[]
    {
        new(){
                    // Only this link sets HasBacklink together with BackLink "job", so a command
                    // can reach its job. The settings-to-jobs link sets no backlink and joins on
                    // StorageJobs.componentId.
                    Flags = LinkFlags.HasBacklink | LinkFlags.External | LinkFlags.KeyLink,
                    LeftType ="StorageJobs",
                    Relation = "commands",
                    RightType = "StorageCommands",
                    UniqueId = jobCommands,
                    RightKey = "jobId",
                    BackLink = "job"
                    },
        new(){
                    Flags = LinkFlags.External | LinkFlags.KeyLink,
                    LeftType = "MaintenanceSettings",
                    Relation = "initJobs",
                    RightType = "StorageJobs",
                    RightKey="componentId",
                    UniqueId=settingsJobs
                    }
    };

    /// <inheritdoc />
    public Task RegisterTablesAsync(IEntitySchemaRegistry storageRegistry)
    {
        // Both registrations are synchronous, so the method returns Task.CompletedTask instead of
        // being async.
        storageRegistry.RegisterEntity<storageInitializationJob>("StorageJobs");
        storageRegistry.RegisterEntity<storageInitializationCommand>("StorageCommands");
        return Task.CompletedTask;
    }

    /// <summary>
    /// No upgrade steps exist for these tables; the method returns an already completed task.
    /// </summary>
    private Task UpgradeAsync(IDatabaseModeler modeler)
    {
        return Task.CompletedTask;
    }
}
