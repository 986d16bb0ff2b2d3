/*
 * Holds a reference to an object as a settable enabled flag plus string identifiers and names,
 * with no logic of its own.
 */
namespace Cyverex.Api.Core.Model
{
    public class CyverexObjectRef
    {
        public bool IsEnabled { get; set; }
        
        public string Id { get; set; }
        public string ObjectId { get; set; }
        public string Object { get; set; }
        public string CyverexObjId { get; set; }
        public string ParentOU { get; set; }
        public string Name { get; set; }
        public string UserPrincipalName { get; set; }
        public string DistinguishedName { get; set; }
        public string DisplayName { get; set; }
    }
}
