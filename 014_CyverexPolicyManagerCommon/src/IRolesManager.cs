/*
 * WCF contract to list roles, update one RoleData, and get the install user name as a string.
 */
namespace Cyverex.PolicyManager.Common
{
    using System.Collections.Generic;
    using System.ServiceModel;

    [ServiceContract(Namespace = "http://Cyverex.PolicyManager")]
    public interface IRolesManager
    {
        [OperationContract]
        List<RoleData> ListRoles();
        [OperationContract]
        bool UpdateRole(RoleData roleData);

        [OperationContract]
        string InstallUserName();
    }
}
