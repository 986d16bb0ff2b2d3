/*
 * Holds a display Name together with the ConflictResolutionMode value it stands for.
 */
using Cyverex.PolicyManager.Common.Policies;

namespace Cyverex.PolicyManagerUI.Dialogs.ActionScopePicker
{
    public class ConflictResolutionItem
    {
        public string Name { get; set; }
        public ConflictResolutionMode Value { get; set; }

    }
}
