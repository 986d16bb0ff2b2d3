/*
 * Names a storage partition for one entity type and exposes a Computed tableName alongside it, all
 * held in the inherited member store.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.History
{
    public class partition : entity
    {
        public string entityType
        {
            get { return GetMember<string>("entityType"); }
            set
            {
                SetMember(value, "entityType");
            }
        }

        public string name
        {
            get { return GetMember<string>("name"); }
            set
            {
                SetMember(value, "name");
            }
        }

        [Computed]
        public string tableName
        {
            get { return GetMember<string>("tableName"); }
            set
            {
                SetMember(value, "tableName");
            }
        }

        /// <summary>
        /// Uses string concatenation, so a null name or entityType shows as empty text. For
        /// example, name p1 with no type gives "Name: p1 Type: ".
        /// </summary>
        public override string ToString()
        {
            return "Name: " + name + " Type: " + entityType;
        }
    }
}
