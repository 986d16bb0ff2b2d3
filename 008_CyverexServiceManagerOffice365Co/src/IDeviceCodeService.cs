/*
 * Contract for device-code sign-in: BeginRequest starts a request for an endpoint, user and
 * tenant, and Poll checks it by device code, client id and scope.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Office365.Contracts;

public interface IDeviceCodeService
{
    Task<deviceCodeRequest> BeginRequest(GraphEndpoint endpoint, string username, string tenantName);

    Task<deviceCodeResponse> Poll(string username, string tenantName, string deviceCode, string clientId, string scope);
}
