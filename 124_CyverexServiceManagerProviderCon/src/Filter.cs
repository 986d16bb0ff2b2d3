using System.Collections.Generic;
using System;
using System.Linq;

namespace Cyverex.ServiceManager.Provider.Contracts
{
    /// <summary>
    /// Helper class to build OData filter expressions
    /// </summary>
    public static class Filter
    {
        /// <summary>
        /// Aggregates multiple filters with an `and` statement
        /// </summary>
        /// <param name="filters">The filters to join</param>
        /// <returns>The resulting aggregated filter or empty <see cref="string"/> if <paramref name="filters"/> is <see langword="null"/> or <see cref="string.Empty"/></returns>
        /// <remarks>The filters do not need to contain surrounding parenthesis as this method handles it automatically</remarks>
        public static string And(params string[] filters)
        {
            return AndJoin(filters);
        }

        /// <summary>
        /// Aggregates multiple filters with an `and`
        /// </summary>
        /// <param name="filters">The filters to join</param>
        /// <returns>The resulting aggregated filter or empty <see cref="string"/> if <paramref name="filters"/> is <see langword="null"/> or <see cref="string.Empty"/></returns>
        /// <remarks>The filters do not need to contain surrounding parenthesis as this method handles it automatically</remarks>
        public static string And(IEnumerable<string> filters)
        {
            return AndJoin(filters);
        }

        /// <summary>
        /// Aggregates multiple filters with an `or`
        /// </summary>
        /// <param name="filters">The filters to join</param>
        /// <returns>The resulting aggregated filter or empty <see cref="string"/> if <paramref name="filters"/> is <see langword="null"/> or <see cref="string.Empty"/></returns>
        /// <remarks>The filters do not need to contain surrounding parenthesis as this method handles it automatically</remarks>
        public static string Or(params string[] filters)
        {
            return OrJoin(filters);
        }

        /// <summary>
        /// Aggregates multiple filters with an `or`
        /// </summary>
        /// <param name="filters">The filters to join</param>
        /// <returns>The resulting aggregated filter or empty <see cref="string"/> if <paramref name="filters"/> is <see langword="null"/> or <see cref="string.Empty"/></returns>
        /// <remarks>The filters do not need to contain surrounding parenthesis as this method handles it automatically</remarks>
        public static string Or(IEnumerable<string> filters)
        {
            return OrJoin(filters);
        }

        /// <summary>
        /// Aggregates multiple filters with an `and`
        /// </summary>
        /// <param name="filter">The filter to join, first value</param>
        /// <param name="moreFilters">Additional filters to join</param>
        /// <returns>The resulting aggregated filter or empty <see cref="string"/> if <paramref name="filter"/> and <paramref name="moreFilters"/> are both <see langword="null"/> or empty</returns>
        /// <remarks>The filters do not need to contain surrounding parenthesis as this method handles it automatically</remarks>
        public static string And(string filter, IEnumerable<string> moreFilters)
        {
            // Returns a single filter unchanged without wrapping it in parentheses, whereas
            // joining wraps every part.
            if (moreFilters is null || !moreFilters.Any()) return filter ?? string.Empty;
            if (string.IsNullOrEmpty(filter)) return AndJoin(moreFilters);
            // The first filter is appended last, so it appears at the end of the joined
            // expression.
            return AndJoin(moreFilters.Append(filter));
        }

        /// <summary>
        /// Aggregates multiple filters with an `and`
        /// </summary>
        /// <param name="filters">The filter to join, first value</param>
        /// <param name="moreFilters">Additional filters to join</param>
        /// <returns>The resulting aggregated filter or empty <see cref="string"/> if <paramref name="filters"/> and <paramref name="moreFilters"/> are both <see langword="null"/> or empty</returns>
        /// <remarks>The filters do not need to contain surrounding parenthesis as this method handles it automatically</remarks>
        public static string And(IEnumerable<string> filters, IEnumerable<string> moreFilters)
        {
            // If both sequences are null or empty, the result is an empty string.
            if (filters is null || !filters.Any()) return AndJoin(moreFilters?.ToArray());
            if (moreFilters is null || !moreFilters.Any()) return AndJoin(filters.ToArray());
            return AndJoin(filters.Concat(moreFilters).ToArray());
        }

        /// <summary>
        /// Parts are joined with " and " without an outer pair of parentheses, so callers that
        /// combine the result further wrap it through Normalize.
        /// </summary>
        private static string AndJoin(IEnumerable<string> filters)
        {
            if (filters is null || !filters.Any()) return string.Empty;

            return string.Join(" and ", Normalize(filters));
        }

        private static string OrJoin(IEnumerable<string> filters)
        {
            if (filters is null || !filters.Any()) return string.Empty;

            // The outer parentheses keep the or-group intact when it is later and-joined. A single
            // filter "a" gives "((a))".
            return "(" + string.Join(" or ", Normalize(filters)) + ")";
        }

        //Protects filters from double wrapping in parenthesis
        private static IEnumerable<string> Normalize(IEnumerable<string> filters)
        {
            if (filters is null || !filters.Any()) return Enumerable.Empty<string>();

            // Null and empty filters are skipped and duplicates are removed after wrapping, so "x"
            // and "(x)" count as one. If every part is empty, And returns "" but Or returns "()".
            return filters.Where(n => !string.IsNullOrEmpty(n)).Select(n => Normalize(n)).Distinct().ToArray();
        }

        internal static string Normalize(string value)
        {
            // A value is left as is only when its first parenthesis closes at the last character,
            // so "(a) or (b)" gets wrapped. The value must not be null.
            if (value.StartsWith('(') && value.EndsWith(')') && ClosesAtEnd(value)) return value;

            return "(" + value + ")";
        }

        private static bool ClosesAtEnd(string value)
        {
            var depth = 0;
            for (var i = 0; i < value.Length; i++)
            {
                if (value[i] == '(') depth++;
                else if (value[i] == ')') depth--;
                if (depth == 0) return i == value.Length - 1;
            }
            return false;
        }
    }

}
