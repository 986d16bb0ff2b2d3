namespace Cyverex.ServiceManager.Authorization
{
    using Cyverex.ServiceManager.Authorization.Contracts;
    using IdentityServer4.Extensions;
    using IdentityServer4.Models;
    using IdentityServer4.Validation;
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    internal sealed class RedirectUriValidator : StrictRedirectUriValidator
    {
        /// <summary>
        /// The logger.
        /// </summary>
        private readonly ILog logger;
        /// <summary>
        /// The URI service.
        /// </summary>
        private readonly IUriService uriService;

        /// <summary>
        /// Initializes a new instance of the <see cref="RedirectUriValidator"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="uriService">The URI service.</param>
        public RedirectUriValidator(ILog logger, IUriService uriService)
        {
            this.logger = logger;
            this.uriService = uriService;
        }

        /// <summary>
        /// Validate if a uri is allowed to be passed in as part of the post logout redirect flow
        /// </summary>
        /// <param name="requestedUri">The requested URI.</param>
        /// <param name="client">The client.</param>
        /// <returns></returns>
        public override Task<bool> IsPostLogoutRedirectUriValidAsync(string requestedUri, Client client)
        {
            return Task.FromResult(this.StringCollectionContainsString(client.PostLogoutRedirectUris, requestedUri)
            || client.ClientId == "csm.client.web" && StringCollectionStartsWithString(this.uriService.GetAllowedRedirectUris(), requestedUri));
        }

        /// <summary>
        /// Validate if a uri is allowed to be passed in as part of the redirect flow
        /// </summary>
        /// <param name="requestedUri">The requested URI.</param>
        /// <param name="client">The client.</param>
        /// <returns></returns>
        public override Task<bool> IsRedirectUriValidAsync(string requestedUri, Client client)
        {
            return Task.FromResult(this.StringCollectionContainsString(client.RedirectUris, requestedUri)
            || client.ClientId == "csm.client.web" && StringCollectionStartsWithString(this.uriService.GetAllowedRedirectUris(), requestedUri));
        }
        /// <summary>
        /// Strings the collection starts with string.
        /// </summary>
        /// <param name="uris">The uris.</param>
        /// <param name="requestedUri">The requested URI.</param>
        /// <returns></returns>
        private static bool StringCollectionStartsWithString(IEnumerable<string> uris, string requestedUri)
        {
            if (uris.IsNullOrEmpty() || string.IsNullOrEmpty(requestedUri))
            {
                return false;
            }
            return uris.Any(o => MatchUrl(o, requestedUri));
        }
        /// <summary>
        /// Matches the URL.
        /// </summary>
        /// <param name="valid">The valid.</param>
        /// <param name="requestedUri">The requested URI.</param>
        /// <returns></returns>
        private static bool MatchUrl(string valid, string requestedUri)
        {
            if (string.IsNullOrEmpty(valid) || string.IsNullOrEmpty(requestedUri))
            {
                return false;
            }

            if (requestedUri.StartsWith(valid, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (valid.Contains("*"))
            {
                string regEx = "^" + Regex.Escape(valid + "*").Replace("\\*", ".*?");
                return Regex.IsMatch(requestedUri, regEx);
            }

            return false;
        }
    }
}
