/*
 * Reads Active Directory schema and display-specifier data over connections from a
 * ConnectionManager and caches the results per name for the life of the instance. The constructor
 * reads the configuration and schema naming contexts from RootDSE, and every later lookup depends
 * on those two paths. GetSyntax maps an attribute's schema syntax to a NetAttrTypes value.
 * GetFullAttrList walks a class's superclass and auxiliary-class chain to gather its may and must
 * attributes. GetDisplaySpec reads the attribute display names for a class.
 */
using Cyverex.SuspendTool.Extension.Policies;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Text;

namespace Cyverex.SuspendTool.Extension.AD
{
    public sealed class SchemaHelper
    {
        /// <summary>
        /// Source of every DirectoryEntry this class opens, including the RootDSE entry, the schema
        /// root and display-specifier entries.
        /// </summary>
        private ConnectionManager _conManager;
        /// <summary>
        /// Schema container entry shared by both schema searches; it is created on first search and
        /// then reused for the rest of the instance's life.
        /// </summary>
        private DirectoryEntry _searchRoot;

        /// <summary>
        /// Attribute sets keyed by the lower-cased class name; the sets themselves compare
        /// case-insensitively.
        /// </summary>
        private IDictionary<string, HashSet<string>> _dicAttrsCache = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Maps a lower-cased class name to a dictionary of attribute name and display name; the
        /// inner dictionaries compare keys case-sensitively.
        /// </summary>
        private IDictionary<string, IDictionary<string, string>> _dicDisplSpecCache = new Dictionary<string, IDictionary<string, string>>();
        /// <summary>
        /// Keyed by the attribute name exactly as passed, so "Mail" and "mail" are looked up and
        /// cached separately.
        /// </summary>
        private IDictionary<string, ADAttrSyntaxRecord> _dicAttrsSyntax = new Dictionary<string, ADAttrSyntaxRecord>();

        public string ConfigurationPath { get; set; }
        public string SchemaPath { get; set; }

        private SchemaHelper()
        { }

        /// <summary>
        /// If RootDSE cannot be read, the error is only logged and both paths stay null. Every
        /// schema search then throws ArgumentException, and display-specifier paths are built with
        /// an empty configuration part.
        /// </summary>
        public SchemaHelper(ConnectionManager conManager)
        {
            ADUCMenuExtension.GetLogger().Trace("SchemaHelper>>");
            _conManager = conManager;

            try
            {
                using (DirectoryEntry root = _conManager.CreateDirectoryEntry("RootDSE", false))
                {
                    ConfigurationPath = (string)root.Properties["configurationNamingContext"].Value;
                    SchemaPath = (string)root.Properties["schemaNamingContext"].Value;

                    ADUCMenuExtension.GetLogger().Trace("Configuration: {0}", ConfigurationPath);
                    ADUCMenuExtension.GetLogger().Trace("Schema: {0}", SchemaPath);
                }
            }
            catch (Exception ex)
            {
                ADUCMenuExtension.GetLogger().ErrorException("SchemaHelper |", ex);
            }
            ADUCMenuExtension.GetLogger().Trace("SchemaHelper<<");
        }

        /// <summary>
        /// Results are cached even when the attribute is not found or lacks syntax values, so a
        /// miss costs one search per name. An ArgumentException from a blank SchemaPath is not
        /// caught here and reaches the caller.
        /// </summary>
        public NetAttrTypes GetSyntax(string strLDAPAttrName)
        {
            if (_dicAttrsSyntax.ContainsKey(strLDAPAttrName))
                return _dicAttrsSyntax[strLDAPAttrName].NetSyntax;


            DirectoryEntry dePropId = FindAttributeByLDAPName(strLDAPAttrName);
            if (dePropId == null || dePropId.Properties["attributeSyntax"].Value == null || dePropId.Properties["oMSyntax"].Value == null)
            {
                _dicAttrsSyntax[strLDAPAttrName] = new ADAttrSyntaxRecord() { NetSyntax = NetAttrTypes.Unknwown };
                return NetAttrTypes.Unknwown;
            }

            ADUCMenuExtension.GetLogger().Trace("Attr-{0}", strLDAPAttrName);
            string extSyntax = (string)dePropId.Properties["attributeSyntax"].Value;
            ADUCMenuExtension.GetLogger().Trace("attributeSyntax-{0}", extSyntax);
            // oMSyntax is unboxed straight to int, so this cast needs the property to hold an
            // Int32.
            int oMSyntax = (int)dePropId.Properties["oMSyntax"].Value;
            ADUCMenuExtension.GetLogger().Trace("oMSyntax-{0}", oMSyntax);

            // Both the attributeSyntax OID string and the oMSyntax number are passed in, and the
            // returned record is cached whole, though only its NetSyntax is returned.
            ADAttrSyntaxRecord result = ADAttrSyntaxes.GetNetAttrTypes(extSyntax, oMSyntax);
            _dicAttrsSyntax[strLDAPAttrName] = result;

            return result.NetSyntax;
        }

