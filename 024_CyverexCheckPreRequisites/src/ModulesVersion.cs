using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Cyverex.CheckPreRequisites
{
    /// <summary>
    /// Finds an installed Windows Installer product by its upgrade code: its version, install folder and product code.
    /// </summary>
    public static class ModulesVersion
    {
        private const int ErrorSuccess = 0;

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiEnumRelatedProducts(string lpUpgradeCode, int dwReserved, int iProductIndex, StringBuilder lpProductBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiGetProductInfo(string szProduct, string szProperty, StringBuilder lpValueBuf, ref int pcchValueBuf);

        /// <summary>
        /// The first product installed under the upgrade code; false when there is none.
        /// </summary>
        public static bool GetProductInfo(string upgradeCode, out string version, out string path, out string productId)
        {
            version = null;
            path = null;
            productId = null;

            var product = new StringBuilder(39);
            if (MsiEnumRelatedProducts(upgradeCode, 0, 0, product) != ErrorSuccess)
            {
                return false;
            }

            productId = product.ToString();
            version = GetProperty(productId, "VersionString");
            path = GetProperty(productId, "InstallLocation");
            return version != null;
        }

        /// <summary>
        /// The same lookup with the product's name in place of its folder and code (the service's requirement checks).
        /// </summary>
        public static bool GetProductInfo(string upgradeCode, out string version, out string productName)
        {
            productName = null;
            if (!GetProductInfo(upgradeCode, out version, out _, out string productId))
            {
                return false;
            }

            productName = GetProperty(productId, "ProductName");
            return true;
        }

        private static string GetProperty(string productCode, string property)
        {
            int length = 512;
            var value = new StringBuilder(length);
            return MsiGetProductInfo(productCode, property, value, ref length) == ErrorSuccess ? value.ToString() : null;
        }
    }
}
