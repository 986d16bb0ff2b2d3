/*
 * Holds change metadata for one named attribute: last change time, the originating source as both
 * GUID and name, and two UInt64 counters.
 */
using System;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts.Models
{
    public class AttrMetadata
    {
        public string Name { get; set; }

        public DateTime LastChangeTime { get; set; }

        public Guid OriginatingSourceId { get; set; }

        public string OriginatingSource { get; set; }

        public UInt64 OriginatingUsn { get; set; }

        public UInt64 LocalUsn { get; set; }

        public override string ToString()
        {
            // The text leaves out the GUID and both Usn values.
            return String.Format("{0} Time: {1} Source: {2}", Name, LastChangeTime, OriginatingSource);
        }
    }
}
