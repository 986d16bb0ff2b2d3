using System;
using System.Collections.Generic;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.Extensions.Configuration;

namespace Cyverex.ServiceManager.Service
{
    /// <summary>
    /// Reads and parses endpoint configuration from application settings, including certificates and HTTP protocol settings.
    /// </summary>
    public class EndpointConfiguration : IEndpointConfiguration
    {
        private const string ProtocolsKey = "Protocols";
        private const string CertificatesKey = "Certificates";
        private const string CertificateKey = "Certificate";
        private const string EndpointDefaultsKey = "EndpointDefaults";
        private const string EndpointsKey = "Endpoints";
        private const string UrlKey = "Url";
        public const string HttpSys = "HttpSys";

        /// <summary>
        /// Initializes a new instance of the <see cref="EndpointConfiguration"/> class.
        /// </summary>
        /// <param name="configuration">The configuration object containing endpoint and certificate settings.</param>
        public EndpointConfiguration(IConfiguration configuration)
        {
            // The engine name selects the configuration section for everything else, so "Kestrel"
            // reads from a "Kestrel" section; it defaults to HttpSys.
            HttpEngine = configuration.GetValue<string>("HttpEngine", HttpSys);
            configuration = configuration.GetSection(HttpEngine);

            Certificates = ReadCertificates(configuration);
            EndpointDefaults = ReadEndpointDefaults(configuration);
            Endpoints = ReadEndpoints(configuration);
        }

        /// <summary>
        /// Gets the HTTP engine type (e.g., "HttpSys" or "Kestrel").
        /// </summary>
        public string HttpEngine { get; private set; }

        /// <summary>
        /// Gets a value indicating whether HTTP.sys is the enabled web server implementation.
        /// </summary>
        public bool IsHttpSysEnabeld => HttpEngine == HttpSys;

        /// <summary>
        /// Gets a dictionary of certificate configurations by certificate name.
        /// </summary>
        public IDictionary<string, CertificateConfig> Certificates { get; private set; }

        /// <summary>
        /// Gets the default endpoint configuration settings.
        /// </summary>
        public EndpointDefaults EndpointDefaults { get; private set; }

        /// <summary>
        /// Gets the list of configured endpoint configurations.
        /// </summary>
        public IEnumerable<EndpointConfig> Endpoints { get; private set; }

        private static IDictionary<string, CertificateConfig> ReadCertificates(IConfiguration configuration)
        {
            var result = new Dictionary<string, CertificateConfig>(0);
            var certificates = configuration.GetSection(CertificatesKey).GetChildren();
            foreach (var certificate in certificates)
            {
                var cert = new CertificateConfig();
                certificate.Bind(cert);

                // Keys come from configuration children, which are unique per section, so Add does
                // not collide under normal configuration.
                result.Add(certificate.Key, cert);
            }

            return result;
        }

        private static EndpointDefaults ReadEndpointDefaults(IConfiguration configuration)
        {
            var defaults = configuration.GetSection(EndpointDefaultsKey);
            var result = new EndpointDefaults()
            {
                Protocols = ParseProtocols(defaults[ProtocolsKey]),
            };
            return result;
        }

        private static IList<EndpointConfig> ReadEndpoints(IConfiguration configuration)
        {
            var result = new List<EndpointConfig>();
            var endpoints = configuration.GetSection(EndpointsKey).GetChildren();
            foreach (var endpointConfiguration in endpoints)
            {
                var endpointUrl = endpointConfiguration[UrlKey];
                // Endpoints without a URL are skipped silently.
                if (string.IsNullOrEmpty(endpointUrl))
                {
                    continue;
                }

                // A certificate object is always created, empty when the endpoint has no
                // Certificate section.
                var certificateConfig = new CertificateConfig();
                endpointConfiguration.GetSection(CertificateKey).Bind(certificateConfig);

                var endpoint = new EndpointConfig()
                {
                    Name = endpointConfiguration.Key,
                    Url = endpointUrl,
                    Protocols = ParseProtocols(endpointConfiguration[ProtocolsKey]),
                    Certificate = certificateConfig,
                };

                result.Add(endpoint);
            }

            return result;
        }

        private static HttpProtocols? ParseProtocols(string protocols)
        {
            // Parsing ignores case; an invalid, empty or missing value gives null.
            if (Enum.TryParse<HttpProtocols>(protocols, true, out var enumProtocols))
            {
                return enumProtocols;
            }

            return null;
        }
    }
}
