using System;

namespace Cyverex.PolicyManagerUI.Utils
{
    public static class StringExtensions
    {
        /// <summary>
        /// There is no case insensitive string replacement in .NET
        /// This function replaces the first occurrence found with the given comparison
        /// </summary>
        /// <param name="source">Source string</param>
        /// <param name="oldString">String to be replaced</param>
        /// <param name="newString">String to be inserted</param>
        /// <param name="comp">Comparison used to find the string to be replaced</param>
        /// <returns>Result string</returns>
        public static string Replace(this string source, string oldString, string newString, StringComparison comp)
        {
            // Only the first match is replaced: "aXbx" with "x" replaced by "y" ignoring case
            // gives "aybx". An empty oldString matches at index 0, so newString is just prepended.
            var startIndex = source.IndexOf(oldString, comp);

            if (startIndex >= 0)
            {
                source = source.Remove(startIndex, oldString.Length);
                source = source.Insert(startIndex, newString);
            }

            return source;
        }
    }
}
