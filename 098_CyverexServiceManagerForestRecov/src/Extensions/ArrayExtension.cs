/*
 * Collection helpers that tolerate null. Combine copies both sequences into a new array and treats
 * a null side as empty. IsNullOrEmpty is true for null or for a sequence with no items.
 */
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.ForestRecovery.Extensions
{
    public static class ArrayExtension
    {
        #region " Methods "

        public static T[] Combine<T>(this IEnumerable<T> en1, IEnumerable<T> en2)
        {
            var list = new List<T>();
            if (en1 != null)
            {
                list.AddRange(en1);
            }
            if (en2 != null)
            {
                list.AddRange(en2);
            }
            return list.ToArray();
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> array) => array is null || !array.Any();

        #endregion
    }
}
