/*
 * Captures the per-request values that schemes need, namely user, route id, client type, app info
 * and serializer, once at construction from the current HTTP context.
 */
using System.Security.Claims;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.Service.Contracts;
using EnsureThat;
using Microsoft.AspNetCore.Http;

namespace Cyverex.ServiceManager.JsonScheme.Logic;

public class SchemeRequestContext : ISchemeRequestContext
{
    public SchemeRequestContext(IWebApplicationInfo appInfo, IJsonSerializer jsonSerializer,
        IHttpContextAccessor httpContextAccessor)
    {
        EnsureArg.IsNotNull(appInfo, nameof(appInfo));
        EnsureArg.IsNotNull(jsonSerializer, nameof(jsonSerializer));
        EnsureArg.IsNotNull(httpContextAccessor, nameof(httpContextAccessor));

        AppInfo = appInfo;
        Serializer = jsonSerializer;

        // Needs an active HTTP context; values are read once here and do not follow later changes
        // to the request.
        User = httpContextAccessor.HttpContext.User;
        Path = httpContextAccessor.HttpContext.Request.RouteValues["id"]?.ToString();

        var v = httpContextAccessor.HttpContext.Request.Headers["csmclient"];
        // True only when the first "csmclient" header value is exactly "admin", compared
        // case-sensitively; a missing header gives null and so false.
        IsAdminUI = v.FirstOrDefault() == "admin";
    }

    public ClaimsPrincipal User { get; init; }
    public IWebApplicationInfo AppInfo { get; init; }
    public bool IsAdminUI { get; init; }
    public string Path { get; init; }
    public IJsonSerializer Serializer { get; init; }
}
