/*
 * Two plain data holders with no behavior: one carries identifiers, a Dn, and a tag list, and the
 * other pairs a domain with a server, user and password.
 */
using System.Collections.Generic;

namespace Cyverex.CommonSuspendTransfer
{
    public class CyverexSecToken
    {
        public string ObjectId { get; set; }
        public string Dn { get; set; }
        public string ViewId { get; set; }
        public string CommandId { get; set; }
        public string GcViewId { get; set; }
        public List<string> Tags { get; set; }
        public string GuardianId { get; set; }
    }

    public class DomainToScMapClassRecord
    {
        public string Domain { get; set; }
        public string Server { get; set; }
        public string User { get; set; }
        public string Pwd { get; set; }
    }
}
