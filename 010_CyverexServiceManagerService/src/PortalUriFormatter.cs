/*
 * Formats links into the admin portal for objects, wizard actions, graph actions and media. Each
 * method starts from the base URI in IAdminPortalSettings. When a request context carries a local
 * host name, FormatUrl swaps that host in, so links match the address the caller used. Path
 * segments and query text are joined with Flurl's Url.Combine.
 */
namespace Cyverex.ServiceManager.Service;

using Cyverex.ServiceManager.Authorization.Extensions;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Service.Contracts;
using Flurl;
using Microsoft.OData.Edm;
using System.Text.RegularExpressions;

public class PortalUriFormatter : IPortalUriFormatter
{
    /// <summary>
    /// Matches a GUID between slashes, with optional braces and optional hyphens. The inner group
    /// is a capturing group, which matters for Split in GetActionPath.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex GuidBetweenSlashesRegex = new ("/[{]?[0-9a-fA-F]{8}-{0,1}([0-9a-fA-F]{4}-{0,1}){3}[0-9a-fA-F]{12}[}]?/");

    private readonly IQueryFactory queryFactory;
    private readonly IAdminPortalSettings portalSettings;

    private const string Props = "props";
    private const string TypeAction = "type";
    private const string Action = "action";

    public PortalUriFormatter(IQueryFactory queryFactory, IAdminPortalSettings portalSettings)
    {
        this.queryFactory = queryFactory;
        this.portalSettings = portalSettings;
    }
    /// <summary>
    /// Portal link that opens the object's properties, e.g. "https://host/portal?props=path&amp;type=t";
    /// without a given type the type of the path's entity is used, when the path resolves.
    /// </summary>
    public string FormatUrl(string objectPath, string objectType = null, RequestContext requestContext = null)
    {
        // Only runs when no type is given. If the path cannot be resolved, the type stays null and
        // the link carries props alone.
        objectType ??= this.queryFactory.TryCreatePath(objectPath)?.EntityType?.FullTypeName();

        var url = Url.Combine(this.GetBasePortalUri(requestContext), $"?{Props}={objectPath}");

        return string.IsNullOrEmpty(objectType) ? url : $"{url}&{TypeAction}={objectType}";
    }

    public string FormatWizardActionUrl(string action)
    {
        return Url.Combine(this.GetBasePortalUri(), $"?{Action}={action}");
    }

    public string FormatGraphActionUrl(string actionPath)
    {
        actionPath = GetActionPath(actionPath);

        return Url.Combine(this.GetBasePortalUri(), actionPath ?? string.Empty);
    }

    public string FormatMediaUrl(string objectPath)
    {
        var uri = this.GetBasePortalUri();
        if (uri is null)
        {
            return objectPath;
        }

        return Url.Combine(uri, objectPath);
    }

    private string GetBasePortalUri(RequestContext? requestContext = null)
    {
        var adminPortalUri = this.portalSettings.GetBasePortalUri();

        // host rewrite for absolute uri
        var requestHost = requestContext?.Connection?.LocalHostName;
        // Port, path and fragment stay as configured; only the host follows the request.
        if (requestHost != null)
        {
            // use same scheme as configured in adminPortal
            var adminUriBuilder = new UriBuilder(adminPortalUri) { Host = requestHost };
            adminUriBuilder.NormalizeUri();

            return adminUriBuilder.Uri.ToString();
        }

        return adminPortalUri;
    }

    internal static string GetActionPath(string actionPath)
    {
        var matches = GuidBetweenSlashesRegex.Match(actionPath);
        if (matches.Success)
        {
            // Regex.Split includes captured group text, so index 0 is the text before the GUID,
            // index 1 is the last captured four-digit group, and index 2 is the text after.
            // Example: api/items/123e4567-e89b-12d3-a456-426614174000/run becomes
            // api/items?props=123e4567-e89b-12d3-a456-426614174000&action=run.
            var splitSlugs = GuidBetweenSlashesRegex.Split(actionPath);
            var actionApi = splitSlugs[0];

            var extraParams = splitSlugs.Length > 2 ? $"&action={splitSlugs[2]}" : string.Empty;

            actionPath = $"{actionApi}?{Props}={matches.Value.Trim('/')}{extraParams}";
        }

        return actionPath;
    }
}
