using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Text.RegularExpressions;

namespace Cyverex.PolicyManager
{
    public class ProviderPrefixes
    {
        public const string Ldap = "LDAP:";
        public const string Gc = "GC:";
    }

    /// <summary>
    /// This class provides a set of static functions to perform distinguish name related operation
    /// </summary>
    public class DNPathHelpers
    {
        /// <summary>Stores all special chars which needs to be escaped</summary>
        private static readonly char[] SpecialChars = {'\\', '*', '(', ')', '/'};

        /// <summary>Stores all escape sequences of special chars enclosed in string array</summary>
        private static readonly string[] SymbolToEscape = {"\\5c", "\\2a", "\\28", "\\29", "\\2f"};

        /// <summary>Default LDAP binding provider prfix</summary>
        private const string DefaultProviderPrefix = "LDAP:";

        /// <summary>Provider prefix 's prt for LDAP binding provider used in paths</summary>
        private string _providerPrefix = GetDefaultProviderPrefixS();

        /// <summary>Sid prefix for distinguished name</summary>
        private const string SidPathPart = "SID=";

        /// <summary>Guid prefix for distinguished name</summary>
        private const string GuidPathPart = "GUID=";

        /// <summary>Backslash symobl</summary>
        private const char QuotSymbol = '\\';

        /// <summary>Backslash string</summary>
        private const string QuotString = "\\";

        /// <summary>Comma string </summary>
        private const string Comma = ",";

        /// <summary>Colon string </summary>
        private const string Colon = ":";

        /// <summary>Openning angle bracket string </summary>
        private const string OpeningAngleBracket = "<";

        /// <summary>Closing angle bracket string </summary>
        private const string ClosingAngleBracket = ">";

        /// <summary>Property for distingushed name  </summary>
        public string DN { get; set; }

        /// <summary>Property for server name</summary>
        private string ServerName { get; set; }

