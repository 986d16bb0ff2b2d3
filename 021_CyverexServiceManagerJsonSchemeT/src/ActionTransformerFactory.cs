/*
 * Resolves the transformer for an action name by looking the name up in an immutable catalog that
 * maps names to transformer types, then fetching that type from the service provider. A null name
 * or one missing from the map falls back to ActionTransformer, so every call asks the provider for
 * some type.
 */
#nullable enable

using System;
using System.Collections.Immutable;
using Cyverex.ServiceManager.JsonScheme.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Contracts.Commands;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Paths;
using Cyverex.ServiceManager.JsonScheme.Strings;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts;

namespace Cyverex.ServiceManager.JsonScheme.Transformers;

internal class ActionTransformerFactory : IActionTransformerFactory
{
    private readonly IServiceProvider serviceProvider;
    private readonly ActionTransformersCatalog catalog;

    public ActionTransformerFactory(IServiceProvider serviceProvider, ActionTransformersCatalog catalog)
    {
        this.serviceProvider = serviceProvider;
        this.catalog = catalog;
    }

    public IActionTransformer Create(string? actionName)
    {
        Type? actionTransformerType = null;
        // When the name is missing, TryGetValue sets actionTransformerType to null, which sends
        // control to the fallback on the next line.
        if (actionName != null) catalog.actionTransfomersMap.TryGetValue(actionName, out actionTransformerType);
        if (actionTransformerType == null) actionTransformerType = typeof(ActionTransformer);

        return (IActionTransformer)serviceProvider.GetService(actionTransformerType);
    }
}

internal record ActionTransformersCatalog(
    ImmutableDictionary<string, Type> actionTransfomersMap);
