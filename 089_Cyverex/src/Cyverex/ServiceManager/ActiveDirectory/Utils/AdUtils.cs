using System.Collections;
using System.DirectoryServices;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Exceptions;
using SystemDA = System.DirectoryServices.ActiveDirectory;

using Cyverex.ServiceManager.ActiveDirectory.Schema;
using Cyverex.ServiceManager.Common.Contracts;
using EnsureThat;

namespace Cyverex.ServiceManager.ActiveDirectory.Utils
{
    internal static class AdUtils
    {
        /// <summary>
        /// Compares lengths first, then each byte in order, and returns false at the first
        /// difference; null arrays are not handled and throw.
        /// </summary>
        static internal bool ByteArrayEquals(byte[] x, byte[] y)
        {
            // Different size arrays are not equal
            if (x.Length != y.Length)
            {
                return false;
                // ----- Exit Procedure
            }

            for (int i = 0; i < x.Length; i++)
            {
                if (x[i] != y[i])
                {
                    return false;
                    // ----- Exit Procedure
                }
            }
            return true;
        }

        /// <summary>
        /// Returns a NetworkCredential object that work for both UPN and SAM style username.
        /// The standard NetworkCredential object doesn't recognize the UPN style username
        /// format, and so SetInfo() fails with such userName. But this function can 
        /// handle UPN. It is a bug in MS's implementation.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        static internal System.Net.NetworkCredential GetCredential(string userName,
                                                          string password)
        {
            // A blank user name or password gives no credential at all, so callers must handle
            // null.
            if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
            {
                return null;
            }

            // For the SAM case, get the sign ("\") position.
            int slashPos = userName.IndexOf('\\');
            // Only a backslash with text on both sides counts as a domain-qualified name; "\bob"
            // or "CORP\" fall through and are passed whole as the user name.
            if (slashPos > 0 && slashPos + 1 < userName.Length)
            {
                // This is SAM style.
                string domain = userName.Remove(slashPos);
                // For "CORP\bob" the domain is "CORP" and the user is "bob".
                string actualUserName = userName.Substring(slashPos + 1);
                return new System.Net.NetworkCredential(actualUserName, password, domain);
            }
            else
            {
                // This is UPN style.
                return new System.Net.NetworkCredential(userName, password);
            }
        }