        /// <summary>
        /// Escapes a value for an LDAP search filter (RFC 4515): backslash, asterisk, parentheses and NUL.
        /// </summary>
        public static string QuoteSForLDAPQuery(string value)
        {
            var sb = new System.Text.StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// This method takes a string and replaces every forward slash i.e. "/" in it with "\/".
        /// </summary>
        /// <param name="strSrc">Input string to be processed</param>
        /// <returns></returns>
        public static string QuoteForwardSlashes(string strSrc)
        {
            return strSrc.Replace("/", "\\/");
        }

        /// <summary>
        /// A character counts as escaped only when an odd number of backslashes comes right before
        /// it. For example, in "a\\\\,b" the comma has two backslashes before it, so it is not
        /// escaped.
        /// </summary>
        private static bool IsCharEscaped(string strString, int iSymbolPos)
        {
            bool bEscaped = false;
            for (int iStep = (iSymbolPos - 1); iStep >= 0; iStep--)
            {
                if (strString[iStep] != QuotSymbol)
                    break;
                bEscaped = !bEscaped;
            }

            return bEscaped;
        }

        /// <summary>
        /// Returns the index of the first chIn at or after iIdx, skipping any character that
        /// follows a backslash. Returns -1 if it is not found or if the string ends with a lone
        /// backslash.
        /// </summary>
        private static int SearchCharPassEscape(string strIn, char chIn, int iIdx)
        {
            int iMaxLength = strIn.Length;
            while (iIdx < iMaxLength)
            {
                char chStep = strIn[iIdx];
                if (chStep == chIn)
                    return iIdx;
                if (chStep == QuotSymbol)
                {
                    iIdx++;
                    if (iIdx == iMaxLength)
                        return -1;
                }
                iIdx++;
            }
            return -1;
        }

        /// <summary>
        /// This method takes a string and replaces every quoted forward slash i.e. "\/" in it with "/".
        /// </summary>
        /// <param name="strIn">Input string to be processed</param>
        /// <returns></returns>
        private static string UnescapeForwardSlashes(string strIn)
        {
            string strReturn = "";
            int iOrgLen = strIn.Length;
            int iCurrentPosition = 0;
            while (iCurrentPosition < iOrgLen)
            {
                int iFoundSlash = strIn.IndexOf(QuotSymbol, iCurrentPosition);
                // A backslash in the last position has no character after it, so it is left for
                // the else branch to copy.
                if (iFoundSlash > -1 && iFoundSlash < (iOrgLen - 1))
                {
                    //Found a backslash, transfer the string up to the backslash
                    strReturn = strReturn + strIn.Substring(iCurrentPosition, iFoundSlash - iCurrentPosition);
                    char chNextChar = strIn[iFoundSlash + 1];
                    int iCharOffset = 0;
                    //Check whether it is an escaped forward slash, if so, skip the escape character
                    if (chNextChar == '/')
                        iCharOffset++;
                    //Transfer the char to be escaped
                    strReturn = strReturn + strIn.Substring(iFoundSlash + iCharOffset, 1);
                    iCurrentPosition = iFoundSlash + iCharOffset + 1;
                }
                else
                {
                    //This is a partial string containing no slash(-es), just
                    //return it after adding all remaining chars
                    strReturn = strReturn + strIn.Substring(iCurrentPosition);
                    break;
                }
            }

            return strReturn;
        }

        /// <summary>
        /// Returns -1 for null, empty or whitespace input. The index it returns is taken on the
        /// trimmed RDN, so leading spaces shift positions compared with the untrimmed input.
        /// </summary>
        private static int GetEqualsCharIdxForRdnNoExc(string rdn)
        {
            if (String.IsNullOrWhiteSpace(rdn))
            {
                return -1;
            }

            rdn = rdn.Trim();
            if (String.IsNullOrWhiteSpace(rdn))
            {
                return -1;
            }

            return SearchCharPassEscape(rdn, '=', 0);
        }

        private static int GetEqualsCharIdxForRdn(string rdn)
        {
            int iCharPos = GetEqualsCharIdxForRdnNoExc(rdn);
            if (iCharPos < 0)
            {
                throw new Exception();
            }

            return iCharPos;
        }

        /// <summary>
        /// Throws if the path has no colon, or if it breaks one of the shape rules checked in
        /// TryParseAdsPathString.
        /// </summary>
        public static void ParseAdsPathS(string adsPath, out string serverName, out string dn)
        {
            string strPrefix;

            if (!TryParseAdsPathString(adsPath, out strPrefix, out serverName, out dn))
            {
                throw new Exception();
            }
        }

        public static void ParseAdsPathS(string adsPath, out string providerPrefix, out string serverName, out string dn)
        {
            if (!TryParseAdsPathString(adsPath, out providerPrefix, out serverName, out dn))
            {
                throw new Exception();
            }
        }

        /// <summary>
        /// This method checks whethet the string provided is Guid format string.
        /// </summary>
        /// <param name="stringGuid">The guid string</param>
        /// <returns>Return true if the string is in Guid format.</returns>
        private static bool IsGuidFormatString(string stringGuid)
        {
            if (stringGuid != null)
            {
                if (Regex.IsMatch(stringGuid, @"^(\{){0,1}[0-9a-fA-F]{8}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{12}(\}){0,1}$", RegexOptions.Compiled))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool TryParseAdsPathString(string adsPath, out string providerPrefix, out string serverName, out string dn)
        {
            bool bResult;
            bool bWkGuid;
            int iOrgLen = adsPath.Length;
            int iCurrentPosition = 0;
            int iSlashCharPos;
            int iEqualsCharPos;
            dn = serverName = providerPrefix = string.Empty;

            iCurrentPosition = adsPath.IndexOf(Colon);
            if (iCurrentPosition < 0)
                return false;
            // A path that ends at the colon, such as "LDAP:", counts as valid with only the prefix
            // filled in.
            if (iOrgLen == (iCurrentPosition + 1))
                return true;
            // Anything after the colon must be at least "//" plus one character. One or two extra
            // characters are rejected.
            if (iOrgLen > (iCurrentPosition + 1) && iOrgLen < (iCurrentPosition + 4))
                return false;

            if (adsPath.Substring(iCurrentPosition + 1, 2) != "//")
                return false;

            providerPrefix = adsPath.Substring(0, iCurrentPosition + 1);

            // Skips the colon and the two slashes.
            iCurrentPosition += 3;

            do
            {
                iSlashCharPos = SearchCharPassEscape(adsPath, '/', iCurrentPosition);
                if (iSlashCharPos < 0)
                    iSlashCharPos = iOrgLen;
                else if (iSlashCharPos == 0)
                    return false;

                // A bracketed form has to be the whole and final segment. The SID prefix alone is
                // accepted, but GUID and WKGUID values must also parse as GUIDs.
                if ((adsPath[iCurrentPosition] == '<') && (adsPath[(iSlashCharPos - 1)] == '>'))
                {
                    if (!String.IsNullOrWhiteSpace(dn) || (iSlashCharPos < iOrgLen))
                        return false;
                    // Removes the two angle brackets. The length here is worked out from the end
                    // of the string, which is the same as the segment end because of the check
                    // just above.
                    dn = adsPath.Substring(iCurrentPosition + 1, (iOrgLen - iCurrentPosition) - 2);
                    bResult = dn.StartsWith(SidPathPart, StringComparison.OrdinalIgnoreCase);
                    bResult = bResult || (dn.StartsWith(GuidPathPart, StringComparison.OrdinalIgnoreCase) && IsGuidFormatString(dn.Substring(GuidPathPart.Length)));
                    bWkGuid = dn.StartsWith("WKGUID=", StringComparison.OrdinalIgnoreCase) && IsGuidFormatString(dn.Substring("WKGUID=".Length));
                    return bResult || bWkGuid;
                }

                iEqualsCharPos = SearchCharPassEscape(adsPath, '=', iCurrentPosition);
                string strPartPart = adsPath.Substring(iCurrentPosition); 
                // A segment with no unescaped '=' before its next slash is a server name or a
                // special suffix rather than a DN.
                if ((iEqualsCharPos < 0) || (iSlashCharPos < iEqualsCharPos))
                {
                    //Either a server name or suffix ldap path
                    if (strPartPart.StartsWith("RootDSE", StringComparison.OrdinalIgnoreCase))
                    {
                        //Suffix path
                        if (!String.IsNullOrWhiteSpace(dn) || (iSlashCharPos < iOrgLen))
                            return false;
                        dn = strPartPart;
                        return true;
                    }
                    else if (strPartPart.EndsWith(",Schema", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!String.IsNullOrWhiteSpace(dn))
                            return false;
                        dn = strPartPart;
                        return true;
                    }
                    else if (strPartPart.StartsWith("Schema", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!String.IsNullOrWhiteSpace(dn) || ((iSlashCharPos < iOrgLen) && (SearchCharPassEscape(adsPath, '/', iSlashCharPos + 1)) >= 0))
                            return false;
                        dn = strPartPart;
                        return true;
                    }
                    else
                    {
                        // Only one server segment is allowed, and it must come before the DN.
                        if (!String.IsNullOrWhiteSpace(dn) || !String.IsNullOrWhiteSpace(serverName))
                            return false;
                        serverName = adsPath.Substring(iCurrentPosition, iSlashCharPos - iCurrentPosition);
                    }
                }
                else
                {
                    //A normal ldap path segment
                    if (iSlashCharPos < (iOrgLen - 1))
                        return false;
                    dn = adsPath.Substring(iCurrentPosition);
                    // This checks the whole path, not only the DN, for an escaped slash before
                    // unescaping the DN.
                    if (adsPath.IndexOf("\\/", StringComparison.Ordinal) > -1)
                    {
                        dn = UnescapeForwardSlashes(dn);
                    }
                }
                iCurrentPosition = iSlashCharPos + 1;
            } while (iSlashCharPos < (iOrgLen - 1));

            return true;
        }

        /// <summary>
        /// This method replaces a string in any position with another string and adding the Quot string before the replacing substring.
        /// </summary>
        /// <param name="inputString">the String to be quoted</param>
        /// <param name="stringToReplace">the string to be quoted</param>
        private static void QuoteCharInString(ref string inputString, string stringToReplace)
        {
            inputString = inputString.Replace(stringToReplace, QuotString + stringToReplace);
        }

        /// <summary>
        /// This method replaces every occurrence of the Quot string followed by a substring with the substring alone.
        /// </summary>
        /// <param name="inputString">the String to be unquoted</param>
        /// <param name="stringToReplace">the string to be unquoted</param>
        private static void UnquoteCharInString(ref string inputString, string stringToReplace)
        {
            inputString = inputString.Replace(QuotString + stringToReplace, stringToReplace);
        }

        /// <summary>
        /// This method quotes the escape characters defined in Dsml for a given string and returns the results
        /// </summary>
        /// <param name="inputString">the string to Quote</param>
        /// <returns></returns>
        public string QuoteString(string inputString)
        {
            return QuoteStringS(inputString);
        }

        /// <summary>
        /// This method unquotes the escapted characters in a string and returns the actual values they represent
        /// </summary>
        /// <param name="inputString">the string to Unquote</param>
        /// <returns></returns>
        public string UnquoteString(string inputString)
        {
            return UnquoteStringS(inputString);
        }

        public string GetAdsPathForDn(string providerPrefix, string serverName, string dn)
        {
            return GetAdsPathForDnS(providerPrefix, serverName, dn);
        }

        /// <summary>
        /// This method takes a DN and returns a Canonical Name for it. 
        /// </summary>
        /// <param name="dn">the dn to compute for</param>
        /// <returns></returns>
        public string GetCanonicalNameForDn(String dn)
        {
            return GetCanonicalNameForDnS(dn);
        }

        /// <summary>
        /// This method checks whether the provided rdn is valid.
        /// </summary>
        /// <param name="rdn">the RDN to check</param>
        /// <returns>true if the provided RDN is valid</returns>
        public static bool IsValidRdnS(string rdn)
        {
            return GetEqualsCharIdxForRdnNoExc(rdn)>-1;
        }
        /// <summary>
        /// This method parses the given RDN and extract the naming attribute and value from it. 
        /// </summary>
        /// <param name="rdn">the rdn to analyze.</param>
        /// <param name="namingAttribute">[out] the naming attribute used for this RDN</param>
        /// <param name="name">[out] The naming attribute value for this RDN</param>
        public static void ParseRdnS(string rdn, ref string namingAttribute, ref string name)
        {
            int iCharPos = GetEqualsCharIdxForRdn(rdn);
            rdn = rdn.TrimStart();
            namingAttribute = rdn.Substring(0, iCharPos).Trim();
            name = UnquoteStringS(rdn.Substring(iCharPos + 1));
        }

        /// <summary>
        /// This method quotes the escape characters defined in Dsml for a given string and returns the results.
        /// </summary>
        /// <param name="inputString">The string to Quote.</param>
        /// <returns>Returns the quoted string.</returns>
        public static string QuoteStringS(string inputString)
        {
            if (String.IsNullOrWhiteSpace(inputString))
            {
                throw new Exception();
            }

            string strResult = inputString;
            string singleSpace = " ";
            QuoteCharInString(ref strResult, "\\");
            // A leading space or '#' is escaped by putting a backslash at the front. For example,
            // "#a" becomes "\#a".
            if ((inputString.StartsWith(singleSpace)) || (inputString.StartsWith("#")))
                strResult = "\\" + strResult;
            // Only the last trailing space is escaped. For example, "a " becomes "a\ ".
            if (inputString.EndsWith(singleSpace))
                strResult = strResult.Substring(0, strResult.Length - 1) + "\\" + singleSpace;

            QuoteCharInString(ref strResult, ",");
            QuoteCharInString(ref strResult, "+");
            QuoteCharInString(ref strResult, "\"");
            QuoteCharInString(ref strResult, "<");
            QuoteCharInString(ref strResult, ">");
            QuoteCharInString(ref strResult, ";");
            QuoteCharInString(ref strResult, "=");
            return strResult;
        }

        /// <summary>
        /// This method unquotes the escapted characters in a string and returns the actual values they represent.
        /// </summary>
        /// <param name="inputString">the string to Unquote</param>
        /// <returns>Returns the Unquoted string.</returns>
        public static string UnquoteStringS(string inputString)
        {
            string strResult = inputString;
            string singleSpace = " ";
            UnquoteCharInString(ref strResult, "\\");

            // The leading and trailing checks look at the original input, but the trimming is
            // applied to the string that has already had its backslashes collapsed.
            if ((inputString.StartsWith("\\" + singleSpace)) || (inputString.StartsWith("\\#")))
                strResult = strResult.Substring(1, strResult.Length - 1);
            if (inputString.EndsWith("\\" + singleSpace))
                strResult = strResult.Substring(0, strResult.Length - 2) + singleSpace;

            UnquoteCharInString(ref strResult, ",");
            UnquoteCharInString(ref strResult, "+");
            UnquoteCharInString(ref strResult, "\"");
            UnquoteCharInString(ref strResult, "<");
            UnquoteCharInString(ref strResult, ">");
            UnquoteCharInString(ref strResult, ";");
            UnquoteCharInString(ref strResult, "=");
            return strResult;
        }

        /// <summary>
        /// This method converts a guid in string format to another guid string format which can be used with LDAP ANR search.
        /// </summary>
        /// <param name="stringInput">The actual guid string to be converted.</param>
        /// <returns>Returns a guid string which can be used with LDAP ANR search.</returns>
        public static string GuidToStringWithDashes(String stringInput)
        {
            Guid guid = new Guid(stringInput);
            return guid.ToString("D", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// This method converts a System.Guid object to another guid string format which can be used with LDAP ANR search.
        /// </summary>
        /// <param name="guid">The guid object to be converted.</param>
        /// <returns>Returns a guid string which can be used with LDAP ANR search.</returns>
        public static string GuidToStringWithDashes(Guid guid)
        {
            return guid.ToString("D", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// This method converts a guid in byte array format to another guid string format which can be used with LDAP ANR search.
        /// </summary>
        /// <param name="byteArray">The actual guid byte array to be converted.</param>
        /// <returns>Returns a guid string which can be used with LDAP ANR search.</returns>
        public static string GuidToStringWithDashes(byte[] byteArray)
        {
            Guid guid = new Guid(byteArray);
            return guid.ToString("D", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// This method gets the DN from a complete AdsPath string
        /// </summary>
        /// <param name="adsPath">The ADsPath string to analyze</param>
        /// <returns>DN of the object</returns>
        public static string GetDnForAdsPathS(String adsPath)
        {
            string serverName;
            string dn;
            string prefix;
            ParseAdsPathS(adsPath, out prefix, out serverName, out dn);

            return dn;
        }

        /// <summary>
        /// This method composes an AdsPath string based on provided parameters
        /// </summary>
        /// <param name="providerPrefix">The provider prefix string</param>
        /// <param name="serverName">Name of the server (or glocal catalog)</param>
        /// <param name="dn">An object 's DN</param>
        /// <returns>An object 's AdsPath</returns>
        public static string GetAdsPathForDnS(string providerPrefix, string serverName, string dn)
        {
            string strReturn = providerPrefix;
            if (!String.IsNullOrWhiteSpace(serverName) || !String.IsNullOrWhiteSpace(dn))
            {
                strReturn = strReturn + "/";
            }

            if (!String.IsNullOrWhiteSpace(serverName))
            {
                strReturn = strReturn + "/" + serverName;
            }

            if (!String.IsNullOrWhiteSpace(dn))
            {
                strReturn = strReturn + "/";

                // A DN that starts with "Schema" is added without escaping its forward slashes.
                if (dn.StartsWith("Schema",StringComparison.OrdinalIgnoreCase))
                {
                    //Schema need to be treated differently since it can not be quoted and accessed from a LDAP path
                    strReturn = strReturn + dn;
                }
                else
                {
                    strReturn = strReturn + QuoteForwardSlashes(dn);
                }
            }

            return strReturn;
        }

        /// <summary>
        /// This method returns the corresponding canonical name for a given DN.
        /// </summary>
        /// <param name="dn">The DN which need to generate a correspondeing canonical name.</param>
        /// <returns>Returns the canonical name.</returns>
        public static string GetCanonicalNameForDnS(string dn)
        {
            string domainDns;
            string uncWithoutDomain;
            string x = GetCanonicalNameForDnS(dn, out domainDns, out uncWithoutDomain);
            if (x.Length > 0 && x[0] == '/')
            {
                x = x.Remove(0, 1);
            }

            return x;
        } 
        
        /// <summary>
        /// This method takes a DN and builds the canonical name from its domain and non-domain components.
        /// </summary>
        /// <param name="dn">The DN to process</param>
        /// <param name="domainDns">[out] the domain DNs derived</param>
        /// <param name="uncWithoutDomainDns">[out] the UNC that make up the canonical name</param>
        /// <returns></returns>
        public static string GetCanonicalNameForDnS(string dn, out string domainDns, out string uncWithoutDomainDns)
        {            
            domainDns = string.Empty;
            uncWithoutDomainDns = string.Empty;
            
            while (!String.IsNullOrWhiteSpace(dn))
            {
                string strRdn = GetRdnForDnS(dn);
                string strTmp = UnquoteStringS(GetNameForRdnS(strRdn));
                // Matching DC uses the current culture and ignores case.
                if (String.Compare(GetNamingPropertyForRdnS(strRdn), "DC", StringComparison.CurrentCultureIgnoreCase) == 0)
                {
                    domainDns = domainDns + strTmp + ".";
                }
                else
                {
                    if (!String.IsNullOrWhiteSpace(uncWithoutDomainDns))
                        uncWithoutDomainDns = "/" + uncWithoutDomainDns;
                    uncWithoutDomainDns = strTmp + uncWithoutDomainDns;
                }

                dn = GetParentDnForDnS(dn);
            }

            // Removes the dot after the last DC. When there are no DC parts, the length is 0 and
            // nothing is removed.
            if (domainDns.Length > 1)
            {
                //Remove the trailing dot
                domainDns = domainDns.Substring(0, domainDns.Length - 1);
            }

            return domainDns + ((uncWithoutDomainDns.Length > 0)?"/":"") + uncWithoutDomainDns;
        } 
        
        /// <summary>
        /// Gets an RDN from a DN.
        /// </summary>
        /// <param name="dn">The DN to check</param>
        /// <returns>Returns the RDN extracted from a DN.</returns>
        public static string GetRdnForDnS(string dn)
        {
            string strReturn = dn;
            for (int iStep = 0, iMaxLen = dn.Length; iStep < iMaxLen; iStep++)
            {
                if ((dn[iStep] == ',') && !IsCharEscaped(dn, iStep))
                {
                    strReturn = dn.Substring(0, iStep);
                    break;
                }
            }

            GetEqualsCharIdxForRdn(strReturn);
            return strReturn;
        }

        /// <summary>
        /// This method extracts the name ( value of the naming attribute) from an RDN.
        /// </summary>
        /// <param name="rdn">The rdn to anaylize.</param>
        /// <returns>Returns the corresponding name/value for the provided RDN. </returns>
        public static string GetNameForRdnS(string rdn)
        {
            string strNameSef = null;
            string strTmp = null;
            ParseRdnS(rdn, ref strTmp, ref strNameSef);
            return strNameSef;
        }

        /// <summary>
        /// This method extracts the Name component (value of the naming attribute)  from the first component of the provided DN.
        /// </summary>
        /// <param name="dn">The dn to check.</param>
        /// <returns>Returns the corresponding name/value for the provided DN.</returns>
        public static string GetNameForDnS(string dn)
        {
            return GetNameForRdnS(GetRdnForDnS(dn));
        }

        /// <summary>
        /// This method checks the RDN provided and extracts the naming property from it.
        /// </summary>
        /// <param name="rdn">The Rdn to check.</param>
        /// <returns>Returns the naming property extracted.</returns>
        public static string GetNamingPropertyForRdnS(string rdn)
        {
            string strNameSef = null;
            string strTmp = null;
            ParseRdnS(rdn, ref strTmp, ref strNameSef);
            return strTmp;
        }

        /// <summary>
        /// Gets the parent 's DN for a provided DN. 
        /// </summary>
        /// <param name="dn">The DN to check.</param>
        /// <returns>Returns the extracted parent DN.</returns>
        public static string GetParentDnForDnS(string dn)
        {
            for (int iStep = 0, iMaxLen = dn.Length; iStep < iMaxLen; iStep++)
            {
                if ((dn[iStep] == ',') && !IsCharEscaped(dn, iStep))
                {
                    return dn.Substring(iStep + 1);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// This method returns the static variable DefaultProviderPrefix so external module doesn't 
        /// have to access it directly.
        /// </summary>
        /// <returns></returns>
        public static string GetDefaultProviderPrefixS()
        {
            return DefaultProviderPrefix;
        }

        /// <summary>
        /// The DN of the object with this canonical name (domain.com/OU/Name), as the directory translates it: the names
        /// alone cannot tell an OU from a container. ADSI's NameTranslate asks a global catalog; null when it cannot.
        /// </summary>
        public static string GetDNFromCanonicalName(string canonicalName)
        {
            const int InitTypeGc = 3, TypeCanonical = 2, Type1779 = 1;
            try
            {
                Type nameTranslate = Type.GetTypeFromProgID("NameTranslate");
                if (string.IsNullOrWhiteSpace(canonicalName) || nameTranslate == null)
                {
                    return null;
                }

                object translator = Activator.CreateInstance(nameTranslate);
                nameTranslate.InvokeMember("Init", System.Reflection.BindingFlags.InvokeMethod, null, translator, new object[] { InitTypeGc, string.Empty });
                nameTranslate.InvokeMember("Set", System.Reflection.BindingFlags.InvokeMethod, null, translator, new object[] { TypeCanonical, canonicalName });
                return nameTranslate.InvokeMember("Get", System.Reflection.BindingFlags.InvokeMethod, null, translator, new object[] { Type1779 }) as string;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
