/*
 * Unwraps a PowerShell PSObject to its base object and returns it as IEnumerable. It returns null
 * when the input is null or not enumerable; a string counts as enumerable.
 */
using System.Collections;
using System.Management.Automation;

namespace Cyverex.PolicyManager.Common
{
    public static class PsValueUtils
    {
        public static IEnumerable GetEnumerable(object obj)
        {
            if (obj == null)
            {
                return null;
            }

            if (obj is PSObject && ((PSObject) obj).BaseObject != null)
            {
                return ((PSObject) obj).BaseObject as IEnumerable;
            }

            return obj as IEnumerable;
        }
    }
}
