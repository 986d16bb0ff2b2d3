/*
 * Builds ODataQueryOptions for an EDM type and OData path chosen at runtime, using the model
 * attached to the request.
 */
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.OData.Edm;
using EnsureThat;

namespace Cyverex.ServiceManager.Configuration.Routing.Extensions;

internal static class RequestHelper
{
    public static ODataQueryOptions GetQueryOptions(this HttpRequest request, ODataPath path, IEdmType edmType)
    {
        _ = EnsureArg.IsNotNull(request, nameof(request));
        _ = EnsureArg.IsNotNull(path, nameof(path));
        _ = EnsureArg.IsNotNull(edmType, nameof(edmType));

        // The guards above reject null arguments before the query context pairs the request's
        // model with the caller's type and path.
        var context = new ODataQueryContext(request.GetModel(), edmType, path);
        return new ODataQueryOptions(context, request);
    }
}
