using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Cyverex.SuspendTool.Extension
{
    /// <summary>
    /// A product and its newest version, as the update list names them.
    /// </summary>
    public class ProductVersionInfo
    {
        public string Name { get; set; }

        public Version Version { get; set; }

        public string Url { get; set; }
    }

    /// <summary>
    /// Looks at most once a week at the update list (product elements with name, version and url
    /// attributes) and tells the user when a newer version of this product is listed.
    /// </summary>
    public static class NewVersionChecker
    {
        private const string LastCheckValue = "LastVersionCheck";

        /// <summary>
        /// True when the last check is a week old or there was none; notes today as the last check.
        /// </summary>
        public static bool InitVersionChecking(string productName)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Cyverex\\" + productName))
            {
                if (DateTime.TryParseExact(key.GetValue(LastCheckValue) as string, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var last)
                    && last.AddDays(7) > DateTime.Today)
                {
                    return false;
                }

                key.SetValue(LastCheckValue, DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                return true;
            }
        }

        public static List<ProductVersionInfo> GetProductInfos(string siteUrl)
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
            {
                var document = XDocument.Parse(client.GetStringAsync(siteUrl).GetAwaiter().GetResult());
                return document.Descendants("product")
                    .Where(p => Version.TryParse((string)p.Attribute("version"), out _))
                    .Select(p => new ProductVersionInfo { Name = (string)p.Attribute("name"), Version = Version.Parse((string)p.Attribute("version")), Url = (string)p.Attribute("url") })
                    .ToList();
            }
        }

        public static void CheckForNewVersion(string productName, FileVersionInfo current, List<ProductVersionInfo> records)
        {
            var installed = new Version(current.FileMajorPart, current.FileMinorPart, current.FileBuildPart, current.FilePrivatePart);
            var newer = records.Where(r => string.Equals(r.Name, productName, StringComparison.OrdinalIgnoreCase) && r.Version > installed)
                .OrderByDescending(r => r.Version).FirstOrDefault();
            if (newer != null)
            {
                MessageBox.Show(string.Format("{0}: {1} {2}\n{3}", Cyverex.CommonUI.Resources.NewVersionIsAvailable, productName, newer.Version, newer.Url),
                    Resources.SuspendToolMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
