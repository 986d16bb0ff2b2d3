/*
 * Looks up GraphEndpoint values by service id, credential type, service type or client id. It also
 * returns the application id, the application endpoint, and a service name for a client id.
 */
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Office365.Contracts;

public interface IServiceEndpoints
{
	string GetApplicationId();
	GraphEndpoint GetApplicationEndpoint();
	GraphEndpoint GetServiceEndpoint(string serviceId);
	GraphEndpoint GetEndpointByCredential(credentialType credentialType);
	GraphEndpoint GetEndpointByService(serviceType serviceType);
	GraphEndpoint GetEndpointByClienId(string clientId);
	string GetServiceByClienId(string clientId);
}
