using System;
using System.IO;
using System.Linq;
using Microsoft.Web.Administration;

namespace Cyverex.PolicyManager
{
    /// <summary>
    /// The web portal's theme images (background, logo): uploaded copies are kept as "user_&lt;name&gt;" in the
    /// portal's Content folder, where the portal looks for them first. The portal's folder is the physical path of
    /// its application in IIS's default web site (the site with id 1 when it is renamed).
    /// </summary>
    internal sealed class WebThemeStorage
    {
        /// <summary>The file of an uploaded image; null when the name is empty or the portal's folder is not found.</summary>
        public string GetFSImagePath(string imageName)
        {
            if (string.IsNullOrWhiteSpace(imageName))
                return null;

            var contentDir = GetContentDirectory();
            return contentDir == null ? null : Path.Combine(contentDir, "user_" + Path.GetFileName(imageName));
        }

        public bool AddImage(string fileName, byte[] content)
        {
            var path = GetFSImagePath(fileName);
            if (path == null || content == null)
                return false;

            File.WriteAllBytes(path, content);
            return true;
        }

        /// <summary>The uploaded image's bytes; null when there is none.</summary>
        public byte[] GetImage(string fileName)
        {
            var path = GetFSImagePath(fileName);
            return path != null && File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        private static string GetContentDirectory()
        {
            try
            {
                using (var serverManager = new ServerManager())
                {
                    var site = serverManager.Sites[RuleManager.DefaultWebSiteName] ?? serverManager.Sites.FirstOrDefault(s => s.Id == 1);
                    var application = site?.Applications.FirstOrDefault(a => string.Equals(a.Path, RuleManager.ApplicationName, StringComparison.OrdinalIgnoreCase));
                    var physicalPath = application?.VirtualDirectories["/"]?.PhysicalPath;
                    if (string.IsNullOrWhiteSpace(physicalPath))
                        return null;

                    return Path.Combine(Environment.ExpandEnvironmentVariables(physicalPath), "Content");
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "WebThemeStorage: the web portal's folder is not found");
                return null;
            }
        }
    }
}
