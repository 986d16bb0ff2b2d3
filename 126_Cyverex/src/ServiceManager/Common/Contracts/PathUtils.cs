/*
 * Path helpers that join with a forward slash and split on separators for absolute non-file URIs,
 * and defer to System.IO.Path for everything else.
 */
using System;
using System.IO;

namespace Cyverex.ServiceManager.Common.Contracts
{
    public static class PathUtils
    {
        public static string PathCombine(string first, string second)
        {
            var firstPath = first.TrimEnd('\\', '/', ' ');
            if (Uri.TryCreate(first, UriKind.Absolute, out var url) && !url.IsFile)
                return firstPath + "/" + second;
            else
                return Path.Combine(firstPath, second);
        }

        public static string PathGetDirectoryName(string path)
        {
            if(Uri.TryCreate(path, UriKind.Absolute, out var url) && !url.IsFile)
            {
                var lastSeparatorIndex = path.LastIndexOfAny(new char[] { '/', '\\' });
                if (lastSeparatorIndex < 0)
                    return path;
                else
                    return path.Substring(0, lastSeparatorIndex);
            }
            else
                return Path.GetDirectoryName(path);
        }
    }
}
