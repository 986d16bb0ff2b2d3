/*
 * Supplies built-in command bar items: leading ones built from a scheme path and new-object
 * actions, and closing ones that depend on whether delete is supported.
 */
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Contracts.Commands;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Contracts;

public interface IBuiltinActionTransformer
{
    IEnumerable<CommandBarItem> CreateLeadingCommands(string schemePath, NewObjectActionInfo[] actions);
    IEnumerable<CommandBarItem> CreateClosingCommands(bool isDeleteSupported);
}
