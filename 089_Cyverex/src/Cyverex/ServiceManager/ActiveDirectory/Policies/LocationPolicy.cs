/*
 * After an Active Directory get, this policy attaches a one-entry objectLocations array that
 * points at the object's parent. GetLocation takes the parent id from parentGUID. For self-located
 * root-like objects it uses the request path's last key or the object's own GUID instead. It
 * builds the parent's path from the request path. Objects without a distinguished name, or without
 * a resolvable parent id, get no location at all.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.ActiveDirectory.Utils;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;

namespace Cyverex.ServiceManager.ActiveDirectory.Policies;

internal sealed class LocationPolicy : Policy.Contracts.Policy
{
    public LocationPolicy(ILog logger)
        : base(logger, PolicyType.PostProcessor, BuiltinPolicyId.ADLocation)
    {
    }

    public override Task PostGetAsync(GetObjectRequest request)
    {
        if (!request.Path.IsActiveDirectory())
        {
            return Task.CompletedTask;
        }
        var entity = request.GetResponse().Item;
        var location = GetLocation(entity, request.Path);
        if (location != null)
        {
            entity.Set("objectLocations", new[] { location }, false);
        }
        return Task.CompletedTask;
    }

    private static objectLocation? GetLocation(GraphObject entity, IRequestPath path)
    {
        // Without a distinguished name no location can be computed, so returning null leaves the
        // response untouched.
        var distinguishedName = entity.Get<string>("distinguishedName", null);
        if (String.IsNullOrEmpty(distinguishedName))
        {
            return null;
        }
        var parentId = entity.Get("parentGUID")?.ToString();
        var location = AdUtils.GetObjectLocation(distinguishedName);
        // When the helper reports the object as its own location, root-like objects reference
        // themselves. Their id comes from the last key in the request path, falling back to
        // objectGuid when that key is null.
        if (location.Self)
        {
            // dMD, configuration, domainDNS
            var tmp = entity.GetObjectType();
            if (tmp.IsEmpty() || tmp.Is("microsoft.ad.domainDNS") || tmp.Is("microsoft.ad.configuration") || tmp.Is("microsoft.ad.dMD"))
            {
                parentId = path.LastKey ?? entity.Get("objectGuid")?.ToString();
            }
        }
        if (parentId == null)
        {
            return null;
        }
        var result = new objectLocation();
        result.id = parentId;
        result.linkType = "microsoft.ad.directoryObject";
        result.objectName = location?.Location;
        // The location path is the request's parent path, rendered as a string, combined with the
        // parent id.
        result.objectPath = GraphPath.Build(path.GetParentPath().ToString(true), parentId);
        return result;
    }
}
