/*
 * Contract for a client that exposes its AdminPrincipal through a read-only property.
 */
using System.ServiceModel;
using Cyverex.PolicyManager.Common.Security;

namespace Cyverex.PolicyManager.Common.Proxies
{
    public interface IAdminPrincipalClient
    {
        AdminPrincipal AdminPrincipal { get; }
    }
}