        /// <summary>
        /// Escapes the characters that are special in an LDAP filter value as a backslash followed
        /// by two hex digits, so a name cannot change the filter's structure. For example, "a*(b)"
        /// becomes "a\2a\28b\29". Other characters pass through unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
                return null;

            StringBuilder sb = new StringBuilder();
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
        /// Returns the first attributeSchema object whose lDAPDisplayName equals the name, or null
        /// when none matches.
        /// </summary>
        private DirectoryEntry FindAttributeByLDAPName(string strLDAPname)
        {
            if (string.IsNullOrWhiteSpace(SchemaPath))
            {
                throw new ArgumentException("SchemaPath is null");
            }

            if (_searchRoot == null)
            {
                _searchRoot = _conManager.CreateDirectoryEntry(SchemaPath, false);
            }

            DirectorySearcher ds = new DirectorySearcher(_searchRoot)
            {
                Filter = $"(&(objectClass=attributeSchema)(lDAPDisplayName={EscapeLdapFilterValue(strLDAPname)}))"
            };
            SearchResult result = ds.FindOne();

            if (result == null)
                return null;

            return result.GetDirectoryEntry();
        }

        /// <summary>
        /// Same search as FindAttributeByLDAPName, but for classSchema objects;
        /// GetRelatedClassesAndAttributes depends on it for each class it visits.
        /// </summary>
        private DirectoryEntry FindClassByLDAPName(string strLDAPname)
        {
            if (string.IsNullOrWhiteSpace(SchemaPath))
            {
                throw new ArgumentException("SchemaPath is null");
            }
            if (_searchRoot == null)
            {
                _searchRoot = _conManager.CreateDirectoryEntry(SchemaPath, false);
            }

            DirectorySearcher ds = new DirectorySearcher(_searchRoot)
            {
                Filter = $"(&(objectClass=classSchema)(lDAPDisplayName={EscapeLdapFilterValue(strLDAPname)}))"
            };
            SearchResult result = ds.FindOne();

            if (result == null)
                return null;

            return result.GetDirectoryEntry();
        }

        /// <summary>
        /// Gets the list of all related attributes.
        /// </summary>
        public HashSet<string> GetFullAttrList(string strLDAPname)
        {
            // The cache entry is created before the lookup runs. If the lookup throws, the empty
            // set stays cached, and later calls return it without searching again.
            string v = strLDAPname.ToLower();
            if (!_dicAttrsCache.ContainsKey(strLDAPname.ToLower()))
            {
                _dicAttrsCache[v] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                try
                {
                    var listClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var auxilaryClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var attrMayContain = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var attrMustContain = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    // The attribute sets are merged into the cache only after the whole walk
                    // returns. An exception anywhere in the walk, such as when a class name
                    // matches no classSchema object, therefore leaves the cached set empty rather
                    // than partly filled.
                    GetRelatedClassesAndAttributes(strLDAPname,
                                                    ref listClasses,
                                                    ref auxilaryClasses,
                                                    ref attrMayContain,
                                                    ref attrMustContain);

                    _dicAttrsCache[v].UnionWith(attrMayContain);
                    _dicAttrsCache[v].UnionWith(attrMustContain);

                    ADUCMenuExtension.GetLogger().Trace("Found {0} attributes", _dicAttrsCache[v].Count);
                }
                catch (Exception ex)
                {
                    ADUCMenuExtension.GetLogger().ErrorException("GetFullAttrList |", ex);
                }
            }
            // Returns the cached set object itself, so a caller that changes it changes what later
            // calls return.
            return _dicAttrsCache[v];
        }

