/*
 * Removes every character that is invalid in file names, so "a/b.txt" becomes "ab.txt".
 */
using System.IO;
using System.Linq;

namespace Cyverex.PolicyManagerUI.Utils
{
    internal static class FileUtils
    {
        public static string CleanFileName(string fileName)
        {
            return Path.GetInvalidFileNameChars().Aggregate(fileName, (current, c) => current.Replace(c.ToString(), string.Empty));
        }
    }
}
