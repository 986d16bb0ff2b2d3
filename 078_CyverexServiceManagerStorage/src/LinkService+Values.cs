/*
 * ResolveOrInsertDefinitionAsync returns the cached definition equal to the one given. If there is
 * none, it creates the named link table, inserts the definition in its own transaction and reloads
 * the cache, so that later calls find the new entry.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Rest.Common.Operators;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.SQL;
using ServiceManagerResources = Cyverex.ServiceManager.Resources.Resources;

namespace Cyverex.ServiceManager.Storage;

public partial class LinkService
{
    public async Task<LinkDefinition> ResolveOrInsertDefinitionAsync(LinkDefinition definition)
    {
        // SingleOrDefault throws if the cache holds more than one equal definition.
        var resolvedDefinition = definitions.SingleOrDefault(d => d.Equals(definition));

        if (resolvedDefinition is null)
        {
            await storageRetry.ExecuteAsync(async () =>
            {
                using var scope = await commands.CreateTransactionScopeAsync();

                // When LinkTable is null, no table is created here.
                if (definition.LinkTable != null)
                {
                    await CreateLinkTableAsync(definition.LinkTable);
                }

                definition = await InsertDefinitionAsync(definition, scope.Instance);
                scope.Instance.Commit();
            });
            definitions = await storageRetry.ExecuteAsync(() => LoadDefinitionsAsync());
            logger.Info($"An unknown link definition was used to create {definition.LeftType} < {definition.Relation} > {definition.RightType}  {definition.Flags}");
        }

        // When a match exists it is returned unchanged. Otherwise the definition returned by
        // InsertDefinitionAsync is returned, not the object from the reloaded cache.
        return resolvedDefinition ?? definition;
    }
}
