using System;
using System.Linq;

namespace Cyverex.ServiceManager.Service.Contracts
{
	public static class EndpointConfigurationExtensions
	{
		public static int TryGetHttpsPort(this IEndpointConfiguration endpointConfiguration)
		{
			int httpsPort = 443;
			var httpsUri = endpointConfiguration.Endpoints
				.FirstOrDefault(e => e.Url.StartsWith("https:", StringComparison.OrdinalIgnoreCase))
				?.Url.Split("/", StringSplitOptions.RemoveEmptyEntries);
			if (httpsUri != null && httpsUri.Length > 1
				&& int.TryParse(httpsUri[1].Substring(httpsUri[1].LastIndexOf(':') + 1), out var parsedPort))
				httpsPort = parsedPort;
			return httpsPort;
		}

	}
}
