/*
 * Plain data holder that pairs an IdentityReference and a Guid O365Identity with that trustee's
 * AttributePolicySectionData.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Security;
using System;
using System.IdentityModel.Claims;
using System.Security.Principal;

namespace Cyverex.PolicyManager.AccessCheck
{
    public class AttributePolicyTrusteeInfo
    {
        public IdentityReference Identity { get; set; }

        public Guid O365Identity { get; set; }

        public AttributePolicySectionData AttributePoliciesData { get; set; }
    }


}
