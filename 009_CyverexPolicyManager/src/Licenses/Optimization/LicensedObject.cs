/*
 * Wraps one user's data, keyed by store name, so license optimization can read the user's assigned
 * licenses and plans from the user-info blob. Both properties return null when no user-info blob
 * is present.
 */
using Cyverex.PolicyManager.DB.ServiceAdoption;
using Cyverex.PolicyManager.Model;
using System;
using System.Collections.Generic;

namespace Cyverex.PolicyManager.Licenses.Optimization
{
    internal sealed class LicensedObject : SaObjectInfo
    {
        public LicensedObject(Dictionary<string, JsonBlobStore> data)
        {
            // Null data is rejected here, so later store lookups on this object never meet a
            // missing dictionary.
            this.Data = data ?? throw new ArgumentNullException(nameof(data));
        }

        public AssignedLicense[] AssignedLicenses
        {
            get {
                var uio = this.GetUserInfo();
                if (uio == null)
                    return null;
                return uio.GetAssignedLicenseArray("39");
            }
        }

        public AssignedPlan[] AssignedPlans
        {
            get {
                var uio = this.GetUserInfo();
                if (uio == null)
                    return null;
                return uio.GetAssignedPlanArray("1");
            }
        }
    }
}
