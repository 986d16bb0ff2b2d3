using System.DirectoryServices.Protocols;

namespace Cyverex.ServiceManager.ActiveDirectory.Ldap
{
    /// <summary>
    /// The LDAP_SERVER_SHOW_RECYCLED_OID control extends the LDAP_SERVER_SHOW_DELETED_OID control. 
    /// It implements the same behavior as LDAP_SERVER_SHOW_DELETED_OID, except that the search includes recycled tombstones in addition to deleted objects. 
    /// Thus, the client can use this control to retrieve objects whose values have been cleared.
    /// </summary>
    public class ShowRecycledControl : DirectoryControl
    {
        /// <summary>
        /// Critical, so servers without recycle-bin support fail the search instead of quietly
        /// leaving recycled objects out.
        /// </summary>
        public ShowRecycledControl() : base("1.2.840.113556.1.4.2064", null, true, true)
        {

        }
    }
}
