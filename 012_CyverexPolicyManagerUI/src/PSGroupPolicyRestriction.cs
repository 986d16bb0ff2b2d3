using System.Windows;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// A restricted group rule's node in the left tree.
    /// </summary>
    public class PSGroupPolicyRestriction : PSGroupPolicy
    {
        public PSGroupPolicyRestriction(PolicyRule initPolicy, ConfigWindowViewModel parentVM, Window hwnd)
            : base(initPolicy, parentVM, hwnd)
        {
        }
    }
}
