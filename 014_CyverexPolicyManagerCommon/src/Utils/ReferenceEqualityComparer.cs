/*
 * Compares objects by identity only. Equals uses reference equality on object operands, and
 * GetHashCode uses the runtime identity hash, so any Equals or GetHashCode the objects override is
 * ignored.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Cyverex.PolicyManager.Common.Utils
{
    /// <summary>
    /// Comparer that implements strict check by object reference
    /// </summary>
    public class ReferenceEqualityComparer : EqualityComparer<object>
    {
        public override bool Equals(object x, object y)
        {
            return x == y;
        }

        public override int GetHashCode(object obj)
        {
            if (obj == null)
            {
                // Null hashes to zero, which matches Equals treating two nulls as equal.
                return 0;
            }

            return RuntimeHelpers.GetHashCode(obj);
        }
    }
}
