/*
 * Holds one license assignment group: its Guid and display name, its members and assigned licenses
 * keyed by Guid, and for each member a Guid and UPN.
 */
using System;
using System.Collections.Generic;

namespace Cyverex.PolicyManager.Model
{
    // License assignment group.
    internal sealed class SaLicensingGroup
    {
        public Guid Id { get; set; }

        public string DisplayName { get; set; }

        /// <summary>
        /// Members and AssignedLicenses have no initializer, so both stay null until assigned.
        /// </summary>
        public Dictionary<Guid, SaLicensingGroupMember> Members { get; set; }

        public Dictionary<Guid, SaAssignedLicense> AssignedLicenses { get; set; }
    }

    // License assignment group member.
    internal sealed class SaLicensingGroupMember
    {
        public Guid Id { get; set; }

        public string UserPrincipalName { get; set; }
    }
}
