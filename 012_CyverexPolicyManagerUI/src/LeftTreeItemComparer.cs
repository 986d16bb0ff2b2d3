/*
 * Orders tree items so runbooks come before other items, comparing names ordinally within each
 * kind.
 */
using System.Collections.Generic;

namespace Cyverex.PolicyManagerUI
{
    public class LeftTreeItemComparer : IComparer<LeftTreeItem>
    {
        public int Compare(LeftTreeItem stringA, LeftTreeItem stringB)
        {
            if (!stringA.IsRunbook && !stringB.IsRunbook)
            {
                return string.CompareOrdinal(stringA.ItemName, stringB.ItemName);
            }
            if (stringA.IsRunbook && stringB.IsRunbook)
            {
                return string.CompareOrdinal(stringA.ItemName, stringB.ItemName);
            }
            if (stringA.IsRunbook && !stringB.IsRunbook)
            {
                return -1;
            }
            if (!stringA.IsRunbook && stringB.IsRunbook)
            {
                return 1;
            }
            // The four checks above cover every combination of the two flags, so this return is
            // not reached.
            return 0;
        }
    }
}
