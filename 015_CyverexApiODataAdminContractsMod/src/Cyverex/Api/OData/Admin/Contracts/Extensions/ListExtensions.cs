/*
 * List helpers that treat element 0 as a first slot. GetFirst returns null for a null or empty
 * list, and SetFirst puts a value at index 0 without leaving a duplicate, as judged by the
 * comparer.
 */
using System;
using System.Collections.Generic;

namespace Cyverex.Api.OData.Admin.Contracts.Extensions
{
    internal static class ListExtensions
    {
        internal static T GetFirst<T>(this List<T> list) where T : class
        {
            if (list == null || list.Count <= 0)
            {
                return default(T);
            }

            return list[0];
        }

        internal static void SetFirst<T>(this List<T> list, T value, IEqualityComparer<T> comparer)
        {
            if (list == null)
                throw new ArgumentNullException(nameof(list));

            if (comparer == null)
                throw new ArgumentNullException(nameof(comparer));

            int index = list.FindIndex(c => comparer.Equals(c, value));

            if (index == 0)
            {
                return;
            }

            // A match further down is removed before the insert, so only one copy stays; e.g. [a,
            // B, c] with b and a case-insensitive comparer becomes [b, a, c].
            if (index > 0)
            {
                list.RemoveAt(index);
            }

            list.Insert(0, value);
        }
    }
}
