/*
 * Computes, once at construction, the redirect URIs the server accepts and the authority URL it
 * reports, from the configured URLs and the DNS names on the service certificate. Redirect URIs
 * are collected in a case-insensitive set from a built-in out-of-band URN and from the public and
 * internal URLs. Each configured URL is also repeated with its host replaced by each differing
 * certificate name. The authority is the internal URL unless certificate checking is on and its
 * host is not among the certificate names.
 */
namespace Cyverex.ServiceManager.Authorization;

using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Authorization.Contracts;
using Cyverex.ServiceManager.Authorization.Extensions;
using Cyverex.ServiceManager.Service.Configuration.Contracts;
using log4net;
using Microsoft.Extensions.Options;

internal sealed class UriService : IUriService
{
    private static readonly string[] BuiltinUrls = new[] { "urn:ietf:wg:oauth:2.0:oob" };

    private readonly ILog logger;
    private readonly AuthoritySettings authoritySettings;
    private readonly IProxyUriService proxyUriService;
    private readonly string[] uris;

    public UriService(ILog logger, IOptions<AuthoritySettings> authoritySettings, ICertificateService certificateService, IProxyUriService proxyUriService)
    {
        this.logger = logger;
        this.authoritySettings = authoritySettings.Value;
        this.proxyUriService = proxyUriService;
        // The list is fixed for this instance, so later changes to settings or certificates are
        // not reflected in it.
        this.uris = this.BuildUris(certificateService).ToArray();
        this.Authority = this.BuildAuthorityUri(certificateService);
        this.InternalAuthorityUrl = this.authoritySettings.InternalUrl;
        logger.InfoFormat("Authority uri: {0}", this.Authority);
    }

    /// <inheritdoc/>
    public string Authority { get; }

    public string InternalAuthorityUrl { get; }

    /// <inheritdoc/>
    public IEnumerable<string> GetAllowedRedirectUris()
    {
        // The proxy's external URL is read on every call and added only to this list, not to
        // GetClientRedirectUris. A blank value is logged and skipped.
        if (this.proxyUriService.Enabled)
        {
            string proxiedUrl = this.proxyUriService.GetExternalUrl()?.ToString();
            if (!string.IsNullOrWhiteSpace(proxiedUrl))
            {
                return this.uris.Concat(new[] { proxiedUrl });
            }
            else
            {
                this.logger.Warn("Incorrect external url settings.");
            }
        }

        return this.uris;
    }

    /// <inheritdoc/>
    public IEnumerable<string> GetClientRedirectUris()
    {
        return this.uris;
    }

    private IEnumerable<string> BuildUris(ICertificateService certificateService)
    {
        // URLs that differ only in letter case are stored once.
        var hashset = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var url in BuiltinUrls)
        {
            AddUrl(hashset, new UriBuilder(url));
        }

        ExpandUrl(hashset, certificateService, this.authoritySettings.Url);
        ExpandUrl(hashset, certificateService, this.authoritySettings.InternalUrl);

        this.logger.InfoFormat("Allowed redirect uri list: {0}", string.Join(" ", hashset));

        return hashset;
    }

    private static void ExpandUrl(HashSet<string> hashset, ICertificateService certificateService, string url)
    {
        if (!string.IsNullOrWhiteSpace(url))
        {
            AddUrl(hashset, new UriBuilder(url));

            // For a configured host srv01 and certificate names srv01 and app.corp, only a copy
            // with host app.corp is added, because a name equal to the configured host is skipped.
            foreach (var newUrl in ExpandUrlsWithCertDnsNames(certificateService, url))
            {
                if (!hashset.Contains(newUrl))
                {
                    hashset.Add(newUrl);
                }
            }
        }
    }

    private static IEnumerable<string> ExpandUrlsWithCertDnsNames(ICertificateService certificateService, string configuredUrl)
    {
        // Any failure while reading certificate names or building the copies is swallowed and
        // gives no extra URLs.
        try
        {
            var dnsNames = certificateService.GetCertficateDnsNames();
            if (!dnsNames.Any())
            {
                return Array.Empty<string>();
            }

            var urlHashset = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in dnsNames)
            {
                var newUri = new UriBuilder(configuredUrl);
                if (newUri.Host != null && !StringComparer.OrdinalIgnoreCase.Equals(item, newUri.Host))
                {
                    newUri.Host = item;
                    AddUrl(urlHashset, newUri);
                }
            }

            return urlHashset;
        }
        catch
        {
        }

        return Array.Empty<string>();
    }

    private static void AddUrl(HashSet<string> urls, UriBuilder builder)
    {
        // Adds the URL as UriBuilder prints it and, for http or https only, also its form after
        // NormalizeUri, so both spellings are accepted.
        var url = builder.ToString();
        if (!urls.Contains(url))
        {
            urls.Add(url);
        }

        builder.NormalizeUri();
        if (builder.Scheme == "https" || builder.Scheme == "http")
        {
            url = builder.ToString();
            if (!urls.Contains(url))
            {
                urls.Add(url);
            }
        }
    }

    /// <summary>
    /// Builds the eligible Single Sign-On endpoints (authority)
    /// based on certificate DNS names
    /// </summary>
    private string BuildAuthorityUri(ICertificateService certificateService)
    {
        // With certificate checking off, the internal URL is used unchanged.
        if (!this.authoritySettings.CertificateCheck)
        {
            return this.authoritySettings.InternalUrl;
        }

        try
        {
            var dnsNames = certificateService.GetCertficateDnsNames();
            if (!dnsNames.Any())
            {
                return this.authoritySettings.InternalUrl;
            }

            var builder = new UriBuilder(this.authoritySettings.InternalUrl);
            if (builder.Host != null)
            {
                // If the internal host is already among the certificate names, ignoring case, the
                // internal URL is kept.
                if (dnsNames.Any(item => item.Equals(builder.Host, StringComparison.OrdinalIgnoreCase)))
                {
                    return this.authoritySettings.InternalUrl;
                }

                // Host name missing from dns names
                builder.Host = dnsNames.First();
                return builder.ToString();
            }
        }
        catch (Exception e)
        {
            // Errors are logged and fall back to the internal URL below.
            this.logger.WarnFormat("Error: {0}", e);
        }

        return this.authoritySettings.InternalUrl;
    }
}
