/*
 * Builds a RequestContext in one of two ways: for a call raised inside the service itself, or from
 * the HTTP request being handled. The internal path makes up a new id and uses the fixed service
 * principal. The external path takes the id, user, account id, headers and connection details from
 * the HttpContext. Both pass the given execution context and optional custom options on to the
 * constructor.
 */
using Cyverex.ServiceManager.Authorization.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using System.Security.Principal;

namespace Cyverex.ServiceManager.Provider.Extensions;

/// <summary>
/// Extention class for RequestContext
/// </summary>
public static class RequestExtension
{
    /// <summary>
    /// Crates a new service request context of Cyverex.ServiceManager
    /// </summary>
    /// <param name="executionContext"></param>
    /// <param name="customOptions">custom options</param>
    /// <returns></returns>
    public static RequestContext CreateServiceContext(this IExecutionContext executionContext,
        IDictionary<string, StringValues> customOptions = null)
    {
        // Each call gets a fresh random GUID string as its request id, so separate internal
        // contexts get distinct ids; the account id comes from ServicePrincipal rather than from
        // any HTTP user.
        return new RequestContext(
            Guid.NewGuid().ToString(),
            RequestSource.Internal,
            ServicePrincipal.Instance,
            ServicePrincipal.Id,
            customOptions,
            executionContext
        );
    }

    /// <summary>
    /// Creates a request context for external requests of Cyverex.ServiceManager
    /// </summary>
    /// <param name="contextAccessor"></param>
    /// <param name="executionContext"></param>
    /// <param name="customOptions">custom options</param>
    /// <returns></returns>
    public static RequestContext CreateExternalContext(this IHttpContextAccessor contextAccessor,
            IExecutionContext executionContext,
        IDictionary<string, StringValues> customOptions = null)
    {
        // Must run while a request is being handled, because User, Request and TraceIdentifier are
        // read from this context below.
        var httpContext = contextAccessor.HttpContext;

        var user = httpContext.User;
        // StartsWithSegments matches whole path segments, so "/admin/users" gives Admin while
        // "/administrator" gives External.
        var source = httpContext.Request.Path.StartsWithSegments("/admin")
            ? RequestSource.Admin
            : RequestSource.External;

        RequestConnectionInfo connectionInfo = null;
        // When there is no connection, connectionInfo stays null; addresses are turned into
        // strings and stay null when unknown.
        if (httpContext?.Connection != null)
        {
            connectionInfo = new RequestConnectionInfo
            {
                Id = httpContext.Connection?.Id,
                LocalHostName = httpContext.Request?.Host.Host,
                RemoteAddress = httpContext.Connection?.RemoteIpAddress?.ToString(),
                RemotePort = httpContext.Connection?.RemotePort ?? 0,
                LocalAddress = httpContext.Connection?.LocalIpAddress?.ToString(),
                LocalPort = httpContext.Connection?.LocalPort ?? 0
            };
        }

        // The ASP.NET trace identifier becomes the request id, and the full request header
        // collection is passed along.
        return new RequestContext(httpContext.TraceIdentifier, source, user, user.GetAccountId(), customOptions,
            httpContext.Request.Headers, executionContext, connectionInfo);
    }
}
