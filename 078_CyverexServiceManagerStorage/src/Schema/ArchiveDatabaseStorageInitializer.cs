/*
 * Defines the "Archives" storage initializer. When the modeler reports an upgrade in progress, it
 * first registers an upgrade step that adds three columns to ArchiveDatabases. On every call it
 * then declares the ArchiveDatabases table with its type and attached columns and a name index.
 */
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;

namespace Cyverex.ServiceManager.Storage.Schema;

public sealed class ArchiveDatabaseStorageInitializer
    : IStorageInitializer
{
    private readonly ILog logger;

    public ArchiveDatabaseStorageInitializer(
        ILog logger)
    {
        this.logger = logger;
    }

    #region Interface Implementations

    public string Name => "Archives";

    public async Task InitAsync(
        IDatabaseModeler modeler)
    {
        // The upgrade step is registered before the table is declared, and only while an upgrade
        // is in progress; on other runs no upgrade step is added.
        if (modeler.IsUpgradeInProgress) await UpgradeAsync(modeler);

        // Create non existing tables.

        modeler.AddTable("ArchiveDatabases", TableTemplate.DirectoryObject, true)
            .AddInt("databaseType", false, 0)
            .AddBool("attached", false, false)
            .AddIndex("name")
            ;
    }

    #endregion

    #region Implementation

    #region Upgrading

    private Task UpgradeAsync(
        IDatabaseModeler modeler)
    {
        // Ties UpgradeVersion351 to schema version 352. The method does no asynchronous work, so
        // it returns an already completed task.
        modeler.AddUpgrade(
            352,
            UpgradeVersion351);
        return Task.CompletedTask;
    }

    private void UpgradeVersion351(
        IDatabaseUpgrade upgrade)
    {
        upgrade
            .GetTable("ArchiveDatabases")

            // New columns.
            .AddText("categories", int.MaxValue, true, null)
            .AddBool("disabled", false, false)
            .AddText("description", int.MaxValue, true, null)
            ;
    }

    #endregion

    #endregion
}
