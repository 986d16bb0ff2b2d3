/*
 * Plain data holders for an admin unit and its members; each member is stored under its Guid in
 * the unit's Members dictionary, so a member Guid appears at most once per unit.
 */
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Office365.ObjectLocation
{
    internal class AdminUnit
    {
        internal Guid Id { get; set; }

        internal string IdString { get; set; }

        internal string Name { get; set; }

        internal string Path { get; set; }

        internal string LocationName { get; set; }

        /// <summary>
        /// Keyed by member Id; may be null, and then ToString prints nothing after "Members:".
        /// </summary>
        internal Dictionary<Guid, AdminUnitMember> Members { get; set; }

        public override string ToString()
        {
            return $"{Id} {Name} Members: {Members?.Count}";
        }
    }

    internal class AdminUnitMember
    {
        internal Guid Id { get; set; }

        /// <summary>
        /// OData entity type of the member, as defined by the EDM model.
        /// </summary>
        internal IEdmEntityType Type { get; set; }

        internal string Name { get; set; }

        public override string ToString()
        {
            return $"{Id} {Type} {Name}";
        }
    }
}
