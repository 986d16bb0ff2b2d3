using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Cyverex.ServiceManager.ActiveDirectory.Schema;
using Cyverex.ServiceManager.Provider.Contracts;

namespace Cyverex.ServiceManager.ActiveDirectory.Extensions
{
    /// <summary>Extensions for Ad .net Schema Types.</summary>
    internal static class AdSchemaExtensions
    {
        #region Internal Methods

        /// <summary>Gets the parents.</summary>
        /// <param name="schemaClass">The schema class.</param>
        /// <returns>The parents list.</returns>
        internal static List<AdSchemaClass> GetParents(this AdSchemaClass schemaClass)
        {
            var gates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var items = new List<AdSchemaClass>();
            // The visited-name set stops the walk if SubClassOf loops back on itself; a class
            // whose parent is itself, such as top, is added only once.
            for(var current = schemaClass; current != null && !gates.Contains(current.LdapDisplayName); current = current.SubClassOf)
            {
                items.Add(current);
                gates.Add(current.LdapDisplayName);
            }
            return items;
        }

        /// <summary>Escapes ldap name.</summary>
        /// <param name="attrName">The attr name.</param>
        /// <returns>The escaped name.</returns>
        internal static string EscapeLdapName(this string attrName)
        {
            // Hyphens become underscores, as in "given-name" to "given_name", and null or empty
            // input comes back unchanged.
            if (String.IsNullOrEmpty(attrName) || attrName.IndexOf('-') == -1)
                return attrName;
            return attrName.Replace('-', '_');
        }

        /// <summary>Escapes ldap name.</summary>
        /// <param name="attrNames">The attr names.</param>
        /// <returns>The escaped names.</returns>
        internal static List<string> EscapeLdapNames(this List<string> attrNames)
        {
            return attrNames.Select(EscapeLdapName).ToList();
        }

        /// <summary>Uns the escape ldap name.</summary>
        /// <param name="attrName">The attr name.</param>
        /// <returns>An unescaped ldap name.</returns>
        internal static string UnEscapeLdapName(this string attrName)
        {
            if (String.IsNullOrEmpty(attrName) || attrName.IndexOf('_') == -1)
                return attrName;
            // Every underscore becomes a hyphen, so a name that already held an underscore before
            // escaping does not round-trip.
            return attrName.Replace('_', '-');
        }

        #endregion Internal Methods
    }
}
