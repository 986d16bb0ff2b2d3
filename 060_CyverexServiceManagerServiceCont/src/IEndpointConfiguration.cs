/*
 * Exposes named certificate settings, endpoint defaults, every endpoint, and whether HTTP.sys
 * hosting is enabled.
 */
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Service.Contracts
{
	public interface IEndpointConfiguration
	{
		IDictionary<string, CertificateConfig> Certificates { get; }
		EndpointDefaults EndpointDefaults { get; }
		IEnumerable<EndpointConfig> Endpoints { get; }
		bool IsHttpSysEnabeld { get; }
	}
}
