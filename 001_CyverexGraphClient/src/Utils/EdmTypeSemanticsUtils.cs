using System.Reflection;
using Microsoft.OData.Edm;

namespace Cyverex.Graph.Client.Utils
{
    /// <summary>
    /// Helper class with some methods to workaround current EDM limitations
    /// </summary>
    public static class EdmTypeSemanticsUtils
    {
        /// <summary>
        /// This method clears implicity internal hash cache. Useful when user controlled decisions must be honored instead of current semantics (e.g. extensible enums with flags)
        /// </summary>
        public static void ClearBaseTypeCache()
        {
            // Reads a private static field of the OData EDM library by reflection; each guard
            // below turns a missing or differently typed field into a silent no-op instead of an
            // exception.
            var field = typeof(EdmTypeSemantics).GetField("baseTypeCache", BindingFlags.NonPublic | BindingFlags.Static);
            if (field == null) return;
            var currentValue = field.GetValue(null);
            if (currentValue == null) return;
            // Only the exact ConcurrentDictionary shape is cleared, so entries are dropped and
            // later lookups repopulate the cache on demand.
            if (!(currentValue is System.Collections.Concurrent.ConcurrentDictionary<IEdmStructuredType, System.Collections.Generic.HashSet<IEdmStructuredType>>)) return;
            ((System.Collections.Concurrent.ConcurrentDictionary<IEdmStructuredType, System.Collections.Generic.HashSet<IEdmStructuredType>>)currentValue).Clear();
        }
    }
}
