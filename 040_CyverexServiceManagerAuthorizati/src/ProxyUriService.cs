namespace Cyverex.ServiceManager.Authorization
{
    using Cyverex.ServiceManager.Authorization.Contracts;
    using Cyverex.ServiceManager.Service.Contracts;
    using log4net;
    using Microsoft.AspNetCore.Cors.Infrastructure;
    using Microsoft.Extensions.Options;
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Cyverex.ServiceManager.Authorization.Extensions;

    internal sealed class ProxyUriService : IInitializationTask, IProxyUriService
    {
        /// <summary>
        /// The locker.
        /// </summary>
        private readonly SemaphoreSlim locker = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The logger.
        /// </summary>
        private readonly ILog logger;
        /// <summary>
        /// The authority settings.
        /// </summary>
        private readonly AuthoritySettings authoritySettings;
        /// <summary>
        /// The proxy settings.
        /// </summary>
        private readonly IOptions<ProxySettings> proxySettings;
        /// <summary>
        /// The cors options.
        /// </summary>
        private readonly IOptions<CorsOptions> corsOptions;
        /// <summary>
        /// The external URL.
        /// </summary>
        private string externalUrl;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProxyUriService"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="authoritySettings">The authority settings.</param>
        /// <param name="proxySettings">The proxy settings.</param>
        /// <param name="corsOptions">The cors options.</param>
        public ProxyUriService(ILog logger, IOptions<AuthoritySettings> authoritySettings, IOptions<ProxySettings> proxySettings, IOptions<CorsOptions> corsOptions)
        {
            this.logger = logger;
            this.authoritySettings = authoritySettings.Value;
            this.proxySettings = proxySettings;
            this.corsOptions = corsOptions;
        }

        /// <summary>
        /// Initializes the asynchronous.
        /// </summary>
        /// <returns></returns>
        public Task InitializeAsync()
        {
            return this.ReconfigureAsync();
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="ProxyUriService"/> is enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if enabled; otherwise, <c>false</c>.
        /// </value>
        public bool Enabled => this.proxySettings?.Value?.Enabled == true;
        /// <summary>
        /// Gets the external URL.
        /// </summary>
        /// <returns></returns>
        public Uri GetExternalUrl()
        {
            string internalUrl = this.authoritySettings?.InternalUrl;
            if (!this.Enabled || string.IsNullOrWhiteSpace(internalUrl))
            {
                return null;
            }

            string externalUrl = this.proxySettings?.Value?.Url;
            if (string.IsNullOrWhiteSpace(externalUrl))
            {
                return null;
            }

            UriBuilder internalUri = new UriBuilder(internalUrl);
            UriBuilder result = new UriBuilder(externalUrl) { Path = internalUri.Path };
            result.NormalizeUri();
            return result.Uri;
        }
        /// <summary>
        /// Reconfigures the asynchronous.
        /// </summary>
        public async Task ReconfigureAsync()
        {
            await this.locker.WaitAsync();
            try
            {
                CorsOptions corsOpts = this.corsOptions?.Value;
                if (corsOpts == null)
                {
                    return;
                }

                CorsPolicy policy = corsOpts.GetPolicy(corsOpts.DefaultPolicyName);
                if (policy == null)
                {
                    return;
                }

                if (!string.IsNullOrWhiteSpace(this.externalUrl))
                {
                    if (!policy.Origins.Remove(this.externalUrl))
                    {
                        this.logger.WarnFormat("No cors origin found for external uri: {0}", this.externalUrl);
                    }
                    this.externalUrl = null;
                }

                string newExternalUrl = this.GetExternalUrl()?.ToString();
                if (!string.IsNullOrWhiteSpace(newExternalUrl) && policy.Origins.All(o => !StringComparer.OrdinalIgnoreCase.Equals(o, newExternalUrl)))
                {
                    policy.Origins.Add(newExternalUrl);
                    this.externalUrl = newExternalUrl;
                }
            }
            catch(Exception e)
            {
                this.logger.Warn("Failed to apply external url.", e);
            }
            finally
            {
                this.locker.Release();
            }
        }
    }
}
