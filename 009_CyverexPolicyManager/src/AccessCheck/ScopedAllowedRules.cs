/*
 * Holds the attribute policy definitions and the disabled picker Guids for one entry of
 * RolesAccessList.ScopedAllowedRulesList.
 */
using Cyverex.PolicyManager.Common;
using System;
using System.Collections.Generic;
using System.IdentityModel.Claims;

namespace Cyverex.PolicyManager.AccessCheck
{
    public class ScopedAllowedRules
    {
        public List<AttributePolicyDefinition> AttributeSecurityDefinition { get; set; }

        public List<Guid> DisabledPickers { get; set; }

    }
}
