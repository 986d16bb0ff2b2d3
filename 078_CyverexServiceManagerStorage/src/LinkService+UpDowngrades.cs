/*
 * CorrectMissingLinkTablesAsync registers schema upgrade handlers with the modeler for versions
 * 154, 180 and 205. The handlers for 180 and 205 go through every table returned by
 * GetLinkTablesAsync. For each table they request an index on the left id, type id and right id
 * columns, and key-prefix normalization of the left and right id columns, each marked
 * IgnoreDuplicates.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.SQL;
using MoreLinq;

namespace Cyverex.ServiceManager.Storage;

public partial class LinkService
{
    public async Task CorrectMissingLinkTablesAsync(IDatabaseModeler modeler)
    {
        var definitions = await LoadDefinitionsAsync();
        var linkTables = definitions.Select(a => a.LinkTable).Distinct().ToArray();

        modeler.AddUpgrade(154, UpgradeVersion153);
        await modeler.AddUpgradeAsync(180, UpgradeVersion179);
        await modeler.AddUpgradeAsync(205, UpgradeVersion204);
    }

    /// <summary>
    /// Creates the indices if they do not already exist
    /// </summary>
    private async Task UpgradeVersion179(IDatabaseUpgrade upgrade)
    {
        foreach (var linkTable in await GetLinkTablesAsync())
        {
            // The index covers left id, type id and right id, in that column order.
            upgrade.GetIndexByColumns(linkTable, new[] {
                LinkValueProps.LeftId,
                LinkValueProps.TypeId,
                LinkValueProps.RightId }).IgnoreDuplicates();
        }
    }

    private async Task UpgradeVersion204(IDatabaseUpgrade upgrade)
    {
        (await GetLinkTablesAsync()).ForEach(linkTable =>
        {
            upgrade.GetColumnKeyPrefixNormalize(linkTable, LinkValueProps.LeftId).IgnoreDuplicates();
            upgrade.GetColumnKeyPrefixNormalize(linkTable, LinkValueProps.RightId).IgnoreDuplicates();
        });
    }
}
