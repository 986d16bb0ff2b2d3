/*
 * Names for well-known job variables. Each nameof gives the constant's own name: ActionName is the
 * string "ActionName", so renaming a constant changes its value.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Jobs.Contracts
{
    public static class KnownJobVariables
    {
        public const string ActionName = nameof(ActionName);

        public const string Action = nameof(Action);

        public const string LastAction = nameof(LastAction);

        public const string ActionConfig = nameof(ActionConfig);

        public const string ExecutionHistoryItem = nameof(ExecutionHistoryItem);
    }
}
