/*
 * Names a group of property names and answers whether a property, or any of several, belongs to
 * it, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Backup
{
    public class PropertyPack
    {
        public PropertyPack(string name, IEnumerable<string> props)
        {
            Name = name;
            // The names are copied into an array when given; a null list is stored as null.
            Props = props?.ToArray();
        }

        public string Name { get; }

        public string[] Props { get; }

        /// <summary>
        /// Uses ordinal comparison that ignores case, so "Mail" matches a stored "mail".
        /// </summary>
        public bool Contains(string propName)
        {
            return Props.Any(p => propName.Equals(p, StringComparison.OrdinalIgnoreCase));
        }

        public bool HasAny(IEnumerable<string> propNames)
        {
            if (propNames == null)
                return false;
            return propNames.Any(a => Contains(a));
        }
    }
}
