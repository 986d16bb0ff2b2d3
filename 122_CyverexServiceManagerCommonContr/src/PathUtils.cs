/*
 * Combines and splits paths that may be URLs as well as file system paths.
 */
using System;

namespace Cyverex.ServiceManager.Common.Contracts
{
    public static class PathUtils
    {


        public static string PathCombine(string first, string second)
        {
            var matchTrimmed = first.TrimEnd('\\', '/', ' ');

            if (Uri.TryCreate(first, UriKind.Absolute, out Uri uri) && !uri.IsFile)
                return matchTrimmed + "/" + second;

            return Path.Combine(matchTrimmed, second);
        }

        public static string PathGetDirectoryName(string path)
        {
            if (Uri.TryCreate(path, UriKind.Absolute, out Uri uri) && !uri.IsFile)
            {
                int index = path.LastIndexOfAny(new[] { '/', '\\' });
                if (index < 0)
                {
                    return path;
                }
                return path.Substring(0, index);
            }

            return Path.GetDirectoryName(path);
        }
    }
}
