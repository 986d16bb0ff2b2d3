namespace Cyverex.Suspend
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.Globalization;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.Principal;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media;
    using System.Windows.Threading;
    using Microsoft.Win32;

    /// <summary>
    /// A class contains some utility methods.
    /// </summary>
    internal static class Utility
    {        
        /// <summary>
        /// Regular expression matching the domain component separator of a distinguished name.
        /// </summary>
        private static Regex DomainDNRegex = new Regex(",DC=", RegexOptions.IgnoreCase);

        /// <summary>
        /// Gets or sets dispatcher of application.
        /// </summary>
        public static Dispatcher ApplicationDispatcher
        {
            get;
            set;
        }

        #region LDAP

        /// <summary>
        /// Determines whether a collection are all items of specified type.
        /// </summary>
        /// <typeparam name="T">Type of members of the collection</typeparam>
        /// <param name="items">Which collection</param>
        /// <returns>True if all items are of specified type, false otherwise.</returns>
        public static bool AreAllItemsOfType<T>(IEnumerable items)
        {
            if (items == null)
            {
                throw new ArgumentNullException("items");
            }

            foreach (object item in items)
            {
                // An empty collection returns true. A null item fails the type test, so any null
                // element returns false.
                if (!(item is T))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Gets attribute from active directory computers.
        /// </summary>
        /// <param name="adObject">Active directory object instance</param>
        /// <param name="attribute">Attribute name</param>
        /// <returns>Attribute</returns>
        public static object GetAttribute(PropertyCollection adObject, string attribute)
        {
            if (adObject == null)
            {
                throw new ArgumentNullException("adObject");
            }

            PropertyValueCollection propertyValues = adObject[attribute];
            if (propertyValues == null)
            {
                return null;
            }

            return propertyValues.Value;
        }

        /// <summary>
        /// Gets string attribute from ad computers.
        /// </summary>
        /// <param name="adObject">Active directory object instance.</param>
        /// <param name="attribute">Attribute name</param>
        /// <returns>Attribute value</returns>
        public static string GetStringAttribute(PropertyCollection adObject, string attribute)
        {
            object attributeValue = GetAttribute(adObject, attribute);

            // A single-valued attribute arrives as a string. A multi-valued one arrives as an
            // array, and its first element is used.
            string result = attributeValue as string;
            if (result != null)
            {
                return result;
            }

            string[] values = attributeValue as string[];
            if (values != null && values.Length > 0)
            {
                return values[0];
            }

            object[] objects = attributeValue as object[];
            if (objects != null && objects.Length > 0 && objects[0] is string)
            {
                return (string)objects[0];
            }

            // A missing, empty or non-string value gives an empty string, never null.
            return string.Empty;
        }

        /// <summary>
        /// Gets string[] attribute from ad computers.
        /// </summary>
        /// <param name="adObject">Active directory object instance.</param>
        /// <param name="attribute">Attribute name</param>
        /// <returns>Attribute value</returns>
        public static string[] GetMultipleStringAttribute(PropertyCollection adObject, string attribute)
        {
            object attributeValue = GetAttribute(adObject, attribute);
            
            string[] strings = attributeValue as string[];
            if (strings != null)
            {
                return strings;
            }

            object[] objects = attributeValue as object[];
            if (objects != null && AreAllItemsOfType<string>(objects))
            {
                return Array.ConvertAll<object, string>(objects, delegate(object o) { return (string)o; });
            }

            string str = attributeValue as string;
            if (str == null)
            {
                // A missing or non-string value gives an empty array, so callers can always
                // enumerate the result.
                return new string[0];
            }

            return new string[] { str };
        }

        /// <summary>
        /// Gets nullable integer value from ad object.
        /// </summary>
        /// <param name="adObject">Active directory object instance.</param>
        /// <param name="attribute">Attribute name</param>
        /// <returns>Attribute value</returns>
        public static int? GetNullableInteger(PropertyCollection adObject, string attribute)
        {
            object attributeValue = GetAttribute(adObject, attribute);
            // Only a boxed int is accepted. Other numeric types, such as long, give null.
            if (attributeValue != null && attributeValue is int)
            {
                return (int)attributeValue;
            }

            return null;
        }

        /// <summary>
        /// Gets enum attribute from ad object.
        /// </summary>
        /// <typeparam name="T">Type of enum</typeparam>
        /// <param name="adObject">Active directory object instance.</param>
        /// <param name="attribute">Attribute name</param>
        /// <returns>Attribute</returns>
        public static T GetEnumAttribute<T>(PropertyCollection adObject, string attribute)
        {
            object attributeValue = GetAttribute(adObject, attribute);

            if (attributeValue == null)
            {
                return default(T);
            }

            // Only an exact type match, int, or long is unboxed. Unboxing an int or long straight
            // to T succeeds only when T's underlying type matches exactly, so a mismatch throws
            // InvalidCastException.
            if (attributeValue.GetType() == typeof(T) || attributeValue.GetType() == typeof(int) || attributeValue.GetType() == typeof(long))
            {
                return (T)attributeValue;
            }

            return default(T);
        }

        /// <summary>
        /// Gets integer attribute from AD object.
        /// </summary>
        /// <param name="adObject">Active directory object instance.</param>
        /// <param name="attribute">Attribute name</param>
        /// <returns>Attribute value</returns>
        public static int GetIntegerAttribute(PropertyCollection adObject, string attribute)
        {
            object attributeValue = GetAttribute(adObject, attribute);

            if (attributeValue == null)
            {
                return 0;
            }

            // Only a boxed int is accepted. Missing values and other types both give 0, so 0
            // cannot tell a missing value from a real one.
            if (attributeValue.GetType() == typeof(int))
            {
                return (int)attributeValue;
            }

            return 0;
        }

        /// <summary>
        /// Gets boolean attribute from AD object.
        /// </summary>
        /// <param name="adObject">Active directory object instance.</param>
        /// <param name="attribute">Attribute name</param>
        /// <returns>Attribute value</returns>
        public static bool GetBooleanAttribute(PropertyCollection adObject, string attribute)
        {
            object attributeValue = GetAttribute(adObject, attribute);

            // Anything other than a boxed true, including null and non-bool types, counts as
            // false.
            return attributeValue != null && attributeValue.GetType() == typeof(bool) && (bool)attributeValue;
        }

        /// <summary>
        /// Get the first index of a spcified char in a string without escaping in LDAP.
        /// </summary>
        /// <param name="source">The string used to search the char</param>
        /// <param name="noneEscapedChar">The char used to search</param>
        /// <param name="startIndex">Start index of the string</param>
        /// <returns>First index of the specified char</returns>
        public static int IndexOfNoneEscapedChar(string source, char noneEscapedChar, int startIndex)
        {
            if (string.IsNullOrEmpty(source))
            {
                throw new ArgumentNullException("source");
            }

            // Returns -1 when no unescaped match exists at or after startIndex. A null or empty
            // source throws before the scan begins.
            for (int i = startIndex; i < source.Length; i++)
            {
                if (source[i] == '\\')
                {
                    int dummy;
                    // A backslash followed by two hex digits is one escaped byte, so both digits
                    // are skipped along with the backslash. Any other escape skips only the next
                    // character. Either way, an escaped separator is never returned as a match.
                    if (i + 2 < source.Length 
                        && int.TryParse(source.Substring(i + 1, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out dummy))
                    {
                        // Together with the loop's own increment, this moves past the backslash
                        // and both hex digits. For "a\2Cb", the search resumes at 'b'.
                        i += 2;
                    }
                    else
                    {
                        // Together with the loop's own increment, this skips the single escaped
                        // character, so "\," is not taken as a separator.
                        i++;
                    }
                }
                else if (source[i] == noneEscapedChar)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// If there are duplicated special characters, then use the second one.
        /// before this function is called we have already delete all escaped numbers.
        /// </summary>
        /// <param name="source">The string to be Unescaped</param>
        /// <returns>Unescaped string</returns>
        public static string Unescape(string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                throw new ArgumentNullException("source");
            }

            StringBuilder result = new StringBuilder();
            // Each backslash is dropped and the character after it is kept. A doubled backslash
            // yields one literal backslash, so "a\,b" becomes "a,b" and "a\\b" becomes "a\b".
            for (int i = 0; i < source.Length; i++)
            {
                char current = source[i];
                if (current != '\\')
                {
                    result.Append(current);
                }
                else if (source[i + 1] == '\\')
                {
                    result.Append(current);
                    i++;
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Parse a relative distinguished name from a Distinguished name, it gets the value of the leftmost attribute
        /// </summary>
        /// <param name="dn">Distinguished name</param>
        /// <returns>Name encoded in dn</returns>
        public static string GetNameFromDN(string dn)
        {
            if (dn == null)
            {
                throw new ArgumentNullException("dn");
            }

            string rdn = GetRelativeDNFromDN(dn);
            if (string.IsNullOrEmpty(rdn))
            {
                return string.Empty;
            }

            return Unescape(rdn);
        }
        
        /// <summary>
        /// Parse a relative distinguished name from a Distinguished name,
        /// it gets the value of the leftmost attribute.
        /// </summary>
        /// <param name="dn">Distinguished name</param>
        /// <returns>The relative name</returns>
        public static string GetRelativeDNFromDN(string dn)
        {
            if (dn == null)
            {
                throw new ArgumentNullException("dn");
            }

            // The first '=' marks the start of the value. The first unescaped ',' marks its end,
            // so "CN=a\,b,OU=x" gives the RDN value "a\,b".
            int startIndex = dn.IndexOf('=');
            int endIndex = IndexOfNoneEscapedChar(dn, ',', 0);
            if (startIndex >= 0)
            {
                if (endIndex < 0)
                {
                    return dn.Substring(startIndex + 1);
                }

                // If the comma comes before any '=', the leftmost component has no value, and an
                // empty string is returned.
                if (endIndex > startIndex)
                {
                    return dn.Substring(startIndex + 1, endIndex - startIndex - 1);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets domain DN from a distingished name
        /// </summary>
        /// <param name="dn">A distinguished name</param>
        /// <returns>Domain DN</returns>
        internal static string GetDomainDNSubstring(string dn)
        {
            string DomainKeyDC = "DC=";
            // The first "DC=" is only a candidate. The loop below moves past any later non-DC
            // component, so the result is always the trailing run of consecutive DC components.
            int domainDCIndex = dn.IndexOf(DomainKeyDC, StringComparison.OrdinalIgnoreCase);
            if (domainDCIndex < 0)
            {
                return string.Empty;
            }

            int searchStartIndex = domainDCIndex + 3;
            while (searchStartIndex >= 0)
            {
                searchStartIndex = dn.IndexOf("=", searchStartIndex, StringComparison.OrdinalIgnoreCase);
                if (searchStartIndex < 0)
                {
                    break;
                }

                // An '=' that is escaped, or that belongs to a ",DC=" component, does not end the
                // domain run, so the search moves on to the next '='.
                if ((searchStartIndex > 0 && dn[searchStartIndex - 1] == '\\') 
                    || ((searchStartIndex > 3 && dn.Substring(searchStartIndex - 3, 4).Equals(",DC=", StringComparison.OrdinalIgnoreCase))))
                {
                    ++searchStartIndex;
                    continue;
                }

                // Any other '=' belongs to a non-DC component that follows the candidate. The
                // search therefore restarts from the next "DC=" after that component.
                domainDCIndex = dn.IndexOf("DC=", searchStartIndex, StringComparison.OrdinalIgnoreCase);
                // If no later "DC=" exists, the DN does not end in domain components, so no domain
                // DN is returned.
                if (domainDCIndex <= 0)
                {
                    return string.Empty;
                }

                searchStartIndex = domainDCIndex + 3;
            }

            // For "CN=x,DC=a,OU=y,DC=corp,DC=example", this returns "DC=corp,DC=example".
            return dn.Substring(domainDCIndex);
        }
        #endregion
        
        #region Window related
        /// <summary>
        /// Callback of ActivateWindow method
        /// </summary>
        /// <param name="window">Window to be activated</param>
        /// <returns>Whether window activated successfully</returns>
        private delegate bool ActivateWindowCallback(Window window);

        /// <summary>
        /// Activates a window and brings it to foreground
        /// </summary>
        /// <param name="window">The window to be activated</param>
        /// <returns>Whether activated successfully</returns>
        public static bool ActivateWindow(Window window)
        {
            if (window == null)
            {
                throw new ArgumentNullException("window");
            }
            
            // The activation runs synchronously on the window's own dispatcher thread, because WPF
            // windows may only be touched from the thread that created them. The boxed bool result
            // is unboxed here.
            return (bool)window.Dispatcher.Invoke(new ActivateWindowCallback(ActiveWindowInternal), window);
        }

        /// <summary>
        /// Begin to activate the window and bring it to foreground
        /// </summary>
        /// <param name="window">The window to be activated</param>
        public static void BeginActivateWindow(Window window)
        {
            if (window == null)
            {
                throw new ArgumentNullException("window");
            }

            // This call is asynchronous, so its result is not observed. The caller does not wait
            // for the UI thread.
            window.Dispatcher.BeginInvoke(new ActivateWindowCallback(ActiveWindowInternal), window);
        }

        /// <summary>
        /// Activate the window, it must be called in its own UI thread
        /// </summary>
        /// <param name="window">Which window</param>
        /// <returns>Whether activate the window successfully</returns>
        private static bool ActiveWindowInternal(Window window)
        {
            bool success = window.Activate();
            // Activate does not restore a minimized window, so the state is reset to Normal only
            // after activation has succeeded.
            if (success && window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            return success;
        }
        #endregion

        #region DN
        /// <summary>
        /// Gets foreign security principal dn of a domain from the domain dn.
        /// </summary>
        /// <param name="domainDN">Who domain</param>
        /// <returns>Foreign security principal dn of the domain</returns>
        public static string GetForeignPrincipalContainerDN(string domainDN)
        {
            return "CN=ForeignSecurityPrincipals," + domainDN;
        }

        /// <summary>
        /// Determines whether a dn is in the foreign security principals container of a domain.
        /// </summary>
        /// <param name="dn">Distingished name</param>
        /// <param name="domainDN">Domain dn</param>
        /// <returns>True if dn is a foreign security principal in current domain, false otherwise</returns>
        public static bool IsInForeignPrincipalContainer(string dn, string domainDN)
        {
            if (dn == null)
            {
                throw new ArgumentNullException("dn");
            }

            return DistinguishedName.DNEndsWith(dn, GetForeignPrincipalContainerDN(domainDN));
        }
        
        /// <summary>
        /// Get a Dn from a domain
        /// </summary>
        /// <param name="domain">Domain name like: corp.example</param>
        /// <returns>Dn of specified domain</returns>
        public static string GetDNFromDomain(string domain)
        {
            if (string.IsNullOrEmpty(domain))
            {
                throw new ArgumentNullException("domain");
            }

            // Each dot starts a new DC component. For example, "corp.example" becomes
            // "DC=corp,DC=example".
            return "DC=" + domain.Replace(".", ",DC=");
        }

        /// <summary>
        /// Formats a message with the current culture.
        /// </summary>
        /// <param name="message">Format string of the message.</param>
        /// <param name="parameters">Values to be formatted into the message.</param>
        /// <returns>Formatted message.</returns>
        public static string FormatMessage(string message, params object[] parameters)
        {
            return string.Format(CultureInfo.CurrentCulture, message, parameters);
        }

        /// <summary>
        /// Splits a string by a char which is not escaped.
        /// </summary>
        /// <param name="source">The string to be split.</param>
        /// <param name="noneEscapedChar">The separator char.</param>
        /// <returns>Split parts.</returns>
        public static IList<string> EscapedStringSplit(string source, char noneEscapedChar)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            List<string> parts = new List<string>();
            // Each part begins one past the previous separator. An empty source yields an empty
            // list, and a trailing separator does not add a trailing empty part.
            for (int i = 0; i < source.Length; i++)
            {
                int partStart = i;
                // The loop index jumps to the separator, and the for-increment then moves past it.
                i = IndexOfNoneEscapedChar(source, noneEscapedChar, i);
                if (i < 0)
                {
                    parts.Add(source.Substring(partStart));
                    break;
                }

                parts.Add(source.Substring(partStart, i - partStart));
            }

            return parts;
        }

        /// <summary>
        /// Gets an easy understand path for resources, it is used in Path column
        /// </summary>
        /// <param name="dn">Distinguished name.</param>
        /// <returns>Path.</returns>
        public static string GetPathFromDN(string dn)
        {
            if (dn == null)
            {
                throw new ArgumentNullException("dn");
            }

            List<string> paths = new List<string>();
            List<string> domains = new List<string>();

            SplitDN(dn, domains, paths);

            StringBuilder result = new StringBuilder();
            // SplitDN guarantees at least one domain component, so domains[0] always exists here.
            // The path is the first DC value followed by the containers from the top down, joined
            // by '-'.
            result.Append(domains[0]);
            foreach (string path in paths)
            {
                result.Append('-');
                result.Append(path);
            }

            return result.ToString();
        }

        /// <summary>
        /// Gets parent dn of a dn.
        /// </summary>
        /// <param name="dn">The dn</param>
        /// <returns>Parent dn</returns>
        public static string GetParentDN(string dn)
        {
            if (string.IsNullOrEmpty(dn))
            {
                return string.Empty;
            }

            int commaIndex = IndexOfNoneEscapedChar(dn, ',', 0);
            // A leading comma at index 0 is not treated as a separator, so that case, like a DN
            // with no unescaped comma, has no parent.
            if (commaIndex > 0)
            {
                return dn.Substring(commaIndex + 1);
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the folder from a DN.
        /// like dn: CN=s-BB,OU=BB,OU=AA,DC=corp,DC=example,
        /// folder: corp.example/AA/BB
        /// </summary>
        /// <param name="dn">Distinguished name.</param>
        /// <returns>Folder.</returns>
        public static string GetFolderFromDN(string dn)
        {
            if (dn == null)
            {
                throw new ArgumentNullException("dn");
            }

            List<string> paths = new List<string>();
            List<string> domains = new List<string>();

            SplitDN(dn, domains, paths);
            // A DN made only of domain components has no leaf to drop, so it is rejected.
            if (paths.Count == 0)
            {
                throw new ArgumentException("It should not be a domain DN");
            }

            StringBuilder result = new StringBuilder();
            for (int i = 0; i < domains.Count; i++)
            {
                if (i > 0)
                {
                    result.Append('.');
                }

                result.Append(domains[i]);
            }

            // The last path entry is the object itself, because paths run from top to leaf. It is
            // left out so that only the containing folder remains. For
            // "CN=s-BB,OU=BB,OU=AA,DC=corp,DC=example", the result is "corp.example/AA/BB".
            for (int i = 0; i < paths.Count - 1; i++)
            {
                result.Append('/');
                result.Append(paths[i]);
            }

            return result.ToString();
        }

        /// <summary>
        /// Gets canonical name from DN.
        /// It is the same as a folder, but it contains container name at the tail.
        /// </summary>
        /// <param name="dn">Distinguished name.</param>
        /// <returns>Canonical name</returns>
        public static string GetCanonicalNameFromDN(string dn)
        {
            // A domain DN such as "DC=corp,DC=example" has no container part. This prefix check is
            // case-sensitive.
            if (dn.StartsWith("DC="))
            {
                List<string> paths = new List<string>();
                List<string> domains = new List<string>();
                SplitDN(dn, domains, paths);
                return string.Join(".", domains.ToArray());
            }

            // The canonical name is the folder followed by the unescaped leaf name, for example
            // "corp.example/AA/BB/s-BB".
            return string.Format(CultureInfo.InvariantCulture, "{0}/{1}", GetFolderFromDN(dn), GetNameFromDN(dn));
        }

        /// <summary>
        /// Splits a dn into two part: domains and remaining parts.
        /// </summary>
        /// <param name="dn">Distinguished name</param>
        /// <param name="domains">Domains that the dn contains</param>
        /// <param name="paths">Other parts of the DN</param>
        public static void SplitDN(string dn, IList<string> domains, IList<string> paths)
        {
            // The DN is split on unescaped commas first, so escaped commas inside values stay
            // within their component.
            IList<string> segments = EscapedStringSplit(dn, ',');
            LinkedList<string> remaining = new LinkedList<string>();

            // Format Check
            bool success = true;
            bool firstDCFound = false;
            for (int i = 0; i < segments.Count; i++)
            {
                // Each component must split into exactly one key and one value on an unescaped
                // '='. An escaped '=' in a value is allowed.
                IList<string> keyValuePair = EscapedStringSplit(segments[i], '=');

                // More than 2 part is bad format.
                if (keyValuePair == null || keyValuePair.Count != 2)
                {
                    success = false;
                    break;
                }

                string key = keyValuePair[0];
                string value = Unescape(keyValuePair[1]);
                bool value1Domain = string.Equals(key, "DC", StringComparison.OrdinalIgnoreCase);
                // Once a DC component has been seen, every later component must also be DC. Domain
                // components may only form the tail of the DN.
                if (firstDCFound && !value1Domain)
                {
                    success = false;
                    break;
                }

                if (value1Domain)
                {
                    firstDCFound = true;
                    domains.Add(value);
                }
                else
                {
                    // Non-DC values are added to the front of the list, which reverses their
                    // order. Paths therefore run from the top container down to the leaf.
                    remaining.AddFirst(value);
                }
            }

            // A DN with no DC component at all is rejected as invalid.
            if (domains.Count == 0)
            {
                success = false;
            }

            // Nothing is added to paths unless the whole DN is valid. Domains, however, may
            // already have been partly filled before the exception is thrown.
            if (!success)
            {
                throw new ArgumentException("the format of DN is not valid.");
            }

            foreach (string path in remaining)
            {
                paths.Add(path);
            }
        }

        /// <summary>
        /// Gets primary group sid form object sid and primary group id.
        /// </summary>
        /// <param name="objectSid">Object sid.</param>
        /// <param name="primaryGroupId">Primary group id.</param>
        /// <returns>Primary group sid.</returns>
        public static string GetPrimaryGroupSid(string objectSid, string primaryGroupId)
        {
            if (objectSid == null)
            {
                throw new ArgumentNullException("objectSid");
            }

            if (primaryGroupId == null)
            {
                throw new ArgumentNullException("primaryGroupId");
            }

            // The last '-' separates the relative identifier. Everything up to and including it is
            // kept, and the primary group id is appended. For example, "S-1-5-21-1-2-3-1105" with
            // "513" gives "S-1-5-21-1-2-3-513".
            int lastIndex = objectSid.LastIndexOf('-');

            return objectSid.Substring(0, lastIndex + 1) + primaryGroupId;
        }

        /// <summary>
        /// Gets sid attribute from ad computers.
        /// </summary>
        /// <param name="adObject">Active directory object instance.</param>
        /// <param name="attribute">Attribute name</param>
        /// <returns>Attribute value</returns>
        public static SecurityIdentifier GetSidAttribute(PropertyCollection adObject, string attribute)
        {
            object attributeValue = GetAttribute(adObject, attribute);

            // The attribute may already hold a SecurityIdentifier or may hold its binary form. Any
            // other type, and an empty byte array, produce null.
            SecurityIdentifier result = attributeValue as SecurityIdentifier;
            if (result != null)
            {
                return result;
            }

            byte[] bytes = attributeValue as byte[];
            if (bytes != null && bytes.Length > 0)
            {
                return new SecurityIdentifier(bytes, 0);
            }

            return null;
        }

        /// <summary>
        /// Gets the last part of a sid.
        /// </summary>
        /// <param name="sid">Object sid.</param>
        /// <returns>Last part.</returns>
        public static string GetLastPartOfSid(string sid)
        {
            if (sid == null)
            {
                throw new ArgumentNullException("sid");
            }

            int lastIndex = sid.LastIndexOf('-');

            if (lastIndex < 0)
            {
                throw new ArgumentException("invalid sid");
            }

            return sid.Substring(lastIndex + 1);
        }

        /// <summary>
        /// Determines if a list contains a specified string
        /// </summary>
        /// <param name="list">The list</param>
        /// <param name="item">Item to item</param>
        /// <param name="caseSensitive">Whether the check is case sensitive</param>
        /// <returns>True if contained, otherwise false</returns>
        public static bool ContainsString(IList list, string item, bool caseSensitive)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }

            if (caseSensitive)
            {
                return list.Contains(item);
            }
            else
            {
                foreach (object i in list)
                {
                    // Items that are not strings become null through the "as" cast, so they only
                    // match when item is itself null.
                    if (string.Equals(i as string, item, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                return false;
            }
        }
        #endregion
        
        #region Event Related
        /// <summary>
        /// Tests whether a list item was clicked.
        /// </summary>
        /// <param name="multiSelector">List Box.</param>
        /// <param name="e">The routed event args</param>
        /// <returns>True if a list item was clicked.</returns>
        public static bool IsListItemClicked(MultiSelector multiSelector, RoutedEventArgs e)
        {
            // This only succeeds when exactly one item is selected, so a click while several items
            // are selected does not count as a click on an item.
            return multiSelector != null && multiSelector.SelectedItems != null && multiSelector.SelectedItems.Count == 1
                && IsListItemClicked((Selector)multiSelector, e);
        }

        /// <summary>
        /// Determines whether a list item was clicked.
        /// </summary>
        /// <param name="selector">List box or list view.</param>
        /// <param name="e">The routed event args</param>
        /// <returns>True if list item was clicked, false otherwise.</returns>
        public static bool IsListItemClicked(Selector selector, RoutedEventArgs e)
        {
            if (selector == null || selector.SelectedItem == null || selector.ItemContainerGenerator == null)
            {
                return false;
            }

            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            // The container can be null when the selected item has not been generated, for example
            // when virtualization scrolled it out of view.
            Visual visual = selector.ItemContainerGenerator.ContainerFromItem(selector.SelectedItem) as Visual;
            if (visual == null)
            {
                return false;
            }

            DependencyObject sourceElement = e.OriginalSource as DependencyObject;
            if (sourceElement == null)
            {
                return false;
            }

            // The click counts only if it came from inside the selected item's container, not from
            // empty list space or headers.
            return visual.IsAncestorOf(sourceElement);
        }
        #endregion
        
        #region Windows
        /// <summary>
        /// Finds the window that contains a dependency object.
        /// </summary>
        /// <param name="obj">The dependency object.</param>
        /// <returns>Window which contains the dependency object.</returns>
        public static Window FindWindow(DependencyObject obj)
        {
            while (obj != null)
            {
                Window window = obj as Window;
                if (window != null)
                {
                    return window;
                }

                // The walk follows visual parents only. It returns null when no Window is an
                // ancestor of the object.
                obj = VisualTreeHelper.GetParent(obj);
            }

            return null;
        }
        #endregion
        
        #region Security
        /// <summary>
        /// Pop up a message box to warn users.
        /// </summary>
        /// <param name="message">Question need to ask users.</param>
        /// <param name="title">Title of the message box.</param>
        /// <returns>True if user want to go on an action, false otherwise.</returns>
        public static bool IsAnsweredYes(string message, string title)
        {
            MessageBoxResult result = MessageBox.Show(message, title, MessageBoxButton.YesNo);

            return result == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Converts a string to secure string
        /// </summary>
        /// <param name="value">The string to be converted.</param>
        /// <returns>The converted secure string</returns>
        public static SecureString ConvertToSecureString(string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            SecureString result = new SecureString();
            for (int i = 0; i < value.Length; ++i)
            {
                char c = value[i];
                result.AppendChar(c);
            }

            return result;
        }

        /// <summary>
        /// Gets netbios name from a common name.
        /// </summary>
        /// <param name="name">Registed name of the site in dns, for example: site.corp.example.</param>
        /// <returns>The site name in netbios, ex: site.</returns>
        public static string GetNetBiosName(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            int dotIndex = name.IndexOf('.');
            // A name that starts with a dot has no first label. Without a dot, the whole name is
            // returned unchanged.
            if (dotIndex == 0)
            {
                throw new ArgumentException("invalid name");
            }
            else if (dotIndex < 0)
            {
                return name;
            }

            return name.Substring(0, dotIndex);
        }

        /// <summary>
        /// Creates distinguished name
        /// </summary>
        /// <param name="name">Object name, it can contains some special chars.</param>
        /// <param name="baseDN">The parent directory entry DN</param>
        /// <param name="objectClass">Object class such as organizationalUnit, computer, etc.</param>
        /// <returns>A distinguished name</returns>
        public static string CombineDN(string name, string baseDN, string objectClass)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}={1},{2}", GetDNFlagFromObjectClass(objectClass), EscapeName(name), baseDN);
        }

        /// <summary>
        /// Escapes name according to RFC, it is implementation of old Escape function of LDIFDE
        /// </summary>
        /// <param name="name">Name</param>
        /// <returns>Escaped name</returns>
        public static string EscapeName(string name)
        {
            // This throws on an empty name, because name[0] is read without a check.
            StringBuilder builder = new StringBuilder(name.Length);

            int i = 0;

            // Escape the first space or #
            if (name[0] == ' ' || name[0] == '#')
            {
                builder.Append(@"\");
                builder.Append(name[0]);
                i++;
            }

            for (; i < name.Length; i++)
            {
                char current = name[i];
                switch (current)
                {
                    case '+':
                        builder.Append(@"\+");
                        break;
                    case ',':
                        builder.Append(@"\,");
                        break;
                    case '"':
                        builder.Append("\\\"");
                        break;
                    case ';':
                        builder.Append(@"\;");
                        break;
                    case '<':
                        builder.Append(@"\<");
                        break;
                    case '=':
                        builder.Append(@"\=");
                        break;
                    case '>':
                        builder.Append(@"\>");
                        break;
                    case '\\':
                        builder.Append(@"\\");
                        break;
                    default:
                        builder.Append(current.ToString());
                        break;
                }
            }

            // Escape the last space
            if (builder[builder.Length - 1] == ' ')
            {
                builder.Remove(builder.Length - 1, 1);
                builder.Append(@"\ ");
            }

            return builder.ToString();
        }

        /// <summary>
        /// Gets DN flag string (such as CN= or OU=) according to current objectClass
        /// </summary>
        /// <param name="objectClass">current objectClass</param>
        /// <returns>Dn flag</returns>
        private static string GetDNFlagFromObjectClass(string objectClass)
        {
            // Only organizationalUnit maps to OU, and domain or domainDNS maps to DC. Every other
            // class, including null, gets CN.
            if (string.Equals(objectClass, "organizationalUnit", StringComparison.OrdinalIgnoreCase))
            {
                return "OU";
            }

            if (string.Equals(objectClass, "domain", StringComparison.OrdinalIgnoreCase)
                || string.Equals(objectClass, "domainDNS", StringComparison.OrdinalIgnoreCase))
            {
                return "DC";
            }

            return "CN";
        }
        #endregion

        #region Expand
        /// <summary>
        /// Check whether a string is null or empty after trimming.
        /// </summary>
        /// <param name="value">The string to be check.</param>
        /// <returns>True if a string is null or empty after trimming, false otherwise.</returns>
        public static bool IsNullOrTrimmedEmpty(string value)
        {
            if (value == null || value.Trim().Length == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Check an argument is null or trimmed empty.
        /// </summary>
        /// <param name="value">Argument to be checked.</param>
        /// <param name="parameterName">Parameter name</param>
        /// <returns>Trimmed argument.</returns>
        public static string CheckTrimmedArgument(string value, string parameterName)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentNullException(parameterName);
            }

            // Surrounding whitespace is removed, and a value that is only whitespace is rejected
            // as if it were missing.
            value = value.Trim();
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentNullException(parameterName);
            }

            return value;
        }

        /// <summary>
        /// Determines whether the 2 sids are in the same domain.
        /// </summary>
        /// <param name="sid1">Object sid.</param>
        /// <param name="sid2">Object sid.</param>
        /// <returns>True if the 2 sids are in the same domain, false otherwise.</returns>
        public static bool IsInSameDomain(string sid1, string sid2)
        {
            if (sid1 == null)
            {
                throw new ArgumentNullException("sid1");
            }

            if (sid2 == null)
            {
                throw new ArgumentNullException("sid2");
            }

            // The domain part is everything before the last '-'. A string without any '-' makes
            // Substring throw.
            string domainSid1 = sid1.Substring(0, sid1.LastIndexOf('-'));
            string domainSid2 = sid2.Substring(0, sid2.LastIndexOf('-'));

            return string.Equals(domainSid1, domainSid2, StringComparison.OrdinalIgnoreCase);
        }

        #region AD

        /// <summary>
        /// Gets recycle bin dn from dn.
        /// </summary>
        /// <param name="dn">Dinstinguished name.</param>
        /// <returns>Recycle bin dn.</returns>
        internal static string GetRecycleBinDN(string dn)
        {
            if (!string.IsNullOrEmpty(dn))
            {
                // The recycle-bin DN sits directly under the domain DN. If dn has no domain
                // components, the result is "CN=Deleted Objects," with nothing after it.
                return "CN=Deleted Objects,"
                        + GetDomainDNSubstring(dn);
            }

            return string.Empty;
        }
        #endregion
            
        /// <summary>
        /// Converts byte[] to an octet string.
        /// </summary>
        /// <param name="bytes">Bytes.</param>
        /// <returns>Octet string result.</returns>
        internal static string ConvertByteArrayToOctetString(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }

            StringBuilder octetString = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                // Each byte becomes two uppercase hex digits, so { 0x12, 0x34 } gives "1234".
                octetString.Append(bytes[i].ToString("X2", CultureInfo.InvariantCulture));
            }

            return octetString.ToString();
        }

        /// <summary>
        /// Convert a octet string to a byte array.
        /// For example, 1234 => byte[] { 0x12, 0x34 }
        /// </summary>
        /// <param name="octetString">Octet string such as "303132"</param>
        /// <returns>Converted byte array</returns>
        internal static byte[] ConvertOctetStringToByteArray(string octetString)
        {
            byte[] result = null;

            // An odd length or an empty string is not octet format and gives null. Any pair that
            // is not hex also gives null, never a partly filled array.
            if (!string.IsNullOrEmpty(octetString) && octetString.Length % 2 == 0)
            {
                int byteLength = octetString.Length / 2;
                result = new byte[byteLength];
                int byteIndex = 0;
                int charIndex = 0;
                while (byteIndex < byteLength)
                {
                    byte currentByte;
                    if (!byte.TryParse(octetString.Substring(charIndex, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out currentByte))
                    {
                        result = null;
                        break;
                    }

                    result[byteIndex] = currentByte;

                    byteIndex++;
                    charIndex += 2;
                }
            }

            return result;
        }

        /// <summary>
        /// Determines whether a specified string is in octet string format.
        /// </summary>
        /// <param name="input">Input string.</param>
        /// <returns>Return true if the input string is in octet string format.</returns>
        internal static bool IsOctetString(string input)
        {
            return ConvertOctetStringToByteArray(input) != null;
        }

        /// <summary>
        /// Determines whether a specified string is in security identifier format.
        /// </summary>
        /// <param name="input">Input string.</param>
        /// <returns>Return true if the input string is in Security Identifier string format, otherwise false.</returns>
        internal static bool IsSecurityIdentifier(string input)
        {
            // ConvertStringSidToSid is used only as a validity test; the converted SID is
            // discarded, and the buffer is released straight away so each call leaves no native
            // memory behind.
            IntPtr sidPtr = IntPtr.Zero;
            bool result = NativeMethods.ConvertStringSidToSid(input, out sidPtr);

            // The returned buffer is freed with FreeHGlobal here even when conversion failed and
            // the pointer is still zero.
            Marshal.FreeHGlobal(sidPtr);

            return result;
        }

        /// <summary>
        /// Messagebox types.
        /// </summary>
        private enum MessageBoxType
        {
            /// <summary>
            /// Error message.
            /// </summary>
            Error,

            /// <summary>
            /// Warning message.
            /// </summary>
            Warning,

            /// <summary>
            /// Information message.
            /// </summary>
            Info,

            /// <summary>
            /// Confirmation message.
            /// </summary>
            Confirmation
        }

        /// <summary>
        /// Delegate definition of ShowMessageBox method.
        /// </summary>
        /// <param name="owner">The owner window.</param>
        /// <param name="message">The message to be shown.</param>
        /// <param name="title">The message title.</param>
        /// <param name="type">The message box type.</param>
        /// <returns>Message box results.</returns>
        private delegate MessageBoxResult ShowMessageBoxCallback(Window owner, string message, string title, MessageBoxType type);

        /// <summary>
        /// Formats a branding format string.
        /// </summary>
        /// <param name="formatString">Input format string.</param>
        /// <returns>Formated string result.</returns>
        internal static string BrandingFormatString(string formatString)
        {
            string result = string.Empty;

            IntPtr ptr = NativeMethods.BrandingFormatString(formatString);
            // The native string is copied into managed memory before the buffer is released with
            // GlobalFree. When the native call returns a zero pointer, the result is an empty
            // string.
            if (ptr != IntPtr.Zero)
            {
                result = Marshal.PtrToStringUni(ptr);
                NativeMethods.GlobalFree(ptr);
            }

            return result;
        }
        #endregion
    }
}
