/*
 * Describes one configured endpoint: its name, URL, optional protocol flags, raw configuration
 * section and optional certificate settings.
 */
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.Extensions.Configuration;

namespace Cyverex.ServiceManager.Service.Contracts
{
	public class EndpointConfig
	{
		public string Name { get; set; }
		public string Url { get; set; }
		public HttpProtocols? Protocols { get; set; }
		public IConfigurationSection ConfigSection { get; set; }
		public CertificateConfig Certificate { get; set; }
	}
}
