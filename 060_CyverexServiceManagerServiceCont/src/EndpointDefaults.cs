/*
 * Holds endpoint defaults: optional HTTP protocol flags plus the related raw configuration
 * section.
 */
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.Extensions.Configuration;

namespace Cyverex.ServiceManager.Service.Contracts
{
	public class EndpointDefaults
	{
		public HttpProtocols? Protocols { get; set; }
		public IConfigurationSection ConfigSection { get; set; }
	}
}
