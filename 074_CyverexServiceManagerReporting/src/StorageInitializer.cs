/*
 * Describes the Reports storage table and its schema upgrades to the database modeler. InitAsync
 * first registers the upgrade steps if the modeler reports an upgrade in progress. It then
 * declares the table on the directory object template, with its columns and a unique index. The
 * upgrade steps change the existing table through IDatabaseUpgrade.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;

namespace Cyverex.ServiceManager.Reporting;

/// <summary>
///     Represents a custom <see cref="IStorageInitializer" /> that implements the operational contract context
///     initalisation to the table "Reports".
/// </summary>
public sealed class StorageInitializer : IStorageInitializer
{
    private readonly ILog logger;

    /// <summary>
    ///     Initializes a new instance of <see cref="StorageInitializer" />.
    /// </summary>
    /// <param name="logger">The instance of <see cref="ILog" />.</param>
    public StorageInitializer(ILog logger)
    {
        this.logger = logger;
    }

    /// <inheritdoc />
    public string Name => "Reports";

    /// <inheritdoc />
    public async Task InitAsync(IDatabaseModeler modeler)
    {
        // Upgrade steps are registered only during an upgrade, but the table declaration below
        // runs in every case.
        if (modeler.IsUpgradeInProgress) await UpgradeAsync(modeler);

        // The unique index rejects a second report with the same name, creation time and format.
        modeler.AddTable("Reports", TableTemplate.DirectoryObject)
            .AddText("contentType", 450)
            .AddText("path", int.MaxValue, true)
            .AddInt64("size", true, default)
            .AddInt("format", false, 0)
            .AddBool("exported", false, false)
            .AddGuid("ownerId", true)
            .AddIndex("IX_Reports_name_date_format",
                unique: true,
                "name",
                "createdDateTime",
                "format");
    }

    private Task UpgradeAsync(IDatabaseModeler modeler)
    {
        // Each step is registered under the number passed to AddUpgrade, here 351 and 356.
        modeler.AddUpgrade(351, UpgradeVersion350);
        modeler.AddUpgrade(356, UpgradeVersion355);
        return Task.CompletedTask;
    }

    private void UpgradeVersion350(IDatabaseUpgrade upgrade)
    {
        upgrade.GetTable("Reports")
            .RenameColumn("Categoriess", "categories");
    }

    private void UpgradeVersion355(IDatabaseUpgrade upgrade)
    {
        // Order matters here. Rows without objectType and with exported 0 become
        // changeHistoryReport, and those with exported 1 become genericExportReport. The last
        // command reaches only rows that still lack objectType after the first two.
        upgrade.GetTable("Reports")
            .AddInheritance()
            .RawUpdateCommand("objectType = 'cyverex.graph.changeHistoryReport', jsonBlob = " +
                             "'{\"objectType\": \"cyverex.graph.changeHistoryReport\", \"entityType\": \"cyverex.graph.historyRecord\"}'" +
                             " WHERE exported = 0 AND objectType IS NULL")
            .RawUpdateCommand("objectType = 'cyverex.graph.genericExportReport', jsonBlob = " +
                             "'{\"objectType\": \"cyverex.graph.genericExportReport\"}'" +
                             " WHERE exported = 1 AND objectType IS NULL")
            .RawUpdateCommand("objectType = 'cyverex.graph.report', jsonBlob = '{\"objectType\": \"cyverex.graph.report\"}'" +
                             " WHERE objectType IS NULL");
    }
}
