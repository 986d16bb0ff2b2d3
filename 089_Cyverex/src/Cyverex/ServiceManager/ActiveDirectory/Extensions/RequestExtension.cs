/*
 * Reads named options from a Request as flags and values that steer directory operations; a
 * missing boolean option counts as false, except for avoidGlobalCatalog.
 */
using System.DirectoryServices.Protocols;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;

namespace Cyverex.ServiceManager.ActiveDirectory.Extensions;

internal static class RequestExtension
{
    internal static bool IsGCAllowed(this Request request)
    {
        // Negating a nullable bool keeps null, so an absent option gives true, true gives false,
        // and false gives true.
        return !request.GetBooleanOption("avoidGlobalCatalog") ?? true;
    }

    internal static bool IsGCRequested(this Request request)
    {
        // Only an explicit true counts; a missing option and false both give false.
        return request.GetBooleanOption("useGlobalCatalog") == true;
    }

    internal static bool IsForestWide(this Request request)
    {
        return request.GetBooleanOption("forestWide") == true;
    }

    internal static bool IsShowDeletedRequested(this Request request)
    {
        return request.GetBooleanOption("showDeletedObjects") == true;
    }

    internal static bool IsShowRecycledRequested(this Request request)
    {
        return request.GetBooleanOption("showRecycledObjects") == true;
    }

    internal static bool IsInremental(this Request request)
    {
        return request.GetBooleanOption("incrementalValues") == true;
    }

    internal static string? GetSearchBase(this Request request)
    {
        return request.GetStringOption("searchBase");
    }

    internal static SecurityMasks? GetSecurityMasks(this Request request)
    {
        var securityMasks = request.GetIntegerOption("securityMasks");
        // An absent option and zero both mean no masks, so null is returned instead of an empty
        // SecurityMasks value.
        if (!securityMasks.HasValue || securityMasks.Value == 0)
            return null;
        return (SecurityMasks)securityMasks.Value;
    }

    internal static bool IsMetaRequested(this Request request)
    {
        return request.GetBooleanOption("queryMetadata") == true;
    }
}
