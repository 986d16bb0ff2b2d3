/*
 * When an Active Directory object is fetched, this policy runs after the get and derives two extra
 * properties from the object's integer groupType: va_groupCategory from the highest bit and
 * va_groupScope from the lowest byte. Objects on other paths, and objects without groupType, are
 * left unchanged.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.ActiveDirectory.Utils;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.ActiveDirectory.Policies;
#nullable enable

internal sealed class GroupTypePolicy : Policy.Contracts.Policy
{
    private readonly IRequestService requestService;
    private readonly ISchema schema;
    private IEdmEntityType groupType;

    public GroupTypePolicy(ILog logger, ISchema schema, IRequestService requestService)
        : base(logger, PolicyType.PostProcessor, BuiltinPolicyId.GroupType)
    {
        this.schema = schema;
        this.requestService = requestService;
        this.groupType = schema.GetEntityType("microsoft.ad.group");
    }

    public override Task PostGetAsync(GetObjectRequest request)
    {
        if (request.Path.IsActiveDirectory())
        {
            var obj = request.GetResponse().Item;
            var groupType = obj.Get("groupType");
            if (groupType != null)
            {
                // Masking with int.MinValue keeps only the sign bit, so 0x80000004 gives
                // int.MinValue as the category. The unboxing cast requires the stored value to be
                // an int.
                obj.Set("va_groupCategory", (Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.groupCategory)((int)groupType & int.MinValue), false);
                // Masking with 0xFF keeps only the low byte, so 0x80000004 gives scope 4.
                obj.Set("va_groupScope", (Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.groupScope)((int)groupType & 0xFF), false);
            }
        }
        return Task.CompletedTask;
    }

    private bool IsHandledType(IEdmEntityType entityType) => ReferenceEquals(groupType, entityType);
}