        internal static string GetDomainDnsNameFromDn(string dn)
        {
            EnsureArg.IsNotNull(dn);

            // Accepts only a name that starts with a DC part; "dc=corp,dc=example,dc=com" becomes
            // "corp.example.com". Anything after the DC parts would be kept as text.
            if (!dn.StartsWith("dc=", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException();

            return dn.Substring(3).Replace(",dc=", ".", StringComparison.OrdinalIgnoreCase);
        }

        static internal string GetPartionDnFromDn(string dn)
        {
            if (string.IsNullOrEmpty(dn))
            {
                return dn;
            }

            // Configuration and Schema partitions are returned from their CN part onward, with the
            // Schema match taking priority because it sits inside Configuration.
            int index = dn.IndexOf("CN=Configuration,DC=", StringComparison.OrdinalIgnoreCase);
            if (index != -1)
            {
                int index2 = dn.IndexOf("CN=Schema,CN=Configuration,DC=", StringComparison.OrdinalIgnoreCase);
                if (index2 != -1)
                {
                    index = index2;
                }
                return dn.Substring(index);
            }
            //else we assume that dn is for a domain object and comes with the hierarchy,
            //     O=..., OU=..., [DC=...,] DC=..., DC=...
            //so we return the left most dc part.
            index = dn.IndexOf("DC=", StringComparison.OrdinalIgnoreCase);
            if (index == -1)
            {
                // dn is a system container under the domain obj, we should never get here
                return null;
            }
            // check for domain-dns hierarchy, where there may be "DC=X" near the end of the dn
            while (true)
            {
                // Each CN found after the current DC means that DC belonged to an object below the
                // domain, so the search moves to the next DC; the loop ends at the last DC run
                // with no CN after it.
                int tempIndex = dn.IndexOf("CN=", index, StringComparison.OrdinalIgnoreCase);
                if (tempIndex == -1)
                {
                    break;
                }
                // If no DC follows the CN this sets index to -1 and the Substring call afterwards
                // throws.
                index = dn.IndexOf("DC=", tempIndex, StringComparison.OrdinalIgnoreCase); // move to next dc if there is one
            }
            return dn.Substring(index);
        }

        static internal string GetDomainDnFromDn(string dn)
        {
            EnsureArg.IsNotNull(dn);

            // Returns from the first DC part onward, or null when the name holds none.
            int index = dn.IndexOf("dc=", StringComparison.OrdinalIgnoreCase);
            if (index == -1)
                return null;
            return dn.Substring(index);
        }

        static internal string GetDomainDnFromDnsName(string dnsName)
        {
            EnsureArg.IsFalse(string.IsNullOrWhiteSpace(dnsName));

            // "corp.example.com" becomes "DC=corp,DC=example,DC=com".
            return "DC=" + dnsName.Replace(".", ",DC=");
        }

        const string s_schemaNamingContext = "Schema";
        const string s_configNamingContext = "Configuration";


        /// <summary>
        /// Using the given distinguished name, gets the parent portion of the distinguished name.
        /// </summary>
        /// <param name="distinguishedName"></param>
        /// <returns></returns>
        static internal string GetParentDN(this string distinguishedName)
        {
            if (string.IsNullOrEmpty(distinguishedName))
            {
                return string.Empty;
            }

            var components = GetDNComponents(distinguishedName);
            // A name whose first part is DC is treated as a domain root and has no parent.
            if (!components.Any() || components.First().Name.Equals("dc", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }
            return string.Join(
                ',',
                components.Skip(1).Select(c => c.Name + "=" + c.Value));
        }

        internal class NameParseResult
        {
            internal string Location { get; set; }

            internal bool Self { get; set; }
        }

        static internal NameParseResult GetObjectLocation(string distinguishedName)
        {
            if (string.IsNullOrEmpty(distinguishedName))
            {
                return null;
            }

            // Components are reversed so the domain DC parts come first;
            // "CN=u,OU=s,DC=corp,DC=com" becomes com, corp, s, u.
            var components = GetDNComponents(distinguishedName).Reverse().ToArray();
            if (!components.Any())
            {
                return null;
            }

            // Only the unbroken run of DC parts at the root counts as the DNS name, joined back in
            // natural order as "corp.com".
            var dnsParts = components.TakeWhile(a => a.Name.Is("dc")).Select(a => a.Value);
            string dnsName = string.Join(".", dnsParts.Reverse());

            string BuildLocation(int skipLast)
            {
                var subComponents = components.SkipLast(skipLast);
                // The location is the DNS name followed by the non-DC values from the root
                // downward, leaving out the last skipLast entries; the example above with skipLast
                // 1 gives "corp.com/s".
                return dnsName + "/" + string.Join("/", subComponents.Skip(dnsParts.Count()).Select(f => f.Value));
            }

            // The domain root itself.
            if (components.Length == dnsParts.Count())
            {
                // if it is the same name as domain suffix, return it
                return new NameParseResult
                {
                    Location = dnsName,
                    Self = true,
                };
            }
            else if (components.Length == dnsParts.Count() + 1 && IsConfigComponent(components.LastOrDefault()))
            {
                // if it is the "CN=Configuration,<domainSuffix>", return it
                return new NameParseResult
                {
                    Location = BuildLocation(0),
                    Self = true,
                };
            }
            else if (components.Length <= dnsParts.Count() + 1)
            {
                // if it is the container/obj under the domain suffix and the dns domain suffix, return the dnsdomain/obj
                return new NameParseResult
                {
                    Location = dnsName,
                    Self = false,
                };
            }
            else if ((components.Length == dnsParts.Count() + 2) && IsSchemaComponent(components[components.Length - 1]) 
                && IsConfigComponent(components[components.Length - 2]))
            {
                // if it is "CN=Schema,CN=Configuration,<domainSuffix>", return the domain suffix
                return new NameParseResult
                {
                    Location = BuildLocation(0),
                    Self = true,
                };
            }

            // return the dnssuffix/obj-or_container
            return new NameParseResult
            {
                Location = BuildLocation(1),
                Self = false,
            };
        }

        static internal string GetRdnFromDN(string distinguishedName)
        {
            var components = GetDNComponents(distinguishedName);
            if (!components.Any())
            {
                return null;
            }
            // Returns the first component as written, for example "CN=u".
            return components[0].Name + "=" + components[0].Value;
        }

        static internal string GetNameFromDN(string distinguishedName)
        {
            var components = GetDNComponents(distinguishedName);
            if (!components.Any())
            {
                return null;
            }
            return components[0].Value;
        }
 
        static internal string GetPartialDN(string distinguishedName, int startingIndex)
        {
            // this may actually be used for getting parent DN also, but lets keep it this way
            string partDn = "";
            var comp = GetDNComponents(distinguishedName);
            bool firstComponent = true;

            // Joins components from startingIndex onward; an index at or past the end gives an
            // empty string.
            for (int i = startingIndex; i < comp.GetLength(0); i++)
            {
                if (firstComponent)
                {
                    partDn = comp[i].Name + "=" + comp[i].Value;
                    firstComponent = false;
                }
                else
                {
                    partDn = partDn + "," + comp[i].Name + "=" + comp[i].Value;
                }
            }

            return partDn;
        }

        internal struct DNComponent
        {
            public string Name;
            public string Value;

            public override string ToString()
            {
                return Name + "=" + Value;
            }

        }

        /// <summary>
        /// Splits into name and value pairs, trimming each; any part without exactly one unquoted,
        /// unescaped '=' or with an empty name or value throws NameParseException.
        /// </summary>
        static internal DNComponent[] GetDNComponents(string distinguishedName)
        {
            string[] dnComps = Split(distinguishedName, ',');

            DNComponent[] comps = new DNComponent[dnComps.GetLength(0)];

            for (int i = 0; i < dnComps.GetLength(0); i++)
            {
                // split X=Y
                string[] nameValueParts = Split(dnComps[i], '=');
                if (nameValueParts.GetLength(0) != 2)
                    throw new NameParseException(distinguishedName);

                // get attribute name X
                comps[i].Name = nameValueParts[0].Trim();
                if (comps[i].Name.Length == 0)
                    throw new NameParseException(distinguishedName);

                // get attribute value Y
                comps[i].Value = nameValueParts[1].Trim();
                if (comps[i].Value.Length == 0)
                    throw new NameParseException(distinguishedName);

            }

            return comps;
        }

        static bool IsConfigComponent(DNComponent component)
        {
            return IsEqual(component, "CN", s_configNamingContext);
        }

        static bool IsSchemaComponent(DNComponent component)
        {
            return IsEqual(component, "CN", s_schemaNamingContext);
        }

        static bool IsEqual(DNComponent component, string name, string value)
        {
            return component.Name.Is(name) && component.Value.Is(value);
        }

        // this function splits the specified dn into an array of RDNs. If there are
        // any quoted strings with escape characters in the middle of a RDN, they are not
        // unescaped.
        static string[] Split(string distinguishedName, char delim)
        {
            bool inQuote = false;
            char currentchar;
            char quote = '"';
            // A backslash makes the next character literal, so an escaped comma or equals sign
            // never splits; a final backslash has nothing to skip.
            char escape = '\x005C';
            int count = 0;

            // the plan for this function is as follows. go through the string
            // character by character (unicode character). check to see if 
            // the character is a quote or an escape. if it is, take appropiate action
            // which is to toggle whether you are in a quote or skipping a character
            // accordingly. then check to see if the character is a delimiter. if it is
            // and quote flag says we are not in a quote then print out the string without the
            // delimiter.

            ArrayList arrayList = new ArrayList();

            for (int i = 0; i < distinguishedName.Length; i++)
            {
                currentchar = distinguishedName[i];

                if (currentchar == quote)
                    inQuote = !inQuote;
                else if (currentchar == escape)
                {
                    // skip the next character
                    if (i < distinguishedName.Length - 1)
                        i++;
                }
                else if (!inQuote && currentchar == delim)
                {
                    // found a delimiter that separates RDNs. Print it out
                    arrayList.Add(distinguishedName.Substring(count, i - count));
                    count = i + 1;
                }

                // The last piece is added only at the final character, so an empty input yields an
                // empty array and a trailing delimiter leaves no final empty piece.
                if (i == distinguishedName.Length - 1)
                {
                    // we are at the end
                    if (inQuote)
                        // unbalanced quote
                        throw new NameParseException(distinguishedName);
                    else
                        arrayList.Add(distinguishedName.Substring(count, i - count + 1));
                }
            }
            var rc = new string[arrayList.Count];
            for (int index = 0; index < arrayList.Count; index++)
            {
                rc[index] = (string)arrayList[index];
            }
            return rc;
        }
    }

    public class DistinguishedNameParser : IDistinguishedNameParser
    {
        public string GetParent(string distinguishedName) => AdUtils.GetParentDN(distinguishedName);

        public string GetRDN(string distinguishedName) => AdUtils.GetRdnFromDN(distinguishedName);

        /// <summary>
        /// Keeps the object's first component and puts the new parent after it; the parent is not
        /// checked.
        /// </summary>
        public string ChangeParent(string distinguishedName, string parentDistinguishedName) => GetRDN(distinguishedName) + "," + parentDistinguishedName;

        public string GetObjectLocation(string distinguishedName)
        {
            var result = AdUtils.GetObjectLocation(distinguishedName);
            return result?.Location;
        }
    }
}
