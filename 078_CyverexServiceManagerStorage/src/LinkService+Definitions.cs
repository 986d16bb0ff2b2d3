/*
 * Registers link definitions supplied by the builders and updates them in storage. Under the
 * maintenance lock and one transaction, each definition either updates the stored row it equals,
 * taking that row's Id, or is inserted. The in-memory definitions list ends up holding the
 * registered objects. UpdateDefinitionAsync writes one definition's columns to the LinkDefinition
 * table, matched by Id.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.SQL;

namespace Cyverex.ServiceManager.Storage;

public partial class LinkService
{
    public async Task InitializeAsync()
    {
        // SelectMany is deferred, so the builders' definitions are produced when the loop
        // enumerates them, again on each retry attempt.
        var registration = linkDefBuiders.GetInstances().SelectMany(builder => builder.GetDefinitions());

        await storageRetry.ExecuteAsync(async () =>
        {
            using var maintenanceLocker = await maintenanceLock.AccessStorageAsync();
            // Reloaded inside the retry so each attempt starts from stored state, not from a list
            // changed by a failed attempt.
            definitions = await LoadDefinitionsAsync();
            using var scope = await commands.CreateTransactionScopeAsync();

            foreach (var item in registration)
            {
                // A definition flagged for right-side security checks but with no right type gets
                // "ExternalLinks".
                if (item.Flags.HasFlag(LinkFlags.SecurityCheckRight) && string.IsNullOrEmpty(item.RightType))
                {
                    item.RightType = "ExternalLinks";
                }

                var definition = definitions.FirstOrDefault(a => a.Equals(item));

                if (definition is not null)
                {
                    item.Id = definition.Id;
                    await UpdateDefinitionAsync(item, scope.Instance);

                    // Swaps the stored entry for the registered object, so the list carries the
                    // new values with the reused Id.
                    definitions.Remove(item);
                    definitions.Add(item);
                }
                else
                {
                    var def = definitions;
                    def.Add(await InsertDefinitionAsync(item, scope.Instance));
                }
            }

            // Nothing is committed until every registered definition has been written.
            scope.Instance.Commit();
        });
    }

    public async Task UpdateDefinitionAsync(LinkDefinition definition, ITransactionScope scope)
    {
        // Only link-record definitions get the default table assigned to the object itself.
        if (definition.LinkTable == null && IsLinkRecordDefinition(definition))
        {
            definition.LinkTable = defaultLinkTable;
        }

        var updateRequest = commands.CreateUpdateRequest();

        updateRequest.AddParameter(LinkDefProps.Description, definition.Description);
        updateRequest.AddParameter(LinkDefProps.Flags, definition.Flags);
        updateRequest.AddParameter(LinkDefProps.LeftType, definition.LeftType);
        updateRequest.AddParameter(LinkDefProps.Relation, definition.Relation);
        updateRequest.AddParameter(LinkDefProps.RightType, definition.RightType);
        updateRequest.AddParameter(LinkDefProps.UniqueId, definition.UniqueId);
        updateRequest.AddParameter(LinkDefProps.BackLink, definition.BackLink);
        updateRequest.AddParameter(LinkDefProps.RightKey, definition.RightKey);
        updateRequest.AddParameter(LinkDefProps.LeftKey, definition.LeftKey);
        // Other definitions still send the default table when theirs is null, but keep null on the
        // object.
        updateRequest.AddParameter(LinkDefProps.LinkTable, definition.LinkTable ?? defaultLinkTable);

        // The parameters are built once; only execution and logging repeat on retry.
        await storageRetry.ExecuteAsync(async () =>
        {
            var condition = new SimpleCommandCondition()
            {
                Key = LinkDefProps.Id,
                KeyValue = definition.Id.ToString(),
            };

            await updateRequest.ExecuteAsync(new[] { condition }, "LinkDefinition", scope);

            logger.Info($"Link definition updated {definition.Id}. {definition.LeftType} > {definition.Relation} > {definition.RightType} ({definition.Flags})");
        });
    }
}
