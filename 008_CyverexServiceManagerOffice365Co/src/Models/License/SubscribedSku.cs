using System;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Contracts.Models.License
{
    //https://docs.microsoft.com/en-us/graph/api/resources/subscribedsku?view=graph-rest-beta
    public class SubscribedSku : GraphObject
    {

        //The capability status of the subscribed SKU. Possible values: Enabled, Suspended, Warning, Deleted, LockedOut.
        public string? capabilityStatus { get { return GetMember<string?>(); } set { SetMember(value); } }

        //The number of licenses that have been assigned.
        public int? consumedUnits { get { return GetMember<int?>(); } set { SetMember(value); } }

        //Information about the number and status of prepaid licenses.
        public LicenseUnitsDetail prepaidUnits { get { return GetMember<LicenseUnitsDetail>(); } set { SetMember(value); } }

        //Information about the service plans that are available with the SKU. Not nullable.
        public ServicePlanInfo[]? servicePlans { get { return GetMember<ServicePlanInfo[]>(); } set { SetMember(value); } }

        //The unique identifier (GUID) for the service SKU. Equal to the skuId property on a user object for the service plan assigned to the user.
        public Guid? skuId { get { return GetMember<Guid?>(); } set { SetMember(value); } }

        //Represents the SKU identifier.
        public string? skuPartNumber { get { return GetMember<string?>(); } set { SetMember(value); } }

        //The object the service plan can be assigned to
        public string? appliesTo { get { return GetMember<string?>(); } set { SetMember(value); } }

    }
}
