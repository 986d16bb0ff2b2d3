/*
 * Holds the id, class, SID and DN of a naming context, either set directly or read from an LDAP
 * search result entry. The id is objectGuid formatted with "N", which gives 32 hex digits without
 * hyphens. The class is the last objectClass value, and the SID is the objectSid bytes passed
 * through ToSddlSid.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using System.DirectoryServices.Protocols;
using System.Linq;

namespace Cyverex.ServiceManager.ActiveDirectory
{
    public sealed class NamingContextInfo
    {
        public NamingContextInfo()
        {
        }

        public NamingContextInfo(SearchResultEntry entry)
        {
            var attributes = entry.Attributes;
            Id = attributes.GetGuidValue("objectGuid").ToString("N");
            // Null when the entry has no objectClass values.
            ClassName = attributes.GetStringValues("objectClass")?.LastOrDefault();
            Sid = attributes.GetByteArrayValue("objectSid")?.ToSddlSid();
            Name = entry.DistinguishedName;
        }

        public string Id { get; set; }

        public string ClassName { get; set; }

        public string Sid { get; set; }

        public string Name { get; set; }

        public override string ToString()
        {
            return $"NC: {Name} ID: {Id} Sid: {Sid} Class: {ClassName}";
        }
    }
}
