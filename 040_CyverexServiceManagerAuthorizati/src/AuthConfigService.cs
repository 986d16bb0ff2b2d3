/*
 * Keeps the stored authentication settings object and the proxy configuration in step. At startup
 * InitializeAsync reads the stored settings through the request service. When none exist it
 * creates them from the current ProxySettings options; otherwise ConfigureAsync pushes the stored
 * values into the configuration file, the live options object and the proxy URI service.
 * ValidateAsync normalises and checks an incoming proxyUrl, then merges the update onto the stored
 * settings to check that an enabled proxy has a URL.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Authorization.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Authority;
using Cyverex.ServiceManager.Service.Configuration.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Microsoft.Extensions.Options;
using Schema = Cyverex.ServiceManager.Schema.Contracts;

namespace Cyverex.ServiceManager.Authorization
{
    public class AuthConfigService : IAuthConfigService, IInitializationTask
    {
        /// <summary>
        /// Trailing path segment stripped from a proxy URL during validation, matched
        /// case-insensitively.
        /// </summary>
        private const string UriPathToRemove = "guardian";
        private readonly ILog log;
        private readonly IRequestService requestService;
        private readonly IConfigurationFile configurationFile;
        private readonly IOptions<ProxySettings> proxySettings;
        private readonly IOptions<AuthoritySettings> authoritySettings;
        private readonly IProxyUriService proxyUriService;

        public AuthConfigService ( IRequestService requestService, IConfigurationFile configurationFile, IOptions<ProxySettings> proxySettings, IOptions<AuthoritySettings> authoritySettings, IProxyUriService proxyUriService, ILog log )
        {
            this.log = log;
            this.configurationFile = configurationFile;
            this.requestService = requestService;
            this.proxySettings = proxySettings;
            this.authoritySettings = authoritySettings;
            this.proxyUriService = proxyUriService;
        }

        /// <summary>
        /// Creating the settings needs no ConfigureAsync call, since the new object is filled from
        /// the current proxy options; the created object it returns is not used here.
        /// </summary>
        public async Task InitializeAsync ()
        {
            var setting = await GetSettingAsync();

            if (setting == null)
            {
                await CreateSettingAsync();
            }
            else
            {
                await ConfigureAsync(setting);
            }
        }

        public Task ConfigureAsync ( GraphObject updated )
        {
            var settings = updated.ToDerivedType<authenticationSettings>();

            var proxySettings = new ProxySettings
            {
                Enabled = settings.proxyEnabled,
                Url = settings.proxyUrl,
                Headers = settings.proxyHeaders
            };

            // The configuration file is written before Reload so that the reload picks up the new
            // ProxySettings section.
            configurationFile.Set("ProxySettings", proxySettings);
            configurationFile.Reload();

            // The in-memory options value is also changed field by field, so code holding this
            // same IOptions instance sees the new proxy values; when the options or its Value is
            // null this step is skipped.
            var config = this.proxySettings?.Value;

            if (config != null)
            {
                config.Enabled = proxySettings.Enabled;
                config.Url = proxySettings.Url;
                config.Headers = proxySettings.Headers;
            }

            return proxyUriService.ReconfigureAsync();
        }

        public async Task ValidateAsync ( GraphObject update )
        {
            string proxyUsed = null;

            // Only the proxyUrl property is checked; a null, non-string or empty value skips the
            // URL checks here and is left to the merged check below.
            foreach (var item in update.Properties)
            {
                if (item.Key == "proxyUrl")
                {
                    var val = item.Value as string;

                    if (val != null && !string.IsNullOrEmpty(val))
                    {
                        string trimVal = val.TrimEnd('/');

                        // Example: a URL ending in "/guardian/" first loses the trailing slash,
                        // then the segment, then the slash before it.
                        if (trimVal.EndsWith(UriPathToRemove, StringComparison.OrdinalIgnoreCase))
                        {
                            trimVal = trimVal.Remove(trimVal.Length - UriPathToRemove.Length).TrimEnd('/');
                        }

                        // proxyUsed is set only when trimming changed the value beyond letter
                        // case, so the update is rewritten just in that case.
                        if (!StringComparer.OrdinalIgnoreCase.Equals(item.Value.ToString(), trimVal))
                        {
                            proxyUsed = trimVal;
                        }

                        // The trimmed value must be an absolute https URI; anything else, such as
                        // plain http or a relative path, fails with a BadRequestException on
                        // proxyUrl.
                        if (!System.Uri.TryCreate(trimVal, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
                        {
                            throw new BadRequestException(new[] { new ValidationResult(Errors.Authority_InvalidProxyUrl, new[] { "proxyUrl" }) });
                        }
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(proxyUsed))
            {
                update.Set("proxyUrl", proxyUsed);
            }

            // The update is merged onto the stored settings, or onto a new empty object when none
            // exist, so the check below sees the result the update would produce.
            var merged = (await GetSettingAsync() ?? new authenticationSettings());
            merged.Merge(update, true);

            if (merged.proxyEnabled && string.IsNullOrEmpty(merged.proxyUrl))
            {
                throw new BadRequestException(new[] { new ValidationResult(Errors.Authority_EmptyProxyUrl, new[] { "proxyUrl" }) });
            }
        }

        private async Task<authenticationSettings> GetSettingAsync ()
        {
            // A null result stays null, which is how InitializeAsync tells that no settings exist
            // yet.
            var result = await requestService.TryGetAsync(GraphPath.AuthenticationSettings, null, null, ExecutionFlow.Internal).ConfigureAwait(false);

            return result?.ToDerivedType<authenticationSettings>();
        }

        private async Task<authenticationSettings> CreateSettingAsync ()
        {
            var proxyConfig = proxySettings.Value;
            // The fixed id gives the built-in settings object the same identity each time it is
            // created; proxyEnabled is false unless the options value exists and Enabled is true.
            var settings = new authenticationSettings
            {
                name = Messages.Authentication_SettingName,
                id = "9481015A-BD2D-45E8-B913-AD8DA17BB7DC",
                builtIn = true,
                proxyEnabled = proxyConfig?.Enabled == true,
                proxyUrl = proxyConfig?.Url,
                proxyHeaders = proxyConfig?.Headers,
                description = Messages.Config_AuthenticationSettingsDescription
            };

            await requestService.CreateAsync(GraphPath.AuthenticationSettings, settings, ExecutionFlow.Internal).ConfigureAwait(false);
            return settings;
        }
    }
}
