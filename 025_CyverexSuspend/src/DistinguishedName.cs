/*
 * Extension helpers for LDAP-style distinguished name strings: case-, kana- and width-insensitive
 * comparison under the invariant culture, suffix-based ancestry checks, replacing the value of the
 * leading component, and conversion to a dotted name. Parent lookup, escaping, splitting and path
 * and domain extraction are handed to Utility, while the private Validate guard rejects null or
 * empty input before most operations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Text;

namespace Cyverex.Suspend
{
    static class DistinguishedName
    {
        #region Validation 

        /// <summary>
        /// A string counts as a DN only if it contains at least one equals sign; no structure
        /// beyond that is checked.
        /// </summary>
        public static bool IsValid(string dn)
        {
            return dn.Contains('=');
        }

        #endregion

        #region Comparing

        public static bool DNEquals(this string dn1, string dn2)
        {
            CompareOptions options = CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth;
            return String.Compare(dn1, dn2, CultureInfo.InvariantCulture, options) == 0;
        }

        public static bool DNEndsWith(this string dn1, string dn2)
        {
            if (dn1 == null)
                throw new ArgumentNullException("dn1");

            CompareOptions options = CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth;
            return CultureInfo.InvariantCulture.CompareInfo.IsSuffix(dn1, dn2, options);
        }

        /// <summary>
        /// Ancestry is a plain suffix test after ruling out equality, so a DN is never its own
        /// descendant; for example "CN=A,DC=x" descends from "DC=x" but "DC=x" does not descend
        /// from "dc=X".
        /// </summary>
        public static bool DNDescendantOf(this string dn, string ancestorDN)
        {
            Validate(dn);
            Validate(ancestorDN);

            if (dn.DNEquals( ancestorDN))
                return false;

            CompareOptions options = CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth;
            return CultureInfo.InvariantCulture.CompareInfo.IsSuffix(dn, ancestorDN, options);
        }

        #endregion

        #region Navigating

        public static string DNGetParent(this string dn)
        {
            Validate(dn);

            return Utility.GetParentDN(dn);
        }

        #endregion

        #region Manipulating

        /// <summary>
        /// Keeps the leading attribute name and everything from the first unescaped comma onward,
        /// swapping only the value between them, which is escaped first. Example: "CN=Old,OU=Users"
        /// with "New" finds the equals sign at 2 and the comma at 6, giving left "CN=", right
        /// ",OU=Users" and result "CN=New,OU=Users".
        /// </summary>
        public static string ReplaceRelativeDN(this string dn, string relativeDN)
        {
            if (String.IsNullOrEmpty(relativeDN))
                throw new ArgumentNullException("relativeDN");

            Validate(dn);

            int firstEqual = dn.IndexOf('=');
            int firstComma = Utility.IndexOfNoneEscapedChar(dn, ',', 0);

            // The comma must come after the equals sign; otherwise, such as when no comma index
            // past it is found, the DN is rejected with an exception.
            if (firstEqual >= 0 &&
                firstComma > firstEqual)
            {
                string leftPart = dn.Substring(0, firstEqual + 1);
                string rightPart = dn.Substring(firstComma);

                return leftPart + Utility.EscapeName(relativeDN) + rightPart;
            }

            throw new InvalidOperationException("The DN is invalid.");
        }

        #endregion

        #region Helpers

        private static void Validate(string dn)
        {
            if (String.IsNullOrEmpty(dn))
                throw new ArgumentNullException("dn");
        }

        #endregion

        #region Convert

        public static string GetDomainDN(this string dn)
        {
            return Utility.GetDomainDNSubstring(dn);
        }

        public static string DNToPathName(this string dn)
        {
            return Utility.GetPathFromDN(dn);
        }


        /// <summary>
        /// Joins whatever SplitDN places in components with dots, in order, so component values
        /// "corp" and "local" become "corp.local"; an empty list yields an empty string.
        /// </summary>
        public static string DNToFqdn(this string dn)
        {
            Validate(dn);

            List<string> components = new List<string>();
            List<string> keys = new List<string>();

            Utility.SplitDN(dn, components, keys);

            StringBuilder builder = new StringBuilder();

            foreach (string comp in components)
            {
                if (builder.Length != 0)
                    builder.Append('.');
                builder.Append(comp);
            }

            return builder.ToString();
        }

        #endregion
    }
}
