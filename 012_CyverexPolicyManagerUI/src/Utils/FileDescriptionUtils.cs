using Microsoft.Win32;

namespace Cyverex.PolicyManagerUI.Utils
{
    /// <summary>
    /// The type name Windows gives files of an extension (".csv" → its registered class's description).
    /// </summary>
    internal static class FileDescriptionUtils
    {
        /// <summary>Null when the extension has no registered class or the class no description.</summary>
        public static string GetFileTypeDescription(string ext)
        {
            if (string.IsNullOrWhiteSpace(ext))
                return null;

            using (var extKey = Registry.ClassesRoot.OpenSubKey(ext))
            {
                var progId = extKey?.GetValue(string.Empty) as string;
                if (string.IsNullOrWhiteSpace(progId))
                    return null;

                using (var classKey = Registry.ClassesRoot.OpenSubKey(progId))
                {
                    var description = classKey?.GetValue(string.Empty) as string;
                    return string.IsNullOrWhiteSpace(description) ? null : description;
                }
            }
        }
    }
}
