/*
 * Extends attribute metadata with an object DN and with created and deleted times.
 */
using System;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts.Models
{
    public class LinkMetadata : AttrMetadata
    {
        public string ObjectDn { get; set; }

        public DateTime DeletedTime { get; set; }

        public DateTime CreatedTime { get; set; }

        public override string ToString()
        {
            // Appends the DN to the base text; created and deleted times are not shown.
            return base.ToString() + " DN: " + this.ObjectDn;
        }
    }
}
