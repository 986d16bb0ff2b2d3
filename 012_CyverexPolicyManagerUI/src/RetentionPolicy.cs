using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// A rule's node in the left tree; BaseRule is the rule it shows.
    /// </summary>
    public abstract class RetentionPolicy : LeftTreeItem
    {
        public PolicyRule BaseRule { get; set; }
    }
}
