/*
 * Finds a tenant's remote PowerShell web service URL by walking Lync autodiscover documents.
 * DiscoverServiceAsync builds the first URL from the tenant system's name. DiscoverAsync follows
 * Redirect links recursively, up to a hop limit, until it meets a Domain link. GetDocumentAsync
 * fetches and deserializes each XML document. HTTP failures are logged and rethrown at every
 * level, and a service that cannot be found becomes a NotFoundException.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Office365.Teams.Contracts;
using Cyverex.ServiceManager.Office365.Teams.Models;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Flurl.Http;
using log4net;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace Cyverex.ServiceManager.Office365.Teams
{
    public class LyncDiscovery : ILyncDiscovery
    {
        /// <summary>
        /// Limit on Redirect links followed in one discovery; once reached, DiscoverAsync returns
        /// null.
        /// </summary>
        private const int maxRedirectHops = 10;

        private readonly ILog logger;
        private readonly IManagementSystems systems;

        public LyncDiscovery(ILog logger, IManagementSystems systems)
        {
            this.logger = logger;
            this.systems = systems;
        }

        public async Task<string> DiscoverServiceAsync(string tenantId)
        {
            try
            {
                logger.Error("Discovering Lync enpoint for " + tenantId);
                var system = await systems.GetSystemByIdAsync(tenantId);
                var endpoint = $"http://lyncdiscover.{system.GetName()}/?Domain={system.GetName()}";
                var service = "External/RemotePowerShell";
                // Starts with zero hops; a null result means no Domain link or no matching service
                // was reached.
                var result = await DiscoverAsync(endpoint, service, 0);
                if (result == null)
                {
                    throw new NotFoundException();
                }

                // Switch to web service
                return result.Replace("/OcsPowershellLiveId", "/OcsPowershellWebservice");
            }
            catch (Exception ex)
            {
                logger.Error("Discovery failed:", ex);
                throw;
            }
        }

        private async Task<string> DiscoverAsync(string endpoint, string service, int hops)
        {
            try
            {
                var response = await GetDocumentAsync(endpoint);
                // Walk through the endpoints
                var domainLink = response.Root?.Links?.FirstOrDefault(item => item.Token == "Domain"); ;
                // A Domain link ends the walk: its document is fetched and the service token is
                // matched ignoring case. If no link matches, the result is null.
                if (domainLink != null)
                {
                    response = await GetDocumentAsync(domainLink.Href);
                    return response.Domain?.Links?.FirstOrDefault(item =>
                        StringComparer.OrdinalIgnoreCase.Equals(item.Token, service))?.Href;
                }

                var redirectLink = response.Root?.Links?.FirstOrDefault(item => item.Token == "Redirect");
                if (redirectLink != null)
                {
                    // hops counts redirects already followed. Calls with hops 0 through 9 each
                    // follow one redirect, so ten are followed, and a redirect met at hops 10
                    // stops the walk.
                    if (hops >= maxRedirectHops)
                    {
                        logger.Error("Discovery stopped after " + hops + " redirects");
                        return null;
                    }
                    return await DiscoverAsync(redirectLink.Href, service, hops + 1);
                }
                // Reached when neither a Domain nor a Redirect link exists, or when the document
                // has no Root.
                return null;
            }
            catch (FlurlHttpException ex)
            {
                logger.Error("Discovery failed:", ex);
                throw;
            }
        }

        private async Task<AutodiscoverResponse> GetDocumentAsync(string endpoint)
        {
            try
            {
                // The Accept header asks for the versioned autodiscover XML media type; the body
                // is read as text and then deserialized.
                var response = await endpoint.WithHeader("Accept", "application/vnd.microsoft.rtc.autodiscover+xml;v=1").GetStringAsync();
                var serializer = new XmlSerializer(typeof(AutodiscoverResponse));
                return serializer.Deserialize(new StringReader(response)) as AutodiscoverResponse;
            }
            catch (FlurlHttpException ex)
            {
                logger.Error("Discovery failed:", ex);
                throw ex;
            }
        }
    }
}
