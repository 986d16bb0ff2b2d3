/*
 * One service plan inside a license SKU: its ID, name, provisioning status and the kind of object
 * it applies to, kept through the inherited GetMember and SetMember calls.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System;

namespace Cyverex.ServiceManager.Office365.Contracts.Models.License
{
    //https://learn.microsoft.com/en-us/graph/api/resources/serviceplaninfo?view=graph-rest-1.0
    public class ServicePlanInfo : GraphObject
    {
        /// <summary>
        /// The property names here are PascalCase, whereas most of the other shown models use
        /// lower-case names.
        /// </summary>
        public Guid? ServicePlanId { get { return GetMember<Guid?>(); } set { SetMember(value); } }

        public string ServicePlanName { get { return GetMember<string>(); } set { SetMember(value); } }

        public string ProvisioningStatus { get { return GetMember<string>(); } set { SetMember(value); } }

        public string AppliesTo { get { return GetMember<string>(); } set { SetMember(value); } }
    }
}
