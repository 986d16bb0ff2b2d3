/*
 * Tests whether an OData path template reads as a prefix, then body segments, then an optional
 * suffix and trailing option. IsHandle matches the prefix with StartsWith, strips option and
 * suffix from the end, and requires the middle to split away entirely on the body strings. All
 * four arrays are sorted longest-first so a longer alternative wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using EnsureThat;

namespace Cyverex.ServiceManager.Configuration.Routing.Helpers
{
    /// <summary>
    /// Provides long path parser.
    /// </summary>
    internal sealed class LongPathParser
    {
        internal static readonly string[] Body = new string[] { "/navigation/key", "/cast/navigation/key" };

        private readonly string[] prefixes;
        private readonly string[] body;
        private readonly string[] suffixes;
        private readonly string[] options;
        private readonly bool suffixRequired;

        /// <summary>
        /// The arrays are kept by reference and sorted in place, so the caller's arrays are
        /// reordered.
        /// </summary>
        internal LongPathParser(string[] prefixes, string[] body, string[] suffixes = null, string[] numbers = null)
        {
            _ = EnsureArg.IsNotNull(prefixes, nameof(prefixes));
            _ = EnsureArg.IsNotNull(body, nameof(body));
            this.prefixes = prefixes;
            this.body = body;
            this.suffixes = suffixes ?? Array.Empty<string>();
            this.options = numbers ?? Array.Empty<string>();
            // For example {"/$value"} makes the suffix required, while {"", "/$value"} lets a
            // template end without one.
            this.suffixRequired = this.suffixes.Length != 0 && this.suffixes.All(c => c != string.Empty);

            Array.Sort(this.prefixes, StringLengthComparer.InstanceDesc);
            Array.Sort(this.body, StringLengthComparer.InstanceDesc);
            Array.Sort(this.suffixes, StringLengthComparer.InstanceDesc);
            Array.Sort(this.options, StringLengthComparer.InstanceDesc);
        }

        internal bool IsHandle(string template)
        {
            string prefix = prefixes.FirstOrDefault(c => template.StartsWith(c));
            if (prefix == null)
                return false;

            int start = prefix.Length;
            int end = template.Length - 1;
            end -= ValuesLength(template, start, end, options);

            int suffix = ValuesLength(template, start, end, suffixes);
            if (suffix == 0 && suffixRequired)
                return false;

            end -= suffix;

            // An empty middle still passes: for "~/entityset" with that prefix, start is 11 and
            // end 10, so no items remain and the result is true.
            if ((end - start + 1) < 0)
                return false;

            // Split tries separators in array order, longest-first here, so with body
            // {"/key/cast", "/key"} the middle "/key/cast" is consumed whole.
            string[] items = template.Substring(start, end - start + 1).Split(body, StringSplitOptions.RemoveEmptyEntries);
            return items.Length == 0 || items.All(c => c == "/");
        }

        /// <summary>
        /// Provide string length comparer.
        /// </summary>
        private class StringLengthComparer : IComparer<string>
        {
            public static readonly StringLengthComparer InstanceAsq = new StringLengthComparer(false);
            public static readonly StringLengthComparer InstanceDesc = new StringLengthComparer(true);

            private readonly bool desc;

            private StringLengthComparer(bool desc)
            {
                this.desc = desc;
            }

            /// <inheritdoc />
            public int Compare(string x, string y)
            {
                if (!desc)
                {
                    return x.Length.CompareTo(y.Length);
                }

                // Swapped operands order longer strings first: lengths 5 and 3 give
                // 3.CompareTo(5), below zero.
                return y.Length.CompareTo(x.Length);
            }
        }

        /// <summary>
        /// Returns the length of the first value that ends exactly at index end, or 0 when none
        /// does or the range holds at most one character.
        /// </summary>
        private int ValuesLength(string template, int start, int end, string[] values)
        {
            if (end <= start)
                return 0;

            for (int i = 0; i < values.Length; i++)
            {
                var value = values[i];
                // With count equal to the value's length, IndexOf only matches at end - Length +
                // 1; the first test keeps that position at or after start.
                if ((end - value.Length + 1) >= start && template.IndexOf(value, end - value.Length + 1, value.Length) >= 0)
                    return value.Length;
            }

            return 0;
        }
    }
}