        public IDictionary<string, string> GetDisplaySpec(string strLDAPname)
        {
            // As in GetFullAttrList, a failed read is cached as an empty dictionary and is not
            // retried.
            string v = strLDAPname.ToLower();
            if (!_dicDisplSpecCache.ContainsKey(strLDAPname.ToLower()))
            {
                _dicDisplSpecCache[v] = new Dictionary<string, string>();

                try
                {
                    // The path uses the class name in the case given and the fixed locale
                    // container "409". For class "user" it yields
                    // CN=user-Display,CN=409,CN=DisplaySpecifiers, followed by the configuration
                    // naming context.
                    string path = string.Format("CN={0}-Display,CN={1},CN=DisplaySpecifiers,{2}", strLDAPname, "409", ConfigurationPath);

                    using (DirectoryEntry deDS = _conManager.CreateDirectoryEntry(path, false))
                    {
                        if (deDS.Properties["attributeDisplayNames"] != null)
                        {
                            foreach (object oContained in deDS.Properties["attributeDisplayNames"])
                            {
                                string strContained = oContained as string;
                                if (strContained != null)
                                {
                                    // Each value has the form "ldapName,Display Name". For
                                    // example, "mail,E-Mail Address" stores the key "mail" with
                                    // the value "E-Mail Address". A value with no comma or more
                                    // than one comma splits into some number of parts other than
                                    // two and is skipped.
                                    string[] strNameNLDAPNames = strContained.Split(',');
                                    if (strNameNLDAPNames.Length == 2)
                                    {
                                        _dicDisplSpecCache[v][strNameNLDAPNames[0]] = strNameNLDAPNames[1];
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ADUCMenuExtension.GetLogger().ErrorException("GetDisplaySpec |", ex);
                }
            }
            return _dicDisplSpecCache[v];
        }


        // Recursive
        private void GetRelatedClassesAndAttributes(
            string strLDAPname,
            ref HashSet<string> listClasses,
            ref HashSet<string> auxilaryClasses,
            ref HashSet<string> attrMayContain,
            ref HashSet<string> attrMustContain)
        {
            // listClasses is the visited set shared across the whole recursion. Checking it first
            // ends cycles, such as a class that names itself as its superclass, and stops a class
            // reached by two routes from being read twice.
            if (listClasses.Contains(strLDAPname))
                return;

            listClasses.Add(strLDAPname);

            using (DirectoryEntry deClass = FindClassByLDAPName(strLDAPname))
            {
                if (deClass.Properties["mayContain"] != null)
                {
                    foreach (object oContained in deClass.Properties["mayContain"])
                    {
                        attrMayContain.Add((string)oContained);
                    }
                }

                if (deClass.Properties["mustContain"] != null)
                {
                    foreach (object oContained in deClass.Properties["mustContain"])
                    {
                        attrMustContain.Add((string)oContained);
                    }
                }

                // The system-only attribute lists are merged into the same may and must sets, so
                // callers cannot tell schema-defined attributes from system-defined ones.
                if (deClass.Properties["systemMayContain"] != null)
                {
                    foreach (object oContained in deClass.Properties["systemMayContain"])
                    {
                        attrMayContain.Add((string)oContained);
                    }
                }

                if (deClass.Properties["systemMustContain"] != null)
                {
                    foreach (object oContained in deClass.Properties["systemMustContain"])
                    {
                        attrMustContain.Add((string)oContained);
                    }
                }

                HashSet<string> aux = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (deClass.Properties["auxiliaryClass"] != null)
                {
                    foreach (object oContained in deClass.Properties["auxiliaryClass"])
                    {
                        aux.Add((string)oContained);
                    }
                }

                if (deClass.Properties["systemAuxiliaryClass"] != null)
                {
                    foreach (object oContained in deClass.Properties["systemAuxiliaryClass"])
                    {
                        aux.Add((string)oContained);
                    }
                }

                // Removes auxiliary classes already found elsewhere in the walk, then records the
                // remainder. Only newly found auxiliary classes start a recursive walk from this
                // class.
                aux.ExceptWith(auxilaryClasses);
                auxilaryClasses.UnionWith(aux);

                foreach (string subAux in aux)
                {
                    GetRelatedClassesAndAttributes(subAux, ref listClasses, ref auxilaryClasses, ref attrMayContain, ref attrMustContain);
                }

                // Only the single-valued subClassOf is followed, so the walk climbs the superclass
                // chain until it reaches a class it has already visited.
                if (deClass.Properties["subClassOf"] != null)
                {
                    string subClass = (string)deClass.Properties["subClassOf"].Value;
                    if (!listClasses.Contains(subClass))
                    {
                        GetRelatedClassesAndAttributes(subClass, ref listClasses, ref auxilaryClasses, ref attrMayContain, ref attrMustContain);
                    }
                }
            }
        }
    }

}
