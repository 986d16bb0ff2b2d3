/*
 * Converts Active Directory attribute values read through a PropertyCollection into typed results.
 * It also parses and builds distinguished names with their backslash escapes, edits SID strings,
 * and supplies small WPF, message box, hex and native interop helpers. Every typed attribute
 * getter goes through GetAttribute and then tests the runtime type of the value, mostly falling
 * back to an empty, null or default result when the type does not match. DN parsing is layered:
 * IndexOfNoneEscapedChar finds separators while stepping over escapes, and EscapedStringSplit
 * builds on it. SplitDN then divides a DN into domain and path lists, which GetPathFromDN,
 * GetFolderFromDN and GetCanonicalNameFromDN format. The only static state is the settable
 * ApplicationDispatcher and the case-insensitive DomainDNRegex used by GetDomainFromDN.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Windows;
using System.Windows.Media;
using System.Security.Principal;
using ActiveDs;
using System.Windows.Controls.Primitives;
using System.Text.RegularExpressions;
using System.Security;
using NLog;
using System.Windows.Threading;
using System.Globalization;
using System.Text;
using System.Runtime.InteropServices;
using System.DirectoryServices.ActiveDirectory;
using Cyverex.SuspendTool.Extension.Core;

namespace Cyverex.SuspendTool.Extension.AD
{
    static class Utility
    {
        #region Event handler/delegate
#pragma warning disable 1591, 1587
        private enum MessageBoxType
        {
            Error,
            Warning,
            Info,
            Confirmation,
        }

        private delegate MessageBoxResult ShowMessageBoxCallback(Window owner, string message, string title, MessageBoxType type);
        /// <summary>
        /// Wraps ActiveWindowInternal so it can be handed to Dispatcher.Invoke and BeginInvoke,
        /// which take a Delegate plus its arguments.
        /// </summary>
        private delegate bool ActivateWindowCallback(Window window);
#pragma warning restore 1591, 1587
        #endregion

        #region properties

        /// <summary>
        /// Static and settable, so one dispatcher value is shared by every caller in the process
        /// until it is replaced.
        /// </summary>
        public static Dispatcher ApplicationDispatcher { get; set; }
        #endregion properties

        #region Public methods

        /// <summary>
        /// Returns true for an empty sequence. A null element fails the is T test, so any null in
        /// items makes the result false.
        /// </summary>
        public static bool AreAllItemsOfType<T>(IEnumerable items)
        {
            if (items == null)
            {
                throw new ArgumentNullException("items");
            }

            foreach (object item in items)
            {
                if (!(item is T))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Get the value for a specific attribute of a property collection.
        /// </summary>
        /// <param name="adObject">the ad object to get attributes.</param>
        /// <param name="attribute">the target attribute name.</param>
        /// <returns>the vlaue of target attribute</returns>
        public static object GetAttribute(PropertyCollection adObject, string attribute)
        {
            if (adObject == null)
                throw new ArgumentNullException("adObject");

            PropertyValueCollection attributeValues = adObject[attribute];
            if (attributeValues == null)
                return null;

            // PropertyValueCollection.Value yields null when the attribute has no values, the
            // value itself when it has one, and an object array when it has several. That is why
            // the typed getters below test for both scalar and array shapes.
            return attributeValues.Value;
        }

        public static string GetStringAttribute(PropertyCollection adObject, string attribute)
        {
            object value = GetAttribute(adObject, attribute);
            string result = value as string;
            if (result != null)
                return result;


            // Multi-valued attributes come back as arrays, and only the first entry is
            // returned. A missing or non-string value yields an empty string, never null.
            string[] results = value as string[];
            if (results != null && results.Length > 0)
                return results[0];

            object[] objects = value as object[];
            if (objects != null && objects.Length > 0 && objects[0] is string)
                return (string)objects[0];

            return string.Empty;
        }

        public static string[] GetMultipleStringAttribute(PropertyCollection adObject, string attribute)
        {
            // Shapes are handled in order. A string array is returned as is, an object array whose
            // items are all strings is copied into a new string array, and a lone string becomes a
            // one-element array. Anything else gives an empty array, including null or an object
            // array holding a non-string, such as a multi-valued integer attribute.
            object value = GetAttribute(adObject, attribute);
            string[] results = value as string[];
            if (results != null)
                return results;

            object[] objects = value as object[];
            if (objects != null && AreAllItemsOfType<string>(objects))
                return Array.ConvertAll<object, string>(objects, delegate(object o) { return (string)o; });

            string result = value as string;
            if (result == null)
                return new string[0];

            return new string[] { result };
        }

        public static Nullable<int> GetNullableInteger(PropertyCollection adObject, string attribute)
        {
            // Only a boxed int counts; a long, a string or a missing value all give null, so
            // callers can tell absence from zero, unlike with GetIntegerAttribute.
            object value = GetAttribute(adObject, attribute);
            if (value != null && value is int)            
                return (int)value;
            
            return null;
        }

        public static T GetEnumAttribute<T>(PropertyCollection adObject, string attribute)
        {
            // A missing value gives default(T), which for an enum is its zero value. A value whose
            // runtime type is T, int or long is unboxed straight to T, and any other type also
            // gives default(T).
            object o = GetAttribute(adObject, attribute);
            if (o == null)
                return default(T);

            Type valueType = o.GetType();
            if (valueType == typeof(T) || valueType == typeof(int) || valueType == typeof(long))
                return (T)o;

            return default(T);
        }

        public static int GetIntegerAttribute(PropertyCollection adObject, string attribute)
        {
            // Only an exact Int32 is returned. A missing value or any other type, such as a long,
            // collapses to 0, so 0 cannot be told apart from absence here.
            object o = GetAttribute(adObject, attribute);
            if (o == null)
                return 0;

            if (o.GetType() == typeof(int))
                return (int)o;

            return 0;
        }

        public static bool GetBooleanAttribute(PropertyCollection adObject, string attribute)
        {
            // True only when the value is a boxed bool set to true; missing or non-bool values
            // read as false.
            object o = GetAttribute(adObject, attribute);
            return (o!= null && o.GetType() == typeof(bool) && (bool)o);
        }

        /// <summary>
        /// Scans from startIndex for noneEscapedChar while stepping over escapes. A backslash
        /// followed by two hex digits skips both digits, and a backslash before any other character
        /// skips that one character. For example, searching CN=a\,b,OU=x for ',' steps over the
        /// escaped comma after the backslash at index 4 and returns 7. Returns -1 when nothing
        /// matches or startIndex is already past the end; a null or empty source throws
        /// ArgumentNullException.
        /// </summary>
        public static int IndexOfNoneEscapedChar(string source, char noneEscapedChar, int startIndex)
        {
            if (string.IsNullOrEmpty(source))
            {
                throw new ArgumentNullException("source");
            }

            for (int i = startIndex; i < source.Length; i++)
            {
                if (source[i] == '\\')
                {
                    int convertedvalue;
                    if (i + 2 < source.Length && int.TryParse(source.Substring(i + 1, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out convertedvalue))
                    {
                        i += 2;
                    }
                    else
                    {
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
        /// Removes DN escape backslashes. A single backslash is dropped and the character after it
        /// is appended on the next pass, while a doubled backslash yields one backslash with both
        /// consumed. For example, John\, Smith becomes John, Smith. A null or empty source throws
        /// ArgumentNullException.
        /// </summary>
        public static string Unescape(string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                throw new ArgumentNullException("source");
            }

            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                if (c != '\\')
                {
                    builder.Append(c);
                }
                else if (source[i + 1] == '\\')
                {
                    builder.Append(c);
                    i++;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Get the last part of a distinguished name - the name portion of it.
        /// </summary>
        /// <param name="dn">the distinguished name.</param>
        /// <returns></returns>
        public static string GetNameFromDN(string dn)
        {
            if (dn == null)
            {
                throw new ArgumentNullException("dn");
            }


            // Takes the value of the first component, then removes its escapes, so CN=John\,
            // Smith,OU=Users,DC=x yields John, Smith. The empty check below matters because
            // Unescape rejects an empty string.
            string relativeDn = GetRelativeDNFromDN(dn);
            if (string.IsNullOrEmpty(relativeDn))
            {
                return string.Empty;
            }

            return Unescape(relativeDn);
        }

        public static string GetRelativeDNFromDN(string dn)
        {
            if (dn == null)
            {
                throw new ArgumentNullException("dn");
            }

            // The result is the value of the first component only: the text between the first '='
            // and the first unescaped comma, with escapes kept. For CN=John\, Smith,OU=Users,DC=x
            // it returns John\, Smith. A DN with no '=', or one whose first unescaped comma comes
            // before the first '=', gives an empty string. An empty dn reaches
            // IndexOfNoneEscapedChar and throws ArgumentNullException there.
            int startIndex = dn.IndexOf('=');
            int endIndex = IndexOfNoneEscapedChar(dn, ',', 0);
            if (startIndex >= 0)
            {
                if (endIndex < 0)
                {
                    return dn.Substring(startIndex + 1);
                }
                else if (endIndex > startIndex)
                {
                    return dn.Substring(startIndex + 1, endIndex - startIndex - 1);
                }
            }
            return string.Empty;
        }

        public static bool ActivateWindow(Window window)
        {
            if (window == null)
            {
                throw new ArgumentNullException("window");
            }

            // Runs ActiveWindowInternal on the window's own dispatcher thread and blocks until it
            // finishes, so it can be called from any thread. The boxed result is the value
            // returned by Window.Activate.
            return (bool)window.Dispatcher.Invoke(new ActivateWindowCallback(ActiveWindowInternal), window);
        }

        public static void BeginActivateWindow(Window window)
        {
            if (window == null)
            {
                throw new ArgumentNullException("window");
            }

            // Queues the same work on the window's dispatcher and returns at once, so the caller
            // never learns whether activation succeeded.
            window.Dispatcher.BeginInvoke(new ActivateWindowCallback(ActiveWindowInternal), window);
        }

        static bool ActiveWindowInternal(Window window)
        {
            // The window is restored from minimized only when Activate reports that activation
            // succeeded.
            bool result = window.Activate();
            if(result && window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }
            return result;
        }

        /// <summary>
        /// Get the domain Distinguished Name from a full distinguished name of an object
        /// </summary>
        /// <param name="objectDN"></param>
        /// <returns></returns>
        /// <remarks>
        /// An example: objectDN = CN=user1,OU=UserAccounts,DC=sales,DC=contoso,DC=com
        ///               return DC=sales,DC=contoso,DC=com
        /// </remarks>
        public static string GetDomainDN(string objectDN)
        {
            // Delegates to GetDomainDNSubstring. A DN with no DC component gives an empty string,
            // as does one whose DC run is followed by another kind of component with no later DC
            // run.
            return GetDomainDNSubstring(objectDN);
        }

        public static string GetForeignPrincipalContainerDN(string domainDN)
        {
            // domainDN is appended without escaping, so it must already be a DN such as
            // DC=x,DC=com, giving CN=ForeignSecurityPrincipals,DC=x,DC=com.
            return "CN=ForeignSecurityPrincipals" + "," + domainDN;
        }

        public static bool IsInForeignPrincipalContainer(string dn, string domainDN)
        {
            if (dn == null)       
                throw new ArgumentNullException("dn");
            
            // The suffix test is done by DistinguishedName.DNEndsWith; only a null dn is rejected
            // here.
            return DistinguishedName.DNEndsWith(dn, GetForeignPrincipalContainerDN(domainDN));
        }

        public static string GetDomainFromDN(string dn)
        {
            string domainDN = GetDomainDN(dn);

            if (string.IsNullOrEmpty(domainDN))
            {
                return string.Empty;
            }

            // Turns the domain part into a dotted name. DC=sales,DC=contoso,DC=com loses its first
            // three characters to become sales,DC=contoso,DC=com. DomainDNRegex then replaces each
            // ,DC= in any letter case with a dot, giving sales.contoso.com.
            return DomainDNRegex.Replace(domainDN.Substring(3), ".");
        }

        /// <summary>
        /// Finds the trailing run of DC components, starting at the first DC= and inspecting each
        /// later '='. An escaped '=' or one belonging to another ,DC= keeps the run going. Any
        /// other '=' means a non-DC component follows, so the search restarts from the next DC=
        /// after it. For CN=x,DC=a,OU=y,DC=b,DC=c, the candidate at index 5 is abandoned at the '='
        /// of OU=y, and the result is DC=b,DC=c.
        /// </summary>
        internal static string GetDomainDNSubstring(string dn)
        {
            const string dcString = "DC=";
            //Get the dc component that has at least one character long
            int startPosition = dn.IndexOf(dcString, StringComparison.OrdinalIgnoreCase);
            if (startPosition < 0)
            {
                return string.Empty;
            }

            int searchStartPosition = startPosition + 3;
            while (searchStartPosition >= 0)
            {
                searchStartPosition = dn.IndexOf("=", searchStartPosition, StringComparison.OrdinalIgnoreCase);
                if (searchStartPosition < 0)
                {
                    break;
                }
                //if we found a escaped '=' or the piece before equal is a ",DC". Then move on the next '=' char
                if ((searchStartPosition > 0 && dn[searchStartPosition - 1] == '\\')
                    || (searchStartPosition > 3 && dn.Substring(searchStartPosition - 3, 4).Equals(",DC=", StringComparison.OrdinalIgnoreCase)))
                {
                    searchStartPosition++;
                    continue;
                }

                //otherwise get the new start position of the whole dc part
                startPosition = dn.IndexOf("DC=", searchStartPosition, StringComparison.OrdinalIgnoreCase);
                // No later DC= means the DN does not end in domain components, for example
                // DC=a,OU=b, so an empty string is returned.
                if (startPosition <= 0)
                {
                    return string.Empty;
                }

                searchStartPosition = startPosition + 3;

            }
            return dn.Substring(startPosition);
        }

        public static string GetDNFromDomain(string domain)
        {
            if (string.IsNullOrEmpty(domain))
            {
                throw new ArgumentNullException("domain");
            }

            // Each dot becomes a component boundary, so sales.contoso.com gives
            // DC=sales,DC=contoso,DC=com.
            return "DC=" + domain.Replace(".", ",DC=");
        }

        public static string FormatMessage(string message, params object[] parameters)
        {
            // Formats with the current culture, so numbers and dates in parameters follow the
            // user's locale.
            return string.Format(CultureInfo.CurrentCulture, message, parameters);
        }

        public static IList<string> EscapedStringSplit(string source, char noneEscapedChar)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            List<string> results = new List<string>();
            // Each pass finds the next unescaped separator from startIndex and adds the piece
            // before it; the loop increment then moves past the separator. Pieces keep their
            // escapes, so a\,b,c split on ',' gives a\,b and c. A leading separator yields an
            // empty first piece, a trailing one adds no empty last piece, and an empty source
            // gives an empty list.
            for (int startIndex = 0; startIndex < source.Length; startIndex++)
            {
                int tempIndex = startIndex;
                startIndex = IndexOfNoneEscapedChar(source, noneEscapedChar, startIndex);
                if (startIndex < 0)
                {
                    results.Add(source.Substring(tempIndex));
                    break;
                }

                results.Add(source.Substring(tempIndex, startIndex - tempIndex));
            }

            return results;
        }

        public static string GetPathFromDN(string dn)
        {
            if (dn == null)
                throw new ArgumentNullException("dn");
            
            List<string> paths = new List<string>();
            List<string> domains = new List<string>();
            
            // For CN=u,OU=b,OU=a,DC=x,DC=com this yields x-a-b-u: the first domain label, then
            // each path component from the root down, joined by hyphens. Only domains[0] is used,
            // and SplitDN either fills it or throws.
            SplitDN(dn, domains, paths);

            StringBuilder sb = new StringBuilder();

            sb.Append(domains[0]);
            foreach (var path in paths)
            {
                sb.Append('-');
                sb.Append(path);
            }
            return sb.ToString();
        }

        /// <summary>
        /// PLEASE DO NOT CHANGE THE METHOD WITHOUT TESTING !!!
        /// </summary>
        /// <param name="dn"></param>
        /// <returns></returns>
        public static string GetFolderFromDN(string dn)
        {
            if (dn == null)
            {
                throw new ArgumentNullException("dn");
            }

            List<string> paths = new List<string>();
            List<string> domains = new List<string>();

            SplitDN(dn, domains, paths);
            // A DN made only of DC components has no folder, so it is rejected. Otherwise the
            // result is the dotted domain, followed by every path component except the last, which
            // is the object itself. For CN=u,OU=b,OU=a,DC=x,DC=com the result is x.com/a/b.
            if (paths.Count == 0)
            {
                throw new ArgumentException("It should not be a domain DN");
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < domains.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append('.');
                }

                sb.Append(domains[i]);
            }

            for (int i = 0; i < paths.Count - 1; i++)
            {
                sb.Append('/');
                sb.Append(paths[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// For CN=u,OU=b,OU=a,DC=x,DC=com the result is x.com/a/b/u. The folder comes from
        /// GetFolderFromDN, and the leaf comes from GetNameFromDN with its escapes removed.
        /// </summary>
        public static string GetCanonicalNameFromDN(string dn)
        {
            // The check is case-sensitive; a domain DN has no path part, so its name is the
            // domain components joined by dots.
            if (dn.StartsWith("DC="))
            {
                List<string> paths = new List<string>();
                List<string> domains = new List<string>();
                SplitDN(dn, domains, paths);
                return string.Join(".", domains.ToArray());
            }
            else
            {
                return string.Format(CultureInfo.InvariantCulture, "{0}/{1}",
                                                                   GetFolderFromDN(dn), 
                                                                   GetNameFromDN(dn));
            }
           
        }

        /// <summary>
        /// Splits on unescaped commas, then splits each component on unescaped '=' and compares its
        /// flag to DC without regard to case. Domain labels are appended to domains in DN order.
        /// Other components are pushed onto the front of a linked list, so paths ends up ordered
        /// from the root down. A component without exactly one unescaped '=', any non-DC component
        /// after a DC one, or no DC at all throws ArgumentException. For
        /// CN=u,OU=b,OU=a,DC=x,DC=com, domains gets x and com, and paths gets a, b and u.
        /// </summary>
        public static void SplitDN(string dn, IList<string> domains, IList<string> paths)
        {
            IList<string> leafDns = EscapedStringSplit(dn, ',');

            LinkedList<string> tempPaths = new LinkedList<string>();

            bool dnFormatIsValid = true;
            bool domainFound = false;
            for (int i = 0; i < leafDns.Count; i++)
            {

                IList<string> results = EscapedStringSplit(leafDns[i], '=');
                if (results == null || results.Count != 2)
                {
                    dnFormatIsValid = false;
                    break;
                }
                string leafDnFlag = results[0];
                string leafName = Unescape(results[1]);
                bool isDomain = string.Equals(leafDnFlag, "DC", StringComparison.OrdinalIgnoreCase);
                if (domainFound && !isDomain)
                {
                    dnFormatIsValid = false;
                    break;
                }

                if (isDomain)
                {
                    domainFound = true;
                    domains.Add(leafName);
                }
                else
                {
                    tempPaths.AddFirst(leafName);
                }
            }

            if (domains.Count == 0)
            {
                dnFormatIsValid = false;
            }

            if (!dnFormatIsValid)
            {
                throw new ArgumentException("the format of DN is not valid.");
            }

            // Paths are copied into the caller's list only after the format checks pass, whereas
            // domain labels were appended during the loop.
            foreach (var path in tempPaths)
            {
                paths.Add(path);
            }
        }

        /// <summary>
        /// Don't change this function since it has been test well.
        /// </summary>
        /// <param name="objectSid"></param>
        /// <param name="primaryGroupId"></param>
        /// <returns></returns>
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

            // Replaces the relative id by keeping everything up to and including the last '-'.
            // S-1-5-21-1-2-3-1105 with 513 gives S-1-5-21-1-2-3-513. If objectSid has no '-', the
            // prefix is empty and primaryGroupId is returned alone.
            int adjustIndex = objectSid.LastIndexOf('-');
            string primaryGroupSid = objectSid.Substring(0, adjustIndex + 1) + primaryGroupId;
            return primaryGroupSid;
        }


        public static SecurityIdentifier GetSidAttribute(PropertyCollection adObject, string attribute)
        {
            // Accepts either a SecurityIdentifier or the binary SID form as a byte array, read
            // from offset 0. A missing value, an empty array or any other type gives null.
            object value = GetAttribute(adObject, attribute);


            SecurityIdentifier securityIdResult = value as SecurityIdentifier;
            if (securityIdResult != null)
                return securityIdResult;


            byte[] byteResults = value as byte[];
            if (byteResults != null && byteResults.Length > 0)
                return new SecurityIdentifier(byteResults, 0);


            return null;
        }

        /// <summary>
        /// get last part(relative id) of a full sid.
        /// </summary>
        /// <param name="sid">full sid of a AD object</param>
        /// <returns>string.</returns>
        public static string GetLastPartOfSid(string sid)
        {
            if (sid == null)
            {
                throw new ArgumentNullException("sid");
            }
            // Returns the text after the last '-', for example 1105 from S-1-5-21-1-2-3-1105; a
            // string without any '-' is rejected.
            int adjustIndex = sid.LastIndexOf('-');
            if (adjustIndex < 0)
            {
                throw new ArgumentException("invalid sid");
            }

            return sid.Substring(adjustIndex + 1);
        }

        public static bool ContainsString(IList list, string item, bool caseSensitive)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }

            // The case-sensitive path relies on IList.Contains and so on each element's Equals.
            // The other path compares string elements ordinally, ignoring case, and treats
            // non-string elements as null.
            if (caseSensitive)
            {
                return list.Contains(item);
            }
            else
            {
                foreach (object objItem in list)
                {
                    string strItem = objItem as string;
                    if (string.Equals(strItem, item, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                return false;
            }
        }
        
        #endregion

        #region WPF utility methods
        public static bool IsListItemClicked(MultiSelector multiSelector, RoutedEventArgs e)
        {
            // Requires exactly one selected item before delegating to the Selector overload, so a
            // click during a multi-selection never counts.
            return multiSelector != null && multiSelector.SelectedItems != null && multiSelector.SelectedItems.Count == 1 && IsListItemClicked((Selector)multiSelector, e);
        }

        public static bool IsListItemClicked(Selector selector, RoutedEventArgs e)
        {
            // A missing selection or item generator returns false before e is checked, so a null e
            // throws only when there is something to test.
            if (selector == null || selector.SelectedItem == null || selector.ItemContainerGenerator == null)
            {
                return false;
            }

            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            Visual selectedItemContainer = selector.ItemContainerGenerator.ContainerFromItem(selector.SelectedItem) as Visual;
            if (selectedItemContainer == null)
            {
                return false;
            }

            DependencyObject originalSource = e.OriginalSource as DependencyObject;
            // True when the event's original source lies inside the selected item's container.
            // Clicks on child elements of that item count, and clicks elsewhere in the list do
            // not.
            return originalSource != null && selectedItemContainer.IsAncestorOf(originalSource);
        }

        /// <summary>
        /// Find the first dialog window that contains the object.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static Window FindWindow(DependencyObject obj)
        {
            // Walks up the visual tree starting with obj itself, so a Window passed in is returned
            // directly; null is returned when no ancestor is a Window.
            for (DependencyObject current = obj; current != null; current = VisualTreeHelper.GetParent(current))
            {
                Window window = current as Window;
                if (window != null)
                {
                    return window;
                }
            }
            return null;
        }
        #endregion

        #region MessageBox

        public static bool IsAnsweredYes(string message, string title)
        {
            // Shows a blocking Yes/No box with no owner window; any result other than Yes returns
            // false.
            return MessageBox.Show(message, title,
                                   MessageBoxButton.YesNo) ==
                   MessageBoxResult.Yes;
        }

        public static SecureString ConvertToSecureString(string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            // Copies value one character at a time. The returned SecureString is left writable and
            // undisposed, so the caller owns it.
            SecureString secureString = new SecureString();
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                secureString.AppendChar(c);
            }

            return secureString;
        }
        #endregion
        #region Public methods

        //https://msdn.microsoft.com/en-us/library/ms675663.aspx
        /// <summary>
        /// Get the nebius name from an input of a domain that is of a forest style.
        /// </summary>
        /// <param name="name">the full qualify domain value of name</param>
        /// <returns></returns>
        public static string GetNetBiosName(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            // For sales.contoso.com the first label, sales, is returned. SALES has no dot and is
            // returned unchanged, and .com starts with a dot and throws ArgumentException.
            int dotIndex = name.IndexOf('.');

            //Handle the cases as below
            //-1        -- NetBios domain name format 
            //> 0       -- FQDN
            //== 0      -- Invalid user account
            if(dotIndex == 0)
            {
                throw new ArgumentException("invalid name");
            }
            if (dotIndex > 0)
            {
                return name.Substring(0, dotIndex);
            }
            
            return name;
        }

        /// <summary>
        /// Builds the child DN from the naming flag for the object class, the escaped name and
        /// baseDN as given. For example, John, Smith under OU=Users,DC=x with class user gives
        /// CN=John\, Smith,OU=Users,DC=x.
        /// </summary>
        public static string CombineDN(string name, string baseDN, string objectClass)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}={1},{2}",
                GetDNFlagFromObjectClass(objectClass),
                EscapeName(name),
                baseDN);
        }

        /// <summary>
        /// Escape the name to make it valid for using in distinguished name.
        /// </summary>
        /// <param name="name">the string represents a name of a AD object</param>
        /// <returns>the string contains valid distinguished name</returns>
        public static string EscapeName(string name)
        {
            // The capacity is only a starting size, since escapes make the result longer. For
            // example, the name " a+b " becomes "\ a\+b\ ", with the leading space, the plus and
            // the trailing space each escaped.
            StringBuilder builder = new StringBuilder(name.Length);

            //Escape the "#" or "space" at start of name
            int startPosition = 0;
            // Only the first character is tested for a leading space or '#'; later spaces and '#'
            // pass through the switch unchanged.
            if (name[0] == ' ' || name[0] == '#')
            {
                builder.Append("\\");
                builder.Append(name[0]);
                startPosition++;
            }

            //Handle the "other chars" of name
            for (int i = startPosition; i < name.Length; i++)
            {
                char nameChar = name[i];
                switch (nameChar)
                {
                    case '+':
                        builder.Append("\\+");
                        break;
                    case ',':
                        builder.Append("\\,");
                        break;
                    case '"':
                        builder.Append("\\\"");
                        break;
                    case ';':
                        builder.Append("\\;");
                        break;
                    case '<':
                        builder.Append("\\<");
                        break;
                    case '=':
                        builder.Append("\\=");
                        break;
                    case '>':
                        builder.Append("\\>");
                        break;
                    case '\\':
                        builder.Append("\\\\");
                        break;

                    default:
                        builder.Append(nameChar.ToString());
                        break;

                }
            }

            //Escape the "space" at end of name
            if (builder[builder.Length - 1] == ' ')
            {
                builder.Remove(builder.Length - 1, 1);
                builder.Append("\\ ");
            }

            return builder.ToString();
        }

        /// <summary>
        /// Get the corresponding distinguished name flag according to which AD object it is.
        /// </summary>
        /// <param name="objectClass"></param>
        /// <returns></returns>
        static string GetDNFlagFromObjectClass(string objectClass)
        {
            // Matching ignores case; null or any class other than organizationalUnit, domain or
            // domainDNS falls through to CN.
            if (string.Equals(objectClass, "organizationalUnit", StringComparison.OrdinalIgnoreCase))
            {
                return "OU";
            }
            else if (string.Equals(objectClass, "domain", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(objectClass, "domainDNS", StringComparison.OrdinalIgnoreCase))
            {
                return "DC";
            }

            //possible value for objectClass "group", "container", "organizationalPerson".
            return "CN";
        }

        public static string GetParentDN(string dn)
        {
            if (string.IsNullOrEmpty(dn))
            {
                return string.Empty;
            }

            // Drops the first component up to its unescaped comma, so CN=u,OU=a,DC=x gives
            // OU=a,DC=x. A single-component DN, or one whose first unescaped comma is at position
            // 0, gives an empty string.
            int index = IndexOfNoneEscapedChar(dn, ',', 0);
            if (index > 0)
            {
                return dn.Substring(index + 1);
            }

            return string.Empty;
        }

        ///<summary>
        /// Return a boolean value indicate whether the string is null or empty after trim.
        ///</summary>
        ///<param name="value">The string</param>
        ///<returns></returns>
        public static bool IsNullOrTrimmedEmpty(string value)
        {
            // Trim removes all leading and trailing white space, so a string of only spaces or
            // tabs counts as empty.
            return value == null || value.Trim().Length == 0;
        }

        /// <summary>
        /// Check if the value is empty after trim, otherwise throw exception.
        /// Return the string that has been trimmed
        /// </summary>
        /// <param name="value">source value</param>
        /// <param name="parameterName">the name of the paramer of outter call.</param>
        /// <returns>The string that trimmed</returns>
        public static string CheckTrimmedArgument(string value, string parameterName)
        {
            // Null, empty and whitespace-only input all throw ArgumentNullException carrying the
            // caller's parameter name. Otherwise the trimmed value is returned, so "  abc "
            // becomes "abc".
            if (String.IsNullOrEmpty(value))
            {
                throw new ArgumentNullException(parameterName);
            }

            value = value.Trim();

            if (String.IsNullOrEmpty(value))
            {
                throw new ArgumentNullException(parameterName);
            }

            return value;
        }

        /// <summary>
        /// Check whether two full qualified sids have the same domain portion.
        /// </summary>
        /// <param name="sid1">the first full qualified sid.</param>
        /// <param name="sid2">the second full qualified sid.</param>
        /// <returns>true if the domain sids (without the last relative id portion) are equal.</returns>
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

            // Each prefix is the SID up to its last '-'. S-1-5-21-1-2-3-1105 and
            // S-1-5-21-1-2-3-513 therefore share S-1-5-21-1-2-3 and match, using an ordinal
            // comparison that ignores case.
            string its1Domain = sid1.Substring(0, sid1.LastIndexOf('-'));
            string its2Domain = sid2.Substring(0, sid2.LastIndexOf('-'));
            return string.Equals(its1Domain, its2Domain, StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region Internal methods
        /// <summary>
        /// Get recyle bucket DN.
        /// </summary>
        /// <param name="dn">Example: DC=foo, DC=hotmad</param>
        /// <returns>CN=Deleted Objects,DC=foo,DC=hotmail</returns>
        internal static string GetRecycleBinDN(string dn)
        {
            if (!string.IsNullOrEmpty(dn))
            {
                // The domain part comes from GetDomainDNSubstring, so CN=u,OU=a,DC=x,DC=com gives
                // CN=Deleted Objects,DC=x,DC=com; null or empty input gives an empty string.
                return "CN=Deleted Objects," + GetDomainDNSubstring(dn);
            }

            return string.Empty;
        }

        internal static string ConvertByteArrayToOctetString(byte[] bytes)
        {
            if (bytes != null && bytes.Length > 0)
            {
                StringBuilder builder = new StringBuilder();

                for (int i = 0; i < bytes.Length; i++)
                {
                    // Each byte becomes two uppercase hex digits with no separator, so bytes 0x0A
                    // and 0xFF give 0AFF; null or an empty array gives null.
                    builder.Append(bytes[i].ToString("X2", CultureInfo.InvariantCulture));
                }
                return builder.ToString();
            }
            return null;
        }

        internal static byte[] ConvertOctetStringToByteArray(string octetString)
        {
            byte[] results = null;
            // Reverses ConvertByteArrayToOctetString two characters at a time, so 0AFF gives bytes
            // 0x0A and 0xFF. Null, empty or odd-length input, or any pair that does not parse as
            // hex, gives null.
            if (!string.IsNullOrEmpty(octetString) && (octetString.Length % 2 == 0))
            {
                int length = octetString.Length / 2;
                results = new byte[length];
                for (int i = 0, startIndex = 0; i < length; i++, startIndex += 2)
                {
                    if (!byte.TryParse(
                        octetString.Substring(startIndex, 2),
                        NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture,
                        out results[i]))
                    {
                        results = null;
                        break;
                    }
                }
            }
            return results;
        }

        internal static bool IsOctetString(string input)
        {
            // True exactly when ConvertOctetStringToByteArray accepts the input, so empty or
            // odd-length strings never count as octet strings.
            return ConvertOctetStringToByteArray(input) != null;
        }

        internal static bool IsSecurityIdentifier(string input)
        {

            IntPtr byteArrayPtr;

            // Only the success flag from the native conversion is returned to the caller.
            bool succeeded = NativeMethods.ConvertStringSidToSid(input, out byteArrayPtr);

            //free up the mem to avoid memory leak.
            Marshal.FreeHGlobal(byteArrayPtr);

            return succeeded;
        }

        internal static string BrandingFormatString(string formatString)
        {
            string result = string.Empty;
            IntPtr ptrBranding = NativeMethods.BrandingFormatString(formatString);
            // A zero pointer means no formatted string came back, and the result stays empty.
            // Otherwise the text is copied into a managed string before the native buffer is
            // released, because the pointer must not be read after GlobalFree.
            if (ptrBranding != IntPtr.Zero)
            {
                result = Marshal.PtrToStringUni(ptrBranding);
                NativeMethods.GlobalFree(ptrBranding);
            }

            return result;
        }
        #endregion
        /// <summary>
        /// Static and case-insensitive, so GetDomainFromDN replaces ,DC= in any letter case.
        /// </summary>
        private static Regex DomainDNRegex = new Regex(",DC=", RegexOptions.IgnoreCase);
    }
}
