/*
 * Converts between the string forms Active Directory uses and the graph objects the service
 * exposes: hex paging tokens and byte cookies, extended distinguished names carrying GUID and SID
 * prefixes, compound links with an optional "B:" or "S:" value prefix, and GUID or SID bind paths.
 * ParseExtendedDN is the shared parser that the DN-to-graph and DN-to-link methods rely on, while
 * GetDNFromCompoundLink turns a link back into a GUID bind path. Two helpers read the first item
 * of a graph enumerator and find a directory-object navigation property in a request path.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using Cyverex.ServiceManager.ActiveDirectory.Ldap;
using Cyverex.ServiceManager.ActiveDirectory.LdapFilter;
using Cyverex.ServiceManager.ActiveDirectory.Utils;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using Microsoft.OData.Edm;

namespace  Cyverex.ServiceManager.ActiveDirectory.Extensions
{
    /// <summary>Extensions for Ad Types.</summary>
    internal static class AdExtensions
    {
        #region Internal Methods

        /// <summary>Tokens to cookie.</summary>
        /// <param name="token">The token.</param>
        /// <returns>The token to cookie.</returns>
        internal static byte[] TokenToCookie(this string token)
        {
            // Each byte takes two hex characters, so an odd trailing character is dropped; for
            // example "0A1F" becomes { 0x0A, 0x1F }. A non-hex pair makes Convert.ToByte throw.
            var byteCount = token.Length / 2;
            var cookie = new int[byteCount].Select((_, idx) => token.Substring(idx * 2, 2)).Select(str => Convert.ToByte(str, 16)).ToArray();
            return cookie;
        }

        /// <summary>Cookies to token.</summary>
        /// <param name="cookie">The cookie.</param>
        /// <returns>Cookie to token.</returns>
        internal static string CookieToToken(this byte[] cookie)
        {
            // BitConverter yields "0A-1F"; removing the dashes gives the uppercase "0A1F" that
            // TokenToCookie reads back.
            return BitConverter.ToString(cookie).Replace("-", "");
        }

        /// <summary>Distinguished name to graph.</summary>
        /// <param name="extendedDN">The extended dn.</param>
        /// <returns>The GraphObject.</returns>
        internal static GraphObject DistinguishedNameToGraph(this string extendedDN)
        {
            // The DN part is the input minus any GUID and SID prefix; the id stays null when no
            // "<GUID=" prefix is present.
            extendedDN.ParseExtendedDN(out string dn, out string id, out _);

            var graph = new GraphObject();
            graph.Set("distinguishedName", dn);

            // Without a GUID prefix, the graph carries only its distinguished name.
            if (!string.IsNullOrEmpty(id))
                graph.SetId(id);
            return graph;
        }

        /// <summary>Gets the compound link from dn.</summary>
        /// <param name="extendedDN">The extended dn.</param>
        /// <returns>The compoundLink.</returns>
        internal static compoundLink GetCompoundLinkFromDN(this string extendedDN)
        {
            var compoundLink = new compoundLink();
            // A prefixed value looks like "B:4:abcd:CN=x". The digits between the first two colons
            // give the length of the value that follows.
            if (extendedDN.StartsWith("B:") || extendedDN.StartsWith("S:"))
            {
                var nexIndex = extendedDN.IndexOf(':', 2);
                // Tracing "B:4:abcd:CN=x": nexIndex is 3 and length is 4, so additionalValue is
                // "B:4:abcd" and the remaining DN starts at index 9, after the separating colon.
                // If the length does not parse, the whole string is treated as a DN.
                if (nexIndex != -1 && int.TryParse(extendedDN.Substring(2, nexIndex - 2), out int length))
                {
                    compoundLink.additionalValue = extendedDN.Substring(0, nexIndex + 1 + length);
                    extendedDN = extendedDN.Substring(nexIndex + 1 + length + 1);
                }
            }

            extendedDN.ParseExtendedDN(out string dn, out string id, out _);

            compoundLink.@object = new softLink();
            compoundLink.@object.Set("distinguishedName", dn);
            // The object name is derived from the plain DN, not from the extended form.
            compoundLink.@object.SetObjectName(AdUtils.GetNameFromDN(dn));
            compoundLink.@object.Set("linkType", "microsoft.ad.directoryObject");
            if (!string.IsNullOrEmpty(id))
                compoundLink.@object.SetId(id);

            return compoundLink;
        }

        /// <summary>Gets the DN from compound link.</summary>
        /// <param name="link">The link graph.</param>
        /// <returns>The string.</returns>
        internal static string GetDNFromCompoundLink(this GraphObject link)
        {
            // A link whose object has no id, or an id that is not a GUID, yields null instead of a
            // DN.
            var id = (link.Get("object") as GraphObject)?.GetId();
            if (string.IsNullOrEmpty(id) || !Guid.TryParse(id, out var objectId))
                return null;

            // The link is rebuilt as a GUID bind path, so the original DN text is not used.
            var dn = objectId.ToBindPath();
            var additionalValue = link.Get<string>(nameof(compoundLink.additionalValue));
            if (string.IsNullOrEmpty(additionalValue))
                return dn;
            // Restores the "B:"/"S:" prefix in front of the bind path, separated by a colon, which
            // mirrors the split done in GetCompoundLinkFromDN.
            return $"{additionalValue}:{dn}";
        }

        /// <summary>Parse Extended dn and get the dn part.</summary>
        /// <param name="extendedDN">The extended dn.</param>
        /// <returns>The dn part.</returns>
        internal static string ParseExtendedDN(this string extendedDN)
        {
            extendedDN.ParseExtendedDN(out string dn, out _, out _);
            return dn;
        }

        /// <summary>Parse Extended dn and get the parts.</summary>
        /// <param name="extendedDN">The extended dn.</param>
        /// <param name="dn">The dn.</param>
        /// <param name="id">The id.</param>
        /// <param name="sid">The sid.</param>
        internal static void ParseExtendedDN(this string extendedDN, out string dn, out string id, out string sid)
        {
            // Input without a "<GUID=" prefix comes back unchanged as the DN, with id and sid left
            // null.
            dn = extendedDN;
            id = null;
            sid = null;

            if (string.IsNullOrEmpty(extendedDN))
                return;
            if (extendedDN.StartsWith("<GUID="))
            {
                // The GUID must be in the 36-character dashed form. Offsets are 6 for the id, 44
                // for the part after ">;", and 49 for the SID text.
                var idStartIndex = "<GUID=".Length;
                var idEndIndex = "<GUID=".Length + 36;
                var optionalPartStartIndex = idEndIndex + ">;".Length;
                var nextIndex = optionalPartStartIndex + "<SID=".Length;


                id = extendedDN.Substring(idStartIndex, 36);

                // Only the five characters at offset 44 are compared, so a SID segment is
                // recognised only when it directly follows the GUID.
                if (extendedDN.IndexOf("<SID=", optionalPartStartIndex, "<SID=".Length) == optionalPartStartIndex)
                {
                    var sidEndIndex = extendedDN.IndexOf(">;", nextIndex);
                    // The SID runs up to the next ">;", and the DN is whatever follows it.
                    sid = extendedDN.Substring(nextIndex, sidEndIndex - nextIndex);
                    dn = extendedDN.Substring(sidEndIndex + ">;".Length);
                }
                else
                    dn = extendedDN.Substring(optionalPartStartIndex);
            }
        }

        /// <summary>Tries Remove Extended DN Parts.</summary>
        /// <param name="extendedDN">The extended dn.</param>
        /// <returns>The dn.</returns>
        internal static string RemoveExtendedDNParts(this string extendedDN)
        {
            if (string.IsNullOrEmpty(extendedDN))
                return extendedDN;

            // The GUID block may sit anywhere in the string, so any text before it, such as a
            // compound-link prefix, is kept.
            var startIndex = extendedDN.IndexOf("<GUID=");
            if (startIndex == -1)
                return extendedDN;

            var idEndIndex = "<GUID=".Length + 36;
            // The offsets are shifted by startIndex. For "B:4:abcd:<GUID=…>;CN=a", startIndex is 9
            // and 44 characters are removed, which leaves "B:4:abcd:CN=a".
            var optional1PartStartIndex = idEndIndex + ">;".Length + startIndex;
            var nextIndex = optional1PartStartIndex + "<SID=".Length;

            var dn = string.Empty;
            if (extendedDN.IndexOf("<SID=", optional1PartStartIndex, "<SID=".Length) == optional1PartStartIndex)
            {
                var sidEndIndex = extendedDN.IndexOf(">;", nextIndex);
                // Removes the GUID and SID blocks together, including the SID's closing ">;".
                dn = extendedDN.Remove(startIndex, sidEndIndex + ">;".Length - startIndex);
            }
            else
                dn = extendedDN.Remove(startIndex, optional1PartStartIndex - startIndex);
            return dn;
        }

        /// <summary>To the bind path.</summary>
        /// <param name="objectGuid">The object guid.</param>
        /// <returns>The path.</returns>
        internal static string ToBindPath(this Guid objectGuid)
        {
            // The GUID's bytes, in ToByteArray order, are encoded by the LDAP filter helper.
            return $"<GUID={LdapFilterUtils.GetBinaryValue(objectGuid.ToByteArray())}>";
        }

        /// <summary>To the bind path.</summary>
        /// <param name="objectSid">The object sid.</param>
        /// <returns>The path.</returns>
        internal static string ToSidBindPath(this string objectSid)
        {
            // The result is closed with ">".
            return $"<SID={objectSid}>";
        }
        /// <summary>
        /// Gets the first async.
        /// </summary>
        /// <param name="enumerator">The <paramref name="enumerator"/> instance.</param>
        /// <returns><see cref="GraphObject"/>.</returns>
        internal static async System.Threading.Tasks.Task<GraphObject> GetFirstAsync(this IGraphEnumerator enumerator)
        {
            // The enumerator is advanced only once. GraphObject is a reference type, so an empty
            // sequence returns null.
            if (await enumerator.MoveNextAsync())
                return enumerator.Current;

            return default;
        }

        /// <summary>Gets the directory object navigation property.</summary>
        /// <param name="path">The path.</param>
        /// <returns>The navigation property name or null.</returns>
        internal static string GetDirectoryObjectNavigationProperty(this Provider.Contracts.Query.IRequestPath path)
        {
            // A name comes back only when the request ends in a navigation property.
            if (path.LastSegment is Microsoft.OData.UriParser.NavigationPropertySegment navigationSegment)
            {
                var keyPath = path.LastOfType<Microsoft.OData.UriParser.KeySegment>();
                // The last key segment in the path must have the directory-object type; otherwise
                // the method returns null.
                if (keyPath?.EdmType.HasName("microsoft.ad.directoryObject") == true)
                {
                    return navigationSegment.NavigationProperty.Name;
                }
            }
            return default;
        }
        #endregion Internal Methods
    }
}
