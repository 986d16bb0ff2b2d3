namespace Cyverex.ServiceManager.ActiveDirectory.Gpo
{
    /// <summary>
    /// Utility for working with artificial DFS paths.
    /// 
    /// They are represented like \\DC_ADDR\sysvol\domainname\...
    /// and not like \\domainname\sysvol\... 
    /// because System.Uri doesn't like a host with non-alphanumeric
    /// characters. But we still need to resolve the host part
    /// back to the machine name (e.g. when resolving shortcut targets or
    /// filter groups).
    /// </summary>
    internal class PathUtils
    {
        public static string NormalizeDfsPath(string path, string dc)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            // Only UNC paths are rewritten; local or relative paths pass through unchanged.
            if (!path.StartsWith("\\\\"))
            {
                return path;
            }

            if (dc == null)
            {
                return path;
            }

            // Searches for the separator after the leading "\\", so the host is replaced and the
            // rest is kept. Example: "\\corp.local\sysvol\x" with dc "DC1" gives "\\DC1\sysvol\x".
            var idx = path.IndexOf("\\", 2);
            // A path with no separator after the host yields "\\DC1\" with a trailing backslash.
            return $"\\\\{dc}\\{(idx == -1 ? "" : path.Substring(idx + 1))}";
        }
    }
}
