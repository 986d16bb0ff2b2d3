/*
 * Flat, settable property bag describing a referenced object: an enabled flag, several
 * identifiers, ParentOU, and name fields, with no behaviour of its own.
 */
using System;

namespace Cyverex.Api.Graph.Model
{
    public class CyverexObjectRef
    {
        public Boolean IsEnabled { get; set; }
        public String Id { get; set; }
        public String ObjectId { get; set; }
        public String Object { get; set; }
        
        public String CyverexObjId { get; set; }
        public String ParentOU { get; set; }
        public String Name { get; set; }
        public String UserPrincipalName { get; set; }
        public String DistinguishedName { get; set; }
        public String DisplayName { get; set; }
    }
}
